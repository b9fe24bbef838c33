/*
 * Load's order matters. Log is set first so every later step can log, and the settings are bound
 * before anything reads them. The behaviour type is registered before it is added, and Harmony
 * patching comes last. Log, Instance and the settings are static, so other classes reach them
 * through Plugin, and all are null until Load runs.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using Il2CppInterop.Runtime.Injection;

namespace HeadHunter2;

/// <summary>The plug-in the loader starts: binds the settings, opens the own log, adds the behaviour and applies the patches.</summary>
[BepInPlugin(GUID, "HeadHunter2", "2.3.2")]
public class Plugin : BasePlugin
{
    /// <summary>
    /// Serves as the BepInPlugin id, which names the config file GUID.cfg, and also as the Harmony
    /// instance id.
    /// </summary>
    public const string GUID = "com.ixrara.headhunter2";

    /// <summary>
    /// The new modifier hides BasePlugin's instance Log with a static copy, so static code such as
    /// Bake can log without holding a plug-in reference.
    /// </summary>
    internal static new ManualLogSource Log;
    internal static HeadHunter2Behaviour Instance;

    /// <summary>
    /// Bound in Load. Each entry's Value holds the setting read from the config file, or its
    /// default when the file has none.
    /// </summary>
    internal static ConfigEntry<bool> Enabled, FaceSafeMaterial, LowMemory, Drawer, FpsLog, HeadLogEnabled, HeadLogLevel,
        HairTuner, PortraitExport, ChainDiag, BoneBind, ProfileHeads, GenerateAllPlayers, RosterLog;
    internal static ConfigEntry<int> MaxFaceSize, MaxHeadsPerMatch, SpawnsPerScan;
    internal static ConfigEntry<string> DrawerLayout, HairNoCompressUids;
    internal static ConfigEntry<float> SettleSeconds;

    public override void Load()
    {
        Log = base.Log;
        Enabled = Config.Bind("General", "Enabled", true, "Attach pack heads to match players.");
        MaxHeadsPerMatch = Config.Bind("General", "MaxHeadsPerMatch", 40, "Most heads attached in one match.");
        SpawnsPerScan = Config.Bind("General", "SpawnsPerScan", 6, "Heads spawned per scan (0 = no limit).");
        SettleSeconds = Config.Bind("General", "SettleSeconds", 1f, "Seconds between the settle re-scans after a match appears or a substitution.");
        BoneBind = Config.Bind("General", "BoneBind", true, "Bind heads straight to the rig's head/neck bones when the face has them.");
        FaceSafeMaterial = Config.Bind("Materials", "FaceSafeMaterial", true, "Force a non-metal, no-reflection face material.");
        LowMemory = Config.Bind("Materials", "LowMemory", false, "Cap face textures at MaxFaceSize and skip the extra maps.");
        MaxFaceSize = Config.Bind("Materials", "MaxFaceSize", 512, "Largest face texture side in LowMemory mode.");
        HairNoCompressUids = Config.Bind("Materials", "HairNoCompressUids", "", "Comma-separated uids whose hair atlas is not compressed.");
        HairTuner = Config.Bind("Materials", "HairTuner", false, "Show the live hair tuner panel.");
        Drawer = Config.Bind("Drawer", "Drawer", true, "Show the HEADS drawer.");
        DrawerLayout = Config.Bind("Drawer", "DrawerLayout", "tray", "Drawer layout: tray, rail, card or full.");
        PortraitExport = Config.Bind("Drawer", "PortraitExport", false, "Export a portrait of a regenerated head.");
        ProfileHeads = Config.Bind("Profile", "ProfileHeads", true, "Request heads for newgens whose profile is opened.");
        GenerateAllPlayers = Config.Bind("Profile", "GenerateAllPlayers", false, "Request heads for every player, not only newgens.");
        HeadLogEnabled = Config.Bind("Logging", "HeadLogEnabled", true, "Write BepInEx/HeadHunter2.log.");
        HeadLogLevel = Config.Bind("Logging", "HeadLogLevel", false, "Also write Info and Debug lines to that log.");
        FpsLog = Config.Bind("Logging", "FpsLog", false, "Log the frame rate every 10 seconds.");
        ChainDiag = Config.Bind("Logging", "ChainDiag", false, "Log chain and rig identity diagnostics.");
        RosterLog = Config.Bind("Logging", "RosterLog", false, "Log the match roster once per match.");

        HeadLog.Attach();
        // A managed MonoBehaviour must be injected into the IL2CPP runtime before AddComponent can
        // create it, so these two lines cannot swap.
        ClassInjector.RegisterTypeInIl2Cpp<HeadHunter2Behaviour>();
        Instance = AddComponent<HeadHunter2Behaviour>();
        // Applies every Harmony patch class in this assembly. Because it runs last, a patch that
        // fires at once already finds Instance and the settings set.
        new Harmony(GUID).PatchAll(typeof(Plugin).Assembly);
        // This version text and the one in BepInPlugin are separate literals.
        Log.LogInfo("[hh2] HeadHunter2 2.3.2 loaded");
    }
}
