/*
 * Harmony patches that change the local player's movement and tree felling, each switched by a
 * config entry in Plugin. Slowdown's prefix on InMinorActionSlowdown forces false while Running
 * reports a weapon or tool switch, or according to NoSlowdown, with the Picking mode limited to
 * 1.5 seconds after Picking.LastPickTime. Running shares the static _inRun flag between its
 * CheckRun prefix and finalizer, so that only ClearActionQueue calls made inside CheckRun keep
 * their equip and unequip entries. Trees replaces the hit direction before a tree takes damage.
 */
using System.Collections;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace GatherTweaks
{
    /// <summary>
    /// Read by Slowdown.NoSlow: Off keeps the game's result, Picking suppresses the slowdown only
    /// shortly after a pick, and AllActions always suppresses it for the local player.
    /// </summary>
    public enum SlowdownMode { Off, Picking, AllActions }

    // Short actions (picking berries...) slowed you down. Vanilla decides it in one place:
    // Player.InMinorActionSlowdown().
    [HarmonyPatch]
    internal static class Slowdown
    {
        [HarmonyPatch(typeof(Player), "InMinorActionSlowdown")]
        [HarmonyPrefix]
        private static bool NoSlow(Player __instance, ref bool __result)
        {
            // Returning true lets the game's own method decide, so other players' instances are
            // untouched.
            if (__instance != Player.m_localPlayer) return true;
            // The switch check comes before the mode check, so SwitchWhileRunning works even when
            // NoSlowdown is Off.
            if (Running.Switching(__instance)) { __result = false; return false; }
            SlowdownMode mode = Plugin.NoSlowdown.Value;
            if (mode == SlowdownMode.Off) return true;
            // Example: a pick at time 10.0 suppresses the slowdown at 11.2 (1.2 ≤ 1.5), but at
            // 11.6 the original runs; with no pick yet, LastPickTime is -100 and the original
            // runs.
            if (mode == SlowdownMode.Picking && Time.time - Picking.LastPickTime > 1.5f) return true;
            __result = false;
            return false;
        }
    }

    // OFF by default. The game cancels your weapon/tool switch when you run.
    // With this on, we keep the switch going and you don't stop running either.
    [HarmonyPatch]
    internal static class Running
    {
        private static readonly FieldInfo QueueField = AccessTools.Field(typeof(Player), "m_actionQueue");
        /// <summary>
        /// Cached from the first action object passed in and reused for every later action.
        /// </summary>
        private static FieldInfo _typeField;
        private static bool _inRun;
        private static float _switchUntil;
        private const int Equip = 0, Unequip = 1;
        /// <summary>
        /// Seconds that Switching keeps returning true after it last saw a switch at the head of
        /// the queue.
        /// </summary>
        private const float AnimTail = 1.2f;

        private static int TypeOf(object action)
        {
            if (_typeField == null) _typeField = AccessTools.Field(action.GetType(), "m_type");
            return System.Convert.ToInt32(_typeField.GetValue(action));
        }

        private static bool IsSwitch(object action)
        {
            int t = TypeOf(action);
            return t == Equip || t == Unequip;
        }

        internal static bool Switching(Player p)
        {
            if (!Plugin.SwitchWhileRunning.Value || p == null) return false;
            IList q = QueueField != null ? QueueField.GetValue(p) as IList : null;
            // Example: a switch seen at 20.0 keeps Switching true until 21.2, covering the
            // animation after the action leaves the queue.
            if (q != null && q.Count > 0 && IsSwitch(q[0])) { _switchUntil = Time.time + AnimTail; return true; }
            return Time.time < _switchUntil;
        }

        [HarmonyPatch(typeof(Player), "CheckRun")]
        [HarmonyPrefix]
        private static void RunStart(Player __instance)
        {
            // The finalizer clears the flag even if CheckRun throws, so it never stays set outside
            // CheckRun.
            _inRun = __instance == Player.m_localPlayer && Plugin.SwitchWhileRunning.Value;
        }

        [HarmonyPatch(typeof(Player), "CheckRun")]
        [HarmonyFinalizer]
        private static void RunEnd() { _inRun = false; }

        [HarmonyPatch(typeof(Player), "ClearActionQueue")]
        [HarmonyPrefix]
        private static bool KeepSwitch(Player __instance)
        {
            if (!_inRun || QueueField == null) return true;
            IList queue = QueueField.GetValue(__instance) as IList;
            // An empty queue has nothing to clear; the original is still skipped.
            if (queue == null || queue.Count == 0) return false;
            // Walking backwards keeps RemoveAt from shifting entries not yet visited; only
            // non-switch actions are removed, and skipping the original keeps the switches queued.
            for (int i = queue.Count - 1; i >= 0; i--)
                if (!IsSwitch(queue[i])) queue.RemoveAt(i);
            return false;
        }
    }

    // Tree felling: the hit direction decides where the tree falls.
    // We set it to the camera direction, flattened and scaled by the push.
    [HarmonyPatch]
    internal static class Trees
    {
        [HarmonyPatch(typeof(TreeBase), "Damage"), HarmonyPrefix]
        private static void Aim(HitData hit)
        {
            if (!Plugin.TreeFallsWhereYouLook.Value || hit == null ||
                Player.m_localPlayer == null || GameCamera.instance == null) return;
            if (hit.GetAttacker() != Player.m_localPlayer) return;
            Vector3 f = GameCamera.instance.transform.forward;
            f.y = 0f;
            // A camera looking almost straight up or down flattens to a very short vector; below
            // length 0.1, the game's own direction is kept.
            if (f.sqrMagnitude < 0.01f) return;
            // Example: with FallPush 3, the direction becomes a horizontal vector of length 3.
            hit.m_dir = f.normalized * Plugin.TreeFallPush.Value;
        }
    }
}
