// Stand-in for the game's player, building and crafting (Character, Humanoid, Player, Piece, Recipe,
// CraftingStation, InventoryGui, MessageHud, ZoneSystem, Game): the plain work of the methods the plugin
// patches, each with the calls to Inventory that the plugin's transpilers expect, and marked
// NoInlining so the patches always take effect.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;

/// <summary>
/// Imitates the player, building and crafting flow. InventoryGui.OnCraftPressed checks requirements
/// and starts a timer; Update advances it through UpdateRecipe, which refreshes each "res_amount"
/// label and calls DoCrafting once the timer passes m_craftDuration. DoCrafting checks again,
/// raises the upgrade item's quality or adds a clone of the recipe's item, then pays through
/// GetFirstRequiredItem for a one-ingredient recipe or through ConsumeResources otherwise, unless
/// NoCostCheat is on. Player.TryPlacePiece checks HaveRequirements(Piece) and pays unless
/// m_noPlacementCost is set. All counting and removal goes through Inventory, and messages reach
/// MessageHud only for the local player.
/// </summary>
public enum GlobalKeys { NoBuildCost, NoCraftCost }

public class ZoneSystem
{
    public const float c_ZoneSize = 64f;
    public static ZoneSystem instance;
    // Zones loaded around the player's own zone, in each direction.
    public int m_activeArea = 2;
    public HashSet<GlobalKeys> m_globalKeys = new();
    public bool GetGlobalKey(GlobalKeys key) => m_globalKeys.Contains(key);
}

public class Game : MonoBehaviour
{
    public static Game instance;
    public static int m_worldLevel;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start() => instance = this;
}

public class MessageHud
{
    public enum MessageType { TopLeft = 1, Center = 2 }
    public static MessageHud instance;
    // Shown and not yet read by the host.
    public readonly List<string> m_messages = new();
    public void ShowMessage(MessageType type, string text) => m_messages.Add(type + ": " + Localization.instance.Localize(text));
}

public class Character : MonoBehaviour
{
    public void Message(MessageHud.MessageType type, string msg, int amount = 0)
    {
        if (this == Player.m_localPlayer) MessageHud.instance?.ShowMessage(type, msg);
    }
}

public class Humanoid : Character
{
    public Inventory m_inventory = new("Inventory", 8, 4);
    public Inventory GetInventory() => m_inventory;
}

public class Piece : MonoBehaviour
{
    public string m_name = "";
    public Requirement[] m_resources = new Requirement[0];

    public GlobalKeys FreeBuildKey() => GlobalKeys.NoBuildCost;

    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public int m_extraAmountOnlyOneIngredient;
        public bool m_upgraderResource;

        // Level 1 costs m_amount; each upgrade above it costs m_amountPerLevel.
        public int GetAmount(int qualityLevel) => qualityLevel <= 1 ? m_amount : (qualityLevel - 1) * m_amountPerLevel;
    }
}

public class CraftingStation : MonoBehaviour
{
    public string m_name = "";
    public bool m_upgrader;
}

public class Recipe : Object
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_requireOnlyOneIngredient;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];

    // For a recipe that takes any one of its ingredients, amount is what that ingredient costs.
    public void GetAmount(int quality, out int amount, out ItemDrop.ItemData singleReqItem, int craftMultiplier = 1)
    {
        amount = m_amount * craftMultiplier;
        singleReqItem = null;
        if (m_requireOnlyOneIngredient && Player.m_localPlayer)
            singleReqItem = Player.m_localPlayer.GetFirstRequiredItem(Player.m_localPlayer.GetInventory(), this, quality, out amount, out _, craftMultiplier);
    }
}

public class Player : Humanoid
{
    public enum RequirementMode { CanBuild, IsKnown, CanAlmostBuild }
    public static Player m_localPlayer;
    public bool m_noPlacementCost;
    public bool m_noCostCheat;
    // The piece in hand while in build mode, else null.
    public Piece m_buildPiece;
    public CraftingStation m_currentStation;
    public GameObject m_hovering;

    public bool NoCostCheat() => m_noCostCheat;
    public bool InPlaceMode() => m_buildPiece != null;
    public Piece GetSelectedPiece() => m_buildPiece;
    public CraftingStation GetCurrentCraftingStation() => m_currentStation;
    public GameObject GetHoverObject() => m_hovering;

    public bool HaveRequirements(Recipe recipe, bool discover, int qualityLevel, int amount = 1)
        => HaveRequirementItems(recipe, discover, qualityLevel, amount);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveRequirementItems(Recipe piece, bool discover, int qualityLevel, int amount = 1)
    {
        foreach (Piece.Requirement r in piece.m_resources)
        {
            if (!r.m_resItem) continue;
            bool enough = m_inventory.CountItems(r.m_resItem.m_itemData.m_shared.m_name, -1, true) >= r.GetAmount(qualityLevel) * amount;
            // Any one ingredient is enough for a one-ingredient recipe; otherwise every one is needed.
            if (piece.m_requireOnlyOneIngredient == enough) return enough;
        }
        return !piece.m_requireOnlyOneIngredient;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveRequirements(Piece piece, RequirementMode mode)
    {
        foreach (Piece.Requirement r in piece.m_resources)
        {
            if (!r.m_resItem || r.m_amount <= 0) continue;
            string name = r.m_resItem.m_itemData.m_shared.m_name;
            if (mode == RequirementMode.CanAlmostBuild ? !m_inventory.HaveItem(name, true) : m_inventory.CountItems(name, -1, true) < r.m_amount) return false;
        }
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public ItemDrop.ItemData GetFirstRequiredItem(Inventory inventory, Recipe recipe, int qualityLevel, out int amount, out int extraAmount, int craftMultiplier)
    {
        foreach (Piece.Requirement r in recipe.m_resources.Where(r => r.m_resItem))
        {
            string name = r.m_resItem.m_itemData.m_shared.m_name;
            int need = r.GetAmount(qualityLevel) * craftMultiplier;
            if (inventory.CountItems(name, -1, true) < need) continue;
            amount = need;
            extraAmount = r.m_extraAmountOnlyOneIngredient;
            return inventory.GetItem(name, -1, false);
        }
        amount = extraAmount = 0;
        return null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ConsumeResources(Piece.Requirement[] requirements, int qualityLevel, int itemQuality = -1, int multiplier = 1)
    {
        foreach (Piece.Requirement r in requirements.Where(r => r.m_resItem))
        {
            int amount = r.GetAmount(qualityLevel) * multiplier;
            if (amount > 0) m_inventory.RemoveItem(r.m_resItem.m_itemData.m_shared.m_name, amount, itemQuality, true);
        }
    }

    // Places a copy of the piece one step ahead, paying its cost.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TryPlacePiece(Piece piece)
    {
        if (!m_noPlacementCost && !HaveRequirements(piece, RequirementMode.CanBuild))
        {
            Message(MessageHud.MessageType.Center, "$msg_missingrequirement");
            return false;
        }
        GameObject placed = new(piece.name);
        placed.transform.position = transform.position;
        placed.AddComponent<Piece>().m_name = piece.m_name;
        if (!m_noPlacementCost) ConsumeResources(piece.m_resources, 0);
        Message(MessageHud.MessageType.TopLeft, "$msg_placed " + piece.m_name);
        return true;
    }
}

public class InventoryGui : MonoBehaviour
{
    public struct RecipeDataPair
    {
        public Recipe Recipe;
        public ItemDrop.ItemData ItemData;
    }

    public static InventoryGui instance;
    public bool m_visible;
    public Container m_currentContainer;
    public RecipeDataPair m_selectedRecipe;
    public Recipe m_craftRecipe;
    public ItemDrop.ItemData m_craftUpgradeItem;
    public bool m_multiCrafting;
    public int m_multiCraftAmount = 1;
    public float m_craftTimer = -1f;
    public float m_craftDuration = 2f;
    // One element per requirement of the selected recipe, each with its "res_amount" label.
    public List<GameObject> m_recipeRequirementList = new();

    public static bool IsVisible() => instance && instance.m_visible;

    private void Awake()
    {
        instance = this;
        for (int i = 0; i < 4; i++)
        {
            GameObject element = new("requirement" + i);
            GameObject amount = new("res_amount");
            amount.transform.parent = element.transform;
            amount.AddComponent<TMP_Text>();
            m_recipeRequirementList.Add(element);
        }
    }

    private void Update()
    {
        if (IsVisible() && Player.m_localPlayer) UpdateRecipe(Player.m_localPlayer, Time.deltaTime);
    }

    private int CraftQuality(ItemDrop.ItemData upgrade) => upgrade == null ? 1 : upgrade.m_quality + 1;
    private int CraftMultiplier() => m_multiCrafting ? m_multiCraftAmount : 1;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnCraftPressed()
    {
        Player player = Player.m_localPlayer;
        if (!m_selectedRecipe.Recipe || !player) return;
        m_craftRecipe = m_selectedRecipe.Recipe;
        m_craftUpgradeItem = m_selectedRecipe.ItemData;
        if (!player.HaveRequirements(m_craftRecipe, false, CraftQuality(m_craftUpgradeItem), CraftMultiplier()) && !player.NoCostCheat())
        {
            player.Message(MessageHud.MessageType.Center, "$msg_missingrequirement");
            m_craftTimer = -1f;
            return;
        }
        m_craftTimer = 0f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateRecipe(Player player, float dt)
    {
        Recipe recipe = m_selectedRecipe.Recipe;
        if (recipe)
            for (int i = 0; i < m_recipeRequirementList.Count; i++)
            {
                TMP_Text label = m_recipeRequirementList[i].transform.Find("res_amount").GetComponent<TMP_Text>();
                label.text = "";
                if (i < recipe.m_resources.Length)
                    SetupRequirement(m_recipeRequirementList[i].transform, recipe.m_resources[i], player, true, CraftQuality(m_selectedRecipe.ItemData), CraftMultiplier());
            }
        if (m_craftTimer < 0f) return;
        m_craftTimer += dt;
        if (m_craftTimer > m_craftDuration)
        {
            DoCrafting(player);
            m_craftTimer = -1f;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool SetupRequirement(Transform elementRoot, Piece.Requirement req, Player player, bool craft, int quality, int craftMultiplier)
    {
        if (!req.m_resItem) return false;
        TMP_Text label = elementRoot.Find("res_amount").GetComponent<TMP_Text>();
        int have = player.GetInventory().CountItems(req.m_resItem.m_itemData.m_shared.m_name);
        int needed = req.GetAmount(quality) * craftMultiplier;
        label.text = Localization.instance.Localize(req.m_resItem.m_itemData.m_shared.m_name) + " " + have + "/" + needed;
        label.color = have < needed ? Color.red : Color.white;
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoCrafting(Player player)
    {
        if (!m_craftRecipe) return;
        int quality = CraftQuality(m_craftUpgradeItem), multiplier = CraftMultiplier();
        if (!player.HaveRequirements(m_craftRecipe, false, quality, multiplier) && !player.NoCostCheat()) return;
        Inventory inventory = player.GetInventory();
        ItemDrop.ItemData made = m_craftRecipe.m_item.m_itemData;
        if (m_craftUpgradeItem != null)
        {
            if (!inventory.ContainsItem(m_craftUpgradeItem)) return;
            m_craftUpgradeItem.m_quality = quality;
        }
        else
        {
            ItemDrop.ItemData item = made.Clone();
            item.m_stack = m_craftRecipe.m_amount * multiplier;
            item.m_dropPrefab = m_craftRecipe.m_item.gameObject;
            if (!inventory.AddItem(item))
            {
                player.Message(MessageHud.MessageType.Center, "$inventory_full");
                return;
            }
        }
        if (!player.NoCostCheat())
        {
            if (m_craftRecipe.m_requireOnlyOneIngredient)
            {
                ItemDrop.ItemData first = player.GetFirstRequiredItem(inventory, m_craftRecipe, quality, out int amount, out _, multiplier);
                if (first != null) inventory.RemoveItem(first.m_shared.m_name, amount, first.m_quality, true);
            }
            else player.ConsumeResources(m_craftRecipe.m_resources, quality, -1, multiplier);
        }
        player.Message(MessageHud.MessageType.TopLeft, "$msg_crafted " + made.m_shared.m_name);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateContainer(Player player)
    {
        if (m_currentContainer && !m_currentContainer.IsInUse()) m_currentContainer = null;
    }
}
