// Plain stand-in for the game's own classes that the plugin reads or patches (global namespace).
// Not the game: each class sets its static in Awake, and the methods the plugin patches are real
// methods that this stand-in's own frame loop calls. Members the game keeps private are public here.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using UnityEngine;

public struct GameVersion
{
    public int m_major, m_minor, m_patch;
    public override string ToString() => m_major + "." + m_minor + "." + m_patch;
}

public static class Version
{
    public static GameVersion CurrentVersion => new GameVersion { m_major = 0, m_minor = 220, m_patch = 5 };
}

public sealed class Localization
{
    public static Localization instance { get; set; }
    public string m_language = "English";
    private readonly Dictionary<string, string> m_words = new Dictionary<string, string>(StringComparer.Ordinal);

    public string GetSelectedLanguage() => m_language;
    public void AddWord(string key, string text) => m_words[key] = text;

    /// <summary>Replaces each $token; a token with no word comes back as [token].</summary>
    public string Localize(string text)
        => Regex.Replace(text ?? string.Empty, @"\$([A-Za-z0-9_]+)", m => m_words.TryGetValue(m.Groups[1].Value, out string w) ? w : "[" + m.Groups[1].Value + "]");
}

public class Terminal : MonoBehaviour
{
    public delegate void ConsoleEvent(ConsoleEventArgs args);

    public sealed class ConsoleEventArgs
    {
        public string[] Args;
        public Terminal Context;
        public int Length => Args.Length;
    }

    public sealed class ConsoleCommand
    {
        public readonly string Command, Description;
        public readonly ConsoleEvent action;
        public ConsoleCommand(string command, string description, ConsoleEvent action)
        {
            Command = command; Description = description; this.action = action;
            commands[command.ToLowerInvariant()] = this;
        }
    }

    public static readonly Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();
    public readonly List<string> m_chatBuffer = new List<string>();

    protected virtual void Awake() => InitTerminal();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void InitTerminal()
    {
        new ConsoleCommand("help", "lista los comandos", args => { foreach (ConsoleCommand c in commands.Values) args.Context.AddString(c.Command + " - " + c.Description); });
    }

    public void AddString(string text)
    {
        m_chatBuffer.Add(text);
        System.Console.WriteLine(text);
    }

    public void TryRunCommand(string text)
    {
        string[] args = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (args.Length == 0) return;
        if (commands.TryGetValue(args[0].ToLowerInvariant(), out ConsoleCommand cmd)) cmd.action(new ConsoleEventArgs { Args = args, Context = this });
        else AddString("comando desconocido: " + args[0]);
    }
}

public sealed class Console : Terminal
{
    public static Console instance;
    public bool m_visible;
    protected override void Awake() { instance = this; base.Awake(); }
    public static bool IsVisible() => instance != null && instance.m_visible;
}

public sealed class Chat : Terminal
{
    public static Chat instance;
    public bool m_focused;
    protected override void Awake() { instance = this; base.Awake(); }
    public bool HasFocus() => m_focused;
}

public static class TextInput { public static bool m_visible; public static bool IsVisible() => m_visible; }
public static class Menu { public static bool m_visible; public static bool IsVisible() => m_visible; }
public static class InventoryGui { public static bool m_visible; public static bool IsVisible() => m_visible; }

public static class MessageHud
{
    public enum MessageType { TopLeft = 1, Center = 2 }
}

/// <summary>Keys pressed by the host's hands are down during the next frame; that is also the last input.</summary>
public sealed class ZInput
{
    public static ZInput instance;
    private readonly HashSet<KeyCode> m_keys = new HashSet<KeyCode>();
    private int m_frame = -1;
    public DateTime m_lastInput = DateTime.Now;

    public void Press(params KeyCode[] keys)
    {
        m_keys.Clear();
        m_keys.UnionWith(keys);
        m_frame = Time.frameCount + 1;
        m_lastInput = DateTime.Now;
    }

    public DateTime GetLastInputTimer() => m_lastInput;
    public static bool GetKeyDown(KeyCode key, bool logWarning = true) => instance != null && instance.m_frame == Time.frameCount && instance.m_keys.Contains(key);
    /// <summary>
    /// GetKey is true only on the pressed frame here, because it forwards to GetKeyDown; the game's
    /// GetKey stays true while a key is held.
    /// </summary>
    public static bool GetKey(KeyCode key, bool logWarning = true) => GetKeyDown(key, logWarning);
}

public sealed class Player : MonoBehaviour
{
    public static Player m_localPlayer;
    public bool m_teleporting, m_sleeping;
    public float m_stepLength = 1f;
    public string m_lastMessage;

    private void Awake() => m_localPlayer = this;
    private void OnDestroy() { if (m_localPlayer == this) m_localPlayer = null; }
    public bool IsTeleporting() => m_teleporting;
    public bool IsSleeping() => m_sleeping;

    public void Message(MessageHud.MessageType type, string msg)
    {
        m_lastMessage = msg;
        System.Console.WriteLine("[mensaje " + type + "] " + msg);
    }

    /// <summary>Each press of W or S is a step along the camera's heading.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        float dir = ZInput.GetKeyDown(KeyCode.W) ? 1f : ZInput.GetKeyDown(KeyCode.S) ? -1f : 0f;
        if (dir == 0f) return;
        Vector3 f = Quaternion.Euler(0f, GameCamera.instance != null ? GameCamera.instance.m_yaw : 0f, 0f) * Vector3.forward;
        transform.position = transform.position + f * (dir * m_stepLength);
    }

    /// <summary>The body turns to where the camera looks.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LateUpdate()
    {
        if (GameCamera.instance != null) transform.rotation = Quaternion.Euler(0f, GameCamera.instance.m_yaw, 0f);
    }
}

public sealed class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
    public Camera m_camera;
    public float m_yaw, m_pitch = 10f, m_height = 1.8f;

    private void Awake() { instance = this; m_camera = GetComponent<Camera>(); }

    /// <summary>Eye height over the player, looking along yaw and pitch.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LateUpdate()
    {
        Player p = Player.m_localPlayer;
        if (p != null) transform.position = p.transform.position + Vector3.up * m_height;
        transform.rotation = Quaternion.Euler(m_pitch, m_yaw, 0f);
    }
}

public sealed class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    public Light m_dirLight;
    private void Awake() { instance = this; m_dirLight = GetComponent<Light>(); }
}

/// <summary>The game's graphics settings: shadow quality sets the engine's shadow distance.</summary>
public static class GraphicsSettingsManager
{
    public static event Action GraphicsSettingsChanged;

    public static void ApplyShadowQuality(int level)
    {
        QualitySettings.shadowDistance = level <= 0 ? 80f : level == 1 ? 120f : 150f;
        GraphicsSettingsChanged?.Invoke();
    }
}

public sealed class LightLod : MonoBehaviour
{
    public static readonly List<LightLod> m_lights = new List<LightLod>();
    public static int m_lightLimit = -1, m_shadowLimit = -1;
    public Light m_light;
    /// <summary>
    /// This stub only adds and removes lights from the list; the game's LightLod also fades each
    /// light and its shadows by distance to the camera.
    /// </summary>
    private void Awake() { m_light = GetComponent<Light>(); m_lights.Add(this); }
    private void OnDestroy() => m_lights.Remove(this);
}

public sealed class Piece : MonoBehaviour { }

public interface IMonoUpdater
{
    void CustomFixedUpdate(float deltaTime);
    void CustomUpdate(float deltaTime, float time);
    void CustomLateUpdate(float deltaTime);
}

public interface IUpdateAI { bool UpdateAI(float deltaTime); }

/// <summary>Building piece: its health picks which of its parts shows.</summary>
public sealed class WearNTear : MonoBehaviour, IMonoUpdater
{
    private static readonly List<WearNTear> s_all = new List<WearNTear>();
    public GameObject m_new, m_worn, m_broken, m_wet, m_snow, m_snowWorn, m_snowBroken;
    public GameObject[] m_fragmentRoots;
    public float m_health = 100f, m_healthNow = 100f;

    public static List<WearNTear> GetAllInstances() => s_all;
    private void Awake() { s_all.Add(this); MonoUpdaters.s_updaters.Add(this); }
    private void OnDestroy() { s_all.Remove(this); MonoUpdaters.s_updaters.Remove(this); }

    public void CustomFixedUpdate(float deltaTime) { }
    public void CustomUpdate(float deltaTime, float time)
    {
        float share = m_healthNow / m_health;
        SetPart(m_new, share > 0.75f);
        SetPart(m_worn, share > 0.25f && share <= 0.75f);
        SetPart(m_broken, share <= 0.25f);
    }
    public void CustomLateUpdate(float deltaTime) { }
    private static void SetPart(GameObject part, bool on) { if (part != null && part.activeSelf != on) part.SetActive(on); }
}

/// <summary>The game's batched updaters, each batch timed under its profile scope.</summary>
public static class MonoUpdatersExtra
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void UpdateAI(List<IUpdateAI> container, float deltaTime, string profileScope)
    { foreach (IUpdateAI ai in container.ToArray()) ai.UpdateAI(deltaTime); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void CustomFixedUpdate(List<IMonoUpdater> container, float deltaTime, string profileScope)
    { foreach (IMonoUpdater u in container.ToArray()) u.CustomFixedUpdate(deltaTime); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void CustomUpdate(List<IMonoUpdater> container, float deltaTime, float time, string profileScope)
    { foreach (IMonoUpdater u in container.ToArray()) u.CustomUpdate(deltaTime, time); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void CustomLateUpdate(List<IMonoUpdater> container, float deltaTime, string profileScope)
    { foreach (IMonoUpdater u in container.ToArray()) u.CustomLateUpdate(deltaTime); }
}

public sealed class MonoUpdaters : MonoBehaviour
{
    public static readonly List<IMonoUpdater> s_updaters = new List<IMonoUpdater>();
    public static readonly List<IUpdateAI> s_ai = new List<IUpdateAI>();

    private void Update()
    {
        // The fixed-step batches run here once per rendered frame with Time.deltaTime, where the
        // game runs them from FixedUpdate at the fixed step.
        MonoUpdatersExtra.CustomFixedUpdate(s_updaters, Time.deltaTime, "MonoUpdaters.FixedUpdate.MonoUpdaters");
        MonoUpdatersExtra.UpdateAI(s_ai, Time.deltaTime, "MonoUpdaters.FixedUpdate.UpdateAI");
        MonoUpdatersExtra.CustomUpdate(s_updaters, Time.deltaTime, Time.time, "MonoUpdaters.Update.CustomUpdate");
    }

    private void LateUpdate() => MonoUpdatersExtra.CustomLateUpdate(s_updaters, Time.deltaTime, "MonoUpdaters.LateUpdate.CustomLateUpdate");
}

/// <summary>The game's periodic clean-up: unloads what is unused and collects the managed heap.</summary>
public sealed class Game : MonoBehaviour
{
    public static Game instance;
    public float m_collectResourcesInterval = 3600f;
    public int m_collections;
    private float m_lastCollect;

    private void Awake() { instance = this; m_lastCollect = Time.time; }

    private void Update()
    {
        if (Time.time - m_lastCollect < m_collectResourcesInterval) return;
        m_lastCollect = Time.time;
        CollectResourcesCheckPeriodic();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CollectResourcesCheckPeriodic() => CollectResources();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CollectResources()
    {
        // This stub collects only the managed heap; the game's CollectResources also unloads
        // unused Unity assets.
        GC.Collect();
        GC.WaitForPendingFinalizers();
        m_collections++;
        System.Console.WriteLine("[juego] limpieza de recursos n.º " + m_collections);
    }
}

public sealed class ZNet : MonoBehaviour
{
    public static ZNet instance;
    private void Awake() => instance = this;
}

public struct Vector2s : IEquatable<Vector2s>
{
    public short x, y;
    public Vector2s(int x, int y) { this.x = (short)x; this.y = (short)y; }
    public bool Equals(Vector2s o) => o.x == x && o.y == y;
    public override bool Equals(object o) => o is Vector2s v && Equals(v);
    public override int GetHashCode() => x * 31 + y;
}

public sealed class ZDO
{
    public enum ObjectType : sbyte { Default, Prioritized, Solid, Terrain }
    public Vector3 m_position;
    public string m_prefab;
    public ObjectType Type;
    public Vector2s GetSector() => ZoneSystem.GetZone(m_position);
}

public sealed class ZoneSystem : MonoBehaviour
{
    public const float ZoneSize = 64f;
    public static ZoneSystem instance;
    public int m_activeArea = 1;
    public readonly HashSet<Vector2s> m_loadedZones = new HashSet<Vector2s>();

    private void Awake() => instance = this;
    public static Vector2s GetZone(Vector3 p) => new Vector2s(Mathf.FloorToInt((p.x + ZoneSize / 2f) / ZoneSize), Mathf.FloorToInt((p.z + ZoneSize / 2f) / ZoneSize));

    /// <summary>The zones around the player are loaded.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        if (Player.m_localPlayer == null) return;
        Vector2s c = GetZone(Player.m_localPlayer.transform.position);
        for (int x = -m_activeArea; x <= m_activeArea; x++)
            for (int y = -m_activeArea; y <= m_activeArea; y++) m_loadedZones.Add(new Vector2s(c.x + x, c.y + y));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsZoneReadyForType(Vector2s zoneID, ZDO.ObjectType type) => m_loadedZones.Contains(zoneID);
}

/// <summary>Creates the objects waiting in m_tempCurrentObjects2 from their prefabs, nearest first.</summary>
public sealed class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public int m_maxCreatedPerFrame = 10;
    public bool m_loading;
    public readonly List<GameObject> m_prefabs = new List<GameObject>();
    public readonly Dictionary<ZDO, GameObject> m_instances = new Dictionary<ZDO, GameObject>();
    public readonly List<ZDO> m_tempCurrentObjects2 = new List<ZDO>();

    private void Awake() => instance = this;
    public bool InLoadingScreen() => m_loading;
    private void Update() => CreateDestroyObjects();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CreateDestroyObjects()
    {
        int created = 0;
        CreateObjectsSorted(m_tempCurrentObjects2, m_maxCreatedPerFrame, ref created);
    }

    /// <summary>Up to 1 % of what is pending, never under the per-frame minimum, zone by zone as they are ready.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CreateObjectsSorted(List<ZDO> currentNearObjects, int maxCreatedPerFrame, ref int created)
    {
        int quota = Math.Max(currentNearObjects.Count / 100, maxCreatedPerFrame);
        Vector3 from = Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : Vector3.zero;
        currentNearObjects.Sort((a, b) => Vector3.Distance(a.m_position, from).CompareTo(Vector3.Distance(b.m_position, from)));
        for (int i = 0; i < currentNearObjects.Count && created < quota;)
        {
            ZDO zdo = currentNearObjects[i];
            if (!ZoneSystem.instance.IsZoneReadyForType(zdo.GetSector(), zdo.Type)) { i++; continue; }
            currentNearObjects.RemoveAt(i);
            if (CreateObject(zdo) != null) created++;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public GameObject CreateObject(ZDO zdo)
    {
        GameObject prefab = m_prefabs.FirstOrDefault(p => p.name == zdo.m_prefab);
        if (prefab == null) return null;
        GameObject go = Instantiate(prefab);
        go.name = prefab.name + "(Clone)";
        go.transform.position = zdo.m_position;
        go.SetActive(true);
        m_instances[zdo] = go;
        return go;
    }
}

public sealed class Localize : MonoBehaviour { }

public sealed class UIGamePad : MonoBehaviour { public GameObject m_hint; }

public sealed class UITooltip : MonoBehaviour
{
    public string m_topic, m_text;
    public void Set(string topic, string text, RectTransform anchor = null, Vector2 fixedPosition = default) { m_topic = topic; m_text = text; }
}

public sealed class SettingsTooltip : MonoBehaviour
{
    public enum Alignment { Left, Right }
    public GameObject m_tooltip;
    public RectTransform m_canvas;
    public float m_showDelay = 0.5f;
    public float m_space = 10f;
    public Alignment m_tooltipAlignment;
    public string m_header, m_text, m_textIdSwitch, m_textIdPlayStation, m_textIdXbox;
    public UnityEngine.UI.Selectable m_selectableOverride;
    public RectTransform m_positionOverride;
    public void SetTexts(string header, string text) { m_header = header; m_text = text; }
}
