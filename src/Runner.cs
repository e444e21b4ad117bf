using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace CraftFromStorage;

internal sealed class Runner : MonoBehaviour
{
    /// <summary>
    /// Set in Awake; holds the latest instance if the component is added again.
    /// </summary>
    public static Runner Instance { get; private set; }
    private const float BorrowAheadInterval = 1f;

    private float m_nextBorrowAhead;
    private GUIStyle m_style;
    private GUIStyle m_shadow;

    private void Awake()
    {
        Instance = this;

        // Only flags the check: ZInput may not exist yet, so Update runs it once input is alive.
        Settings.ChangeMaterialKey.SettingChanged += (_, _) => m_checkChangeKey = true;
    }

    // The change-material key may be anything but the Use key, which would
    // also insert. Checked when ZInput comes alive and on every change.
    private bool m_checkChangeKey = true;
    private static bool RejectIfUseKey()
    {
        KeyCode key = Settings.ChangeMaterialKey.Value.MainKey;
        if (!Hotkeys.IsBoundToUse(key))
        {
            return false;
        }

        // Empty falls back to the game's Alt Place + Use, so clearing the key never leaves the
        // feature without a binding.
        Settings.ChangeMaterialKey.Value = KeyboardShortcut.Empty;
        string message = "Change material key can't be your Use key ("
            + key + "); it's back to Alt Place + Use";
        StorageLog.Warning(message);
        if (Player.m_localPlayer)
        {
            Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft, message);
        }

        return true;
    }

    private void Update()
    {
        if (m_checkChangeKey && ZInput.instance != null)
        {
            m_checkChangeKey = false;
            // A config load with the Use key bound is cleared here before any keypress can insert
            // with it.
            RejectIfUseKey();
        }

        // Runs before the player checks so chest access keeps ticking in menus, while typing or
        // with no local player.
        ChestAccess.Tick();

        Player player = Player.m_localPlayer;
        // Hotkeys are ignored while typing, so chat text never toggles the mod or changes smelter
        // materials.
        if (!player || Hotkeys.IsTyping())
        {
            return;
        }

        if (Hotkeys.Pressed(Settings.ToggleKey))
        {
            Settings.Enabled.Value = !Settings.Enabled.Value;
            // What gets counted has changed.
            StorageNetwork.Invalidate();
            player.Message(MessageHud.MessageType.TopLeft,
                "Use nearby storage: " + (Settings.Enabled.Value ? "on" : "off"));
        }

        // Only with a key of our own; otherwise the game's Alt Place + Use
        // does the cycling.
        if (!SmeltFlow.UsesAltUse && Hotkeys.Pressed(Settings.ChangeMaterialKey)
            && Hooks.Active(Settings.Smelting.Value) && !RejectIfUseKey())
        {
            SmeltFlow.CycleOnHover(player);
        }

        // Blocklist key, aimed at the hovered smelter's material.
        if (Hotkeys.Pressed(Settings.BlocklistKey) && Hooks.Active(Settings.Smelting.Value))
        {
            SmeltFlow.ToggleBlocklistOnHover(player);
        }

        // Scans every frame would be silly; nearby storage changes slowly.
        if (Time.time >= m_nextBorrowAhead)
        {
            // Throttled to once per second, the same value as BorrowAheadInterval.
            m_nextBorrowAhead = Time.time + 1f;
            BorrowAhead(player);
            // Prune runs on the same second-long tick, so destroyed smelters and chests leave the
            // tables within about a second.
            SmeltFlow.Prune();
            SmelterInFlight.Prune();
            StorageNetwork.Prune();
        }
    }

    // Ask for the chests we're about to want, before the player asks for the
    // item. The request has to reach the owner, so on the first scan after a
    // request it reports a miss; the retry a second later finds the item.
    private static void BorrowAhead(Player player)
    {
        // With the mod off nothing is borrowed, so chests are left with their owners.
        if (!Settings.Enabled.Value)
        {
            return;
        }

        Inventory inventory = player.GetInventory();
        List<Need> needs = null;

        if (player.InPlaceMode())
        {
            if (Settings.Building.Value)
            {
                needs = Needs.ForPiece(player.GetSelectedPiece());
            }
        }
        else if (InventoryGui.IsVisible()
            && Settings.Crafting.Value && InventoryGui.instance.m_selectedRecipe.Recipe)
        {
            // The UI's current level, the same one the vanilla text shows.
            InventoryGui gui = InventoryGui.instance;
            ItemDrop.ItemData existing = gui.m_selectedRecipe.ItemData;
            // An item already at quality 2 asks for the level-3 recipe; with no item selected,
            // level 1. The last argument asks for one craft.
            needs = Needs.ForRecipe(player,
                gui.m_selectedRecipe.Recipe, existing == null ? 1 : existing.m_quality + 1, 1);
        }

        if (needs == null)
        {
            return;
        }

        foreach (Need need in needs)
        {
            // Only items the inventory can't already cover trigger a borrow, so a full inventory
            // asks for no chests.
            if (need.PayableNow(inventory) < need.Amount)
            {
                ChestAccess.BorrowFor(need.Name);
            }
        }
    }

    // The status line shows while building, while crafting at a station, and
    // while hovering a smelter's input.
    private static bool StatusContext(Player player)
    {
        if (player.InPlaceMode())
        {
            return true;
        }

        // A null current container means a crafting station or the bare inventory, not an open
        // chest.
        if (InventoryGui.IsVisible() && InventoryGui.instance.m_currentContainer == null)
        {
            return true;
        }

        return SmeltFlow.HoveredOreSwitchSmelter(player) != null;
    }

    private void OnGUI()
    {
        // Labels drawn only on Repaint; Layout and input events would otherwise draw and compute
        // the line twice per frame.
        if (Event.current.type != EventType.Repaint || !Settings.ShowStatus.Value)
        {
            return;
        }

        Player player = Player.m_localPlayer;
        if (!player || !StatusContext(player))
        {
            return;
        }

        m_style ??= new GUIStyle(GUI.skin.label)
        {
            fontSize = 15, alignment = TextAnchor.UpperCenter
        };
        // Colours are set each repaint since the style can be reused; only creation is guarded by
        // ??=.
        m_style.normal.textColor = new Color(1f, 0.9f, 0.7f);
        // Copied from m_style so the shadow keeps the same size and alignment, differing only in
        // colour.
        m_shadow ??= new GUIStyle(m_style);
        m_shadow.normal.textColor = new Color(0f, 0f, 0f, 0.8f);

        string line = Status.Line();
        Rect rect = new(0, 8, Screen.width, 24);
        // Shadow first, one pixel off, then the text over it.
        GUI.Label(new Rect(rect.x + 1, rect.y + 1, rect.width, rect.height), line, m_shadow);
        GUI.Label(rect, line, m_style);
    }
}
