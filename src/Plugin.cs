/*
 * BepInEx entry point: Awake binds the config entries read by the patch classes, then applies
 * every Harmony patch in the assembly, and Update forwards each frame to Picking.Update.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;

namespace GatherTweaks
{
    [BepInPlugin(GUID, NAME, VERSION)]
    public class Plugin : BaseUnityPlugin
    {
        public const string GUID = "dalvolin.GatherTweaks";
        public const string NAME = "Gather Tweaks";
        public const string VERSION = "1.2.0";

        /// <summary>
        /// Assigned in Awake and used by Debug and the load message.
        /// </summary>
        internal static ManualLogSource Log;

        internal static ConfigEntry<SlowdownMode> NoSlowdown;
        internal static ConfigEntry<bool> SwitchWhileRunning;
        internal static ConfigEntry<bool> DirectToInventory;
        internal static ConfigEntry<bool> TreeFallsWhereYouLook;
        internal static ConfigEntry<float> TreeFallPush;
        internal static ConfigEntry<bool> DetailedLog;

        private void Awake()
        {
            Log = Logger;

            // Defaults to Picking, so out of the box the slowdown is removed only shortly after a
            // pick.
            NoSlowdown = Config.Bind("1 - Movement", "NoSlowdown", SlowdownMode.Picking,
                "Removes the walk-speed slowdown of short actions. Picking = only when picking berries, " +
                "mushrooms, stones and the like. AllActions = also when equipping and other short actions. " +
                "Off = vanilla.");

            SwitchWhileRunning = Config.Bind("1 - Movement", "SwitchWhileRunning", false,
                "OFF by default. When on, you can switch weapons and tools while running: the game no " +
                "longer cancels the switch when you run, and you keep your running speed while it happens.");

            DirectToInventory = Config.Bind("2 - Picking", "DirectToInventory", true,
                "What you pick goes straight into your inventory. " +
                "If it doesn't fit, it drops on the ground as usual.");

            TreeFallsWhereYouLook = Config.Bind("3 - Trees", "FallWhereYouLook", true,
                "A tree you cut down falls in the direction your camera is facing.");
            // AcceptableValueRange keeps the value between 0.5 and 6; Trees.Aim uses it as the
            // length of the hit direction.
            TreeFallPush = Config.Bind("3 - Trees", "FallPush", 3f,
                new ConfigDescription(
                    "How hard the falling tree is pushed (vanilla is 1). Higher makes the direction more reliable.",
                    new AcceptableValueRange<float>(0.5f, 6f)));

            // Read on each Debug call, so the patches' detailed messages appear only while this is
            // on.
            DetailedLog = Config.Bind("9 - Debug", "DetailedLog", false, "Writes details to the BepInEx log.");

            // Patching comes after all entries are bound, because the patch methods read these
            // static fields when the game calls them.
            new Harmony(GUID).PatchAll(typeof(Plugin).Assembly);
            Log.LogInfo(NAME + " " + VERSION + " loaded");
        }

        private void Update()
        {
            // Drives the per-frame retries for pending picked drops.
            Picking.Update();
        }

        internal static void Debug(string msg)
        {
            if (DetailedLog.Value) Log.LogInfo(msg);
        }
    }
}
