// Stand-in for the game's world pieces and input (Container, Vagon, Ship, ItemStand, Smelter, Switch,
// Terminal, Console, Chat, TextInput, Menu, Minimap, ZInput, RewiredExtensions.KeyUtils): the plain work
// of the methods the plugin calls or patches, patched ones marked NoInlining.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.InputSystem;

public class Vagon : MonoBehaviour
{
    /// <summary>
    /// In this stub a wagon counts as in use exactly when m_attached is set; nothing else sets or
    /// checks it.
    /// </summary>
    public bool m_attached;
    public bool InUse() => m_attached;
}

public class Ship : MonoBehaviour { }

public class ItemStand : MonoBehaviour
{
    // Prefab name of the item hung on the stand, or "" when empty.
    public string m_attachedItem = "";
    public bool HaveAttachment() => m_attachedItem != "";
    public string GetAttachedItem() => m_attachedItem;
}

public class Container : MonoBehaviour
{
    public string m_name = "$piece_chest";
    public int m_width = 5;
    public int m_height = 2;
    public ZNetView m_nview;
    public Vagon m_wagon;
    public Inventory m_inventory;
    public bool m_inUse;
    public uint m_lastRevision;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_wagon = GetComponentInParent<Vagon>();
        m_inventory = new Inventory(m_name, m_width, m_height);
        m_inventory.m_onChanged = Save;
    }

    public Inventory GetInventory() => m_inventory;
    public bool IsInUse() => m_inUse;

    // The contents live in this process for both players, so loading only catches up the revision.
    public void Load() => m_lastRevision = m_nview.GetZDO().DataRevision;

    private void Save()
    {
        ZDO zdo = m_nview.GetZDO();
        zdo.DataRevision++;
        m_lastRevision = zdo.DataRevision;
    }

    // Opening a chest hands it to the player who opens it, and marks it in use.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_RequestOpen(long uid, long playerID)
    {
        if (IsInUse()) return;
        m_nview.GetZDO().SetOwner(playerID);
        SetInUse(true);
    }

    public void SetInUse(bool inUse)
    {
        m_inUse = inUse;
        m_nview.GetZDO().Set(ZDOVars.s_inUse, inUse ? 1 : 0);
    }
}

public class Switch : MonoBehaviour
{
    public delegate bool Callback(Switch caller, Humanoid user, ItemDrop.ItemData item);
    public delegate string TooltipCallback();
    public Callback m_onUse;
    public TooltipCallback m_onHover;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool hold, bool alt) => !hold && m_onUse != null && m_onUse(this, character, null);

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => m_onUse != null && m_onUse(this, user, item);
    public string GetHoverText() => m_onHover?.Invoke() ?? "";
}

public class Smelter : MonoBehaviour
{
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
    }

    public string m_name = "$piece_smelter";
    public ItemDrop m_fuelItem;
    public int m_maxOre = 10;
    public int m_maxFuel = 20;
    public List<ItemConversion> m_conversion = new();
    public Switch m_addOreSwitch;
    public Switch m_addWoodSwitch;
    public ZNetView m_nview;
    // The owner's state, as its object data would hold it.
    private readonly List<string> m_queue = new();
    private float m_fuel;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_nview.Register<string>("RPC_AddOre", RPC_AddOre);
        m_nview.Register("RPC_AddFuel", RPC_AddFuel);
        if (m_addOreSwitch)
        {
            m_addOreSwitch.m_onUse = OnAddOre;
            m_addOreSwitch.m_onHover = OnHoverAddOre;
        }
        if (m_addWoodSwitch)
        {
            m_addWoodSwitch.m_onUse = OnAddFuel;
            m_addWoodSwitch.m_onHover = OnHoverAddFuel;
        }
    }

    public int GetQueueSize() => m_queue.Count;
    public float GetFuel() => m_fuel;
    private bool IsItemAllowed(string prefab) => m_conversion.Any(c => c.m_from && c.m_from.gameObject.name == prefab);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string OnHoverAddOre()
        => Localization.instance.Localize(m_name + " (" + GetQueueSize() + "/" + m_maxOre + ")\n[<color=yellow><b>$KEY_Use</b></color>] $piece_smelter_add");

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string OnHoverAddFuel()
        => Localization.instance.Localize(m_name + " ($piece_fuel " + Mathf.Ceil(GetFuel()) + "/" + m_maxFuel + ")\n[<color=yellow><b>$KEY_Use</b></color>] $piece_smelter_add "
            + m_fuelItem.m_itemData.m_shared.m_name);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool OnAddOre(Switch sw, Humanoid user, ItemDrop.ItemData item)
    {
        item ??= user.GetInventory().m_inventory.FirstOrDefault(i => i.m_dropPrefab && IsItemAllowed(i.m_dropPrefab.name));
        if (item == null)
        {
            user.Message(MessageHud.MessageType.Center, "$msg_noprocessableitems");
            return false;
        }
        if (!item.m_dropPrefab || !IsItemAllowed(item.m_dropPrefab.name))
        {
            user.Message(MessageHud.MessageType.Center, "$msg_wontwork");
            return false;
        }
        if (GetQueueSize() >= m_maxOre)
        {
            user.Message(MessageHud.MessageType.Center, "$msg_itsfull");
            return false;
        }
        user.Message(MessageHud.MessageType.Center, "$msg_added " + item.m_shared.m_name);
        user.GetInventory().RemoveItem(item, 1);
        m_nview.InvokeRPC("RPC_AddOre", item.m_dropPrefab.name);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool OnAddFuel(Switch sw, Humanoid user, ItemDrop.ItemData item)
    {
        string fuel = m_fuelItem.m_itemData.m_shared.m_name;
        if (item != null && item.m_shared.m_name != fuel)
        {
            user.Message(MessageHud.MessageType.Center, "$msg_wrongitem");
            return false;
        }
        if (GetFuel() > m_maxFuel - 1)
        {
            user.Message(MessageHud.MessageType.Center, "$msg_itsfull");
            return false;
        }
        if (!user.GetInventory().HaveItem(fuel))
        {
            user.Message(MessageHud.MessageType.Center, "$msg_donthaveany " + fuel);
            return false;
        }
        user.Message(MessageHud.MessageType.Center, "$msg_added " + fuel);
        user.GetInventory().RemoveItem(fuel, 1);
        m_nview.InvokeRPC("RPC_AddFuel");
        return true;
    }

    private void RPC_AddOre(long sender, string prefab)
    {
        if (m_nview.IsOwner() && IsItemAllowed(prefab)) m_queue.Add(prefab);
    }

    private void RPC_AddFuel(long sender)
    {
        if (m_nview.IsOwner()) m_fuel = Mathf.Min(m_maxFuel, m_fuel + 1f);
    }
}

public class Terminal : MonoBehaviour
{
    public delegate void ConsoleEvent(ConsoleEventArgs args);
    public delegate List<string> ConsoleOptionsFetcher();
    public static readonly Dictionary<string, ConsoleCommand> commands = new();
    private static bool s_initialized;
    // Lines printed and not yet read by the host.
    public readonly List<string> m_lines = new();

    public class ConsoleEventArgs
    {
        public string[] Args;
        public string FullLine;
        public Terminal Context;
    }

    public class ConsoleCommand
    {
        public readonly string Command;
        public readonly string Description;
        private readonly ConsoleEvent m_action;
        public readonly ConsoleOptionsFetcher m_tabOptionsFetcher;

        /// <summary>
        /// The isCheat, isNetwork, onlyServer, isSecret and allowInDevBuild flags are dropped here,
        /// so every registered command runs from any terminal. The game instead refuses cheat
        /// commands unless cheats are enabled.
        /// </summary>
        public ConsoleCommand(string command, string description, ConsoleEvent action, bool isCheat = false, bool isNetwork = false,
            bool onlyServer = false, bool isSecret = false, bool allowInDevBuild = false, ConsoleOptionsFetcher optionsFetcher = null)
        {
            Command = command.ToLowerInvariant();
            Description = description;
            m_action = action;
            m_tabOptionsFetcher = optionsFetcher;
            commands[Command] = this;
        }

        public void RunAction(ConsoleEventArgs args) => m_action(args);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void InitTerminal()
    {
        if (s_initialized) return;
        s_initialized = true;
        _ = new ConsoleCommand("help", "Shows the commands", args =>
        {
            foreach (ConsoleCommand c in commands.Values) args.Context.AddString(c.Command + " " + c.Description);
        });
    }

    public void AddString(string text) => m_lines.Add(text);

    public void TryRunCommand(string text)
    {
        string[] words = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return;
        if (commands.TryGetValue(words[0].ToLowerInvariant(), out ConsoleCommand command))
            command.RunAction(new ConsoleEventArgs { Args = words, FullLine = text, Context = this });
        else AddString("Unknown command " + words[0]);
    }
}

public class Console : Terminal
{
    public static Console instance;
    public bool m_visible;
    private void Awake() => instance = this;
    public static bool IsVisible() => instance && instance.m_visible;
}

public class Chat : Terminal
{
    public static Chat instance;
    public bool m_focused;
    private void Awake() => instance = this;
    public bool HasFocus() => m_focused;
}

public static class TextInput
{
    public static bool m_visible;
    public static bool IsVisible() => m_visible;
}

public static class Menu
{
    public static bool m_visible;
    public static bool IsVisible() => m_visible;
}

public static class Minimap
{
    public static bool m_inTextInput;
    public static bool InTextInput() => m_inTextInput;
}

public class ZInput
{
    public class ButtonDef
    {
        public InputAction ButtonAction = new();
    }

    public static ZInput instance;
    /// <summary>
    /// Both tables are filled only by Press and never from a real keyboard. Each stored value is a
    /// single frame number, so a key counts as down or held for exactly one frame.
    /// </summary>
    private static readonly Dictionary<KeyCode, int> s_down = new();
    private static readonly Dictionary<KeyCode, int> s_held = new();
    private readonly Dictionary<string, ButtonDef> m_buttons = new();

    public ButtonDef GetButtonDef(string name) => m_buttons.TryGetValue(name, out ButtonDef def) ? def : null;

    // Binds a button to keyboard paths such as "<Keyboard>/e".
    public void Bind(string name, params string[] paths)
    {
        var def = new ButtonDef();
        foreach (string path in paths) def.ButtonAction.bindings.Add(new InputBinding { effectivePath = path });
        m_buttons[name] = def;
    }

    // The key goes down on the next frame, with the modifiers held during it.
    public static void Press(KeyCode key, params KeyCode[] modifiers)
    {
        s_down[key] = Time.frameCount + 1;
        foreach (KeyCode k in modifiers.Append(key)) s_held[k] = Time.frameCount + 1;
    }

    public static bool GetKeyDown(KeyCode key, bool logWarning = true) => s_down.TryGetValue(key, out int frame) && frame == Time.frameCount;
    public static bool GetKey(KeyCode key, bool logWarning = true) => s_held.TryGetValue(key, out int frame) && frame == Time.frameCount;
}

namespace RewiredExtensions
{
    public static class KeyUtils
    {
        // KeyCode.E gives "<Keyboard>/e", KeyCode.Alpha1 "<Keyboard>/1", KeyCode.LeftShift "<Keyboard>/leftShift".
        public static string KeyCodeToKeyboardPath(KeyCode key, bool logWarning)
        {
            if (key == KeyCode.None) return null;
            string name = key.ToString().Replace("Alpha", "");
            return "<Keyboard>/" + char.ToLowerInvariant(name[0]) + name[1..];
        }
    }
}
