// The start: plays the host's part only. It loads the plug-in as BepInEx does, keeps a local
// player and a camera as the game does, runs frames, and takes the player's acts from standard
// input, one a line (see README.md).
using System;
using System.Globalization;
using System.Linq;
using GatherTweaks;
using UnityEngine;

// Drives the plug-in by hand: sets this game's id, loads the plug-in on a host object and makes
// the local player and camera, then reads commands until input ends. Each command is echoed and
// run through Act. Act can place a harvestable or another game's drop, change the player's action
// queue, turn the camera, chop a tree or step frames. Most commands then print their result, and
// several also print the inventory and the ground.
const long OtherGame = 2;
ZNet.m_uid = 1;
GameObject host = new GameObject("BepInEx");
host.AddComponent<Plugin>();
Player player = new GameObject("Player").AddComponent<Player>();
Player.m_localPlayer = player;
GameCamera.instance = new GameObject("Camera").AddComponent<GameCamera>();

string line;
while ((line = Console.ReadLine()) != null)
{
    // Runs of spaces give no empty words, so a blank line is skipped without being echoed.
    string[] a = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (a.Length == 0) continue;
    Console.WriteLine("> " + line);
    // Too few words (for example "pick Raspberries" reaching for a[2]) or a number that does not
    // parse is reported here and the loop goes on; any other exception ends the program.
    try { Act(a); }
    catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException)
    {
        Console.WriteLine("a number is missing or wrong: " + line);
    }
}

void Act(string[] a)
{
    switch (a[0])
    {
        case "pick":
            // The fourth word "other" makes the pickable belong to OtherGame (2); anything else,
            // or no fourth word, uses this game's id.
            long owner = a.Length > 3 && a[3] == "other" ? OtherGame : ZNet.GetUID();
            Console.WriteLine("picked: " + Harvestable.Place<Pickable>(a[1], Count(a[2]), owner).Interact(player, false, false));
            Inventory();
            break;
        case "hive":
            Console.WriteLine("extracted: " + Harvestable.Place<Beehive>("Honey", Count(a[1]), ZNet.GetUID()).Interact(player, false, false));
            Inventory();
            break;
        case "sap":
            Console.WriteLine("extracted: " + Harvestable.Place<SapCollector>("Sap", Count(a[1]), ZNet.GetUID()).Interact(player, false, false));
            Inventory();
            break;
        case "drop":
            ItemDrop drop = ItemDrop.Spawn(ItemDrop.Prefab(a[1]), Count(a[2]), new Vector3(Number(a[3]), 0f, 0f), OtherGame);
            Console.WriteLine("another game dropped " + drop.name + " x" + drop.m_itemData.m_stack + " at " + drop.transform.position);
            break;
        // The guard parses the type case-insensitively. A type that does not parse falls through
        // to default and is reported as an unknown command "action".
        case "action" when Enum.TryParse(a[1], true, out MinorAction.ActionType type):
            player.m_actionQueue.Add(new MinorAction { m_type = type });
            Queue();
            break;
        case "run":
            player.CheckRun();
            Queue();
            break;
        case "slowed":
            Console.WriteLine("slowed: " + player.InMinorActionSlowdown());
            break;
        case "look":
            GameCamera.instance.transform.forward = new Vector3(Number(a[1]), Number(a[2]), Number(a[3]));
            Console.WriteLine("camera looks along " + GameCamera.instance.transform.forward);
            break;
        case "chop":
            TreeBase tree = new GameObject("Tree").AddComponent<TreeBase>();
            while (tree.m_health > 0) tree.Damage(new HitData { m_dir = player.transform.forward, m_attacker = player });
            break;
        case "wait":
            // Steps 0.1 s a frame, updating the host before the player. The 0.001 s slack absorbs
            // float rounding in the running sum, so "wait 1" runs 10 frames and not an eleventh.
            for (float end = Time.time + Number(a[1]); Time.time < end - 0.001f;)
            {
                Time.deltaTime = 0.1f;
                Time.time += Time.deltaTime;
                host.SendMessage("Update");
                player.gameObject.SendMessage("Update");
            }
            Console.WriteLine("time: " + Time.time.ToString("0.0", CultureInfo.InvariantCulture) + " s");
            break;
        case "inventory":
            Inventory();
            break;
        default:
            Console.WriteLine("unknown command: " + a[0]);
            break;
    }
}

int Count(string s) => int.Parse(s, CultureInfo.InvariantCulture);

float Number(string s) => float.Parse(s, CultureInfo.InvariantCulture);

void Queue() => Console.WriteLine("action queue: [" + string.Join(", ", player.m_actionQueue.Select(q => q.m_type)) + "]");

void Inventory()
{
    Console.WriteLine("inventory: [" + string.Join(", ", player.GetInventory().GetAllItems()
        .Select(i => i.m_shared.m_name + " x" + i.m_stack)) + "]");
    // Destroyed drops compare equal to null, so picked-up or removed drops are left out of the
    // list.
    Console.WriteLine("on the ground: [" + string.Join(", ", ItemDrop.s_instances.Where(d => d != null)
        .Select(d => d.name + " x" + d.m_itemData.m_stack + " at " + d.transform.position)) + "]");
}
