// The start program: loads the plugin on the stand-in host (flags --muc, --muc-old, --epicloot load the
// add-on stand-ins), then reads one player action per line from standard input, runs frames after
// each, and prints what the player would see. `help` lists the lines it takes.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using Example;

const string Help = @"chest <mine|other|nobody> <metres> [cart|ship] [prefab]   put a chest down
put <chest#|inv> <Item> <count>     enchant <chest#> <Item>     inv     chests
open <chest#> [other]   close       online|offline     answers on|off    ask <chest#>
recipe <Club|Torch> [upgrade]       craft [amount]     build           place
hover <ore|fuel|none>   use <ore|fuel> [alt]           key <Key> [modifier...]
console <command>       set <setting> <value>          wait <seconds>  help   quit";

bool muc = args.Contains("--muc") || args.Contains("--muc-old");
Scene scene = Scene.Load(Directory.GetCurrentDirectory(), muc, args.Contains("--muc-old"), args.Contains("--epicloot"));
// The last status, hover and menu text printed; Show compares against these so each is printed
// only when it changes.
string shownStatus = null, shownHover = null, shownMenu = null;
// Measured after Scene.Load, so log lines written while loading are not echoed; Show prints only
// what is appended from here on.
long logRead = File.Exists(scene.LogPath) ? new FileInfo(scene.LogPath).Length : 0;
System.Console.WriteLine("Loaded. Type `help` for the lines this takes.");
Show();

for (string line; (line = System.Console.ReadLine()) != null;)
{
    // Runs of spaces give no empty words, so `put 1  Wood 5` still reads as four words; a blank
    // line is skipped.
    string[] w = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (w.Length == 0) continue;
    if (w[0] == "quit") break;
    // Only parse, index, argument and key errors are reported here and the loop goes on; any other
    // exception ends the program.
    try { Run(w, line); }
    catch (Exception e) when (e is FormatException or IndexOutOfRangeException or ArgumentException or KeyNotFoundException)
    {
        System.Console.WriteLine("Can't read that line (" + e.Message + "); `help` lists the lines");
    }
    Show();
}

void Run(string[] w, string line)
{
    switch (w[0])
    {
        case "help": System.Console.WriteLine(Help); break;
        case "chest":
            long owner = w[1] switch { "mine" => ZNet.LocalPlayer, "other" => ZNet.OtherPlayer, "nobody" => 0, _ => throw new FormatException("owner is mine, other or nobody") };
            // `chest mine 5 cart` gives parent cart and the default prefab; `chest mine 5
            // piece_chest` gives no parent and takes the fourth word as the prefab.
            string parent = w.Length > 3 && w[3] is "cart" or "ship" ? w[3] : null;
            scene.AddChest(owner, float.Parse(w[2]), parent, w.Skip(parent == null ? 3 : 4).FirstOrDefault() ?? "piece_chest_wood");
            // The count after adding is the new chest's 1-based number, the one Chest() takes.
            System.Console.WriteLine("chest " + scene.Chests.Count + " put down");
            break;
        case "put":
            // Checked first because Scene.Put looks the prefab up again and would fail on an
            // unknown one instead of printing this.
            if (scene.Drop(w[2]) == null) { System.Console.WriteLine("Unknown item " + w[2]); break; }
            scene.Put(w[1] == "inv" ? scene.Player.GetInventory() : Chest(w[1]).GetInventory(), w[2], int.Parse(w[3]));
            break;
        case "enchant":
            // Marks every stack of that prefab in the chest, not only the first; items with no
            // drop prefab are skipped.
            foreach (ItemDrop.ItemData item in Chest(w[1]).GetInventory().m_inventory.Where(i => i.m_dropPrefab && i.m_dropPrefab.name == w[2]))
                item.m_customData[EpicLoot.EpicLootPlugin.MagicKey] = "1";
            break;
        case "inv": System.Console.WriteLine("inventory: " + Contents(scene.Player.GetInventory())); break;
        case "chests":
            for (int i = 0; i < scene.Chests.Count; i++)
            {
                Container c = scene.Chests[i];
                long o = c.m_nview.GetZDO().GetOwner();
                System.Console.WriteLine($"chest {i + 1}: {(o == ZNet.LocalPlayer ? "mine" : o == ZNet.OtherPlayer ? "other" : "nobody")}, {c.transform.position.x} m"
                    + (c.m_wagon ? ", cart" : "") + (c.IsInUse() ? ", open" : "") + ": " + Contents(c.GetInventory()));
            }
            break;
        case "open":
            Container chest = Chest(w[1]);
            // `open 1 other` only flags the chest as in use, as another player's open would, and
            // leaves the GUI closed.
            if (w.Length > 2 && w[2] == "other") { chest.SetInUse(true); break; }
            chest.RPC_RequestOpen(0, ZNet.LocalPlayer);
            InventoryGui.instance.m_visible = true;
            // With a container set, Show prints no crafting menu.
            InventoryGui.instance.m_currentContainer = chest;
            break;
        case "close":
            // Clears the in-use flag on every chest, including those flagged by `open other`, and
            // also leaves build mode and the workbench.
            foreach (Container c in scene.Chests) c.SetInUse(false);
            InventoryGui.instance.m_visible = false;
            InventoryGui.instance.m_currentContainer = null;
            scene.Player.m_buildPiece = null;
            scene.Player.m_currentStation = null;
            break;
        case "online": case "offline": ZNet.instance.m_otherPlayerOnline = w[0] == "online"; break;
        case "answers": ZNet.instance.m_otherPlayerAnswers = w[1] == "on"; break;
        case "ask": scene.OtherAsks(Chest(w[1])); break;
        case "recipe":
            if (!scene.Recipes.ContainsKey(w[1])) { System.Console.WriteLine("Unknown recipe " + w[1]); break; }
            scene.Select(w[1], w.Length > 2 && w[2] == "upgrade");
            break;
        case "craft": scene.Craft(w.Length > 1 ? int.Parse(w[1]) : 1); break;
        case "build": InventoryGui.instance.m_visible = false; scene.Player.m_buildPiece = scene.Piece; break;
        case "place": scene.Player.TryPlacePiece(scene.Piece); break;
        case "hover": scene.Player.m_hovering = Switch(w[1])?.gameObject; break;
        case "use":
            Switch sw = Switch(w[1]);
            if (sw) sw.Interact(scene.Player, false, w.Length > 2 && w[2] == "alt");
            break;
        // Key names are matched ignoring case; an unknown one throws ArgumentException, which the
        // loop reports. Press runs two frames, and the two after the switch follow.
        case "key": scene.Press(Enum.Parse<KeyCode>(w[1], true), w.Skip(2).Select(k => Enum.Parse<KeyCode>(k, true)).ToArray()); break;
        // Passes everything after the first space as typed, spacing included.
        case "console": scene.Console.TryRunCommand(line.Substring(line.IndexOf(' ') + 1)); break;
        case "set":
            // Looks the key up among the static ConfigEntryBase fields of Settings, ignoring case.
            // The key is every word between the first and the last, so keys with spaces work: `set
            // A b 40` looks for key `A b` and gives it 40.
            var entry = typeof(CraftFromStorage.Settings).GetFields().Select(f => f.GetValue(null)).OfType<BepInEx.Configuration.ConfigEntryBase>()
                .FirstOrDefault(e => string.Equals(e.Key, string.Join(' ', w[1..^1]), StringComparison.OrdinalIgnoreCase));
            // The value is read back after setting, so text the setting can't take shows the
            // unchanged value.
            if (entry == null) System.Console.WriteLine("Unknown setting " + string.Join(' ', w[1..^1]));
            else { entry.SetSerializedValue(w[^1]); System.Console.WriteLine(entry.Key + " = " + entry.GetSerializedValue()); }
            break;
        // Returns rather than breaking, so no extra two frames follow the waited time.
        case "wait": scene.Wait(float.Parse(w[1], System.Globalization.CultureInfo.InvariantCulture)); return;
        default: System.Console.WriteLine("Unknown command " + w[0] + "; `help` lists the lines"); return;
    }
    // Two frames after every other command let the plugin react before Show.
    scene.Frames(2);
}

// Numbers start at 1; anything out of range or not a number throws ArgumentException.
Container Chest(string number) => int.TryParse(number, out int n) && n >= 1 && n <= scene.Chests.Count ? scene.Chests[n - 1]
    : throw new ArgumentException("no chest " + number);

// `none` gives null, which `hover none` uses to stop hovering; `use none` then does nothing.
Switch Switch(string which) => which switch
{
    "ore" => scene.Smelter.m_addOreSwitch,
    "fuel" => scene.Smelter.m_addWoodSwitch,
    "none" => null,
    _ => throw new ArgumentException("a smelter switch is ore or fuel"),
};

// Groups stacks by shown name and quality and sums them: stacks of 50 and 10 Wood print as `Wood
// x60`, a quality-2 Club as `Club q2 x1`.
string Contents(Inventory inventory) => inventory.m_inventory.Count == 0 ? "empty"
    : string.Join(", ", inventory.m_inventory.GroupBy(i => Localization.instance.Localize(i.m_shared.m_name) + (i.m_quality > 1 ? " q" + i.m_quality : ""))
        .Select(g => g.Key + " x" + g.Sum(i => i.m_stack)));

// What the player sees after a line: messages, the console, the status line and hover text when they
// change, the crafting menu's amounts, and what was added to the log file.
void Show()
{
    foreach (string m in scene.TakeMessages()) System.Console.WriteLine("message " + m);
    foreach (string l in scene.Console.m_lines) System.Console.WriteLine("console: " + l);
    // Cleared after printing so each console line is shown once.
    scene.Console.m_lines.Clear();
    if (scene.StatusLine != shownStatus) System.Console.WriteLine("status: " + ((shownStatus = scene.StatusLine) ?? "(hidden)"));
    GameObject hovered = scene.Player.m_hovering;
    string hover = hovered ? hovered.GetComponent<Switch>().GetHoverText() : null;
    // Printed only when the text changes to something; going back to no hover prints nothing. Line
    // breaks become ` | `.
    if (hover != shownHover && (shownHover = hover) != null) System.Console.WriteLine("hover: " + hover.Replace("\n", " | "));
    InventoryGui gui = InventoryGui.instance;
    // The menu is read only while the GUI is open on a selected recipe with no chest open: each
    // non-empty amount label, marked red when its green channel is zero.
    string menu = gui.m_visible && gui.m_selectedRecipe.Recipe && !gui.m_currentContainer
        ? string.Join(", ", gui.m_recipeRequirementList.Select(e => e.transform.Find("res_amount").GetComponent<TMPro.TMP_Text>())
            .Where(t => t.text != "").Select(t => t.text + (t.color.g == 0f ? " (red)" : ""))) : null;
    if (menu != shownMenu && (shownMenu = menu) != null) System.Console.WriteLine("menu: " + menu);
    if (File.Exists(scene.LogPath) && new FileInfo(scene.LogPath).Length > logRead)
    {
        using var stream = new FileStream(scene.LogPath, FileMode.Open, FileAccess.Read);
        // Starts at the last read offset so only appended text is printed; logRead then moves to
        // the end.
        stream.Seek(logRead, SeekOrigin.Begin);
        foreach (string l in new StreamReader(stream).ReadToEnd().Split('\n', StringSplitOptions.RemoveEmptyEntries)) System.Console.WriteLine("log file: " + l.TrimEnd());
        logRead = stream.Length;
    }
}
