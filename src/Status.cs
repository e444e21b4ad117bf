/*
 * Builds the one-line status text from the settings, the StorageNetwork counters, pending fetches
 * and MucHealth. Only counters above zero add a part. The note about MultiUserChest appears only
 * in multiplayer, when chests other players own can't be used.
 */
using System.Collections.Generic;
using BepInEx.Configuration;

namespace CraftFromStorage {
	// One short line: how many chests this player could pull from, and whether that list is
	// what it should be.
	internal static class Status {
		public static string Line() {
			KeyboardShortcut key = Settings.ToggleKey.Value;
			string keyText = key.ToString();
			if (!Settings.Enabled.Value) return $"Storage: off [{keyText}]";
			int usable = StorageNetwork.Usable.Count;
			// The range is shown as whole meters.
			List<string> parts = new List<string> { $"Storage [{keyText}]: {usable} chest{(usable == 1 ? "" : "s")} within {StorageNetwork.EffectiveRange:0} m" };
			if (StorageNetwork.RangeCapped) parts.Add("range capped by loaded area");
			if (StorageNetwork.SkippedNoOwner > 0) parts.Add($"{StorageNetwork.SkippedNoOwner} skipped (no owner)");
			if (StorageNetwork.InUseByOthers > 0) parts.Add($"{StorageNetwork.InUseByOthers} in use");
			if (StorageNetwork.Unresponsive > 0) parts.Add($"{StorageNetwork.Unresponsive} not answering");
			if (ChestAccess.PendingPulls > 0) parts.Add($"fetching {ChestAccess.PendingPulls}");
			if (!MucHealth.CanUseNonOwnedChests && !StorageNetwork.IsSinglePlayer())
				parts.Add("only your chests (MultiUserChest missing or broken)");
			// The parts are joined with a middle dot, so the line stays short when nothing is
			// wrong.
			return string.Join(" · ", parts);
		}
	}
}
