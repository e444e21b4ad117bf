/*
 * Harmony patches hook the mod into the game. Each container that wakes is registered with
 * StorageNetwork, inventory changes are passed on to it, and the borrow RPCs are registered when a
 * game starts. Transpilers redirect the count, have, get and remove calls inside the requirement
 * checks and resource consumption to Hooks methods. A postfix rewrites the requirement counter so
 * it shows inventory plus storage. A "storage" console command reports status and borrow counters,
 * or writes an item audit.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace CraftFromStorage;

[HarmonyPatch(typeof(Container), nameof(Container.Awake))]
internal static class ContainerAwakePatch
{
    private static void Postfix(Container __instance) => StorageNetwork.Register(__instance);
}

/// <summary>
/// The empty type array picks the parameterless Changed overload.
/// </summary>
[HarmonyPatch(typeof(Inventory), nameof(Inventory.Changed), new System.Type[0])]
internal static class InventoryChangedPatch
{
    private static void Postfix(Inventory __instance) => StorageNetwork.OnInventoryChanged(__instance);
}

[HarmonyPatch(typeof(Game), nameof(Game.Start))]
internal static class GameStartPatch
{
    private static void Postfix() => ChestAccess.RegisterRpcs();
}

[HarmonyPatch(typeof(Terminal), nameof(Terminal.InitTerminal))]
internal static class TerminalPatch
{
    private static void Postfix()
    {
        new Terminal.ConsoleCommand("storage", "[status|audit] - nearby storage: what's used, and item totals", args =>
        {
            // Args[0] is the command word itself; with no argument, or any argument other than
            // "audit", the status lines are shown.
            string sub = args.Args.Length > 1 ? args.Args[1].ToLowerInvariant() : "status";
            if (sub == "audit") { Audit(args.Context); return; }
            args.Context?.AddString(Status.Line());
            args.Context?.AddString($"Borrowing this session: asked {ChestAccess.BorrowsSent}, granted {ChestAccess.BorrowsGranted}, " +
                $"handed to others {ChestAccess.HandedAway}");
        }, optionsFetcher: () => new List<string> { "status", "audit" });
    }

    /// <summary>
    /// Item totals in the chests in reach plus the player's inventory. The console gets the
    /// summary; the full list goes to the log, as it's longer than the console box.
    /// </summary>
    private static void Audit(Terminal terminal)
    {
        Player player = Player.m_localPlayer;
        if (!player)
        {
            terminal?.AddString("Storage audit needs a player in the world");
            return;
        }
        // Keyed by the internal item name, so the logged list comes out sorted by that name, not
        // by the localized one.
        var totals = new SortedDictionary<string, int>();
        void Add(Inventory inventory)
        {
            foreach (ItemDrop.ItemData item in inventory.m_inventory)
            {
                string name = item.m_shared.m_name;
                totals[name] = (totals.TryGetValue(name, out int c) ? c : 0) + item.m_stack;
            }
        }
        // Candidates is counted rather than Usable, so the audit covers every chest in reach,
        // whether or not it can be used right now.
        IReadOnlyList<Container> chests = StorageNetwork.Candidates;
        foreach (Container chest in chests)
            Add(chest.GetInventory());
        Add(player.GetInventory());
        int total = totals.Values.Sum();
        string line = $"Storage audit: {chests.Count} chests in reach + your inventory: {total} items, {totals.Count} kinds";
        terminal?.AddString(line + " (full list in BepInEx/CraftFromStorage.log)");
        StorageLog.Write("AUDIT " + line);
        foreach (KeyValuePair<string, int> entry in totals)
            StorageLog.Write($"AUDIT   {Localization.instance.Localize(entry.Key)} ({entry.Key}): {entry.Value}");
    }
}

[HarmonyPatch(typeof(Player), nameof(Player.HaveRequirementItems))]
internal static class HaveRequirementItemsPatch
{
    private static System.Collections.Generic.IEnumerable<CodeInstruction> Transpiler(System.Collections.Generic.IEnumerable<CodeInstruction> instructions)
    {
        return Hooks.ReplaceCalls(instructions, Hooks.CountItems, Hooks.Self("CountForCrafting"), 1, "Player.HaveRequirementItems");
    }
}

[HarmonyPatch(typeof(Player), nameof(Player.HaveRequirements), new System.Type[] { typeof(Piece), typeof(Player.RequirementMode) })]
internal static class HaveRequirementsPiecePatch
{
    private static System.Collections.Generic.IEnumerable<CodeInstruction> Transpiler(System.Collections.Generic.IEnumerable<CodeInstruction> instructions)
    {
        // The inner call swaps CountItems and the outer one swaps HaveItem in what the inner one
        // returned, so both redirects apply to the same method body.
        return Hooks.ReplaceCalls(
            Hooks.ReplaceCalls(instructions, Hooks.CountItems, Hooks.Self("CountForBuilding"), 1, "Player.HaveRequirements(Piece)"),
            Hooks.HaveItem, Hooks.Self("HaveForBuilding"), 1, "Player.HaveRequirements(Piece)");
    }
}

[HarmonyPatch(typeof(Player), nameof(Player.GetFirstRequiredItem))]
internal static class GetFirstRequiredItemPatch
{
    private static System.Collections.Generic.IEnumerable<CodeInstruction> Transpiler(System.Collections.Generic.IEnumerable<CodeInstruction> instructions)
    {
        // Both the count and the item lookup are redirected, so the item reported as missing
        // agrees with the storage-aware count.
        return Hooks.ReplaceCalls(
            Hooks.ReplaceCalls(instructions, Hooks.CountItems, Hooks.Self("CountForCrafting"), 1, "Player.GetFirstRequiredItem"),
            Hooks.GetItem, Hooks.Self("GetItemForCrafting"), 1, "Player.GetFirstRequiredItem");
    }
}

[HarmonyPatch(typeof(Player), nameof(Player.ConsumeResources))]
internal static class ConsumeResourcesPatch
{
    private static System.Collections.Generic.IEnumerable<CodeInstruction> Transpiler(System.Collections.Generic.IEnumerable<CodeInstruction> instructions)
    {
        return Hooks.ReplaceCalls(instructions, Hooks.RemoveItemByName, Hooks.Self("RemoveWithStorage"), 1, "Player.ConsumeResources");
    }
}

[HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.SetupRequirement))]
internal static class SetupRequirementPatch
{
    private static void Postfix(bool __result, Transform elementRoot, Piece.Requirement req, Player player, bool craft, int quality, int craftMultiplier)
    {
        // Only rows the original method actually filled in, for the local player, are rewritten.
        if (!__result || req?.m_resItem == null || player != Player.m_localPlayer) return;
        if (!Hooks.Active(craft ? Settings.Crafting.Value : Settings.Building.Value)) return;
        TMP_Text amountText = elementRoot.transform.Find("res_amount")?.GetComponent<TMP_Text>();
        if (!amountText) return;
        string name = req.m_resItem.m_itemData.m_shared.m_name;
        // The shown amount is inventory plus storage: 3 carried and 4 in chests reads "7/need".
        int have = player.GetInventory().CountItems(name) + StorageNetwork.Count(name, -1, true, false);
        int need = req.GetAmount(quality) * craftMultiplier;
        amountText.text = $"{have}/{need}";
        // True when the world's no-cost key is unset, meaning costs apply and a shortfall really
        // matters.
        bool noKey = !ZoneSystem.instance.GetGlobalKey(craft ? GlobalKeys.NoCraftCost : GlobalKeys.NoBuildCost);
        // sin(10t) changes sign about every 0.31 s, so a short requirement blinks between red and
        // white; e.g. 7 held of 10 needed blinks.
        amountText.color = have < need && noKey && Mathf.Sin(Time.time * 10f) > 0f ? Color.red : Color.white;
    }
}
