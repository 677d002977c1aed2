/*
 * Loads the HUD and panel translations from an embedded table and optional JSON files, registers
 * them with the game's localization, and then translates tokens through it. Register builds one
 * token table: the embedded base first, then Spanish.json, then the selected language's file, each
 * later layer overwriting earlier keys. The file layers pass through MergeFile and the
 * hand-written flat JSON scanner, which reads only string values. T then looks each token up with
 * a leading "$", so Register must have run with a live localization instance for translations to
 * appear.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using BepInEx.Logging;

namespace TALRONOR.Perf.Infra
{
    /// <summary>
    /// Traducciones del HUD y del panel.
    ///
    /// Capas, en orden:
    /// 1. La tabla embebida en español.
    /// 2. <c>Translations/Spanish.json</c>, si existe, la sobreescribe.
    /// 3. <c>Translations/{idioma}.json</c> del idioma elegido, si no es el
    ///    español y existe.
    ///
    /// El resultado se registra en <c>Localization.instance</c>, sin el
    /// <c>$</c> inicial de la clave.
    /// </summary>
    public static class PerfLocalization
    {
        /// <param name="embeddedSpanish">Capa base: los tokens en español que
        /// se usan si no hay fichero de traducción.</param>
        public static void Register(ManualLogSource log, string pluginDirectory,
            IDictionary<string, string> embeddedSpanish)
        {
            var tokens = new Dictionary<string, string>(StringComparer.Ordinal);
            if (embeddedSpanish != null)
                foreach (KeyValuePair<string, string> kv in embeddedSpanish) tokens[kv.Key] = kv.Value;

            // A null plugin directory gives a relative "Translations" path rather than an
            // exception.
            string dir = Path.Combine(pluginDirectory ?? string.Empty, "Translations");
            MergeFile(log, Path.Combine(dir, "Spanish.json"), tokens);
            // When there is no localization instance or the lookup throws, this is "Spanish", so
            // only Spanish.json is merged.
            string lang = SelectedLanguage();
            // The case-insensitive check keeps Spanish.json from being merged a second time under
            // the selected language.
            if (!string.Equals(lang, "Spanish", StringComparison.OrdinalIgnoreCase))
                MergeFile(log, Path.Combine(dir, lang + ".json"), tokens);

            // Without an instance nothing is registered, and the merged table is discarded.
            if (Localization.instance == null) return;
            foreach (KeyValuePair<string, string> kv in tokens)
            {
                // "$talronor_perf_na" and "talronor_perf_na" register the same key.
                string key = kv.Key.StartsWith("$", StringComparison.Ordinal)
                    ? kv.Key.Substring(1) : kv.Key;
                Localization.instance.AddWord(key, kv.Value);
            }
        }

        /// <summary>Traduce un token pasándolo por el idioma activo.</summary>
        public static string T(string token, params object[] args)
        {
            string text = token;
            try
            {
                if (Localization.instance != null && !string.IsNullOrEmpty(token))
                {
                    // Localize needs the "$" form, so it is added only when missing.
                    string result = Localization.instance.Localize(token[0] == '$' ? token : "$" + token);
                    // A result wrapped in brackets, such as "[talronor_x]", counts as
                    // untranslated, and the token as passed is kept. Any exception, including a
                    // null result, also leaves the token.
                    text = result.Length > 1 && result[0] == '[' && result[result.Length - 1] == ']'
                        ? token : result; // no localizado → dejamos la clave
                }
            }
            catch (Exception) { text = token; }

            if (args == null || args.Length == 0) return text;
            // A format string whose placeholders need more arguments than were given is returned
            // without formatting rather than throwing.
            try { return string.Format(text, args); }
            catch (FormatException) { return text; }
        }

        private static string SelectedLanguage()
        {
            try { return Localization.instance != null ? Localization.instance.GetSelectedLanguage() : "Spanish"; }
            catch (Exception) { return "Spanish"; }
        }

        private static void MergeFile(ManualLogSource log, string path,
            Dictionary<string, string> into)
        {
            if (!File.Exists(path)) return;
            try
            {
                foreach (KeyValuePair<string, string> kv in ParseFlatJson(File.ReadAllText(path, Encoding.UTF8)))
                    into[kv.Key] = kv.Value;
            }
            catch (Exception ex)
            {
                if (log != null) log.LogWarning("No se pudo leer " + path + ": " + ex.Message);
            }
        }

        /// <summary>JSON plano de cadenas ({"clave": "valor"}), sin anidado
        /// ni arrays.</summary>
        public static Dictionary<string, string> ParseFlatJson(string json)
        {
            // Tolerant scan. A missing colon is accepted, repeated keys keep the last value, and a
            // non-string value is skipped up to the next ',' or '}'. Example: {"a": "x", "b": 1}
            // gives only a = "x".
            var result = new Dictionary<string, string>(StringComparer.Ordinal);
            if (string.IsNullOrEmpty(json)) return result;
            int i = 0;
            SkipWs(json, ref i);
            if (i >= json.Length || json[i] != '{') return result;
            i++;
            while (true)
            {
                SkipWs(json, ref i);
                if (i >= json.Length || json[i] == '}') break;
                if (json[i] == ',') { i++; continue; }
                string key = ReadString(json, ref i);
                // A token that is not a quoted key is skipped one character at a time until a key,
                // ',' or '}' is found.
                if (key == null) { i++; continue; }
                SkipWs(json, ref i);
                if (i < json.Length && json[i] == ':') i++;
                SkipWs(json, ref i);
                if (i >= json.Length || json[i] != '"')
                {
                    // valor no textual (número, objeto...): se salta hasta la coma
                    while (i < json.Length && json[i] != ',' && json[i] != '}') i++;
                    continue;
                }
                result[key] = ReadString(json, ref i) ?? string.Empty;
            }
            return result;
        }

        private static void SkipWs(string s, ref int i)
        {
            while (i < s.Length && char.IsWhiteSpace(s[i])) i++;
        }

        /// <summary>
        /// Expects i on the opening quote and leaves it just past the closing quote. An
        /// unterminated string returns what was read up to the end of the input.
        /// </summary>
        private static string ReadString(string s, ref int i)
        {
            if (i >= s.Length || s[i] != '"') return null;
            i++;
            var sb = new StringBuilder();
            while (i < s.Length)
            {
                char c = s[i++];
                if (c == '"') return sb.ToString();
                if (c == '\\' && i < s.Length)
                {
                    char e = s[i++];
                    switch (e)
                    {
                        case 'n': sb.Append('\n'); break;
                        case 't': sb.Append('\t'); break;
                        case 'r': sb.Append('\r'); break;
                        case 'u':
                            if (i + 4 <= s.Length)
                            {
                                sb.Append((char)Convert.ToInt32(s.Substring(i, 4), 16));
                                i += 4;
                            }
                            break;
                        // Any other escaped character is appended as-is, so \" gives a quote and
                        // \\ gives a backslash.
                        default: sb.Append(e); break;
                    }
                    continue;
                }
                sb.Append(c);
            }
            return sb.ToString();
        }
    }
}
