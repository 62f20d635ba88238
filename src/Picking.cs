/*
 * Sends harvested items into the local player's inventory by several routes. For Pickable, an
 * RPC_Pick prefix and finalizer bracket a flag during which Drop adds the prefab straight to the
 * inventory when it fits. ItemDrops that wake within Window seconds of a recorded pick are also
 * queued in Pending, and Picking.Update, called each frame from Plugin, picks them up once this
 * client owns them and they lie near LastPickPos. Extractors does the same for Beehive and
 * SapCollector by capturing every ItemDrop created during RPC_Extract. Ownership claims the
 * network object before Interact when another peer owns it.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace GatherTweaks
{
    // Pickables (berries, mushrooms, stones...).
    [HarmonyPatch]
    internal static class Picking
    {
        /// <summary>
        /// Starts at -100, so at startup the time since the last pick exceeds both Window and
        /// Slowdown's 1.5 seconds.
        /// </summary>
        internal static float LastPickTime = -100f;

        /// <summary>
        /// Seconds after the last pick during which new drops are queued and kept pending.
        /// </summary>
        private const float Window = 2.5f;
        /// <summary>
        /// Largest distance, in world units, between a pending drop and LastPickPos.
        /// </summary>
        private const float Radius = 3f;

        internal static Vector3 LastPickPos;

        /// <summary>
        /// True only while an RPC_Pick sent by this client is running.
        /// </summary>
        private static bool _myPick;
        private static readonly List<ItemDrop> Pending = new List<ItemDrop>();
        /// <summary>
        /// Looked up once by reflection and invoked on drops this client doesn't own yet.
        /// </summary>
        private static readonly System.Reflection.MethodInfo RequestOwn =
            AccessTools.Method(typeof(ItemDrop), "RequestOwn");

        [HarmonyPostfix, HarmonyPatch(typeof(Pickable), "Interact")]
        private static void Interacted(Pickable __instance, Humanoid character, bool __result)
        {
            // Only successful interactions by the local player count; __result is Interact's
            // return value.
            if (!__result || character == null || character != Player.m_localPlayer) return;
            LastPickTime = Time.time;
            LastPickPos = __instance.transform.position;
            Plugin.Debug("[pick] " + __instance.name);
        }

        [HarmonyPatch(typeof(Pickable), "RPC_Pick")]
        [HarmonyPrefix]
        private static void PickStart(long sender)
        {
            // Comparing the sender with ZNet.GetUID leaves picks requested by other peers to drop
            // normally.
            _myPick = Plugin.DirectToInventory.Value &&
                      Player.m_localPlayer != null && sender == ZNet.GetUID();
        }

        [HarmonyPatch(typeof(Pickable), "RPC_Pick")]
        [HarmonyFinalizer]
        private static void PickEnd()
        {
            // As a finalizer, this runs even if RPC_Pick throws, so the flag can't outlive the
            // call.
            _myPick = false;
        }

        [HarmonyPrefix, HarmonyPatch(typeof(Pickable), "Drop")]
        private static bool Drop(GameObject prefab, int stack)
        {
            if (!_myPick || prefab == null || stack <= 0) return true;
            Player player = Player.m_localPlayer;
            Inventory inv = player != null ? player.GetInventory() : null;
            // If the stack doesn't fit or there is no inventory, returning true lets the game drop
            // the item on the ground.
            if (inv == null || !inv.CanAddItem(prefab, stack))
            {
                Plugin.Debug("[pick] inventory full, dropping " + prefab.name + " x" + stack);
                return true;
            }
            inv.AddItem(prefab, stack);
            ItemDrop proto = prefab.GetComponent<ItemDrop>();
            if (proto != null)
                player.Message(MessageHud.MessageType.Center,
                    "$msg_added " + proto.m_itemData.m_shared.m_name, stack, proto.m_itemData.GetIcon());
            Plugin.Debug("[pick] to inventory (direct): " + prefab.name + " x" + stack);
            // Skipping the original prevents a world drop, so the item isn't given twice.
            return false;
        }

        [HarmonyPostfix, HarmonyPatch(typeof(ItemDrop), "Awake")]
        private static void Spawned(ItemDrop __instance)
        {
            // Drops created during an extraction go to Extractors and skip the pending list.
            if (Extractors.Capture(__instance)) return;
            // Example: a pick at 50.0 queues a drop that wakes at 52.0, but not one that wakes at
            // 53.0.
            if (!Plugin.DirectToInventory.Value || Time.time - LastPickTime > Window) return;
            Pending.Add(__instance);
            Plugin.Debug("[pick] drop seen: " + __instance.name);
        }

        internal static void Update()
        {
            if (Pending.Count == 0) return;
            Player player = Player.m_localPlayer;
            // Computed once per call; a new pick moves LastPickTime and reopens the window for
            // everything pending.
            bool expired = Time.time - LastPickTime > Window;
            // Walking backwards lets RemoveAt drop entries without skipping any.
            for (int i = Pending.Count - 1; i >= 0; i--)
            {
                ItemDrop d = Pending[i];
                // Destroyed Unity objects compare equal to null and are removed; without a player,
                // every entry is discarded.
                if (d == null || player == null)
                {
                    Pending.RemoveAt(i);
                    continue;
                }
                if (expired)
                {
                    ZNetView z = d.GetComponent<ZNetView>();
                    Plugin.Debug("[pick] gave up on " + d.name + " (owner " +
                                 (z != null && z.IsValid() && z.IsOwner()) + ")");
                    Pending.RemoveAt(i);
                    continue;
                }
                // Drops farther than Radius from the last pick position are treated as unrelated
                // and discarded.
                if (Vector3.Distance(d.transform.position, LastPickPos) > Radius)
                {
                    Plugin.Debug("[pick] ignored drop too far: " + d.name);
                    Pending.RemoveAt(i);
                    continue;
                }
                ZNetView nview = d.GetComponent<ZNetView>();
                // Not owned yet: ownership is requested and the entry stays queued, so later
                // frames retry until it is owned or the window expires.
                if (nview != null && nview.IsValid() && !nview.IsOwner()) { RequestOwn.Invoke(d, null); continue; }
                string what = d.m_itemData != null ? d.m_itemData.m_shared.m_name : d.name;
                // A failed pickup, such as when the inventory is full, keeps the entry for a retry
                // until the window expires.
                if (player.Pickup(d.gameObject, false, false))
                {
                    Plugin.Debug("[pick] to inventory: " + what);
                    Pending.RemoveAt(i);
                }
            }
        }
    }

    // Beehives, sap collectors... They extract by RPC, not by picking.
    [HarmonyPatch]
    internal static class Extractors
    {
        /// <summary>
        /// True only between the RPC_Extract prefix and finalizer of an extraction this client
        /// requested.
        /// </summary>
        private static bool _capturing;
        private static readonly List<ItemDrop> Caught = new List<ItemDrop>();

        /// <summary>
        /// Returning true tells Picking.Spawned that the drop has been taken and must not be
        /// queued.
        /// </summary>
        internal static bool Capture(ItemDrop d)
        {
            if (!_capturing) return false;
            Caught.Add(d);
            return true;
        }

        private static void Start(long caller, Component source)
        {
            // Clearing first keeps drops from an earlier extraction out of this one.
            Caught.Clear();
            _capturing = Plugin.DirectToInventory.Value &&
                         Player.m_localPlayer != null && caller == ZNet.GetUID();
        }

        private static void Finish(string what)
        {
            // Extractions started by other peers leave their drops on the ground.
            if (!_capturing) return;
            _capturing = false;
            Player me = Player.m_localPlayer;
            foreach (ItemDrop d in Caught)
            {
                if (d == null || me == null) continue;
                string info = d.m_itemData.m_shared.m_name + " x" + d.m_itemData.m_stack;
                // Pickup picks it up and destroys the physical object: no floating leftover.
                if (me.Pickup(d.gameObject, false, false))
                    Plugin.Debug("[" + what + "] to inventory (direct): " + info);
                else
                    Plugin.Debug("[" + what + "] didn't fit, left on the ground: " + info);
            }
            // Cleared afterwards so captured objects aren't kept referenced.
            Caught.Clear();
        }

        /// <summary>
        /// Using a hive or collector counts as a pick, which opens the Pending window and
        /// Slowdown's Picking mode.
        /// </summary>
        private static void Interacted(Component c, Humanoid user)
        {
            if (user == null || user != Player.m_localPlayer || !Plugin.DirectToInventory.Value) return;
            Picking.LastPickTime = Time.time;
            Picking.LastPickPos = c.transform.position;
        }

        [HarmonyPostfix, HarmonyPatch(typeof(Beehive), "Interact")]
        private static void HiveUsed(Beehive __instance, Humanoid character) { Interacted(__instance, character); }

        [HarmonyPatch(typeof(Beehive), "RPC_Extract")]
        [HarmonyPrefix]
        private static void HiveStart(Beehive __instance, long caller) { Start(caller, __instance); }

        [HarmonyPatch(typeof(Beehive), "RPC_Extract")]
        [HarmonyFinalizer]
        private static void HiveEnd() { Finish("beehive"); }

        [HarmonyPatch(typeof(SapCollector), "Interact")]
        [HarmonyPostfix]
        private static void SapUsed(SapCollector __instance, Humanoid character) { Interacted(__instance, character); }

        [HarmonyPatch(typeof(SapCollector), "RPC_Extract")]
        [HarmonyPrefix]
        private static void SapStart(SapCollector __instance, long caller) { Start(caller, __instance); }

        [HarmonyPatch(typeof(SapCollector), "RPC_Extract")]
        [HarmonyFinalizer]
        private static void SapEnd() { Finish("sap"); }
    }

    // If the harvest happens in another player's game, we take the ownership
    // so the reward comes to us.
    [HarmonyPatch]
    internal static class Ownership
    {
        /// <summary>
        /// Claims ownership only for the local player's interactions with valid objects owned by
        /// another peer, so the harvest runs in this client's game.
        /// </summary>
        private static void Take(ZNetView nview, Humanoid user, string what)
        {
            if (!Plugin.DirectToInventory.Value || user == null || user != Player.m_localPlayer) return;
            if (nview == null || !nview.IsValid() || nview.IsOwner()) return;
            nview.ClaimOwnership();
            Plugin.Debug("[" + what + "] took it over from another player's game, so it goes straight to you");
        }

        /// <summary>
        /// Priority.High is above Harmony's default Priority.Normal, so ownership is claimed ahead of
        /// default-priority prefixes and before the game's Interact runs.
        /// </summary>
        [HarmonyPatch(typeof(Pickable), "Interact")]
        [HarmonyPrefix, HarmonyPriority(Priority.High)]
        private static void Pick(Humanoid character, ZNetView ___m_nview) { Take(___m_nview, character, "pick"); }

        [HarmonyPatch(typeof(Beehive), "Interact")]
        [HarmonyPrefix, HarmonyPriority(Priority.High)]
        private static void Hive(Humanoid character, ZNetView ___m_nview) { Take(___m_nview, character, "beehive"); }

        [HarmonyPatch(typeof(SapCollector), "Interact")]
        [HarmonyPrefix, HarmonyPriority(Priority.High)]
        private static void Sap(Humanoid character, ZNetView ___m_nview) { Take(___m_nview, character, "sap"); }
    }
}
