/*
 * Turns a recipe or a piece into one merged list of materials, measures each against inventory
 * plus nearby storage, and plans chest pulls for the part still missing. All plans share one slot
 * reservation, and PlanShortfall returns null with a message if anything is missing or the
 * inventory lacks free slots.
 */
using System.Collections.Generic;
using System.Linq;

namespace CraftFromStorage {
	internal readonly struct Need {
		public readonly string Name;
		public readonly int Amount;
		public readonly int Quality;
		public Need(string name, int amount, int quality) { Name = name; Amount = amount; Quality = quality; }

		public int PayableNow(Inventory inventory)
			=> inventory.CountItems(Name, Quality, true) + StorageNetwork.Count(Name, Quality, true, true);
	}

	internal static class Needs {
		// The materials a recipe takes at the current station, merged by name.
		public static List<Need> ForRecipe(Player player, Recipe recipe, int quality, int multiplier) {
			List<Need> needs = new List<Need>();
			// With the no-craft-cost global key set, the list is empty, so every check against it
			// passes.
			if (!recipe || ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoCraftCost)) return needs;
			// For one-ingredient recipes, GetAmount picks the fuel item and its amount; that
			// item's own quality is kept.
			if (recipe.m_requireOnlyOneIngredient) {
				recipe.GetAmount(quality, out int amount, out ItemDrop.ItemData fuel, multiplier);
				if (fuel != null && amount > 0) needs.Add(new Need(fuel.m_shared.m_name, amount, fuel.m_quality));
				return needs;
			}
			CraftingStation station = player.GetCurrentCraftingStation();
			foreach (Piece.Requirement r in recipe.m_resources) {
				// At a station, only requirements whose upgrader flag matches the station's count;
				// with no station, upgrade resources are skipped.
				if (station != null && station.m_upgrader != r.m_upgraderResource) continue;
				if (station == null && r.m_upgraderResource) continue;
				if (r.m_resItem == null || !r.m_resItem) continue; // requirement without an item
				// For example, an amount of 3 and a multiplier of 2 gives a need of 6.
				int n = r.GetAmount(quality) * multiplier;
				if (n > 0) Add(needs, r.m_resItem.m_itemData.m_shared.m_name, n);
			}
			return needs;
		}

		public static List<Need> ForPiece(Piece piece) {
			List<Need> needs = new List<Need>();
			if (!piece || ZoneSystem.instance.GetGlobalKey(piece.FreeBuildKey())) return needs;
			foreach (Piece.Requirement r in piece.m_resources) {
				if (r.m_resItem && r.m_amount > 0) Add(needs, r.m_resItem.m_itemData.m_shared.m_name, r.m_amount);
			}
			return needs;
		}

		private static void Add(List<Need> needs, string name, int amount) {
			for (int i = 0; i < needs.Count; i++) {
				// Merged entries always carry quality -1: wood at 4 and then wood at 2 become one
				// need for 6 wood.
				if (needs[i].Name == name) { needs[i] = new Need(name, needs[i].Amount + amount, -1); return; }
			}
			needs.Add(new Need(name, amount, -1));
		}

		// One plan per need, all within one slot reservation.
		public static List<ChestAccess.PullPlan> PlanShortfall(List<Need> needs, Inventory inventory, out string problem) {
			problem = null;
			List<ChestAccess.PullPlan> plans = new List<ChestAccess.PullPlan>();
			ChestAccess.SlotReservation reservation = new ChestAccess.SlotReservation();
			int slotsShort = 0;
			foreach (Need need in needs) {
				// A need of 10 with 7 payable leaves a shortfall of 3 to plan.
				int shortfall = need.Amount - need.PayableNow(inventory);
				if (shortfall <= 0) continue;
				ChestAccess.PullPlan plan = ChestAccess.PlanPulls(need.Name, need.Quality, shortfall, reservation);
				// Any single missing material fails the whole plan, and no partial plans are
				// returned.
				if (plan.Missing > 0) {
					problem = $"Storage: not enough {Localization.instance.Localize(need.Name)} in reach";
					return null;
				}
				slotsShort += plan.SlotsShort;
				plans.Add(plan);
			}
			// Slot shortages are summed across all plans before rejecting, so the message gives
			// the total number of slots needed.
			if (slotsShort > 0) {
				problem = $"Storage: need {slotsShort} free inventory slot{(slotsShort == 1 ? "" : "s")} to fetch materials from chests other players have";
				return null;
			}
			return plans;
		}
	}
}
