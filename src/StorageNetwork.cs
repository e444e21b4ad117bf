/*
 * The set of chests the local player can draw from. Containers register as they wake; the chests in
 * reach are worked out again when something invalidates them (a change in a known chest, the toggle,
 * a borrow or fetch settling, a settings change, or the once-a-second Prune), and the counters the
 * status line shows are counted while doing so. Counting walks the usable chests' inventories as they
 * are at the time of the call.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace CraftFromStorage;

internal static class StorageNetwork
{
    /// <summary>
    /// Seconds a chest that didn't answer a borrow or fetch is left out.
    /// </summary>
    private const float UnresponsiveFor = 30f;

    private static readonly List<Container> s_registered = new();
    private static readonly Dictionary<Container, float> s_unresponsiveUntil = new();
    private static List<Container> s_candidates = new();
    private static List<Container> s_usable = new();
    private static bool s_dirty = true;
    /// <summary>
    /// Settings.Version when the lists were built, so an edited exclusion list rebuilds them.
    /// </summary>
    private static int s_builtVersion;

    public static int SkippedNoOwner { get; private set; }
    public static int InUseByOthers { get; private set; }
    public static int Unresponsive { get; private set; }

    public static float EffectiveRange => Mathf.Min(Settings.Range.Value, LoadedDistance);

    public static bool RangeCapped => Settings.Range.Value > LoadedDistance;

    /// <summary>
    /// Chests are loaded in the zones around the player's own, so this far is always loaded.
    /// </summary>
    private static float LoadedDistance => ZoneSystem.instance.m_activeArea * ZoneSystem.c_ZoneSize;

    public static IReadOnlyList<Container> Candidates
    {
        get
        {
            Rebuild();
            return s_candidates;
        }
    }

    public static IReadOnlyList<Container> Usable
    {
        get
        {
            Rebuild();
            return s_usable;
        }
    }

    public static void Register(Container chest)
    {
        s_registered.Add(chest);
        s_dirty = true;
    }

    public static void OnInventoryChanged(Inventory inventory)
    {
        if (s_registered.Any(chest => chest && chest.m_inventory == inventory))
        {
            s_dirty = true;
        }
    }

    public static void Invalidate() => s_dirty = true;

    public static void Prune()
    {
        s_registered.RemoveAll(chest => !chest);
        foreach (Container chest in s_unresponsiveUntil.Where(kv => !kv.Key || Time.time >= kv.Value).Select(kv => kv.Key).ToList())
        {
            s_unresponsiveUntil.Remove(chest);
        }
        s_dirty = true;
    }

    public static void MarkUnresponsive(Container chest)
    {
        if (!chest)
        {
            return;
        }
        s_unresponsiveUntil[chest] = Time.time + UnresponsiveFor;
        s_dirty = true;
    }

    public static bool IsSinglePlayer() => ZNet.IsSinglePlayer;

    public static bool IsOwnedForUse(Container chest)
        => chest.m_nview.IsOwner() || (chest.m_nview.GetZDO().GetOwner() == 0 && IsSinglePlayer());

    public static bool IsUsableItem(ItemDrop.ItemData item) => !EpicLootCompat.IsEnchanted(item);

    public static bool Matches(ItemDrop.ItemData item, string name, int quality, bool worldLevelBased)
        => item.m_shared.m_name == name && (quality < 0 || item.m_quality == quality)
           && (!worldLevelBased || item.m_worldLevel >= Game.m_worldLevel) && IsUsableItem(item);

    /// <summary>
    /// With ownedOnly, only chests that can be taken from now without fetching count.
    /// </summary>
    public static int Count(string name, int quality = -1, bool matchWorldLevel = true, bool ownedOnly = false,
        bool includeItemStands = false)
    {
        int count = Usable.Where(chest => !ownedOnly || IsOwnedForUse(chest))
            .SelectMany(chest => chest.GetInventory().m_inventory)
            .Where(item => Matches(item, name, quality, matchWorldLevel)).Sum(item => item.m_stack);
        if (includeItemStands && Player.m_localPlayer)
        {
            count += Object.FindObjectsOfType<ItemStand>().Count(stand => stand.HaveAttachment()
                && InReach(stand.transform.position)
                && ObjectDB.instance.GetItemPrefab(stand.GetAttachedItem())?.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_name == name);
        }
        return count;
    }

    public static ItemDrop.ItemData FindItem(string name, int quality)
        => Usable.SelectMany(chest => chest.GetInventory().m_inventory)
            .FirstOrDefault(item => Matches(item, name, quality, false));

    public static string PrefabName(GameObject gameObject)
    {
        int clone = gameObject.name.IndexOf("(Clone)", System.StringComparison.Ordinal);
        return clone < 0 ? gameObject.name : gameObject.name.Substring(0, clone);
    }

    private static bool InReach(Vector3 position)
        => Vector3.Distance(position, Player.m_localPlayer.transform.position) <= EffectiveRange;

    private static void Rebuild()
    {
        if (!s_dirty && s_builtVersion == Settings.Version)
        {
            return;
        }
        s_dirty = false;
        s_builtVersion = Settings.Version;
        // New lists each time, so a caller still walking the old ones isn't disturbed.
        var candidates = new List<Container>();
        var usable = new List<Container>();
        int noOwner = 0, inUse = 0, unresponsive = 0;
        if (Player.m_localPlayer)
        {
            foreach (Container chest in s_registered)
            {
                if (!chest || !chest.m_nview || !chest.m_nview.IsValid() || !InReach(chest.transform.position)
                    || Settings.Excluded.Contains(PrefabName(chest.m_nview.gameObject))
                    || (!Settings.CartsAndShips.Value && (chest.m_wagon || chest.GetComponentInParent<Ship>())))
                {
                    continue;
                }
                candidates.Add(chest);
                if (!IsOwnedForUse(chest))
                {
                    ZDO zdo = chest.m_nview.GetZDO();
                    if (zdo.GetOwner() == 0)
                    {
                        noOwner++;
                        continue;
                    }
                    if (zdo.GetInt(ZDOVars.s_inUse, 0) == 1)
                    {
                        inUse++;
                        continue;
                    }
                    if (s_unresponsiveUntil.TryGetValue(chest, out float until) && Time.time < until)
                    {
                        unresponsive++;
                        continue;
                    }
                    if (!MucHealth.CanUseNonOwnedChests)
                    {
                        continue;
                    }
                }
                usable.Add(chest);
            }
        }
        s_candidates = candidates;
        s_usable = usable;
        SkippedNoOwner = noOwner;
        InUseByOthers = inUse;
        Unresponsive = unresponsive;
    }
}
