/*
 * Supplies the replacement calls that make the local player's inventory seem to include chest
 * contents. Counts, presence checks and item lookups add what the storage network holds, and
 * removal takes from the inventory first and then from owned chests. Each addition applies only to
 * the local player's own inventory while the matching feature is active, so every other inventory
 * keeps the game's behaviour. ReplaceCalls rewrites a game method's IL so that a target instance
 * call becomes a static call to one of these methods, with the inventory as the first argument.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using ValheimMods.Shared;

namespace CraftFromStorage
{
    internal static class Hooks
    {
        /// <summary>
        /// These are the exact overloads that transpilers look for; if one isn't found it is null,
        /// and ReplaceCalls then replaces nothing.
        /// </summary>
        public static readonly MethodInfo CountItems = AccessTools.Method(typeof(Inventory),
            nameof(Inventory.CountItems), new[] { typeof(string), typeof(int), typeof(bool) });
        public static readonly MethodInfo HaveItem = AccessTools.Method(typeof(Inventory),
            nameof(Inventory.HaveItem), new[] { typeof(string), typeof(bool) });
        public static readonly MethodInfo GetItem = AccessTools.Method(typeof(Inventory),
            nameof(Inventory.GetItem), new[] { typeof(string), typeof(int), typeof(bool) });
        public static readonly MethodInfo RemoveItemByName = AccessTools.Method(typeof(Inventory),
            nameof(Inventory.RemoveItem), new[] { typeof(string), typeof(int), typeof(int), typeof(bool) });

        public static bool Active(bool feature)
        {
            Player player = Player.m_localPlayer;
            // With the no-cost cheat on, every storage feature reports as inactive.
            return Settings.Enabled.Value && feature && player && !player.NoCostCheat();
        }

        /// <summary>
        /// A reference comparison limits the storage additions to the local player's own inventory;
        /// chests and other players' inventories get plain counts.
        /// </summary>
        private static bool IsLocalPlayers(Inventory inventory)
            => Player.m_localPlayer && ReferenceEquals(inventory, Player.m_localPlayer.m_inventory);

        private static bool BuildingNow()
            => Player.m_localPlayer && Player.m_localPlayer.InPlaceMode();

        /// <summary>
        /// Carried count plus storage count, e.g. 3 wood carried and 10 in storage gives 13.
        /// </summary>
        public static int CountForCrafting(Inventory inventory, string name, int quality, bool matchWorldLevel)
            => inventory.CountItems(name, quality, matchWorldLevel)
               + (IsLocalPlayers(inventory) && Active(Settings.Crafting.Value)
                      ? StorageNetwork.Count(name, quality, matchWorldLevel, false) : 0);

        public static int CountForBuilding(Inventory inventory, string name, int quality, bool matchWorldLevel)
            => inventory.CountItems(name, quality, matchWorldLevel)
               + (IsLocalPlayers(inventory) && Active(Settings.Building.Value)
                      ? StorageNetwork.Count(name, quality, matchWorldLevel, false) : 0);

        /// <summary>
        /// A carried item short-circuits the storage lookup.
        /// </summary>
        public static bool HaveForBuilding(Inventory inventory, string name, bool matchWorldLevel)
            => inventory.HaveItem(name, matchWorldLevel)
               || (IsLocalPlayers(inventory) && Active(Settings.Building.Value)
                      && StorageNetwork.Count(name, -1, matchWorldLevel, false) > 0);

        public static ItemDrop.ItemData GetItemForCrafting(Inventory inventory, string name, int quality,
            bool isPrefabName)
        {
            ItemDrop.ItemData item = inventory.GetItem(name, quality, isPrefabName);
            // Prefab-name lookups use the inventory alone; only display-name lookups fall back to
            // storage.
            if (item != null || isPrefabName || !IsLocalPlayers(inventory) || !Active(Settings.Crafting.Value))
            {
                return item;
            }
            // Falls back to StorageNetwork.FindItem when the inventory has no matching item.
            return StorageNetwork.FindItem(name, quality);
        }

        public static void RemoveWithStorage(Inventory inventory, string name, int amount,
            int itemQuality, bool worldLevelBased)
        {
            // Whether the player is in placement mode decides which setting governs this removal
            // and which label goes to TakeFromOwned.
            bool building = BuildingNow();
            bool feature = building ? Settings.Building.Value : Settings.Crafting.Value;
            if (!IsLocalPlayers(inventory) || !Active(feature))
            {
                inventory.RemoveItem(name, amount, itemQuality, worldLevelBased);
                return;
            }

            // Counting before and after RemoveItem shows how much the inventory actually paid;
            // e.g. 10 needed and 4 carried gives had 4, then 0, so 10 - 4 = 6 remain for the
            // chests.
            int had = inventory.CountItems(name, itemQuality, worldLevelBased);
            inventory.RemoveItem(name, amount, itemQuality, worldLevelBased);
            int remaining = amount - (had - inventory.CountItems(name, itemQuality, worldLevelBased));
            if (remaining <= 0)
            {
                return;
            }

            // TakeFromOwned returns how many it took; anything still left over is not charged and
            // is logged as a warning.
            remaining -= ChestAccess.TakeFromOwned(name, remaining, itemQuality, worldLevelBased,
                building ? "building" : "crafting");
            if (remaining > 0)
            {
                StorageLog.Warning(remaining + " " + name + " couldn't be taken from storage; "
                    + "that part of the cost was free");
            }
        }

        public static IEnumerable<CodeInstruction> ReplaceCalls(IEnumerable<CodeInstruction> instructions,
            MethodInfo target, MethodInfo replacement, int expected, string where)
        {
            int replaced = 0;
            foreach (CodeInstruction instruction in instructions)
            {
                // A null target matches nothing, so ExpectReplaced sees a count of zero.
                if (target != null && instruction.Calls(target))
                {
                    replaced++;
                    // Labels and exception blocks move to the new instruction so that jumps and
                    // try regions that pointed at the old call still land on it.
                    yield return new CodeInstruction(System.Reflection.Emit.OpCodes.Call, replacement)
                    {
                        labels = instruction.labels,
                        blocks = instruction.blocks
                    };
                }
                else
                {
                    yield return instruction;
                }
            }

            // Because this is an iterator, the check runs only after the caller has enumerated
            // every instruction.
            SafePatching.ExpectReplaced(replaced, expected, where + ": calls to "
                + (target?.Name ?? "a missing method"));
        }

        /// <summary>
        /// Looks up a Hooks method by name to serve as a replacement call.
        /// </summary>
        public static MethodInfo Self(string name) => AccessTools.Method(typeof(Hooks), name);
    }
}
