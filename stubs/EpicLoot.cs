// Stand-in for the Epic Loot add-on, which enchants items. Its API tells magic items and magic
// crafting materials apart by the item's own custom data. The start program loads it only when asked.
using BepInEx;

namespace EpicLoot
{
    [BepInPlugin("randyknapp.mods.epicloot", "Epic Loot", "0.10.0")]
    public class EpicLootPlugin : BaseUnityPlugin
    {
        public const string MagicKey = "EpicLoot.MagicItem";
        public const string MaterialKey = "EpicLoot.CraftingMaterial";
    }

    public static class API
    {
        public static bool IsMagicItem(ItemDrop.ItemData item)
            => item.m_customData.ContainsKey(EpicLootPlugin.MagicKey) || IsMagicCraftingMaterial(item);

        public static bool IsMagicCraftingMaterial(ItemDrop.ItemData item) => item.m_customData.ContainsKey(EpicLootPlugin.MaterialKey);
    }
}
