/*
 * Finds MultiUserChest's per-inventory slot-blocking methods by name, and only when MucHealth
 * already reports MUC healthy, so Init has to run after MucHealth.Check. If the lookup fails, the
 * two wrappers do nothing and IsSlotBlocked returns false.
 */
using System;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;

namespace CraftFromStorage {
	// Optional access to MUC's in-session slot blocking
	// (InventoryBlock.Get(inventory).IsSlotBlocked/ReleaseSlot), resolved by name so no
	// reference to MUC's API is needed.
	internal static class MucInternals {
		private static MethodInfo s_get, s_isSlotBlocked, s_releaseSlot;

		public static bool Available { get; private set; }

		public static void Init(ManualLogSource log) {
			// Skipping here also skips the warning below, which therefore appears only when MUC is
			// healthy but the lookup failed.
			if (MucHealth.State != MucState.Healthy) return;
			try {
				Type block = AccessTools.TypeByName("MultiUserChest.InventoryBlock");
				s_get = block == null ? null : AccessTools.Method(block, "Get", new[] { typeof(Inventory) });
				s_isSlotBlocked = block == null ? null : AccessTools.Method(block, "IsSlotBlocked", new[] { typeof(Vector2i) });
				s_releaseSlot = block == null ? null : AccessTools.Method(block, "ReleaseSlot", new[] { typeof(Vector2i) });
				// All three methods are needed; with any one missing, the wrappers stay off.
				Available = s_get != null && s_isSlotBlocked != null && s_releaseSlot != null;
			} catch (Exception e) {
				log.LogWarning("MUC slot-block lookup failed: " + e.Message);
			}
			if (!Available)
				log.LogWarning("Couldn't find MUC's slot blocking; a fetch that never gets a reply may stop auto-pickup until you relog");
		}

		public static bool IsSlotBlocked(Inventory inventory, Vector2i slot) {
			if (!Available) return false;
			// Get is static and takes the inventory; the slot methods are then called on the
			// object it returns.
			object mod = s_get.Invoke(null, new object[] { inventory });
			return (bool)s_isSlotBlocked.Invoke(mod, new object[] { slot });
		}

		public static void ReleaseSlot(Inventory inventory, Vector2i slot) {
			if (!Available) return;
			object mod = s_get.Invoke(null, new object[] { inventory });
			s_releaseSlot.Invoke(mod, new object[] { slot });
		}
	}
}
