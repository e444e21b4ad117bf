// CraftFromStorage 1.0.0: craft and build from nearby chests.

using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;

namespace CraftFromStorage {
	[BepInPlugin(
		"ralletro.CraftFromStorage",
		"CraftFromStorage",
		"1.0.0"
	)]
	// Soft: needed for other players' chests, but the plugin never refuses to load.
	// MucHealth reports whether it arrived healthy.
	[BepInDependency(MucHealth.Guid, BepInDependency.DependencyFlags.SoftDependency)]
	// Soft: loads Epic Loot first when it is installed, so its API is available when we read it in Awake.
	[BepInDependency(EpicLootCompat.Guid, BepInDependency.DependencyFlags.SoftDependency)]
	// CFC patching would double the drain
	[BepInIncompatibility("toxo.craftfromchests")]
	public class Plugin : BaseUnityPlugin {
		private Harmony m_harmony;

		private void Awake() {
			// Bind before patching: hooks read Settings during Postfixes.
			Settings.Bind(Config);
			StorageLog.Init(Logger);
			EpicLootCompat.Init(Logger);
			m_harmony = new Harmony("ralletro.CraftFromStorage");
			m_harmony.PatchAll();
			gameObject.AddComponent<Runner>();
			Logger.LogInfo("CraftFromStorage 1.0.0 loaded");
		}

		/// <summary>
		/// Start runs after every plugin's Awake, so MultiUserChest has already applied its patches
		/// when they are inspected here.
		/// </summary>
		private void Start() {
			MucHealth.Check(Logger);
			// Must follow MucHealth.Check, because Init does nothing unless the state is Healthy.
			MucInternals.Init(Logger); // away-retry's access to MUC's slot blocking (optional)
		}
	}

}

namespace CraftFromStorage {
	// Place gate: runs before the game consumes anything, so missing materials are fetched here.
	[HarmonyPatch(typeof(Player), "TryPlacePiece")]
	internal static class TryPlacePiecePatch {
		// Fetches started by the last placement that was short of materials.
		private static List<ChestAccess.Pull> s_pulls;

		// False = this placement yields to the fetching state.
		private static bool Prefix(Player __instance, Piece piece, ref bool __result) {
			if (__instance != Player.m_localPlayer || __instance.m_noPlacementCost) return true;
			if (!Hooks.Active(Settings.Building.Value)) return true;
			List<Need> needs = Needs.ForPiece(piece);
			Inventory inventory = __instance.GetInventory();
			// Counts inventory plus only the chests usable right now; when everything is covered
			// the game places normally and the removal hook drains the chests.
			if (needs.All(n => n.PayableNow(inventory) >= n.Amount)) return true;
			__result = false;
			// A second placement while fetches are still running is refused, so the same shortfall
			// is never fetched twice.
			if (s_pulls != null) {
				if (s_pulls.Any(p => !p.Finished)) {
					__instance.Message(MessageHud.MessageType.Center, "Storage: still fetching materials…");
					return false;
				}
			}
			// Borrowing runs for every need before planning, so PlanShortfall sees the chests as
			// they are after borrowing.
			foreach (Need need in needs) ChestAccess.BorrowFor(need.Name);
			string problem;
			List<ChestAccess.PullPlan> plans = Needs.PlanShortfall(needs, inventory, out problem);
			if (plans == null) { __instance.Message(MessageHud.MessageType.Center, problem); return false; }
			// The fetches are kept so the next placement attempt can tell whether they have all
			// finished.
			s_pulls = plans.SelectMany(plan => ChestAccess.Start(plan, "building " + piece.name)).ToList();
			__instance.Message(MessageHud.MessageType.Center, "Storage: fetching materials, place again in a moment");
			return false;
		}
	}
}
