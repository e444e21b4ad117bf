/*
 * Works out once whether MultiUserChest is installed, at least MinVersion, and really has its
 * Harmony patches on the game methods it needs. The result goes into State and Problem.
 * CanUseNonOwnedChests is true only for Healthy, so until Check runs, State stays Unknown and
 * chests other players own are not used. Check runs from Plugin.Start, after the other plugins
 * have loaded and patched.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using HarmonyLib;

namespace CraftFromStorage {
	public static class MucHealth {
		public const string Guid = "com.maxsch.valheim.MultiUserChest";
		public static readonly Version MinVersion = new Version(0, 6, 2);

		// What signals cross-chest ability; checked against the running modlist once
		private static IEnumerable<(string Name, MethodBase Method, Func<Patches, IEnumerable<Patch>> Kind)> RequiredPatches() {
			// Each entry pairs a label, the exact overload, and the patch list to look in; all use
			// prefixes except UpdateContainer.
			yield return ("Inventory.AddItem(item, amount, x, y)",
				AccessTools.Method(typeof(Inventory), nameof(Inventory.AddItem), new[] { typeof(ItemDrop.ItemData), typeof(int), typeof(int), typeof(int), typeof(bool) }),
				p => p.Prefixes);
			yield return ("Inventory.AddItem(item)",
				AccessTools.Method(typeof(Inventory), nameof(Inventory.AddItem), new[] { typeof(ItemDrop.ItemData) }),
				p => p.Prefixes);
			yield return ("Inventory.RemoveItem(item)",
				AccessTools.Method(typeof(Inventory), nameof(Inventory.RemoveItem), new[] { typeof(ItemDrop.ItemData) }),
				p => p.Prefixes);
			yield return ("Container.RPC_RequestOpen",
				AccessTools.Method(typeof(Container), nameof(Container.RPC_RequestOpen)),
				p => p.Prefixes);
			// Here MUC has to own a transpiler rather than a prefix.
			yield return ("InventoryGui.UpdateContainer",
				AccessTools.Method(typeof(InventoryGui), nameof(InventoryGui.UpdateContainer)),
				p => p.Transpilers);
		}

		public static void Check(ManualLogSource log) {
			(MucState state, string problem) = Evaluate();
			State = state;
			Problem = problem;
			if (State == MucState.Healthy) {
				// The indexer cannot fail here, since Healthy is reached only after TryGetValue
				// found the plugin.
				log.LogInfo($"MultiUserChest {Chainloader.PluginInfos[Guid].Metadata.Version} found and healthy: chests other players own can be used");
			} else {
				log.LogWarning($"{problem}. Only chests you own will be used (in multiplayer that's usually the ones you opened last).");
			}
		}

		// A missing method counts as a missing patch.
		private static (MucState, string) Evaluate() {
			// The checks run from cheapest to dearest: presence, then version, then the patch list
			// on each method.
			if (!Chainloader.PluginInfos.TryGetValue(Guid, out PluginInfo muc))
				return (MucState.Missing, "MultiUserChest isn't installed");
			Version v = muc.Metadata.Version;
			if (v < MinVersion)
				return (MucState.TooOld, $"MultiUserChest {v} is older than {MinVersion}");
			List<string> missing = new List<string>();
			foreach ((string name, MethodBase method, var kind) in RequiredPatches()) {
				if (method == null) { missing.Add($"{name} (method not found in this game version)"); continue; }
				Patches info = Harmony.GetPatchInfo(method);
				// A patch counts only if its owner id equals MUC's plugin GUID; patches from other
				// mods on the same method do not.
				if (info != null && kind(info).Any(p => p.owner == Guid)) continue;
				missing.Add(name);
			}
			// All missing patches are gathered before returning, so the message names every one.
			if (missing.Count > 0)
				return (MucState.PatchesMissing, $"MultiUserChest {v} is loaded but its patches are missing on {string.Join(", ", missing)} " +
					"(another mod may have broken its patching; see MUC issue #19)");
			return (MucState.Healthy, "");
		}

		/// <summary>
		/// Unknown until Check runs.
		/// </summary>
		public static MucState State { get; private set; } = MucState.Unknown;
		public static string Problem { get; private set; } = "";
		public static bool CanUseNonOwnedChests => State == MucState.Healthy;
	}
}
