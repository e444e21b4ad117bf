/*
 * Turns a recipe or a building piece into a list of material needs, then works out how much of
 * each must still be fetched from chests. A need counts as payable from carried items plus
 * storage; PlanShortfall plans pulls only for the remainder. It rejects the whole plan if any
 * material is out of reach or the inventory lacks slots for items from other players' chests.
 */
using System.Collections.Generic;

namespace CraftFromStorage
{
    internal readonly struct Need
    {
        public readonly string Name;
        public readonly int Amount;
        public readonly int Quality;

        public Need(string name, int amount, int quality)
        {
            Name = name;
            Amount = amount;
            Quality = quality;
        }

        /// <summary>
        /// Carried plus storage count, e.g. 2 carried and 5 in storage gives 7 toward Amount.
        /// </summary>
        public int PayableNow(Inventory inventory)
            => inventory.CountItems(Name, Quality, true) + StorageNetwork.Count(Name, Quality, true, true);
    }

    internal static class Needs
    {
        public static List<Need> ForRecipe(Player player, Recipe recipe, int quality, int multiplier)
        {
            var needs = new List<Need>();
            // A missing recipe or the world's no-craft-cost key gives an empty list, which callers
            // treat as nothing to fetch.
            if (!recipe || ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoCraftCost))
            {
                return needs;
            }

            // For one-ingredient recipes GetAmount picks the single item and its amount, and that
            // item's own quality is kept instead of -1.
            if (recipe.m_requireOnlyOneIngredient)
            {
                recipe.GetAmount(quality, out int amount, out ItemDrop.ItemData item, multiplier);
                if (item != null && amount > 0)
                {
                    needs.Add(new Need(item.m_shared.m_name, amount, item.m_quality));
                }
                return needs;
            }

            CraftingStation station = player.GetCurrentCraftingStation();
            foreach (Piece.Requirement r in recipe.m_resources)
            {
                // At a station, only requirements whose upgrader flag matches the station's are
                // counted; without a station, upgrader requirements are skipped.
                if (station != null && station.m_upgrader != r.m_upgraderResource)
                {
                    continue;
                }
                if (station == null && r.m_upgraderResource)
                {
                    continue;
                }
                if (!r.m_resItem)
                {
                    continue;
                }
                // Per-quality amount times the multi-craft count, e.g. 4 per craft for 3 crafts
                // needs 12.
                int amount = r.GetAmount(quality) * multiplier;
                if (amount > 0)
                {
                    Add(needs, r.m_resItem.m_itemData.m_shared.m_name, amount);
                }
            }
            return needs;
        }

        public static List<Need> ForPiece(Piece piece)
        {
            var needs = new List<Need>();
            // A piece is free when its free-build global key is set, so nothing is needed.
            if (!piece || ZoneSystem.instance.GetGlobalKey(piece.FreeBuildKey()))
            {
                return needs;
            }
            foreach (Piece.Requirement r in piece.m_resources)
            {
                if (r.m_resItem && r.m_amount > 0)
                {
                    Add(needs, r.m_resItem.m_itemData.m_shared.m_name, r.m_amount);
                }
            }
            return needs;
        }

        private static void Add(List<Need> needs, string name, int amount)
        {
            // quality -1: any quality counts, matching Inventory.CountItems with a negative quality
            for (int i = 0; i < needs.Count; i++)
            {
                // Duplicate names merge, e.g. requirements of 3 and 2 stone become one need of 5.
                if (needs[i].Name == name)
                {
                    needs[i] = new Need(name, needs[i].Amount + amount, -1);
                    return;
                }
            }
            needs.Add(new Need(name, amount, -1));
        }

        public static List<ChestAccess.PullPlan> PlanShortfall(List<Need> needs, Inventory inventory,
            out string problem)
        {
            problem = null;
            var plans = new List<ChestAccess.PullPlan>();
            // One reservation is passed to every PlanPulls call, so later plans see the slots
            // earlier ones reserved.
            var reservation = new ChestAccess.SlotReservation();
            int slotsNeeded = 0;
            foreach (Need need in needs)
            {
                int shortfall = need.Amount - need.PayableNow(inventory);
                if (shortfall <= 0)
                {
                    continue;
                }
                ChestAccess.PullPlan plan = ChestAccess.PlanPulls(need.Name, need.Quality, shortfall, reservation);
                // Any material still short after planning fails the whole plan, with a message
                // naming that material.
                if (plan.Missing > 0)
                {
                    problem = "Storage: not enough " + Localization.instance.Localize(need.Name) + " in reach";
                    return null;
                }
                slotsNeeded += plan.SlotsShort;
                plans.Add(plan);
            }
            // Slot shortages are summed over all materials and reported once, e.g. 1 and 2 short
            // gives need 3 free inventory slots.
            if (slotsNeeded > 0)
            {
                problem = "Storage: need " + slotsNeeded + " free inventory slot"
                    + (slotsNeeded == 1 ? "" : "s") + " to fetch materials from chests other players have";
                return null;
            }
            return plans;
        }
    }
}
