/*
 * Crafting from storage runs in two stages. When craft is pressed, OnCraftPressed plans the
 * shortfall against the player's inventory, starts the pulls and records them with a deadline.
 * DoCrafting is then gated by BeforeDoCrafting. While any pull is unfinished and the deadline
 * hasn't passed, the craft is skipped and s_resume is set, and AfterUpdateRecipe re-arms the craft
 * timer on the next UpdateRecipe. Once pulls finish or time runs out, every need must be payable
 * from the inventory or the craft is refused with a message.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace CraftFromStorage;

/// <summary>
/// Pressing craft plans and starts pulling the missing materials from storage. The craft
/// itself waits while fetches are still running (up to MaxWait), and only goes ahead if
/// every material is then actually in the inventory.
/// </summary>
internal static class CraftFlow
{
    private const float MaxWait = 5f;

    private static List<ChestAccess.Pull> s_pulls;
    private static float s_deadline;
    private static bool s_resume;

    private static List<Need> CurrentNeeds(InventoryGui gui, Player player)
    {
        // Upgrading asks for the next quality's requirements; an upgrade item at quality 2 gives
        // 3, a fresh craft gives 1.
        int quality = gui.m_craftUpgradeItem == null ? 1 : gui.m_craftUpgradeItem.m_quality + 1;
        int repetitions = gui.m_multiCrafting ? gui.m_multiCraftAmount : 1;
        return Needs.ForRecipe(player, gui.m_craftRecipe, quality, repetitions);
    }

    public static void OnCraftPressed(InventoryGui gui)
    {
        s_pulls = null;
        Player player = Player.m_localPlayer;
        // A negative craft timer means no craft is running, so there is nothing to supply.
        if (gui.m_craftTimer < 0f || !player || !Hooks.Active(Settings.Crafting.Value)) return;
        List<ChestAccess.PullPlan> plans = Needs.PlanShortfall(CurrentNeeds(gui, player), player.GetInventory(), out string problem);
        // A null plan means the shortfall can't be covered at all; the timer is set to -1 so the
        // craft does not start.
        if (plans == null)
        {
            player.Message(MessageHud.MessageType.Center, problem);
            gui.m_craftTimer = -1f;
            return;
        }
        // An empty list means the inventory already holds everything.
        if (plans.Count == 0) return;
        s_pulls = plans.SelectMany(plan => ChestAccess.Start(plan, "crafting " + gui.m_craftRecipe.name)).ToList();
        s_deadline = Time.time + MaxWait;
    }

    public static bool BeforeDoCrafting(InventoryGui gui, Player player)
    {
        if (player != Player.m_localPlayer || !Hooks.Active(Settings.Crafting.Value) || gui.m_craftRecipe == null) return true;
        // Shared by all of the press's pulls: with 5 s of MaxWait, a craft pressed at t=10 waits
        // at most until t=15.
        if (s_pulls != null && s_pulls.Any(p => !p.Finished) && Time.time < s_deadline)
        {
            // Hold the craft until the fetches answer; AfterUpdateRecipe brings it back.
            s_resume = true;
            return false;
        }
        // Cleared here so a later craft doesn't wait on these pulls.
        s_pulls = null;
        Inventory inventory = player.GetInventory();
        foreach (Need need in CurrentNeeds(gui, player))
        {
            if (need.PayableNow(inventory) < need.Amount)
            {
                player.Message(MessageHud.MessageType.Center, "Storage: " + Localization.instance.Localize(need.Name) + " didn't arrive from storage, crafting stopped");
                return false;
            }
        }
        return true;
    }

    /// <summary>A craft held back for fetches is tried again on the next update.</summary>
    public static void AfterUpdateRecipe(InventoryGui gui)
    {
        if (!s_resume) return;
        s_resume = false;
        // A timer this large stands for a craft that is already due, so the next update runs
        // DoCrafting again and comes back through BeforeDoCrafting.
        gui.m_craftTimer = 10000f;
    }
}

[HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.OnCraftPressed))]
internal static class OnCraftPressedPatch
{
    private static void Postfix(InventoryGui __instance) => CraftFlow.OnCraftPressed(__instance);
}

[HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.DoCrafting))]
internal static class DoCraftingPatch
{
    /// <summary>
    /// Priority 800 runs this prefix ahead of default-priority prefixes, so a held craft stops
    /// before they act.
    /// </summary>
    [HarmonyPriority(800)]
    private static bool Prefix(InventoryGui __instance, Player player) => CraftFlow.BeforeDoCrafting(__instance, player);

    private static System.Collections.Generic.IEnumerable<CodeInstruction> Transpiler(System.Collections.Generic.IEnumerable<CodeInstruction> instructions)
    {
        return Hooks.ReplaceCalls(instructions, Hooks.RemoveItemByName, Hooks.Self("RemoveWithStorage"), 1, "InventoryGui.DoCrafting");
    }
}

[HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.UpdateRecipe))]
internal static class UpdateRecipePatch
{
    private static void Postfix(InventoryGui __instance) => CraftFlow.AfterUpdateRecipe(__instance);
}
