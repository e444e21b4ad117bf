/*
 * Binds the plugin's options to the BepInEx config file and keeps two case-insensitive name sets,
 * the excluded containers and the smelt blocklist, parsed from their comma-separated strings. Bind
 * has to run first: it creates every entry, parses once, and re-parses on every later change to
 * any setting in the file. Each parse replaces both sets and bumps Version. Smelter material picks
 * stay as a semicolon-separated "smelter=item" string that is split again on every read or write.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;

namespace CraftFromStorage;

// Option names and sections for the BepInEx configuration menu.
//
// Parsing happens once, on config load and whenever a setting changes; the
// game should not be splitting strings every frame.
internal static class Settings
{
    public static ConfigEntry<bool> Enabled;
    public static ConfigEntry<KeyboardShortcut> ToggleKey;
    public static ConfigEntry<int> Range;
    public static ConfigEntry<bool> ShowStatus;
    public static ConfigEntry<bool> Crafting;
    public static ConfigEntry<bool> Building;
    public static ConfigEntry<bool> Smelting;
    public static ConfigEntry<bool> CartsAndShips;
    public static ConfigEntry<string> ExcludedContainers;
    public static ConfigEntry<string> SmeltBlocklist;
    public static ConfigEntry<KeyboardShortcut> BlocklistKey;
    public static ConfigEntry<KeyboardShortcut> ChangeMaterialKey;
    public static ConfigEntry<string> SmeltSelections;
    public static ConfigEntry<bool> Borrow;
    public static ConfigEntry<bool> LogActions;

    /// <summary>
    /// Counts rebuilds of the two name sets, going up by one on each Parse, the first being the one
    /// inside Bind.
    /// </summary>
    public static int Version { get; private set; }

    /// <summary>
    /// Both sets start empty, so reads before Bind find no names instead of null; Parse swaps in
    /// new sets rather than editing these.
    /// </summary>
    public static HashSet<string> Excluded { get; private set; } = new HashSet<string>();
    public static HashSet<string> Blocklist { get; private set; } = new HashSet<string>();

    public static void Bind(ConfigFile config)
    {
        Enabled = config.Bind("1. General", "Use nearby storage", true,
            "Crafting, building and smelting use materials from nearby chests. "
            + "The toggle key flips this.");
        ToggleKey = config.Bind("1. General", "Toggle key",
            new KeyboardShortcut(KeyCode.Home),
            "Turns \"use nearby storage\" on and off.");
        // The AcceptableValueRange limits this entry to 5 through 250.
        Range = config.Bind("1. General", "Range", 30,
            new ConfigDescription(
                "Chests within this many metres of you are used. It's capped at "
                + "the distance the game guarantees chests are loaded (128 m on "
                + "the default simulation distance); the status line says when "
                + "the cap applies.",
                new AcceptableValueRange<int>(5, 250)));
        ShowStatus = config.Bind("1. General", "Show status line", true,
            "Shows a line at the top of the screen while crafting, building or "
            + "hovering a smelter: how many chests are used, how many were "
            + "skipped and why.");

        Crafting = config.Bind("2. Features", "Crafting", true,
            "Crafting stations (and upgrades) use nearby storage.");
        Building = config.Bind("2. Features", "Building", true,
            "Building pieces use nearby storage.");
        Smelting = config.Bind("2. Features", "Smelting", true,
            "Smelters, furnaces, kilns, windmills, spinning wheels and eitr "
            + "refineries take materials and fuel from nearby storage.");

        CartsAndShips = config.Bind("3. Chests", "Carts and ships", false,
            "Carts and ships nearby count as storage.");
        ExcludedContainers = config.Bind("3. Chests", "Excluded containers", "",
            "Container prefab names that never count as storage, comma separated "
            + "(e.g. piece_chest_private).");

        SmeltBlocklist = config.Bind("4. Smelting", "Blocklist",
            "FineWood,RoundLog,YggdrasilWood",
            "Item prefab names that are never put into a smelter automatically, "
            + "from your inventory or storage, comma separated. Using an item from "
            + "your hotbar on a smelter still works. The blocklist key toggles the "
            + "material shown when hovering a smelter.");
        BlocklistKey = config.Bind("4. Smelting", "Blocklist key",
            new KeyboardShortcut(KeyCode.End),
            "While hovering a smelter's input, adds or removes its selected "
            + "material from the blocklist.");
        ChangeMaterialKey = config.Bind("4. Smelting", "Change material key",
            KeyboardShortcut.Empty,
            "While hovering a smelter's input, switches which material goes in "
            + "next. Empty: the game's Alt Place + Use (Shift+E by default; also "
            + "works on a gamepad). Your Use key is refused (it would also insert).");
        SmeltSelections = config.Bind("4. Smelting", "Selected materials", "",
            "Managed by the mod: which material each kind of smelter takes "
            + "(changed in game with the change material key).");

        Borrow = config.Bind("5. Diagnostics", "Borrow chests", true,
            "Ask other players for ownership of nearby chests before they're "
            + "needed, so crafting and building can take from them instantly. "
            + "Off: those chests are only reached by fetching items into your "
            + "inventory.");
        LogActions = config.Bind("5. Diagnostics", "Log actions", false,
            "Writes every item the mod takes from or fetches out of a chest to "
            + "BepInEx/CraftFromStorage.log. Handy when something looks wrong; the "
            + "file is never trimmed, so leave it off otherwise. `storage audit` "
            + "writes there either way.");

        // Parse now so the sets match the values just loaded from the file.
        Parse();
        // ConfigFile.SettingChanged fires for any entry in the file, so changing a key or a toggle
        // also rebuilds the sets and raises Version.
        config.SettingChanged += (_, _) => Parse();
    }

    private static void Parse()
    {
        Excluded = SplitNames(ExcludedContainers.Value);
        Blocklist = SplitNames(SmeltBlocklist.Value);
        Version++;
    }

    public static HashSet<string> SplitNames(string value)
    {
        // Null reads as empty. Empty pieces and whitespace-only pieces are dropped, so " FineWood,
        // ,roundlog" gives {FineWood, roundlog}, and lookups ignore case, so "RoundLog" is found.
        return new HashSet<string>(
            (value ?? "").Split([','], StringSplitOptions.RemoveEmptyEntries)
                .Select(s => s.Trim()).Where(s => s.Length > 0),
            StringComparer.OrdinalIgnoreCase);
    }

    // One prefab, off the blocklist if it's on it, onto it if it isn't.
    public static void ToggleBlocklisted(string prefabName)
    {
        // Works from the stored string, not from Blocklist, and the removal ignores case, so
        // toggling "roundlog" removes "RoundLog". Writing the set back also merges duplicates and
        // may reorder the names.
        HashSet<string> list = SplitNames(SmeltBlocklist.Value);
        if (!list.Remove(prefabName))
        {
            list.Add(prefabName);
        }

        // Setting Value raises the file's SettingChanged when the value changes, which runs Parse
        // and so updates Blocklist.
        SmeltBlocklist.Value = string.Join(",", list);
    }

    // "smelterPrefab=itemPrefab" entries, the smelter's own pick to go in.
    public static string GetSelection(string smelterPrefab)
    {
        // Matching is exact and case-sensitive, and the first entry that matches wins. For
        // "smelter=Copper;kiln=Wood", asking for "kiln" returns "Wood". Entries with no '=' or
        // with an empty name before it are skipped (eq > 0), and null comes back when nothing
        // matches.
        foreach (string entry in (SmeltSelections.Value ?? "").Split(';'))
        {
            int eq = entry.IndexOf('=');
            if (eq > 0 && entry.Substring(0, eq) == smelterPrefab)
            {
                return entry.Substring(eq + 1);
            }
        }

        return null;
    }

    public static void SetSelection(string smelterPrefab, string itemPrefab)
    {
        // Drops every existing entry for this smelter, including duplicates, before the new one is
        // appended at the end, so after a write GetSelection finds exactly one entry.
        List<string> entries = (SmeltSelections.Value ?? "").Split([';'], StringSplitOptions.RemoveEmptyEntries)
            .Where(p => !p.StartsWith(smelterPrefab + "=", StringComparison.Ordinal)).ToList();
        entries.Add(smelterPrefab + "=" + itemPrefab);
        SmeltSelections.Value = string.Join(";", entries);
    }
}
