// Plain stand-in for the survival game's own classes that src/ patches and calls: only those
// members, and the few the host (example/, tests/) needs to play the game's part. It is not the
// game. Each method that src/ patches is NoInlining, so the JIT can't inline it past its patch.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class ZNet
{
    // This game's network id; other players' games have other ids.
    public static long m_uid = 1;

    public static long GetUID() => m_uid;
}

public class ZNetView : MonoBehaviour
{
    public long m_owner = ZNet.GetUID();

    public bool IsValid() => this != null;
    public bool IsOwner() => m_owner == ZNet.GetUID();
    public void ClaimOwnership() { m_owner = ZNet.GetUID(); }
}

public class MessageHud
{
    public enum MessageType { Center }
}

public class Character : MonoBehaviour { }

public class Humanoid : Character { }

public class MinorAction
{
    public enum ActionType { Equip, Unequip, Reload }

    public ActionType m_type;
    public float m_duration = 1f;
    public float m_time;
}

public class Player : Humanoid
{
    public static Player m_localPlayer;

    // Short actions, done one after another from the front.
    public List<MinorAction> m_actionQueue = new List<MinorAction>();
    private readonly Inventory m_inventory = new Inventory(8);

    public Inventory GetInventory() => m_inventory;

    private void Update()
    {
        if (m_actionQueue.Count == 0) return;
        MinorAction action = m_actionQueue[0];
        action.m_time += Time.deltaTime;
        if (action.m_time >= action.m_duration) m_actionQueue.RemoveAt(0);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool InMinorActionSlowdown() => m_actionQueue.Count > 0;

    // Called when the player runs: running cancels short actions.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CheckRun() { ClearActionQueue(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ClearActionQueue() { m_actionQueue.Clear(); }

    public void Message(MessageHud.MessageType type, string msg, int amount, Sprite icon)
    {
        Console.WriteLine("[" + type + "] " + msg + " x" + amount);
    }

    // Only the drop's owner can pick it up; it is destroyed once it is in the inventory.
    public bool Pickup(GameObject go, bool autoequip, bool autoPickupDelay)
    {
        int stack = go.GetComponent<ItemDrop>().m_itemData.m_stack;
        if (!go.GetComponent<ZNetView>().IsOwner() || !m_inventory.CanAddItem(go, stack)) return false;
        m_inventory.AddItem(go, stack);
        Destroy(go);
        return true;
    }
}

// Slots of one stack each, up to the item's stack size.
public class Inventory
{
    private readonly int m_slots;
    private readonly List<ItemDrop.ItemData> m_items = new List<ItemDrop.ItemData>();

    public Inventory(int slots) { m_slots = slots; }

    public List<ItemDrop.ItemData> GetAllItems() => m_items;

    public bool CanAddItem(GameObject prefab, int stack)
    {
        ItemDrop.ItemData.SharedData shared = prefab.GetComponent<ItemDrop>().m_itemData.m_shared;
        int room = (m_slots - m_items.Count) * shared.m_maxStackSize;
        foreach (ItemDrop.ItemData item in m_items)
            if (item.m_shared == shared) room += shared.m_maxStackSize - item.m_stack;
        return room >= stack;
    }

    public void AddItem(GameObject prefab, int stack)
    {
        ItemDrop.ItemData.SharedData shared = prefab.GetComponent<ItemDrop>().m_itemData.m_shared;
        foreach (ItemDrop.ItemData item in m_items)
        {
            if (item.m_shared != shared) continue;
            int n = Math.Min(stack, shared.m_maxStackSize - item.m_stack);
            item.m_stack += n;
            stack -= n;
        }
        for (; stack > 0; stack -= shared.m_maxStackSize)
            m_items.Add(new ItemDrop.ItemData { m_shared = shared, m_stack = Math.Min(stack, shared.m_maxStackSize) });
    }
}

public class ItemDrop : MonoBehaviour
{
    public class ItemData
    {
        public class SharedData
        {
            public string m_name;
            public int m_maxStackSize = 50;
            public Sprite m_icon = new Sprite();
        }

        public SharedData m_shared;
        public int m_stack = 1;

        public Sprite GetIcon() => m_shared.m_icon;
    }

    private static readonly Dictionary<string, GameObject> s_prefabs = new Dictionary<string, GameObject>();

    // Every drop spawned; the destroyed ones compare equal to null.
    public static readonly List<ItemDrop> s_instances = new List<ItemDrop>();

    public ItemData m_itemData;

    // The item of that name, made on first use; a prefab is inactive, so it is never awoken.
    public static GameObject Prefab(string name)
    {
        if (s_prefabs.TryGetValue(name, out GameObject prefab)) return prefab;
        prefab = new GameObject(name);
        prefab.SetActive(false);
        prefab.AddComponent<ItemDrop>().m_itemData = new ItemData { m_shared = new ItemData.SharedData { m_name = name } };
        return s_prefabs[name] = prefab;
    }

    // A drop of the prefab's item, lying at position and owned by that game.
    public static ItemDrop Spawn(GameObject prefab, int stack, Vector3 position, long owner)
    {
        GameObject go = new GameObject(prefab.name);
        go.transform.position = position;
        go.AddComponent<ZNetView>().m_owner = owner;
        ItemDrop drop = go.AddComponent<ItemDrop>();
        drop.m_itemData = new ItemData { m_shared = prefab.GetComponent<ItemDrop>().m_itemData.m_shared, m_stack = stack };
        return drop;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() { s_instances.Add(this); }

    // Asks the owner's game for the drop; here that game hands it over at once.
    private void RequestOwn() { GetComponent<ZNetView>().ClaimOwnership(); }
}

// What the player harvests: it holds an amount of one item.
public class Harvestable : MonoBehaviour
{
    protected ZNetView m_nview;
    public GameObject m_item;
    public int m_amount;

    protected void Awake() { m_nview = GetComponent<ZNetView>(); }

    // Empty: false; else the harvest is sent with this game's id.
    protected bool Use(Action<long> rpc)
    {
        if (m_amount <= 0) return false;
        rpc(ZNet.GetUID());
        return true;
    }

    // A beehive's or sap collector's extraction spawns what it holds as a drop beside it and empties it.
    protected void Extract()
    {
        ItemDrop.Spawn(m_item, m_amount, transform.position, ZNet.GetUID());
        m_amount = 0;
    }

    // One holding that amount of the item, where the player stands, owned by that game.
    public static T Place<T>(string item, int amount, long owner) where T : Harvestable, new()
    {
        GameObject go = new GameObject(typeof(T).Name);
        go.AddComponent<ZNetView>().m_owner = owner;
        T harvestable = go.AddComponent<T>();
        harvestable.m_item = ItemDrop.Prefab(item);
        harvestable.m_amount = amount;
        return harvestable;
    }
}

public class Pickable : Harvestable
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool repeat, bool alt) => Use(RPC_Pick);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_Pick(long sender)
    {
        Drop(m_item, 0, m_amount);
        m_amount = 0;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Drop(GameObject prefab, int offset, int stack)
    {
        ItemDrop.Spawn(prefab, stack, transform.position, ZNet.GetUID());
    }
}

public class Beehive : Harvestable
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool repeat, bool alt) => Use(RPC_Extract);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_Extract(long caller) { Extract(); }
}

public class SapCollector : Harvestable
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool repeat, bool alt) => Use(RPC_Extract);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_Extract(long caller) { Extract(); }
}

public class HitData
{
    public Vector3 m_dir;
    public Character m_attacker;

    public Character GetAttacker() => m_attacker;
}

public class TreeBase : MonoBehaviour
{
    public int m_health = 3;

    // Each hit takes one off; at none the tree falls, pushed along the hit's direction.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        if (--m_health == 0) Console.WriteLine("The tree falls, pushed along " + hit.m_dir);
    }
}

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
}
