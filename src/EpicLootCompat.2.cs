using System;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using HarmonyLib;

namespace CraftFromStorage {
	// Epic Loot stores enchants in the item's custom data, so an enchanted item in a chest
	// can't be told apart from a plain one by the game's own checks.
	internal static class EpicLootCompat {
		public const string Guid = "randyknapp.mods.epicloot";

		private static Func<ItemDrop.ItemData, bool> s_isMagicItem;
		private static Func<ItemDrop.ItemData, bool> s_isMagicCraftingMaterial;

		public static bool Available { get; private set; }

		// Called from Plugin.Awake.
		public static void Init(ManualLogSource log) {
			if (!Chainloader.PluginInfos.ContainsKey(Guid)) return; // not installed
			try {
				Type api = AccessTools.TypeByName("EpicLoot.API");
				s_isMagicItem = Make(api, "IsMagicItem");
				s_isMagicCraftingMaterial = Make(api, "IsMagicCraftingMaterial");
				// Both lookups must resolve; with either missing, IsEnchanted always returns false
				// instead of calling a null delegate.
				Available = s_isMagicItem != null && s_isMagicCraftingMaterial != null;
				if (!Available)
					log.LogWarning("Epic Loot API not found; enchanted items in chests can't be told apart from plain ones");
			} catch (Exception e) {
				log.LogWarning("Epic Loot hookup failed; enchanted items in chests can't be told apart: " + e.Message);
			}
		}

		private static Func<ItemDrop.ItemData, bool> Make(Type api, string name) {
			// A missing type or method yields null rather than throwing, so an API without these
			// members just leaves Available false.
			MethodInfo m = api == null ? null : AccessTools.Method(api, name, new Type[] { typeof(ItemDrop.ItemData) });
			return m == null ? null : (Func<ItemDrop.ItemData, bool>)Delegate.CreateDelegate(typeof(Func<ItemDrop.ItemData, bool>), m);
		}

		// True when the item carries Epic Loot magic, but not when it's just a crafting-material
		// item the mod decorated for crafting display.
		public static bool IsEnchanted(ItemDrop.ItemData item) => Available
			&& s_isMagicItem(item) && !s_isMagicCraftingMaterial(item);
	}
}
