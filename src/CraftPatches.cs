/*
 * Harmony patches on the game's crafting and building code. Transpilers swap the item-counting,
 * lookup and removal calls inside Player's requirement checks and ConsumeResources for Hooks
 * methods, so storage is counted and used. A postfix rewrites the crafting menu's amount label.
 * The checks and the label have finalizers that pass any exception to PatchGuard.Contain;
 * ConsumeResources has none.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace CraftFromStorage;

//Transpilers that let the game's requirement checks and resource use see nearby storage,
//and a postfix that shows the storage counts in the crafting menu.

[HarmonyPatch(typeof(Player), nameof(Player.HaveRequirementItems))]
internal static class HaveRequirementItemsPatch
{
    /// <summary>
    /// A Harmony finalizer's return value replaces the patched method's exception, with null
    /// meaning none is thrown; here that value comes from PatchGuard.Contain.
    /// </summary>
    private static Exception Finalizer(Exception __exception)
        => ValheimMods.Shared.PatchGuard.Contain(__exception, "counting materials in storage");

    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        => Hooks.ReplaceCalls(instructions, Hooks.CountItems, Hooks.Self(nameof(Hooks.CountForCrafting)), 1,
            "Player.HaveRequirementItems");
}

[HarmonyPatch(typeof(Player), nameof(Player.HaveRequirements), typeof(Piece), typeof(Player.RequirementMode))]
internal static class HaveRequirementsPiecePatch
{
    private static Exception Finalizer(Exception __exception)
        => ValheimMods.Shared.PatchGuard.Contain(__exception, "counting materials in storage");

    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        // The two replacements chain: the output of the first is the input to the second, so both
        // the count call and the have-item call are swapped.
        instructions = Hooks.ReplaceCalls(instructions, Hooks.CountItems, Hooks.Self(nameof(Hooks.CountForBuilding)), 1,
            "Player.HaveRequirements(Piece)");
        return Hooks.ReplaceCalls(instructions, Hooks.HaveItem, Hooks.Self(nameof(Hooks.HaveForBuilding)), 1,
            "Player.HaveRequirements(Piece)");
    }
}

[HarmonyPatch(typeof(Player), nameof(Player.GetFirstRequiredItem))]
internal static class GetFirstRequiredItemPatch
{
    private static Exception Finalizer(Exception __exception)
        => ValheimMods.Shared.PatchGuard.Contain(__exception, "counting materials in storage");

    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        instructions = Hooks.ReplaceCalls(instructions, Hooks.CountItems, Hooks.Self(nameof(Hooks.CountForCrafting)), 1,
            "Player.GetFirstRequiredItem");
        return Hooks.ReplaceCalls(instructions, Hooks.GetItem, Hooks.Self(nameof(Hooks.GetItemForCrafting)), 1,
            "Player.GetFirstRequiredItem");
    }
}

[HarmonyPatch(typeof(Player), nameof(Player.ConsumeResources))]
internal static class ConsumeResourcesPatch
{
    /// <summary>
    /// Removal by name goes through RemoveWithStorage, so using a recipe can take from storage.
    /// </summary>
    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        => Hooks.ReplaceCalls(instructions, Hooks.RemoveItemByName, Hooks.Self(nameof(Hooks.RemoveWithStorage)), 1,
            "Player.ConsumeResources");
}

[HarmonyPatch(typeof(InventoryGui), "SetupRequirement")]
internal static class SetupRequirementPatch
{
    private static Exception Finalizer(Exception __exception)
        => ValheimMods.Shared.PatchGuard.Contain(__exception, "the storage counts in the crafting menu");

    // Postfix over SetupRequirement: recompute the label (own + nearby) and its color.
    private static void Postfix(bool __result, Transform elementRoot, Piece.Requirement req,
        Player player, bool craft, int quality, int craftMultiplier)
    {
        // Leaves the game's label as it is when the requirement wasn't shown, has no item, belongs
        // to another player, or the crafting or building setting isn't active.
        if (!__result || req?.m_resItem == null || player != Player.m_localPlayer) return;
        if (!Hooks.Active(craft ? Settings.Crafting.Value : Settings.Building.Value)) return;
        Transform amountText = elementRoot.transform.Find("res_amount");
        var label = amountText ? amountText.GetComponent<TMP_Text>() : null;
        if (!label) return;
        string name = req.m_resItem.m_itemData.m_shared.m_name;
        // Counts own and stored items: 3 carried and 7 stored, against 5 per craft with multiplier
        // 2, shows 10/10.
        int have = player.GetInventory().CountItems(name, -1, true) + StorageNetwork.Count(name, -1, true, false);
        int needed = req.GetAmount(quality) * craftMultiplier;
        label.text = $"{have}/{needed}";
        bool noCost = ZoneSystem.instance.GetGlobalKey(craft ? GlobalKeys.NoCraftCost : GlobalKeys.NoBuildCost);
        // Blinks red only when short and the world's no-cost key is unset; Sin(Time.time*10)
        // changes sign about every 0.31 s.
        label.color = have < needed && !noCost && Mathf.Sin(Time.time * 10f) > 0f ? Color.red : Color.white;
    }
}
