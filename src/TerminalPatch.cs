/*
 * Adds a "storage" console command. With no argument or "status" it prints the status line and
 * this session's borrow counters. With "audit" it sums item stacks across candidate chests and the
 * player's inventory.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;

namespace CraftFromStorage;

[HarmonyPatch(typeof(Terminal), nameof(Terminal.InitTerminal))]
internal static class TerminalPatch
{
    private static void Postfix()
    {
        _ = new Terminal.ConsoleCommand("storage", "[status|audit] - nearby storage: what's used, and item totals",
            args =>
            {
                // Args[0] is the command itself, so the option is Args[1]; any word other than
                // "audit" falls through to status.
                string action = args.Args.Length > 1 ? args.Args[1].ToLowerInvariant() : "status";
                if (action == "audit") { Audit(args.Context); return; }
                // Status needs a terminal to print to; Audit handles a null one itself.
                if (!args.Context) return;
                args.Context.AddString(Status.Line());
                args.Context.AddString($"Borrowing this session: asked {ChestAccess.BorrowsSent}, granted {ChestAccess.BorrowsGranted}, "
                    + $"handed to others {ChestAccess.HandedAway}");
            }, optionsFetcher: () => new List<string> { "status", "audit" });
    }

    /// <summary>
    /// What storage holds: every candidate chest in reach plus the player's inventory, as
    /// item totals - in short on the terminal, in full in the log.
    /// </summary>
    private static void Audit(Terminal terminal)
    {
        Player player = Player.m_localPlayer;
        if (!player)
        {
            if (terminal) terminal.AddString("Storage audit needs a player in the world");
            return;
        }
        var totals = new SortedDictionary<string, int>(); //SortedDictionary alphabetical -> easier to read
        void Add(Inventory inventory)
        {
            foreach (ItemDrop.ItemData item in inventory.m_inventory)
            {
                string name = item.m_shared.m_name;
                // Stacks add up per item key: two stacks of 20 and 5 give 25.
                totals[name] = (totals.TryGetValue(name, out int had) ? had : 0) + item.m_stack;
            }
        }
        IReadOnlyList<Container> chests = StorageNetwork.Candidates;
        foreach (Container chest in chests) Add(chest.GetInventory());
        Add(player.GetInventory());
        // items is the sum of all stack sizes; totals.Count gives the number of distinct keys.
        int items = totals.Sum(kv => kv.Value);
        string line = $"Storage audit: {chests.Count} chests in reach + your inventory: {items} items, {totals.Count} kinds";
        // The terminal gets only the summary line; the per-item list goes to the log.
        if (terminal) terminal.AddString($"{line} (full list in BepInEx/CraftFromStorage.log)");
        StorageLog.Write($"AUDIT {line}");
        //log gets the item key next to the localised name
        foreach (var kv in totals) StorageLog.Write($"AUDIT   {Localization.instance.Localize(kv.Key)} ({kv.Key}): {kv.Value}");
    }
}
