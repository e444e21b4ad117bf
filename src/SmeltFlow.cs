/*
 * Lets the local player feed smelters from networked storage by hooking the game's Smelter hover
 * and add handlers through Harmony. SmeltFlow chooses an input material per smelter prefab from
 * saved settings, shows inventory and storage counts, and, when the player carries none, either
 * takes one item from storage or starts a batched pull tracked per smelter. The OnAddOre and
 * OnAddFuel postfixes tell SmelterInFlight about each successful local add, and the hover patches
 * use its counts in place of the game's queue and fuel figures. A Switch.Interact patch turns
 * alt+use on the ore switch into material cycling when no change key is bound. StorageLog writes
 * to the BepInEx log and appends to a file once Init has set the path.
 */
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using static CraftFromStorage.ChestAccess;
using UnityEngine;



namespace CraftFromStorage
{
    internal static class SmeltFlow
    {
        public sealed class Material
        {
            public string Prefab;
            public string Name;
            public ItemDrop Drop;
        }

        /// <summary>
        /// Holds one list of pulls per smelter, filled by ChestAccess.Start in FetchBatch; a new
        /// batch is refused while any pull in that smelter's list is unfinished. Entries for
        /// destroyed smelters stay until Prune removes them.
        /// </summary>
        private static readonly Dictionary<Smelter, List<ChestAccess.Pull>> s_pulls = new Dictionary<Smelter, List<ChestAccess.Pull>>();
        /// <summary>
        /// Smelter prefabs already reported for duplicate inputs, so the log line appears once per
        /// prefab for the life of the process.
        /// </summary>
        private static readonly HashSet<string> s_reportedDuplicates = new HashSet<string>();

        public static string SmelterPrefab(Smelter smelter) => StorageNetwork.PrefabName(smelter.gameObject);

        public static List<Material> Materials(Smelter smelter)
        {
            // Groups conversions that have an input by input prefab name, so each input appears
            // once; conversions A→x, A→y and B→z give two groups, A and B.
            var distinct = smelter.m_conversion.Where(c => c.m_from != null).GroupBy(c => c.m_from.gameObject.name).ToList();
            // Duplicates show up as fewer groups than conversions with an input; in the example, 2
            // groups against 3 conversions logs "A x2".
            if (distinct.Count != smelter.m_conversion.Count(c => c.m_from != null) && s_reportedDuplicates.Add(SmelterPrefab(smelter)))
                StorageLog.Info(SmelterPrefab(smelter) + " lists the same input more than once: " +
                    string.Join(", ", distinct.Where(g => g.Count() > 1).Select(g => g.Key + " x" + g.Count())));
            // Name is the shared item name used for inventory and storage counts, while Prefab is
            // the key for the saved selection and the blocklist.
            return distinct.Select(g => new Material { Prefab = g.Key, Name = g.First().m_from.m_itemData.m_shared.m_name, Drop = g.First().m_from }).ToList();
        }

        /// <summary>
        /// Gives -1 when material is null or not among the options, so Cycle's +1 then starts at
        /// the first option.
        /// </summary>
        private static int PositionOf(List<Material> options, Material material) => material == null ? -1 : options.FindIndex(m => m.Prefab == material.Prefab);

        public static int InInventory(string name) => Player.m_localPlayer.GetInventory().CountItems(name);

        public static int InStorage(string name) => StorageNetwork.Count(name);

        private static int Available(Material m) => InInventory(m.Name) + InStorage(m.Name);

        public static bool Blocklisted(string prefab) => Settings.Blocklist.Contains(prefab);

        public static Material Selected(Smelter smelter, List<Material> materials)
        {
            string chosen = Settings.GetSelection(SmelterPrefab(smelter));
            // Fallback order: the saved choice if this smelter still accepts it, even if it is
            // blocklisted; then the first non-blocklisted material that has some on hand or in
            // storage; then the first non-blocklisted one. Null when every material is blocklisted
            // or the list is empty.
            return materials.FirstOrDefault(m => m.Prefab == chosen)
                ?? materials.FirstOrDefault(m => !Blocklisted(m.Prefab) && Available(m) > 0)
                ?? materials.FirstOrDefault(m => !Blocklisted(m.Prefab));
        }

        public static void Cycle(Smelter smelter, Humanoid user)
        {
            var materials = Materials(smelter);
            var current = Selected(smelter, materials);
            // Options are the materials the player can supply, plus current even at zero so its
            // position can be found; with options [A, B, C] and current C, index (2+1)%3 = 0 picks
            // A.
            var options = materials.Where(m => Available(m) > 0 || m == current).ToList();
            // Empty only when nothing is available anywhere and no material is selected.
            if (options.Count == 0)
            {
                user.Message(MessageHud.MessageType.Center, "$msg_noprocessableitems");
                return;
            }
            var next = options[(PositionOf(options, current) + 1) % options.Count];
            Settings.SetSelection(SmelterPrefab(smelter), next.Prefab);
            user.Message(MessageHud.MessageType.TopLeft, smelter.m_name + ": " + next.Name + (Blocklisted(next.Prefab) ? " (blocklisted)" : ""));
        }

        public static string HoverLines(Smelter smelter)
        {
            var materials = Materials(smelter);
            var selected = Selected(smelter, materials);
            if (selected == null) return "";
            // This check also counts item stands; when both counts are zero, ChestAccess.BorrowFor
            // is called for the item name.
            if (InInventory(selected.Name) + StorageNetwork.Count(selected.Name, includeItemStands: true) == 0)
                ChestAccess.BorrowFor(selected.Name);
            var options = materials.Where(m => Available(m) > 0 || m == selected).ToList();
            // A blocklisted selection shows the key that unblocks it instead of counts.
            string state = Blocklisted(selected.Prefab) ? " <color=orange>blocklisted</color> (" + Settings.BlocklistKey.Value + " to allow)"
                : " — " + InInventory(selected.Name) + " in inventory, " + InStorage(selected.Name) + " in storage";
            string text = "\nAdding: " + selected.Name + state;
            // The change hint appears only with two or more options and shows a 1-based position,
            // such as "(2/3)".
            if (options.Count > 1) text += "\n[<color=yellow><b>" + ChangeKeyLabel() + "</b></color>] change (" + (PositionOf(options, selected) + 1) + "/" + options.Count + ")";
            return Localization.instance.Localize(text);
        }

        // True when no change-material key is bound, so alt+use on the ore switch cycles the material.
        public static bool UsesAltUse => Settings.ChangeMaterialKey.Value.MainKey == KeyCode.None;

        private static string ChangeKeyLabel() => UsesAltUse ? "$KEY_AltPlace + $KEY_Use" : Settings.ChangeMaterialKey.Value.ToString();

        public static void CycleOnHover(Player player)
        {
            Smelter smelter = HoveredOreSwitchSmelter(player);
            if (smelter) Cycle(smelter, player);
        }

        public static void ToggleBlocklistOnHover(Player player)
        {
            Smelter smelter = HoveredOreSwitchSmelter(player);
            if (!smelter) return;
            Material selected = Selected(smelter, Materials(smelter));
            if (selected == null) return;
            Settings.ToggleBlocklisted(selected.Prefab);
            player.Message(MessageHud.MessageType.TopLeft, selected.Name + ": " + (Blocklisted(selected.Prefab) ? "never put into smelters automatically" : "allowed"));
        }

        /// <summary>
        /// Returns the smelter only when the hovered object sits under a Switch that is that
        /// smelter's add-ore switch; any other switch, including the fuel switch, gives null.
        /// </summary>
        public static Smelter HoveredOreSwitchSmelter(Player player)
        {
            GameObject hover = player ? player.GetHoverObject() : null;
            Switch sw = hover ? hover.GetComponentInParent<Switch>() : null;
            Smelter smelter = sw ? sw.GetComponentInParent<Smelter>() : null;
            return smelter && smelter.m_addOreSwitch == sw ? smelter : null;
        }

        public static bool BeforeAddOre(Smelter smelter, Humanoid user, ref ItemDrop.ItemData item, ref bool result)
        {
            // The full check uses SmelterInFlight.Queue instead of the game's queue size and
            // blocks once it reaches m_maxOre, even when the player supplied an item.
            if (user == Player.m_localPlayer && Settings.Smelting.Value && SmelterInFlight.Queue(smelter) >= smelter.m_maxOre)
            {
                user.Message(MessageHud.MessageType.Center, "$msg_itsfull");
                result = false;
                return false;
            }
            // Steps in only when the game found no item to add, the user is the local player and
            // the hooks are active; otherwise the game's OnAddOre runs unchanged.
            if (item != null || user != Player.m_localPlayer || !Hooks.Active(Settings.Smelting.Value)) return true;
            var materials = Materials(smelter);
            if (materials.Count == 0) return true;
            var selected = Selected(smelter, materials);
            // Set before the early exits so that every blocked path below reports failure to the
            // game.
            result = false;
            if (selected == null) { user.Message(MessageHud.MessageType.Center, "Storage: everything this takes is blocklisted"); return false; }
            if (Blocklisted(selected.Prefab)) { user.Message(MessageHud.MessageType.Center, "Storage: " + Localization.instance.Localize(selected.Name) + " is blocklisted"); return false; }
            ItemDrop.ItemData mine = user.GetInventory().GetItem(selected.Name);
            // Own inventory comes first: the game is handed the player's item and runs its normal
            // add.
            if (mine != null) { item = mine; return true; }
            if (ChestAccess.TakeFromOwned(selected.Name, 1, -1, true, smelter.m_name ?? "") == 1)
            {
                // After one item is taken from storage, the game is given a clone of the drop's
                // item data tied to the drop prefab and runs its normal add.
                item = selected.Drop.m_itemData.Clone();
                item.m_dropPrefab = selected.Drop.gameObject;
                item.m_stack = 2;
                return true;
            }
            // Otherwise fetches enough to fill the queue; with m_maxOre 10 and 4 already queued,
            // it asks for 6.
            return FetchBatch(smelter, user, selected.Name, smelter.m_maxOre - SmelterInFlight.Queue(smelter));
        }

        public static bool BeforeAddFuel(Smelter smelter, Humanoid user, ItemDrop.ItemData item, ref bool result)
        {
            // Blocks when in-flight fuel is above m_maxFuel - 1; with a maximum of 20, 19.5 blocks
            // and 19 does not.
            if (user == Player.m_localPlayer && Settings.Smelting.Value && smelter.m_fuelItem != null && SmelterInFlight.Fuel(smelter) > smelter.m_maxFuel - 1)
            {
                user.Message(MessageHud.MessageType.Center, "$msg_itsfull");
                result = false;
                return false;
            }
            if (item != null || user != Player.m_localPlayer || !Hooks.Active(Settings.Smelting.Value) || smelter.m_fuelItem == null) return true;
            string fuel = smelter.m_fuelItem.m_itemData.m_shared.m_name;
            // Leaves the game to handle it when the player carries fuel, the fuel prefab is
            // blocklisted or storage has none.
            if (user.GetInventory().HaveItem(fuel) || Blocklisted(smelter.m_fuelItem.gameObject.name) || InStorage(fuel) == 0) return true;
            result = false;
            if (ChestAccess.TakeFromOwned(fuel, 1, -1, true, smelter.m_name + " fuel") == 1)
            {
                user.Message(MessageHud.MessageType.Center, "$msg_added " + fuel);
                // The fuel taken from storage is added through the smelter's RPC, and the game's
                // OnAddFuel is skipped with a success result.
                smelter.m_nview.InvokeRPC("RPC_AddFuel");
                result = true;
                return false;
            }
            // Fuel in flight is rounded up; with m_maxFuel 20 and 7.5 in flight, 20 - 8 = 12 are
            // wanted.
            return FetchBatch(smelter, user, fuel, smelter.m_maxFuel - Mathf.CeilToInt(SmelterInFlight.Fuel(smelter)));
        }

        // One trip that covers what the furnace wants.
        private static bool FetchBatch(Smelter smelter, Humanoid user, string name, int wanted)
        {
            if (s_pulls.TryGetValue(smelter, out var running) && running.Any(p => !p.Finished))
            { user.Message(MessageHud.MessageType.Center, "Storage: still fetching…"); return false; }
            // Capped by what storage holds; wanting 12 with 5 stored asks for 5.
            int want = Mathf.Min(wanted, InStorage(name));
            if (want <= 0) { user.Message(MessageHud.MessageType.Center, "$msg_donthaveany " + name); return false; }
            var reserve = new SlotReservation();
            var plan = PlanPulls(name, -1, want, reserve);
            if (plan.Steps.Count == 0)
            { user.Message(MessageHud.MessageType.Center, plan.SlotsShort > 0 ? "Storage: need 1 free inventory slot to fetch from chests other players have" : "$msg_donthaveany " + name); return false; }
            // Replaces any earlier, finished list; the method always returns false, so the game's
            // add never runs here and the items come through the pulls.
            s_pulls[smelter] = ChestAccess.Start(plan, smelter.m_name);
            user.Message(MessageHud.MessageType.Center, "Storage: fetching " + plan.Total + " " + Localization.instance.Localize(name));
            return false;
        }

        public static void Prune()
        {
            // The `!s` test uses Unity's destroyed-object check, and the keys are copied with
            // ToList so the dictionary isn't changed while it is enumerated.
            foreach (var smelter in s_pulls.Keys.Where(s => !s).ToList()) s_pulls.Remove(smelter);
        }
    }

    [HarmonyPatch(typeof(Smelter), "OnHoverAddOre")]
    internal static class SmelterHoverOrePatch
    {
        private static void Postfix(ref string __result, Smelter __instance)
        {
            if (!Player.m_localPlayer) return;
            if (!Settings.Smelting.Value) return;
            int inSmelter = __instance.GetQueueSize(), queue = SmelterInFlight.Queue(__instance);
            // Rewrites the game's "(n/max)" figure with the in-flight queue when they differ, e.g.
            // "(3/10)" becomes "(5/10)".
            if (queue != inSmelter) __result = ReplaceFirst(__result, "(" + inSmelter + "/" + __instance.m_maxOre + ")", "(" + queue + "/" + __instance.m_maxOre + ")");
            if (Hooks.Active(Settings.Smelting.Value)) __result = __result + SmeltFlow.HoverLines(__instance);
        }

        public static string ReplaceFirst(string text, string old, string replacement)
        {
            int i = text.IndexOf(old, StringComparison.Ordinal);
            // Ordinal search for the first match; text without a match comes back unchanged.
            return i < 0 ? text : text.Substring(0, i) + replacement + text.Substring(i + old.Length);
        }
    }

    [HarmonyPatch(typeof(Smelter), "OnHoverAddFuel")]
    internal static class SmelterHoverFuelPatch
    {
        private static void Postfix(ref string __result, Smelter __instance)
        {
            if (!Player.m_localPlayer || !__instance.m_fuelItem) return;
            if (!Settings.Smelting.Value) return;
            // Both values are rounded up so they compare the way the hover shows them, and the
            // pattern " n/max)" matches the game's fuel figure.
            float inFurnace = Mathf.Ceil(__instance.GetFuel()), fuel = Mathf.Ceil(SmelterInFlight.Fuel(__instance));
            if (fuel != inFurnace) __result = SmelterHoverOrePatch.ReplaceFirst(__result, " " + inFurnace + "/" + __instance.m_maxFuel + ")", " " + fuel + "/" + __instance.m_maxFuel + ")");
            if (!Hooks.Active(Settings.Smelting.Value)) return;
            string name = __instance.m_fuelItem.m_itemData.m_shared.m_name;
            if (SmeltFlow.InInventory(name) + StorageNetwork.Count(name, includeItemStands: true) == 0)
                ChestAccess.BorrowFor(name);
            __result += Localization.instance.Localize("\n" + SmeltFlow.InStorage(name) + " " + name + " in storage");
        }
    }

    [HarmonyPatch(typeof(Smelter), "OnAddOre")]
    internal static class SmelterAddOrePatch
    {
        private static bool Prefix(Smelter __instance, Humanoid user, ref ItemDrop.ItemData item, ref bool __result)
            => SmeltFlow.BeforeAddOre(__instance, user, ref item, ref __result);

        /// <summary>
        /// Only adds that succeeded for the local player are counted in flight.
        /// </summary>
        private static void Postfix(Smelter __instance, Humanoid user, bool __result)
        { if (__result && user == Player.m_localPlayer) SmelterInFlight.OreSent(__instance); }
    }

    [HarmonyPatch(typeof(Smelter), "OnAddFuel")]
    internal static class SmelterAddFuelPatch
    {
        private static bool Prefix(Smelter __instance, Humanoid user, ItemDrop.ItemData item, ref bool __result)
            => SmeltFlow.BeforeAddFuel(__instance, user, item, ref __result);

        private static void Postfix(Smelter __instance, Humanoid user, bool __result)
        { if (__result && user == Player.m_localPlayer) SmelterInFlight.FuelSent(__instance); }
    }

    [HarmonyPatch(typeof(Switch), "Interact")]
    internal static class SwitchInteractPatch
    {
        // Alt+use on a smelter's ore switch cycles the material instead of the game's handling.
        private static bool Prefix(Switch __instance, Humanoid character, bool hold, bool alt, ref bool __result)
        {
            // Falls through to the game unless this is an alt use by the local player in alt-use
            // mode with hooks active.
            if (!alt || !SmeltFlow.UsesAltUse || character != Player.m_localPlayer || !Hooks.Active(Settings.Smelting.Value)) return true;
            var smelter = __instance.GetComponentInParent<Smelter>();
            if (!smelter || smelter.m_addOreSwitch != __instance) return true;
            __result = false;
            // A hold returns false without cycling, so holding the key doesn't repeat the cycle; a
            // tap cycles and reports success. Both skip the game's handling.
            if (!hold)
            {
                SmeltFlow.Cycle(smelter, character);
                __result = true;
            }
            return false;
        }
    }

    internal static class StorageLog
    {
        private static ManualLogSource s_log;
        private static string s_path;

        public static void Init(ManualLogSource log)
        {
            s_log = log;
            // The log file sits in the BepInEx root; Write does nothing until this has run.
            s_path = Path.Combine(Paths.BepInExRootPath, "CraftFromStorage.log");
        }

        public static void Info(string message) => s_log?.LogInfo(message);

        public static void Warning(string message) => s_log?.LogWarning(message);

        // Only for actions that change something (a transfer).
        public static void Action(string message) { if (Settings.LogActions.Value) Write(message); }

        public static void Write(string message)
        {
            if (s_path == null) return;
            // Appends one line per call with a millisecond timestamp; any I/O error becomes a
            // warning in the BepInEx log instead of being thrown.
            try { File.AppendAllText(s_path, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + message + Environment.NewLine); }
            catch (Exception e) { s_log?.LogWarning("Couldn't write " + s_path + ": " + e.Message); }
        }
    }

}
