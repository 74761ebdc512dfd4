// Small working replacement of the helper library FaintAnimeUtilities: its plug-in (key and cutscene settings).
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace FaintAnimeUtilities;

[BepInPlugin(GUID, "FaintAnimeUtilities", "1.0.0")]
public class FaintAnimeUtilitiesPlugin : BaseUnityPlugin
{
    public const string GUID = "com.Vellarix.FaintAnimeUtilities";
    // A press shorter than this is a tap, a longer one a hold.
    public const float HoldTime = 0.4f;

    public static KeyCode RevertKey => KeyCode.X;
    public static KeyCode UltimateKey => KeyCode.V;

    static ConfigFile fallbackConfig;
    static ConfigEntry<KeyCode> transformKey;
    static ConfigEntry<bool> fullCutscenes;
    static ManualLogSource log;

    // Usable before Awake (tests, a body built without the loader): bound then in a config of its own.
    public static ConfigEntry<KeyCode> TransformKey { get { if (transformKey == null) Bind(Fallback); return transformKey; } }
    public static ConfigEntry<bool> FullCutscenes { get { if (fullCutscenes == null) Bind(Fallback); return fullCutscenes; } }

    internal static ManualLogSource Log => log ?? (log = new ManualLogSource("FaintAnimeUtilities"));

    static ConfigFile Fallback => fallbackConfig ?? (fallbackConfig = new ConfigFile(Path.Combine(Path.GetTempPath(), GUID + ".cfg"), false));

    static void Bind(ConfigFile config)
    {
        transformKey = config.Bind("Controls", "Transform Key", KeyCode.F,
            "Tap to go up one form; hold to use your power-up (e.g. rage).");
        fullCutscenes = config.Bind("Cinematics", "Full Cutscenes", true,
            "Play the full transformation and power-up cutscenes (the first time in a run).");
    }

    void Awake()
    {
        log = Logger;
        Bind(Config);
        FormController.HookStats();
        Logger.LogInfo("FaintAnimeUtilities ready: transform key " + transformKey.Value + ", full cutscenes " + fullCutscenes.Value + ".");
    }
}
