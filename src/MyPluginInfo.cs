/*
 * Holds the plugin's id, display name and version as compile-time constants.
 */
using BepInEx;
using HarmonyLib;

namespace TALRONOR.Perf
{
    public static class MyPluginInfo
    {
        public const string PLUGIN_GUID = "talronor.perf";
        public const string PLUGIN_NAME = "MEL Performance";
        public const string PLUGIN_VERSION = "0.1.0";
    }
}
