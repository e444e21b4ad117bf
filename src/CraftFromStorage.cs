/*
 * Drives the add-on each frame and holds its settings and a running count of smelter deliveries
 * not yet seen in the smelter's state. A single Runner runs Tick from Update and DrawStatus from
 * OnGUI, each wrapped so an exception goes to the frame guard instead of escaping the Unity
 * callback. Tick reads the static Settings entries and reacts to hotkeys. Once per second of game
 * time it asks for chests ahead of need and prunes the smelter, in-flight and storage caches.
 * Settings must be bound before the runner ticks, since every entry starts null. SmelterInFlight
 * keeps per-smelter pending counts that sends add to and rising observations settle.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;

namespace CraftFromStorage
{
    internal sealed class Runner : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake; if more than one runner wakes, the last one wins.
        /// </summary>
        public static Runner? Instance { get; private set; }

        // borrow-ahead and pruning run on game time, not the frame rate.
        private const float BorrowAheadInterval = 1f;

        /// <summary>
        /// Built in Awake from this behaviour and a label; both Unity callbacks hand caught
        /// exceptions to it.
        /// </summary>
        private ValheimMods.Shared.FrameGuard m_guard;

        /// <summary>
        /// Game time at or after which the next pass runs; it starts at zero, so the first Tick
        /// with a player runs the pass at once.
        /// </summary>
        private float m_nextBorrowAhead;

        // the change material key is checked once the game's input is up, and again after
        // every rebind.
        private bool m_checkChangeKey = true;

        private void Awake()
        {
            Instance = this;
            m_guard = new ValheimMods.Shared.FrameGuard(this, "nearby storage");
            // Any change to the key only sets the flag, and the check waits for a Tick where
            // ZInput exists. That includes the reset done by RejectIfUseKey itself, so the cleared
            // key is checked once more.
            Settings.ChangeMaterialKey.SettingChanged += (_, _) => m_checkChangeKey = true;
        }

        // the cycle key is never allowed to be the Use key: the press would also insert.
        // true: the key was reset to empty.
        private static bool RejectIfUseKey()
        {
            // Only MainKey is passed, so modifiers play no part: a shortcut is refused whenever
            // Hotkeys.IsBoundToUse accepts its main key.
            KeyCode key = Settings.ChangeMaterialKey.Value.MainKey;
            if (!ValheimMods.Shared.Hotkeys.IsBoundToUse(key))
            {
                return false;
            }

            // Writing Value fires SettingChanged, which sets m_checkChangeKey again through the
            // handler added in Awake.
            Settings.ChangeMaterialKey.Value = KeyboardShortcut.Empty;
            string message = $"Change material key can't be your Use key ({key}); it's back to Alt Place + Use";
            StorageLog.Warning(message);
            // The warning is logged even before a local player exists; only the on-screen message
            // needs one.
            if (Player.m_localPlayer)
            {
                Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft, message);
            }

            return true;
        }

        private void Update()
        {
            try
            {
                Tick();
            }
            catch (Exception exception)
            {
                m_guard.Report(exception);
            }
        }

        private void Tick()
        {
            // Until ZInput exists the flag stays set, so the check is retried on every frame.
            if (m_checkChangeKey && ZInput.instance != null)
            {
                m_checkChangeKey = false;
                RejectIfUseKey();
            }

            // Runs before the player and typing checks, so chest access is serviced even with no
            // player or while a text field has focus.
            ChestAccess.Tick();

            Player player = Player.m_localPlayer;
            // While typing, the hotkeys and the once-a-second pass are skipped; the pass runs as
            // soon as typing ends if its time has come.
            if (player == null || ValheimMods.Shared.Hotkeys.IsTyping())
            {
                return;
            }

            if (ValheimMods.Shared.Hotkeys.Pressed(Settings.ToggleKey))
            {
                Settings.Enabled.Value = !Settings.Enabled.Value;
                // StorageNetwork is invalidated after every flip so its next use follows the new
                // on/off state.
                StorageNetwork.Invalidate();
                player.Message(MessageHud.MessageType.TopLeft, $"Use nearby storage: {(Settings.Enabled.Value? "on" : "off")}");
            }

            // The && chain short-circuits: RejectIfUseKey runs only after a real press while
            // smelting is active, so its warning appears only then. A refused key is reset and
            // that press does not cycle. When SmeltFlow.UsesAltUse is true, this key path is
            // skipped entirely.
            if (!SmeltFlow.UsesAltUse && ValheimMods.Shared.Hotkeys.Pressed(Settings.ChangeMaterialKey) && Hooks.Active(Settings.Smelting.Value) && !RejectIfUseKey())
            {
                SmeltFlow.CycleOnHover(player);
            }

            // Unlike the change key, the blocklist key gets no Use-key check and does not depend
            // on SmeltFlow.UsesAltUse.
            if (ValheimMods.Shared.Hotkeys.Pressed(Settings.BlocklistKey) && Hooks.Active(Settings.Smelting.Value))
            {
                SmeltFlow.ToggleBlocklistOnHover(player);
            }

            if (Time.time >= m_nextBorrowAhead)
            {
                // The next time is measured from now, not from the old deadline, so a long frame
                // delays later passes instead of running several in a row to catch up.
                m_nextBorrowAhead = Time.time + BorrowAheadInterval;
                BorrowAhead(player);
                SmeltFlow.Prune();
                SmelterInFlight.Prune();
                StorageNetwork.Prune();
            }
        }

        // asks for the chests that hold what the piece in hand or the selected recipe still
        // lacks, before the player confirms.
        private static void BorrowAhead(Player player)
        {
            if (!Settings.Enabled.Value)
            {
                return;
            }

            Inventory inventory = player.GetInventory();
            List<Need>? needs = null;
            // Place mode wins over the inventory screen. While placing, the recipe branch is never
            // tried, and with Building off no needs are gathered at all.
            if (player.InPlaceMode())
            {
                if (Settings.Building.Value)
                {
                    needs = Needs.ForPiece(player.GetSelectedPiece());
                }
            }
            else if (InventoryGui.IsVisible() && Settings.Crafting.Value && InventoryGui.instance.m_selectedRecipe.Recipe)
            {
                InventoryGui gui = InventoryGui.instance;
                ItemDrop.ItemData upgraded = gui.m_selectedRecipe.ItemData;
                // With an item selected for upgrade, the needs are for its next quality; for
                // example, quality 2 asks for quality 3. A fresh craft asks for quality 1.
                needs = Needs.ForRecipe(player, gui.m_selectedRecipe.Recipe, upgraded == null ? 1 : upgraded.m_quality + 1, 1);
            }

            if (needs == null)
            {
                return;
            }

            foreach (Need need in needs)
            {
                // Only shortfalls lead to a borrow: a need of 5 that the inventory can pay in full
                // asks for nothing, while one payable only to 3 borrows for that item name.
                if (need.PayableNow(inventory) < need.Amount)
                {
                    ChestAccess.BorrowFor(need.Name);
                }
            }
        }

        // the status line shows while building, on a station page, or while hovering a
        // smelter's input.
        private static bool StatusContext(Player player)
        {
            // Building always shows the line, and so does an open inventory with no container.
            // With the inventory closed or a chest open, only hovering a smelter's input shows it.
            if (!player.InPlaceMode() && (!InventoryGui.IsVisible() || InventoryGui.instance.m_currentContainer != null))
            {
                return SmeltFlow.HoveredOreSwitchSmelter(player) != null;
            }

            return true;
        }

        /// <summary>
        /// Built lazily on the first repaint that draws, since GUI.skin is only usable inside
        /// OnGUI; m_shadow is a copy of m_style with a dark, translucent colour.
        /// </summary>
        private GUIStyle? m_style;
        private GUIStyle? m_shadow;

        private void OnGUI()
        {
            try
            {
                DrawStatus();
            }
            catch (Exception exception)
            {
                m_guard.Report(exception);
            }
        }

        private void DrawStatus()
        {
            // OnGUI also runs for layout and input events; drawing only on Repaint keeps
            // Status.Line and the labels to one call per frame.
            if (Event.current.type != EventType.Repaint || !Settings.ShowStatus.Value)
            {
                return;
            }

            Player player = Player.m_localPlayer;
            if (player == null || !StatusContext(player))
            {
                return;
            }

            if (m_style == null)
            {
                m_style = new GUIStyle(GUI.skin.label)
                {
                    fontSize = 15,
                    alignment = TextAnchor.UpperCenter,
                };
                m_style.normal.textColor = new Color(1f, 0.9f, 0.7f);
                m_shadow = new GUIStyle(m_style);
                m_shadow.normal.textColor = new Color(0f, 0f, 0f, 0.8f);
            }

            string line = Status.Line();
            // A full-width strip 8 px from the top. The shadow is drawn first, one pixel right and
            // down, so the coloured text lands on top of it.
            Rect rect = new(0f, 8f, Screen.width, 24f);
            GUI.Label(new Rect(rect.x + 1f, rect.y + 1f, rect.width, rect.height), line, m_shadow);
            GUI.Label(rect, line, m_style);
        }
    }

    internal static class Settings
    {
        /// <summary>
        /// Every entry is null until Bind runs; Excluded, Blocklist and Version are derived from
        /// the entries by Parse.
        /// </summary>
        public static ConfigEntry<bool> Enabled = null!;
        public static ConfigEntry<KeyboardShortcut> ToggleKey = null!;
        public static ConfigEntry<int> Range = null!;
        public static ConfigEntry<bool> ShowStatus = null!;
        public static ConfigEntry<bool> Crafting = null!;
        public static ConfigEntry<bool> Building = null!;
        public static ConfigEntry<bool> Smelting = null!;
        public static ConfigEntry<bool> CartsAndShips = null!;
        public static ConfigEntry<string> ExcludedContainers = null!;
        public static ConfigEntry<string> SmeltBlocklist = null!;
        public static ConfigEntry<KeyboardShortcut> BlocklistKey = null!;
        public static ConfigEntry<KeyboardShortcut> ChangeMaterialKey = null!;
        public static ConfigEntry<string> SmeltSelections = null!;
        public static ConfigEntry<bool> Borrow = null!;
        public static ConfigEntry<bool> LogActions = null!;

        /// <summary>
        /// Parse replaces these sets rather than editing them, and both ignore case when looking up
        /// names.
        /// </summary>
        public static HashSet<string> Excluded { get; private set; } = new();
        public static HashSet<string> Blocklist { get; private set; } = new();

        // bumps whenever the config changes, so caches keyed on user settings can't go stale.
        public static int Version { get; private set; }

        public static void Bind(ConfigFile config)
        {
            Enabled = config.Bind("1. General", "Use nearby storage", true, "Crafting, building and smelting use materials from nearby chests. The toggle key flips this.");
            ToggleKey = config.Bind("1. General", "Toggle key", new KeyboardShortcut(KeyCode.Home), "Turns \"use nearby storage\" on and off.");
            Range = config.Bind("1. General", "Range", 30, new ConfigDescription("Chests within this many metres of you are used. It's capped at the distance the game guarantees chests are loaded (128 m on the default simulation distance); the status line says when the cap applies.", new AcceptableValueRange<int>(5, 250)));
            ShowStatus = config.Bind("1. General", "Show status line", true, "Shows a line at the top of the screen while crafting, building or hovering a smelter: how many chests are used, how many were skipped and why.");
            Crafting = config.Bind("2. Features", "Crafting", true, "Crafting stations (and upgrades) use nearby storage.");
            Building = config.Bind("2. Features", "Building", true, "Building pieces use nearby storage.");
            Smelting = config.Bind("2. Features", "Smelting", true, "Smelters, furnaces, kilns, windmills, spinning wheels and eitr refineries take materials and fuel from nearby storage.");
            CartsAndShips = config.Bind("3. Chests", "Carts and ships", false, "Carts and ships nearby count as storage.");
            ExcludedContainers = config.Bind("3. Chests", "Excluded containers", "", "Container prefab names that never count as storage, comma separated (e.g. piece_chest_private).");
            SmeltBlocklist = config.Bind("4. Smelting", "Blocklist", "FineWood,RoundLog,YggdrasilWood", "Item prefab names that are never put into a smelter automatically, from your inventory or storage, comma separated. Using an item from your hotbar on a smelter still works. The blocklist key toggles the material shown when hovering a smelter.");
            BlocklistKey = config.Bind("4. Smelting", "Blocklist key", new KeyboardShortcut(KeyCode.End), "While hovering a smelter's input, adds or removes its selected material from the blocklist.");
            ChangeMaterialKey = config.Bind("4. Smelting", "Change material key", KeyboardShortcut.Empty, "While hovering a smelter's input, switches which material goes in next. Empty: the game's Alt Place + Use (Shift+E by default; also works on a gamepad). Your Use key is refused (it would also insert).");
            SmeltSelections = config.Bind("4. Smelting", "Selected materials", "", "Managed by the mod: which material each kind of smelter takes (changed in game with the change material key).");
            Borrow = config.Bind("5. Diagnostics", "Borrow chests", true, "Ask other players for ownership of nearby chests before they're needed, so crafting and building can take from them instantly. Off: those chests are only reached by fetching items into your inventory.");
            LogActions = config.Bind("5. Diagnostics", "Log actions", false, "Writes every item the mod takes from or fetches out of a chest to BepInEx/CraftFromStorage.log. Handy when something looks wrong; the file is never trimmed, so leave it off otherwise. `storage audit` writes there either way.");

            // Parse runs once here so the derived sets exist before any change event. After that
            // it runs on every change to any entry in the file, not only the two lists.
            Parse();
            config.SettingChanged += (_, _) => Parse();
        }

        private static void Parse()
        {
            Excluded = SplitNames(ExcludedContainers.Value);
            Blocklist = SplitNames(SmeltBlocklist.Value);
            Version++;
        }

        /// <summary>
        /// Splits on commas, trims, and drops blanks; null counts as empty. For example, "
        /// FineWood, ,roundlog" gives {FineWood, roundlog}, and a lookup of RoundLog matches
        /// because the set ignores case.
        /// </summary>
        public static HashSet<string> SplitNames(string value) =>
            new((value ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim()).Where(s => s.Length > 0), StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Writing Value fires the config's change event, so Parse rebuilds Blocklist and bumps
        /// Version.
        /// </summary>
        public static void ToggleBlocklisted(string prefabName) => SmeltBlocklist.Value = Toggled(SmeltBlocklist.Value, prefabName);

        // the material chosen for a kind of smelter, or null = first available.
        public static string? GetSelection(string smelterPrefab) => SelectionIn(SmeltSelections.Value, smelterPrefab);

        public static void SetSelection(string smelterPrefab, string itemPrefab) => SmeltSelections.Value = WithSelection(SmeltSelections.Value, smelterPrefab, itemPrefab);

        /// <summary>
        /// Removes the name if present, ignoring case, and otherwise adds it. The list is rewritten
        /// from the set, so duplicates and spaces are dropped and the order is the set's own. For
        /// example, "FineWood,RoundLog" toggled with "roundlog" gives "FineWood".
        /// </summary>
        public static string Toggled(string list, string name)
        {
            HashSet<string> set = SplitNames(list);
            if (!set.Remove(name))
            {
                set.Add(name);
            }

            return string.Join(",", set);
        }

        // the config format the store controls itself: "SmokingOven=SmokedSausage;Forge=CopperOre".
        public static string? SelectionIn(string selections, string smelterPrefab)
        {
            // The first pair whose part before '=' equals the smelter name exactly, with case
            // counting, wins. Pairs with no '=' or one at the start are skipped. For example,
            // "Forge=CopperOre" looked up with Forge gives CopperOre.
            foreach (string pair in (selections ?? "").Split(';'))
            {
                int equals = pair.IndexOf('=');
                if (equals > 0 && pair[..equals] == smelterPrefab)
                {
                    return pair[(equals + 1)..];
                }
            }

            return null;
        }

        public static string WithSelection(string selections, string smelterPrefab, string itemPrefab)
        {
            // Any pair already held for this smelter is dropped before the new one is appended, so
            // each smelter keeps one entry, now at the end. For example, "Forge=A;Kiln=B" set with
            // Forge and C gives "Kiln=B;Forge=C".
            List<string> pairs = (selections ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).Where(p => !p.StartsWith(smelterPrefab + "=", StringComparison.Ordinal)).ToList();
            pairs.Add(smelterPrefab + "=" + itemPrefab);
            return string.Join(";", pairs);
        }
    }

    // what's already been sent to each smelter by this client and not yet seen in its
    // state: the added items land after the network trip, so reads in between count the
    // sent items too, until the observation catches up or the entry goes stale.
    internal static class SmelterInFlight
    {
        // loose entries age out: a forgotten delivery can't linger forever once the
        // observation stops changing.
        private const float Expiry = 3f;

        /// <summary>
        /// One ore channel and one fuel channel per smelter, created on first use. Destroyed
        /// smelters stay as keys until Prune, where Unity's == null is true for them.
        /// </summary>
        private static readonly Dictionary<Smelter, (Channel Ores, Channel Fuel)> s_channels = new();

        private static (Channel Ores, Channel Fuel) For(Smelter smelter)
        {
            if (!s_channels.TryGetValue(smelter, out (Channel Ores, Channel Fuel) channels))
            {
                s_channels[smelter] = channels = (new Channel(), new Channel());
            }

            return channels;
        }

        /// <summary>
        /// The observed queue size plus the pending sends, rounded back to a whole count.
        /// </summary>
        public static int Queue(Smelter smelter) => Mathf.RoundToInt(For(smelter).Ores.Effective(smelter.GetQueueSize(), Time.time));

        public static float Fuel(Smelter smelter) => For(smelter).Fuel.Effective(smelter.GetFuel(), Time.time);

        public static void OreSent(Smelter smelter)
        {
            // Only sends made while this client is not the smelter's owner are counted, so the
            // owner's reads are never raised by a new pending item.
            if (!smelter.m_nview.IsOwner())
            {
                For(smelter).Ores.Sent(smelter.GetQueueSize(), Time.time);
            }
        }

        public static void FuelSent(Smelter smelter)
        {
            if (!smelter.m_nview.IsOwner())
            {
                For(smelter).Fuel.Sent(smelter.GetFuel(), Time.time);
            }
        }

        public static void Prune()
        {
            // The keys are copied to a list first, because removing from a dictionary while
            // enumerating its keys throws.
            foreach (Smelter smelter in s_channels.Keys.Where(s => s == null).ToList())
            {
                s_channels.Remove(smelter);
            }
        }

        internal sealed class Channel
        {
            /// <summary>
            /// NaN marks that nothing has been observed yet, so the first Catch only records a
            /// baseline.
            /// </summary>
            private float m_lastSeen = float.NaN;
            private int m_pending;
            private float m_expires;

            public float Effective(float observed, float now)
            {
                Catch(observed, now);
                // For example, with a queue of 4 observed and two sends pending, the read is 6.
                // Once the queue shows 6, Catch sees a rise of 2, pending drops to 0, and the read
                // stays 6.
                return observed + m_pending;
            }

            public void Sent(float observed, float now)
            {
                Catch(observed, now);
                m_pending++;
                // Each send pushes the expiry forward, so a run of sends keeps all pending items
                // until Expiry seconds after the last one.
                m_expires = now + Expiry;
            }

            // a rise of at least half an item in the observation settles that many pending
            // items.
            private void Catch(float observed, float now)
            {
                if (!float.IsNaN(m_lastSeen))
                {
                    float rise = observed - m_lastSeen;
                    if (rise >= 0.5f)
                    {
                        // A rise is rounded to whole items, so 1.4 settles one and 2 settles two,
                        // and pending never goes below zero. A fall, such as ore used or fuel
                        // burned, settles nothing but becomes the new baseline.
                        m_pending = Mathf.Max(0, m_pending - Mathf.RoundToInt(rise));
                    }
                }

                m_lastSeen = observed;
                // Expiry is checked after settling and clears whatever is left once no send has
                // happened for Expiry seconds.
                if (m_pending > 0 && now > m_expires)
                {
                    m_pending = 0;
                }
            }
        }
    }
}
