/*
 * Decides whether chests owned by other players can be used by checking that a chest-sharing
 * add-on is installed, is new enough, and has its Harmony patches on the methods it needs. Check
 * runs this evaluation and stores the result in State and Problem, which CanUseNonOwnedChests and
 * the status line read. Only when that state is healthy does MucInternals bind three of the
 * add-on's slot-blocking methods by reflection, so that a slot it holds can be tested and
 * released.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using HarmonyLib;

namespace CraftFromStorage
{
    internal static class MucHealth
    {
        public const string Guid = "com.maxsch.valheim.MultiUserChest";

        /// <summary>
        /// Versions below this are reported as TooOld, e.g. 0.6.1 fails and 0.6.2 passes.
        /// </summary>
        public static readonly Version MinVersion = new Version(0, 6, 2);

        /// <summary>
        /// Stays Unknown until Check runs, and Unknown counts as unhealthy.
        /// </summary>
        public static MucState State { get; private set; } = MucState.Unknown;
        public static string Problem { get; private set; } = "";

        public static bool CanUseNonOwnedChests => State == MucState.Healthy;

        /// <summary>
        /// Each entry names a game method and the patch kind the add-on must own on it: prefixes on
        /// the inventory and open methods, and a transpiler on the container UI update.
        /// </summary>
        private static IEnumerable<(string, MethodBase, Func<Patches, IEnumerable<Patch>>)> RequiredPatches()
        {
            yield return ("Inventory.AddItem(item, amount, x, y)",
                AccessTools.Method(typeof(Inventory), nameof(Inventory.AddItem),
                    new[] { typeof(ItemDrop.ItemData), typeof(int), typeof(int), typeof(int), typeof(bool) }),
                p => p.Prefixes);
            yield return ("Inventory.AddItem(item)",
                AccessTools.Method(typeof(Inventory), nameof(Inventory.AddItem),
                    new[] { typeof(ItemDrop.ItemData) }),
                p => p.Prefixes);
            yield return ("Inventory.RemoveItem(item)",
                AccessTools.Method(typeof(Inventory), nameof(Inventory.RemoveItem),
                    new[] { typeof(ItemDrop.ItemData) }),
                p => p.Prefixes);
            yield return ("Container.RPC_RequestOpen",
                AccessTools.Method(typeof(Container), "RPC_RequestOpen"),
                p => p.Prefixes);
            yield return ("InventoryGui.UpdateContainer",
                AccessTools.Method(typeof(InventoryGui), "UpdateContainer"),
                p => p.Transpilers);
        }

        /// <summary>
        /// Reads Harmony's patch info at call time, so patches applied later are not seen; Plugin
        /// calls this from Start.
        /// </summary>
        public static void Check(BepInEx.Logging.ManualLogSource log)
        {
            (MucState state, string problem) = Evaluate();
            State = state;
            Problem = problem;
            if (State == MucState.Healthy)
            {
                // Healthy implies the add-on was found, so the lookup by Guid succeeds here.
                log.LogInfo("MultiUserChest " + Chainloader.PluginInfos[Guid].Metadata.Version
                    + " found and healthy: chests other players own can be used");
            }
            else
            {
                log.LogWarning(Problem + ". Only chests you own will be used "
                    + "(in multiplayer that's usually the ones you opened last).");
            }
        }

        private static (MucState, string) Evaluate()
        {
            if (!Chainloader.PluginInfos.TryGetValue(Guid, out BepInEx.PluginInfo info))
            {
                return (MucState.Missing, "MultiUserChest isn't installed");
            }
            Version found = info.Metadata.Version;
            // Version comparison is numeric by component, not textual.
            if (found < MinVersion)
            {
                return (MucState.TooOld, "MultiUserChest " + found + " is older than " + MinVersion);
            }

            var missing = new List<string>();
            // Every required patch is checked and every gap is collected, so the warning lists all
            // of them rather than only the first.
            foreach ((string name, MethodBase method, Func<Patches, IEnumerable<Patch>> pick) in RequiredPatches())
            {
                // A method missing from this game build counts as a missing patch, which makes the
                // state PatchesMissing.
                if (method == null)
                {
                    missing.Add(name + " (method not found in this game version)");
                    continue;
                }
                Patches patchInfo = Harmony.GetPatchInfo(method);
                // A patch counts only if its owner is the add-on's own Harmony ID; another
                // add-on's patch on the same method does not.
                if (patchInfo != null && pick(patchInfo).Any(p => p.owner == Guid))
                {
                    continue;
                }
                missing.Add(name);
            }

            return missing.Count == 0
                ? (MucState.Healthy, "")
                : (MucState.PatchesMissing, "MultiUserChest " + found + " is loaded but its patches are missing on "
                    + string.Join(", ", missing)
                    + " (another mod may have broken its patching; see MUC issue #19)");
        }
    }

    internal static class MucInternals
    {
        private static MethodInfo s_get;
        private static MethodInfo s_isSlotBlocked;
        private static MethodInfo s_releaseSlot;

        public static bool Available { get; private set; }

        public static void Init(BepInEx.Logging.ManualLogSource log)
        {
            // Skipped unless Check found the add-on healthy, so Check must run first.
            if (MucHealth.State != MucState.Healthy)
            {
                return;
            }
            try
            {
                Type t = AccessTools.TypeByName("MultiUserChest.InventoryBlock");
                s_get = t == null ? null : AccessTools.Method(t, "Get", new[] { typeof(Inventory) });
                s_isSlotBlocked = t == null ? null
                    : AccessTools.Method(t, "IsSlotBlocked", new[] { typeof(Vector2i) });
                s_releaseSlot = t == null ? null
                    : AccessTools.Method(t, "ReleaseSlot", new[] { typeof(Vector2i) });
                // All three methods are required; if any is missing, Available stays false and the
                // two calls below do nothing.
                Available = s_get != null && s_isSlotBlocked != null && s_releaseSlot != null;
            }
            catch (Exception ex)
            {
                log.LogWarning("MUC slot-block lookup failed: " + ex.Message);
            }
            if (!Available)
            {
                log.LogWarning("Couldn't find MUC's slot blocking; a fetch that never gets a reply "
                          + "may stop auto-pickup until you relog");
            }
        }

        /// <summary>
        /// Gets the add-on's per-inventory object through the static Get, then asks it about the
        /// slot; when unavailable, every slot reads as not blocked.
        /// </summary>
        public static bool IsSlotBlocked(Inventory inventory, Vector2i slot)
        {
            if (!Available)
            {
                return false;
            }
            object block = s_get.Invoke(null, new object[] { inventory });
            return (bool)s_isSlotBlocked.Invoke(block, new object[] { slot });
        }

        /// <summary>
        /// Uses the same per-inventory lookup as IsSlotBlocked; when unavailable, this does
        /// nothing.
        /// </summary>
        public static void ReleaseSlot(Inventory inventory, Vector2i slot)
        {
            if (!Available)
            {
                return;
            }
            object block = s_get.Invoke(null, new object[] { inventory });
            s_releaseSlot.Invoke(block, new object[] { slot });
        }
    }
}
