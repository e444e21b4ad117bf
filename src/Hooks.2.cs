/*
 * Helpers that stand in for Inventory calls in game code, so that counting, fuel checks, fuel
 * lookup and removal also see nearby storage, but only for the local player's own inventory and
 * only while the matching feature is active. ReplaceCalls rewrites IL: each call to a cached
 * Inventory method becomes a static call to a helper found with Self, which takes the inventory
 * first and then the same arguments. Other inventories keep the plain game behaviour. Removal
 * charges the inventory first, then takes only the remainder from chests through ChestAccess.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace CraftFromStorage {
	internal static class Hooks {
		// Feature on + a local player without the no-cost cheat.
		public static bool Active(bool feature)
			=> Settings.Enabled.Value && feature && Player.m_localPlayer && !Player.m_localPlayer.NoCostCheat();

		/// <summary>
		/// A reference check, so chest and other inventories are counted as before and are never
		/// topped up from storage.
		/// </summary>
		private static bool IsLocalPlayers(Inventory inventory)
			=> Player.m_localPlayer && ReferenceEquals(inventory, Player.m_localPlayer.m_inventory);

		/// <summary>
		/// RemoveWithStorage uses this to tell a building charge from a crafting charge, since each
		/// has its own setting.
		/// </summary>
		private static bool BuildingNow()
			=> Player.m_localPlayer && Player.m_localPlayer.InPlaceMode();

		// 1. Read the panel from inventory and chests together (crafting page and detail panel too)
		public static int CountForCrafting(Inventory inventory, string name, int quality, bool matchWorldLevel)
			=> inventory.CountItems(name, quality, matchWorldLevel)
			+ (IsLocalPlayers(inventory) && Active(Settings.Crafting.Value) ? StorageNetwork.Count(name, quality, matchWorldLevel, false) : 0);

		public static int CountForBuilding(Inventory inventory, string name, int quality, bool matchWorldLevel)
			=> inventory.CountItems(name, quality, matchWorldLevel)
			+ (IsLocalPlayers(inventory) && Active(Settings.Building.Value) ? StorageNetwork.Count(name, quality, matchWorldLevel, false) : 0);

		// 2. Fuel check finds chest-only fuel; tooltip and slot colour too
		public static bool HaveForBuilding(Inventory inventory, string name, bool matchWorldLevel)
			=> inventory.HaveItem(name, matchWorldLevel)
			|| (IsLocalPlayers(inventory) && Active(Settings.Building.Value) && StorageNetwork.Count(name, -1, matchWorldLevel, false) > 0);

		// 3. Fuel lookup finds the chest copy, handed over when the fuel is taken
		public static ItemDrop.ItemData GetItemForCrafting(Inventory inventory, string name, int quality, bool isPrefabName) {
			ItemDrop.ItemData item = inventory.GetItem(name, quality, isPrefabName);
			// Storage is searched only when the inventory has no match, and never for prefab-name
			// lookups.
			if (item != null || isPrefabName || !IsLocalPlayers(inventory) || !Active(Settings.Crafting.Value)) return item;
			return StorageNetwork.FindItem(name, quality);
		}

		// 4. Spend exactly what was charged: inventory first, then chests
		public static void RemoveWithStorage(Inventory inventory, string name, int amount, int itemQuality, bool worldLevelBased) {
			// The player's place mode picks the setting that governs this charge.
			bool wanted = BuildingNow() ? Settings.Building.Value : Settings.Crafting.Value;
			if (!IsLocalPlayers(inventory) || !Active(wanted)) {
				inventory.RemoveItem(name, amount, itemQuality, worldLevelBased);
				return;
			}
			// Comparing counts before and after shows what the game really removed; with 3 in the
			// inventory and 5 charged, 3 are removed and the shortfall of 2 comes from chests.
			int before = inventory.CountItems(name, itemQuality, worldLevelBased);
			inventory.RemoveItem(name, amount, itemQuality, worldLevelBased);
			int removedGameSide = before - inventory.CountItems(name, itemQuality, worldLevelBased);
			int shortfall = amount - removedGameSide;
			if (shortfall <= 0) return;
			int taken = ChestAccess.TakeFromOwned(name, shortfall, itemQuality, worldLevelBased, BuildingNow() ? "building" : "crafting");
			// A failed chest take still lets the action complete, so the missing part is only
			// logged.
			if (taken < shortfall)
				StorageLog.Warning($"{shortfall - taken} {name} couldn't be taken from storage; that part of the cost was free");
		}

		// Rewrites only calls to `target`: counting methods share overloads with unrelated calls
		public static IEnumerable<CodeInstruction> ReplaceCalls(IEnumerable<CodeInstruction> instructions, MethodInfo target, MethodInfo replacement, int expected, string where) {
			// Must be static, with the inventory as the first parameter: a call to an instance
			// method and a call to a static method with the instance first leave the same stack.
			int replaced = 0;
			foreach (CodeInstruction instruction in instructions) {
				if (target != null && instruction.Calls(target)) {
					replaced++;
					// Labels and exception blocks move to the new instruction, so jumps and try
					// regions that pointed at the old call still land on it.
					yield return new CodeInstruction(OpCodes.Call, replacement) { labels = instruction.labels, blocks = instruction.blocks };
				} else yield return instruction;
			}
			// The iterator runs this check only after the caller has read every instruction; a
			// count that differs from the expected one is only logged.
			if (replaced != expected)
				UnityEngine.Debug.LogWarning($"[CraftFromStorage] {where}: expected {expected} call(s) to {target?.Name ?? "a missing method"}, replaced {replaced}. "
					+ "Nearby storage may not be counted there.");
		}

		public static MethodInfo Self(string name)
			=> AccessTools.Method(typeof(Hooks), name);

		/// <summary>
		/// Each overload is pinned by its parameter types. If the game lacks one, the field is null
		/// and ReplaceCalls replaces nothing and warns.
		/// </summary>
		public static readonly MethodInfo CountItems = AccessTools.Method(typeof(Inventory), "CountItems", new System.Type[] { typeof(string), typeof(int), typeof(bool) });
		public static readonly MethodInfo HaveItem = AccessTools.Method(typeof(Inventory), "HaveItem", new System.Type[] { typeof(string), typeof(bool) });
		public static readonly MethodInfo GetItem = AccessTools.Method(typeof(Inventory), "GetItem", new System.Type[] { typeof(string), typeof(int), typeof(bool) });
		public static readonly MethodInfo RemoveItemByName = AccessTools.Method(typeof(Inventory), "RemoveItem", new System.Type[] { typeof(string), typeof(int), typeof(int), typeof(bool) });
	}
}
