// The host's part, done with the stand-ins in stubs/: BepInEx loads the plugin (and, when asked, the
// MultiUserChest and Epic Loot stand-ins), and the game builds a small world around a local player:
// a workbench with two recipes, a building piece, a smelter and chests put down on request.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

namespace Example
{
    /// <summary>
    /// Holds the built world for the start program: one local player, its workbench, recipes, wall
    /// piece, smelter and the chests added so far, plus helpers that run frames and act as the
    /// player.
    /// </summary>
    public sealed class Scene
    {
        /// <summary>
        /// Routed RPC name that OtherAsks sends to the local player, as the other player's client
        /// would.
        /// </summary>
        public const string BorrowRpc = "ralletro.CraftFromStorage.Borrow";
        /// <summary>
        /// Seconds per simulated frame; Wait(1) runs 20 frames.
        /// </summary>
        public const float FrameTime = 0.05f;

        public Player Player;
        public CraftingStation Workbench;
        public Dictionary<string, Recipe> Recipes = new();
        public Piece Piece;
        public Smelter Smelter;
        public Console Console;
        public BaseUnityPlugin Plugin;
        /// <summary>
        /// In the order added; index + 1 is the chest number the start program uses.
        /// </summary>
        public readonly List<Container> Chests = new();
        /// <summary>
        /// Depends on the BepInEx root that Load sets.
        /// </summary>
        public string LogPath => Path.Combine(Paths.BepInExRootPath, "CraftFromStorage.log");

        // Item prefab, its name token, the English name and the stack size.
        private static readonly (string Prefab, string Token, string English, int Stack)[] Items =
        {
            ("Wood", "item_wood", "Wood", 50), ("Stone", "item_stone", "Stone", 50), ("Resin", "item_resin", "Resin", 50),
            ("FineWood", "item_finewood", "Fine wood", 50), ("CopperOre", "item_copperore", "Copper ore", 50),
            ("TinOre", "item_tinore", "Tin ore", 50), ("IronScrap", "item_ironscrap", "Scrap iron", 50),
            ("Coal", "item_coal", "Coal", 50), ("Copper", "item_copper", "Copper", 50), ("Tin", "item_tin", "Tin", 50),
            ("Iron", "item_iron", "Iron", 50), ("Club", "item_club", "Club", 1), ("Torch", "item_torch", "Torch", 1),
        };

        // BepInEx's part first (add-ons, then the plugin), then the game's; Start runs on the first frame.
        public static Scene Load(string root, bool muc = false, bool mucOld = false, bool epicLoot = false)
        {
            var scene = new Scene();
            // Set before any plugin is created, since the plugin constructor builds its config
            // file path from Paths.ConfigPath.
            Paths.BepInExRootPath = Path.Combine(root, "BepInEx");
            new GameObject("_NetworkManager").AddComponent<ZNet>();
            ZoneSystem.instance = new ZoneSystem();
            MessageHud.instance = new MessageHud();
            ZInput.instance = new ZInput();
            ZInput.instance.Bind("Use", "<Keyboard>/e");
            // English words for the name tokens, so localized messages, key names and hover text
            // read as plain English.
            foreach ((string key, string word) in new[] { ("KEY_Use", "E"), ("KEY_AltPlace", "Left Shift"), ("piece_smelter", "Smelter"),
                ("piece_workbench", "Workbench"), ("piece_woodwall", "Wood wall"), ("piece_chest", "Chest"), ("piece_fuel", "Fuel"), ("piece_smelter_add", "Add"),
                ("msg_missingrequirement", "Missing requirements"), ("msg_itsfull", "It's full"), ("msg_added", "Added"),
                ("msg_donthaveany", "You don't have any"), ("msg_noprocessableitems", "You don't have anything that can be processed"),
                ("msg_crafted", "Crafted"), ("msg_placed", "Placed"), ("inventory_full", "Inventory full"), ("msg_wontwork", "That won't work") })
                Localization.instance.AddWord(key, word);
            ObjectDB.instance = new ObjectDB();
            foreach ((string prefab, string token, string english, int stack) in Items)
            {
                var go = new GameObject(prefab);
                ItemDrop drop = go.AddComponent<ItemDrop>();
                // The shared name is the token with a `$`; the word is registered without it.
                drop.m_itemData.m_shared = new ItemDrop.SharedData { m_name = "$" + token, m_maxStackSize = stack };
                drop.m_itemData.m_dropPrefab = go;
                ObjectDB.instance.m_items.Add(go);
                Localization.instance.AddWord(token, english);
            }

            if (muc) scene.AddPlugin<MultiUserChest.MultiUserChestPlugin>(mucOld ? "0.6.1" : null);
            if (epicLoot) scene.AddPlugin<EpicLoot.EpicLootPlugin>(null);
            scene.Plugin = scene.AddPlugin<CraftFromStorage.Plugin>(null);

            new GameObject("_GameMain").AddComponent<Game>();
            Terminal.InitTerminal();
            scene.Console = new GameObject("Console").AddComponent<Console>();
            new GameObject("InventoryGui").AddComponent<InventoryGui>();

            scene.Player = new GameObject("Player").AddComponent<Player>();
            // StorageNetwork builds no chest list without a local player, so this must be set.
            Player.m_localPlayer = scene.Player;
            scene.Workbench = new GameObject("piece_workbench").AddComponent<CraftingStation>();
            scene.Workbench.m_name = "$piece_workbench";
            // Club: 6 Wood, 3 more per level; Torch: 1 Wood and 1 Resin, 1 more of each per level.
            scene.Recipes["Club"] = scene.MakeRecipe("Club", ("Wood", 6, 3));
            scene.Recipes["Torch"] = scene.MakeRecipe("Torch", ("Wood", 1, 1), ("Resin", 1, 1));
            scene.Piece = new GameObject("woodwall").AddComponent<Piece>();
            scene.Piece.m_name = "$piece_woodwall";
            scene.Piece.m_resources = new[] { new Piece.Requirement { m_resItem = scene.Drop("Wood"), m_amount = 4 } };
            scene.Smelter = scene.MakeSmelter();
            // One frame so everything created above has started before the first command.
            scene.Frames(1);
            return scene;
        }

        private T AddPlugin<T>(string olderVersion) where T : BaseUnityPlugin
        {
            T plugin = new GameObject(typeof(T).Name).AddComponent<T>();
            PluginInfo info = plugin.Info;
            // Only the Chainloader entry gets the older version; the plugin's own Info keeps its
            // attribute's version, since Info can't be replaced.
            if (olderVersion != null) info = new PluginInfo { Metadata = new BepInPlugin(info.Metadata.GUID, info.Metadata.Name, olderVersion), Instance = plugin };
            // Keyed by GUID, so a later registration of the same plugin replaces the earlier.
            Chainloader.PluginInfos[info.Metadata.GUID] = info;
            return plugin;
        }

        private Recipe MakeRecipe(string item, params (string Prefab, int Amount, int PerLevel)[] resources) => new()
        {
            name = "Recipe_" + item,
            m_item = Drop(item),
            m_resources = resources.Select(r => new Piece.Requirement { m_resItem = Drop(r.Prefab), m_amount = r.Amount, m_amountPerLevel = r.PerLevel }).ToArray(),
        };

        // The switches are set before the smelter wakes, as in the game's prefab.
        private Smelter MakeSmelter()
        {
            var go = new GameObject("smelter(Clone)");
            go.SetActive(false);
            go.transform.position = new Vector3(3f, 0f, 0f);
            go.AddComponent<ZNetView>();
            Smelter smelter = go.AddComponent<Smelter>();
            smelter.m_fuelItem = Drop("Coal");
            // Three ore-to-metal conversions; Coal is the fuel.
            smelter.m_conversion = new[] { ("CopperOre", "Copper"), ("TinOre", "Tin"), ("IronScrap", "Iron") }
                .Select(c => new Smelter.ItemConversion { m_from = Drop(c.Item1), m_to = Drop(c.Item2) }).ToList();
            foreach (string name in new[] { "add_ore", "add_fuel" })
            {
                var child = new GameObject(name);
                child.transform.parent = go.transform;
                Switch sw = child.AddComponent<Switch>();
                if (name == "add_ore") smelter.m_addOreSwitch = sw;
                else smelter.m_addWoodSwitch = sw;
            }
            go.SetActive(true);
            return smelter;
        }

        /// <summary>
        /// Null for a prefab ObjectDB doesn't know; Program checks this before putting items.
        /// </summary>
        public ItemDrop Drop(string prefab) => ObjectDB.instance.GetItemPrefab(prefab)?.GetComponent<ItemDrop>();

        // owner: ZNet.LocalPlayer, ZNet.OtherPlayer or 0 for nobody; parent: "cart", "ship" or null.
        public Container AddChest(long owner, float distance, string parent = null, string prefab = "piece_chest_wood")
        {
            // The `(Clone)` suffix is what StorageNetwork.PrefabName strips, so an exclusion entry
            // of `piece_chest_wood` matches the default chest.
            var go = new GameObject(prefab + "(Clone)");
            // Placed on the x axis, so `distance` is the x position Program prints.
            go.transform.position = new Vector3(distance, 0f, 0f);
            if (parent != null)
            {
                // A new holder with a Vagon for a cart, or a Ship otherwise, becomes the chest's
                // parent; StorageNetwork finds a ship through GetComponentInParent.
                var holder = new GameObject(parent);
                if (parent == "cart") holder.AddComponent<Vagon>();
                else holder.AddComponent<Ship>();
                go.transform.parent = holder.transform;
            }
            // The network view and owner come before the Container; owner 0 leaves the chest
            // ownerless, which IsOwnedForUse accepts only in single player.
            go.AddComponent<ZNetView>().GetZDO().SetOwner(owner);
            Container chest = go.AddComponent<Container>();
            Chests.Add(chest);
            return chest;
        }

        public ItemDrop.ItemData Put(Inventory inventory, string prefab, int amount)
        {
            ItemDrop.ItemData item = Drop(prefab).m_itemData.Clone();
            item.m_stack = amount;
            // Returns the added item, or null when AddItem refuses it.
            return inventory.AddItem(item) ? item : null;
        }

        public void Frames(int count)
        {
            for (int i = 0; i < count; i++) Engine.Frame(FrameTime);
        }

        /// <summary>
        /// Rounded up: Wait(0.12) is 2.4 frames, so 3 run; Wait(0) runs none.
        /// </summary>
        public void Wait(float seconds) => Frames(Mathf.CeilToInt(seconds / FrameTime));

        public void Press(KeyCode key, params KeyCode[] modifiers)
        {
            ZInput.Press(key, modifiers);
            // Two frames after the press so the plugin can react to it.
            Frames(2);
        }

        // Opens the workbench with a recipe selected: for an upgrade, the carried item of that kind.
        public void Select(string recipe, bool upgrade = false)
        {
            Player.m_currentStation = Workbench;
            InventoryGui gui = InventoryGui.instance;
            gui.m_visible = true;
            // For an upgrade, the carried item Inventory.GetItem finds by the recipe item's shared
            // name, or whatever it gives when none is carried.
            gui.m_selectedRecipe = new InventoryGui.RecipeDataPair
            {
                Recipe = Recipes[recipe],
                ItemData = upgrade ? Player.GetInventory().GetItem(Recipes[recipe].m_item.m_itemData.m_shared.m_name) : null,
            };
        }

        // Presses craft and lets the craft timer run out.
        public void Craft(int amount = 1)
        {
            InventoryGui gui = InventoryGui.instance;
            // A single craft turns multi-crafting off.
            gui.m_multiCrafting = amount > 1;
            gui.m_multiCraftAmount = amount;
            gui.OnCraftPressed();
            // Half a second past the craft duration, in whole frames: with duration d that is
            // ceil((d + 0.5) / 0.05) frames.
            Wait(gui.m_craftDuration + 0.5f);
        }

        // Our chest asked for by the other player, as its client would send it.
        public void OtherAsks(Container chest)
            => ZDOMan.RunAs(ZNet.OtherPlayer, () => ZRoutedRpc.instance.InvokeRoutedRPC(ZNet.LocalPlayer, BorrowRpc, chest.m_nview.GetZDO().m_uid));

        public List<string> TakeMessages()
        {
            // Copied, then cleared, so each message is returned once.
            var messages = MessageHud.instance.m_messages.ToList();
            MessageHud.instance.m_messages.Clear();
            return messages;
        }

        /// <summary>
        /// The text of the last GUI label drawn, or null when none was drawn.
        /// </summary>
        public string StatusLine => GUI.Drawn.Count > 0 ? GUI.Drawn[^1].Text : null;
    }
}
