/*
 * Splits a craft into two steps: when the craft button is pressed it plans and starts pulls from
 * chests for whatever the recipe still lacks, and when DoCrafting later runs it either postpones
 * the craft until those pulls finish or lets it go ahead. The pending pulls, a deadline and a
 * resume flag are static state shared by OnCraftPressed, BeforeDoCrafting and AfterUpdateRecipe,
 * so for one craft they must run in that order. Placing a building piece takes a simpler path: it
 * refuses the placement, starts the fetches and asks the player to place again.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace CraftFromStorage
{
    internal static class CraftFlow
    {
        /// <summary>
        /// Seconds a craft may be postponed while fetches are outstanding; after that
        /// BeforeDoCrafting stops waiting and checks what actually arrived.
        /// </summary>
        private const float MaxWait = 5f;

        /// <summary>
        /// Pulls started by the latest craft press; null means no fetch is being waited on.
        /// </summary>
        private static List<ChestAccess.Pull> s_pulls;
        private static float s_deadline;
        /// <summary>
        /// Set when BeforeDoCrafting postpones a craft, so that AfterUpdateRecipe re-arms the craft
        /// timer exactly once.
        /// </summary>
        private static bool s_resume;

        private static List<Need> CurrentNeeds(InventoryGui gui, Player player)
        {
            // An upgrade targets the next quality, e.g. upgrading a quality-2 item asks for
            // quality-3 costs; a fresh craft uses quality 1.
            int quality = gui.m_craftUpgradeItem == null ? 1 : gui.m_craftUpgradeItem.m_quality + 1;
            int multiplier = gui.m_multiCrafting ? gui.m_multiCraftAmount : 1;
            return Needs.ForRecipe(player, gui.m_craftRecipe, quality, multiplier);
        }

        public static void OnCraftPressed(InventoryGui gui)
        {
            // Cleared first so that any early return leaves no stale pulls for BeforeDoCrafting to
            // wait on.
            s_pulls = null;

            Player player = Player.m_localPlayer;
            // A negative craft timer is treated as no craft having started, so nothing is fetched.
            if (gui.m_craftTimer < 0f || !player || !Hooks.Active(Settings.Crafting.Value))
            {
                return;
            }

            List<ChestAccess.PullPlan> plans = Needs.PlanShortfall(
                CurrentNeeds(gui, player), player.GetInventory(), out string problem);
            // Null means some material is out of reach or free slots are short; the problem is
            // shown and the timer is set to -1, the same value treated as no craft above.
            if (plans == null)
            {
                player.Message(MessageHud.MessageType.Center, problem);
                gui.m_craftTimer = -1f;
                return;
            }
            // An empty list means every material is already payable, so the craft goes ahead
            // without waiting.
            if (plans.Count == 0)
            {
                return;
            }

            // Each plan can start several pulls; they are flattened into one list so
            // BeforeDoCrafting can check them all together.
            s_pulls = plans.SelectMany(plan =>
                ChestAccess.Start(plan, "crafting " + gui.m_craftRecipe.name)).ToList();
            s_deadline = Time.time + MaxWait;
        }

        /// <summary>
        /// Waits only before the deadline, and then only while a pull is unfinished or while
        /// borrows are in flight and the cost is not yet payable; e.g. all pulls done, borrows in
        /// flight and the cost payable gives false, so the craft proceeds.
        /// </summary>
        public static bool ShouldWait(bool pullsPending, bool borrowsInFlight,
            bool payableNow, bool beforeDeadline) => beforeDeadline
            && (pullsPending || (borrowsInFlight && !payableNow));

        public static bool BeforeDoCrafting(InventoryGui gui, Player player)
        {
            // Other players, crafting turned off, or no selected recipe fall through to the game's
            // own crafting.
            if (player != Player.m_localPlayer || !Hooks.Active(Settings.Crafting.Value)
                || gui.m_craftRecipe == null)
            {
                return true;
            }

            Inventory inventory = player.GetInventory();
            List<Need> needs = CurrentNeeds(gui, player);

            if (s_pulls != null)
            {
                if (ShouldWait(
                        s_pulls.Any(p => !p.Finished),
                        ChestAccess.BorrowsInFlight,
                        needs.All(n => n.PayableNow(inventory) >= n.Amount),
                        Time.time < s_deadline))
                {
                    // Returning false skips this DoCrafting call; s_resume makes AfterUpdateRecipe
                    // restart the timer so the craft is tried again.
                    s_resume = true;
                    return false;
                }
            }
            // Past this point waiting is over, whether because the pulls finished or the deadline
            // passed, so the pulls are forgotten and the next call won't wait on them.
            s_pulls = null;

            foreach (Need need in needs)
            {
                // Checked after the wait so that a fetch that timed out or fell short stops the
                // craft instead of letting it run on a partial cost.
                if (need.PayableNow(inventory) < need.Amount)
                {
                    player.Message(MessageHud.MessageType.Center, "Storage: "
                        + Localization.instance.Localize(need.Name)
                        + " didn't arrive from storage, crafting stopped");
                    return false;
                }
            }
            return true;
        }

        public static void AfterUpdateRecipe(InventoryGui gui)
        {
            if (!s_resume)
            {
                return;
            }
            s_resume = false;
            // Re-arms the craft timer with a large value so the postponed craft is attempted again
            // rather than dropped.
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
        /// High priority runs this prefix ahead of lower-priority prefixes, so a postponed craft is
        /// skipped before they run.
        /// </summary>
        [HarmonyPriority(Priority.High)]
        private static bool Prefix(InventoryGui __instance, Player player)
            => CraftFlow.BeforeDoCrafting(__instance, player);

        /// <summary>
        /// Replaces the one expected Inventory.RemoveItem(name, amount, quality, worldLevel) call
        /// in DoCrafting with RemoveWithStorage, so any part of the cost not carried is taken from
        /// chests.
        /// </summary>
        private static IEnumerable<CodeInstruction>
            Transpiler(IEnumerable<CodeInstruction> instructions)
            => Hooks.ReplaceCalls(instructions, Hooks.RemoveItemByName,
                Hooks.Self(nameof(Hooks.RemoveWithStorage)), 1, "InventoryGui.DoCrafting");
    }

    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.UpdateRecipe))]
    internal static class UpdateRecipePatch
    {
        private static System.Exception Finalizer(System.Exception __exception)
            => ValheimMods.Shared.PatchGuard.Contain(__exception, "crafting from storage");

        private static void Postfix(InventoryGui __instance) => CraftFlow.AfterUpdateRecipe(__instance);
    }

    [HarmonyPatch(typeof(Player), nameof(Player.TryPlacePiece))]
    internal static class TryPlacePiecePatch
    {
        /// <summary>
        /// Pulls started by the last refused placement; while any is unfinished, a new attempt only
        /// tells the player to wait.
        /// </summary>
        private static List<ChestAccess.Pull> s_pulls;

        private static bool Prefix(Player __instance, Piece piece, ref bool __result)
        {
            if (__instance != Player.m_localPlayer || __instance.m_noPlacementCost
                || !Hooks.Active(Settings.Building.Value))
            {
                return true;
            }

            List<Need> needs = Needs.ForPiece(piece);
            Inventory inventory = __instance.GetInventory();
            // If carried items plus storage already cover the cost, the game's own placement runs
            // unchanged.
            if (needs.All(n => n.PayableNow(inventory) >= n.Amount))
            {
                return true;
            }

            // From here on the placement is refused; setting __result to false reports that
            // nothing was placed.
            __result = false;

            if (s_pulls != null && s_pulls.Any(p => !p.Finished))
            {
                __instance.Message(MessageHud.MessageType.Center,
                    "Storage: still fetching materials…");
                return false;
            }

            foreach (Need need in needs)
            {
                ChestAccess.BorrowFor(need.Name);
            }

            List<ChestAccess.PullPlan> plans = Needs.PlanShortfall(needs, inventory, out string problem);
            if (plans == null)
            {
                __instance.Message(MessageHud.MessageType.Center, problem);
                return false;
            }

            // No deadline is kept here; the player places again once the fetch is done.
            s_pulls = plans.SelectMany(plan => ChestAccess.Start(plan, "building " + piece.name)).ToList();
            __instance.Message(MessageHud.MessageType.Center,
                "Storage: fetching materials, place again in a moment");
            return false;
        }
    }
}
