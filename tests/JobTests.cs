/*
 * Checks the plug-in through xUnit facts that play the host. The static constructor removes any
 * old settings file and loads the plug-in once on the shared Host. Each test instance captures
 * console output, moves Time.time ahead and clears ground drops. It also makes a fresh local
 * player and camera and puts all six static settings back to the values the settings file is
 * checked for. Tests then place harvestables, queue minor actions and step frames with Frame.
 * Finally they read the inventory, the ground and the captured log.
 */
using System;
using System.IO;
using System.Linq;
using GatherTweaks;
using HarmonyLib;
using UnityEngine;
using Xunit;
using static MinorAction.ActionType;

// The plug-in is loaded once, as the start loads it; the game's state is made anew for each test.
// Time only moves forward, so what one test leaves in the plug-in's timers is long past in the next.
public class JobTests
{
    /// <summary>
    /// The same path the stub loader builds from the plug-in's GUID, so the tests read the file the
    /// plug-in wrote.
    /// </summary>
    private const string ConfigPath = "BepInEx/config/dalvolin.GatherTweaks.cfg";
    private const long OtherGame = 2;
    private static readonly GameObject Host = new GameObject("BepInEx");
    private readonly Player me;
    private readonly StringWriter output = new StringWriter();

    static JobTests()
    {
        // Deleting first means Bind finds no saved values, so the file holds exactly the defaults
        // written by this load.
        if (File.Exists(ConfigPath)) File.Delete(ConfigPath);
        Host.AddComponent<Plugin>();
    }

    public JobTests()
    {
        // xUnit makes a new instance per fact, so each test reads only its own output in this
        // writer.
        Console.SetOut(output);
        Time.time += 100f;
        // The drop list is static and outlives tests, so it is emptied here so that OnGround
        // counts only this test's drops.
        ItemDrop.s_instances.Clear();
        me = new GameObject("Player").AddComponent<Player>();
        Player.m_localPlayer = me;
        GameCamera.instance = new GameObject("Camera").AddComponent<GameCamera>();
        // The settings are static entries shared by every test, and several tests change them, so
        // each test starts from the same values.
        Plugin.NoSlowdown.Value = SlowdownMode.Picking;
        Plugin.SwitchWhileRunning.Value = false;
        Plugin.DirectToInventory.Value = true;
        Plugin.TreeFallsWhereYouLook.Value = true;
        Plugin.TreeFallPush.Value = 3f;
        Plugin.DetailedLog.Value = false;
    }

    /// <summary>
    /// One host frame of 0.1 s, updating the plug-in before the player, as the example's wait
    /// command does.
    /// </summary>
    private void Frame()
    {
        Time.deltaTime = 0.1f;
        Time.time += Time.deltaTime;
        Host.SendMessage("Update");
        me.gameObject.SendMessage("Update");
    }

    /// <summary>
    /// The pickable belongs to id 1, not OtherGame (2).
    /// </summary>
    private bool Pick(string item, int amount) => Harvestable.Place<Pickable>(item, amount, 1).Interact(me, false, false);

    private int Held(string item) => me.GetInventory().GetAllItems().Where(i => i.m_shared.m_name == item).Sum(i => i.m_stack);

    /// <summary>
    /// Destroyed drops compare equal to null and are skipped, so a drop taken up counts as gone.
    /// </summary>
    private static int OnGround(string item) => ItemDrop.s_instances.Where(d => d != null && d.name == item).Sum(d => d.m_itemData.m_stack);

    /// <summary>
    /// 8 stacks of 50 Wood. The tests rely on this leaving no room, since picks and extractions
    /// made afterwards are expected on the ground.
    /// </summary>
    private void FillInventory() => me.GetInventory().AddItem(ItemDrop.Prefab("Wood"), 8 * 50);

    private void Queue(params MinorAction.ActionType[] types) =>
        me.m_actionQueue.AddRange(types.Select(t => new MinorAction { m_type = t }));

    [Fact]
    public void LoadBindsTheSixSettingsAndPatchesTheGame()
    {
        string cfg = File.ReadAllText(ConfigPath);
        foreach (string s in new[] { "[1 - Movement]", "NoSlowdown = Picking", "SwitchWhileRunning = False",
                     "[2 - Picking]", "DirectToInventory = True", "[3 - Trees]", "FallWhereYouLook = True",
                     "FallPush = 3", "[9 - Debug]", "DetailedLog = False" })
            Assert.Contains(s, cfg);
        // Counts the methods patched under the plug-in's Harmony id.
        Assert.Equal(12, new Harmony(Plugin.GUID).GetPatchedMethods().Count());
    }

    [Fact]
    public void NoSlowdownLiftsTheSlowdownOfShortActions()
    {
        Queue(Reload);
        Plugin.NoSlowdown.Value = SlowdownMode.Off;
        Pick("Raspberries", 1);
        Assert.True(me.InMinorActionSlowdown());

        // The pick made just before lifts the slowdown of the queued Reload; 1.6 s later the
        // slowdown is back.
        Plugin.NoSlowdown.Value = SlowdownMode.Picking;
        Assert.False(me.InMinorActionSlowdown());
        Time.time += 1.6f;
        Assert.True(me.InMinorActionSlowdown());

        Plugin.NoSlowdown.Value = SlowdownMode.AllActions;
        Assert.False(me.InMinorActionSlowdown());
        // Another player's queued action stays slowed, so AllActions is checked to touch only the
        // local player.
        Player other = new GameObject("Other").AddComponent<Player>();
        other.m_actionQueue.Add(new MinorAction());
        Assert.True(other.InMinorActionSlowdown());
    }

    [Fact]
    public void SwitchWhileRunningKeepsTheSwitchAndTheSpeed()
    {
        Queue(Equip, Reload);
        me.CheckRun();
        // With the setting off, starting to run empties the queue.
        Assert.Empty(me.m_actionQueue);

        Plugin.SwitchWhileRunning.Value = true;
        Plugin.NoSlowdown.Value = SlowdownMode.Off;
        Queue(Reload, Equip, Reload, Unequip);
        me.CheckRun();
        // With the setting on, running drops the Reloads but keeps the equip changes in order.
        Assert.Equal(new[] { Equip, Unequip }, me.m_actionQueue.Select(a => a.m_type));
        Assert.False(me.InMinorActionSlowdown());

        me.m_actionQueue.Clear();
        Queue(Reload);
        // Still free at 1.1 s after CheckRun and slowed again at 1.3 s, so the lift ends between
        // the two.
        Time.time += 1.1f;
        Assert.False(me.InMinorActionSlowdown());
        Time.time += 0.2f;
        Assert.True(me.InMinorActionSlowdown());
    }

    [Fact]
    public void APickGoesToTheInventoryUnlessItCantOrIsntOurs()
    {
        Assert.True(Pick("Raspberries", 3));
        Assert.Equal(3, Held("Raspberries"));
        Assert.Equal(0, OnGround("Raspberries"));
        Assert.Contains("$msg_added Raspberries x3", output.ToString());

        // Invokes the private RPC with OtherGame as sender, so the pick counts as made by another
        // game and its items stay on the ground.
        AccessTools.Method(typeof(Pickable), "RPC_Pick").Invoke(Harvestable.Place<Pickable>("Thistle", 2, 1), new object[] { OtherGame });
        Assert.Equal(2, OnGround("Thistle"));

        Plugin.DirectToInventory.Value = false;
        Pick("Mushroom", 2);
        Assert.Equal(2, OnGround("Mushroom"));

        Plugin.DirectToInventory.Value = true;
        FillInventory();
        Pick("Blueberries", 4);
        Assert.Equal(4, OnGround("Blueberries"));
    }

    [Fact]
    public void AnotherGamesDropNearAPickIsOwnedThenPickedUp()
    {
        Pick("Raspberries", 1);
        // Stone lands 1 unit from the origin and Flint 4 units away. Only the near one is expected
        // to be taken.
        ItemDrop near = ItemDrop.Spawn(ItemDrop.Prefab("Stone"), 5, new Vector3(1f, 0f, 0f), OtherGame);
        ItemDrop.Spawn(ItemDrop.Prefab("Flint"), 5, new Vector3(4f, 0f, 0f), OtherGame);
        // The first frame only takes ownership of the near drop; the second picks it up.
        Frame();
        Assert.True(near.GetComponent<ZNetView>().IsOwner());
        Assert.Equal(0, Held("Stone"));
        Frame();
        Assert.Equal(5, Held("Stone"));
        Assert.Equal(5, OnGround("Flint"));

        // Not picked up within the window: given up, so it stays once there is room again.
        FillInventory();
        Pick("Raspberries", 1);
        ItemDrop.Spawn(ItemDrop.Prefab("Resin"), 2, new Vector3(), OtherGame);
        // 26 frames are 2.6 s with no room in the inventory. Once room is made, one more frame
        // still leaves the Resin, so it was given up earlier.
        for (int i = 0; i < 26; i++) Frame();
        me.GetInventory().GetAllItems().Clear();
        Frame();
        Assert.Equal(2, OnGround("Resin"));
    }

    [Fact]
    public void ExtractionsGoToTheInventoryAndWhatDoesntFitStays()
    {
        Assert.True(Harvestable.Place<Beehive>("Honey", 4, 1).Interact(me, false, false));
        Assert.Equal(4, Held("Honey"));
        Assert.Equal(0, OnGround("Honey"));

        // Right after the hive, so a drop that also went to the pending list would be picked up later.
        FillInventory();
        // With the inventory full the Sap stays on the ground. The two frames after clearing show
        // it was not queued for a later pickup.
        Assert.True(Harvestable.Place<SapCollector>("Sap", 3, 1).Interact(me, false, false));
        Assert.Equal(3, OnGround("Sap"));
        me.GetInventory().GetAllItems().Clear();
        Frame();
        Frame();
        Assert.Equal(3, OnGround("Sap"));
    }

    [Fact]
    public void HarvestingInAnotherGameTakesOwnership()
    {
        foreach (bool direct in new[] { true, false })
        {
            Plugin.DirectToInventory.Value = direct;
            Pickable p = Harvestable.Place<Pickable>("Raspberries", 1, OtherGame);
            Beehive hive = Harvestable.Place<Beehive>("Honey", 1, OtherGame);
            SapCollector sap = Harvestable.Place<SapCollector>("Sap", 1, OtherGame);
            p.Interact(me, false, false);
            hive.Interact(me, false, false);
            sap.Interact(me, false, false);
            // Ownership is expected to move to this game only when items go straight to the
            // inventory.
            Assert.Equal(direct, p.GetComponent<ZNetView>().IsOwner());
            Assert.Equal(direct, hive.GetComponent<ZNetView>().IsOwner());
            Assert.Equal(direct, sap.GetComponent<ZNetView>().IsOwner());
        }
    }

    [Fact]
    public void ATreeFallsWhereYouLook()
    {
        // Chops a fresh tree with a hit along +z and returns the direction as Damage left it.
        Vector3 Chop(Character attacker)
        {
            HitData hit = new HitData { m_dir = new Vector3(0f, 0f, 1f), m_attacker = attacker };
            new GameObject("Tree").AddComponent<TreeBase>().Damage(hit);
            return hit.m_dir;
        }

        GameCamera.instance.transform.forward = new Vector3(1f, -0.5f, 1f);
        Vector3 dir = Chop(me);
        // The camera's (1, -0.5, 1) loses its height, giving (1, 0, 1)/√2, times the push of 3, so
        // about 2.1213 on x and z.
        Assert.Equal(3f / MathF.Sqrt(2f), dir.x, 4);
        Assert.Equal(0f, dir.y);
        Assert.Equal(3f / MathF.Sqrt(2f), dir.z, 4);

        // A chop by a player who is not the local one keeps its direction.
        Assert.Equal(new Vector3(0f, 0f, 1f), Chop(new GameObject("Other").AddComponent<Player>()));
        Plugin.TreeFallsWhereYouLook.Value = false;
        Assert.Equal(new Vector3(0f, 0f, 1f), Chop(me));
        Plugin.TreeFallsWhereYouLook.Value = true;
        GameCamera.instance.transform.forward = new Vector3(0f, 1f, 0f);
        // A camera looking straight up has no level part, so the hit keeps its own direction.
        Assert.Equal(new Vector3(0f, 0f, 1f), Chop(me));
    }

    [Fact]
    public void DetailedLogWritesThePickDetails()
    {
        Pick("Raspberries", 1);
        Assert.DoesNotContain("[pick]", output.ToString());
        Plugin.DetailedLog.Value = true;
        Pick("Raspberries", 1);
        // The source name in brackets comes from the plug-in attribute's Name through the stub
        // logger.
        Assert.Contains("[Info   :Gather Tweaks] [pick] to inventory (direct): Raspberries x1", output.ToString());
    }
}
