/*
 * Looks up two item tests from an optional enchanting add-on by reflection when that add-on is
 * loaded, and combines them into IsEnchanted. If the lookup fails, a warning is logged and
 * IsEnchanted returns false for every item.
 */
using System;
using System.Reflection;
using BepInEx.Bootstrap;
using HarmonyLib;

namespace CraftFromStorage
{
    internal static class EpicLootCompat
    {
        public const string Guid = "randyknapp.mods.epicloot";

        private static Func<ItemDrop.ItemData, bool> s_isMagicItem;
        private static Func<ItemDrop.ItemData, bool> s_isMagicCraftingMaterial;

        public static bool Available { get; private set; }

        public static void Init(BepInEx.Logging.ManualLogSource log)
        {
            // Without the add-on nothing is looked up and Available stays false.
            if (!Chainloader.PluginInfos.ContainsKey(Guid))
            {
                return;
            }
            try
            {
                Type api = AccessTools.TypeByName("EpicLoot.API");
                s_isMagicItem = Make(api, "IsMagicItem");
                s_isMagicCraftingMaterial = Make(api, "IsMagicCraftingMaterial");
                // Both methods are required; if either is missing, Available stays false.
                Available = s_isMagicItem != null && s_isMagicCraftingMaterial != null;
                if (!Available)
                {
                    log.LogWarning("Epic Loot API not found; enchanted items in chests can't be told apart from plain ones");
                }
            }
            catch (Exception ex)
            {
                log.LogWarning("Epic Loot hookup failed; enchanted items in chests can't be told apart: " + ex.Message);
            }
        }

        private static Func<ItemDrop.ItemData, bool> Make(Type api, string name)
        {
            // Binds a static bool method that takes an ItemData; a missing type or method yields
            // null instead of throwing.
            MethodInfo m = api == null ? null : AccessTools.Method(api, name, new[] { typeof(ItemDrop.ItemData) });
            return m == null ? null : (Func<ItemDrop.ItemData, bool>)Delegate.CreateDelegate(
                typeof(Func<ItemDrop.ItemData, bool>), m);
        }

        /// <summary>
        /// Items the add-on marks as magic crafting materials are excluded, so only other magic
        /// items count as enchanted; the result is always false when the lookup failed.
        /// </summary>
        public static bool IsEnchanted(ItemDrop.ItemData item)
            => Available && s_isMagicItem(item) && !s_isMagicCraftingMaterial(item);
    }
}
