/*
 * Gives the local player access to storage containers it doesn't own, by two routes. Borrowing
 * asks a container's owner over a routed RPC to hand over ownership: RPC_Borrow on the owner
 * grants or refuses, RPC_BorrowReply records the answer, and Tick later notices the ownership
 * arriving. Fetching plans moves from foreign chests into reserved inventory cells with PlanPulls,
 * Plan and a SlotReservation; Start then issues them, and Tick watches each pending Pull until it
 * is answered or times out. All state sits in static collections with deadlines in Time.time
 * seconds, so Tick must run regularly for entries to expire, and RegisterRpcs must run before any
 * borrow is sent or answered.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace CraftFromStorage;

/// <summary>
/// Gets at containers owned by other players: either borrows their ownership over a
/// routed RPC, or fetches items from them into reserved slots of the player's inventory.
/// </summary>
internal static class ChestAccess
{
    /// <summary>
    /// Routed RPC names: RegisterRpcs binds the handlers to these strings and BorrowFor and
    /// RPC_Borrow invoke by them, so both sides need the same values.
    /// </summary>
    private const string BorrowRpc = "ralletro.CraftFromStorage.Borrow";
    private const string BorrowReplyRpc = "ralletro.CraftFromStorage.BorrowReply";
    /// <summary>
    /// Seconds to wait for a borrow reply, and, once granted, for ownership to actually arrive.
    /// </summary>
    private const float BorrowTimeout = 5f;
    /// <summary>
    /// Seconds after any reply before BorrowFor asks the same chest again.
    /// </summary>
    private const float BorrowCooldown = 15f;
    /// <summary>
    /// Seconds between two sweeps for the same BorrowFor key.
    /// </summary>
    private const float BorrowForInterval = 3f;
    /// <summary>
    /// Caps on asking: per sweep here, and across the network through MaxBorrowsInFlight and
    /// MinSecondsBetweenBorrows below.
    /// </summary>
    private const int MaxBorrowsPerCall = 8;
    /// <summary>
    /// Seconds a fetch may stay unanswered before Tick gives up on it.
    /// </summary>
    private const float PullTimeout = 5f;
    // A container we were handed isn't lent onward for this many seconds.
    private const float KeepBorrowed = 30f;
    private const int MaxBorrowsInFlight = 3;
    private const float MinSecondsBetweenBorrows = 0.3f;
    /// <summary>
    /// Earliest Time.time at which BudgetAllows lets another borrow go out; every send pushes it
    /// forward.
    /// </summary>
    private static float s_nextBorrowAllowed;
    /// <summary>
    /// Borrow requests sent and not yet answered, mapped to their deadline; Tick marks the chest
    /// unresponsive when that deadline passes.
    /// </summary>
    private static readonly Dictionary<ZDOID, float> s_borrowPending = new();
    /// <summary>
    /// Granted borrows whose ownership hasn't been seen locally yet, mapped to the time to stop
    /// waiting.
    /// </summary>
    private static readonly Dictionary<ZDOID, float> s_awaitingOwnership = new();
    /// <summary>
    /// Per chest, the time until which BorrowFor won't ask again; it is set on every reply, granted
    /// or not.
    /// </summary>
    private static readonly Dictionary<ZDOID, float> s_borrowCooldown = new();
    /// <summary>
    /// Per BorrowFor key, the time of the next allowed sweep.
    /// </summary>
    private static readonly Dictionary<string, float> s_nextBorrowFor = new();
    /// <summary>
    /// When each chest was granted to us; these are start times, not deadlines, unlike the other
    /// maps.
    /// </summary>
    private static readonly Dictionary<ZDOID, float> s_borrowedAt = new();
    /// <summary>
    /// Fetches from foreign chests that Tick still watches; SlotReservation starts from their
    /// cells.
    /// </summary>
    private static readonly List<Pull> s_pending = [];
    /// <summary>
    /// Scratch list reused by ExpireAll so a dictionary isn't changed while it is enumerated.
    /// </summary>
    private static readonly List<ZDOID> s_expired = [];

    /// <summary>
    /// Makes sure we own the container (claiming an unowned one in single player) and that
    /// its inventory reflects the latest data revision, unless it is open.
    /// </summary>
    public static bool PrepareOwned(Container chest)
    {
        // A missing or invalid view can't be owned or loaded, so the chest is unusable.
        ZNetView nview = chest.m_nview;
        if (!nview || !nview.IsValid()) return false;
        if (!nview.IsOwner())
        {
            // An unowned chest is claimed only in single player; in multiplayer a chest with no
            // owner or another owner returns false.
            if (nview.GetZDO().GetOwner() == 0 && StorageNetwork.IsSinglePlayer()) nview.ClaimOwnership();
            else return false;
        }
        // Reloads only when the ZDO revision has moved past what the chest last loaded; a chest in
        // use is left as it is.
        if (nview.GetZDO().DataRevision != chest.m_lastRevision && !chest.m_inUse) chest.Load();
        return true;
    }

    /// <summary>
    /// Takes up to amount of the item from every usable container we own, logs each take,
    /// and returns how many were taken.
    /// </summary>
    public static int TakeFromOwned(string name, int amount, int quality, bool worldLevelBased, string reason)
    {
        int remaining = amount;
        foreach (Container chest in StorageNetwork.Usable)
        {
            if (remaining <= 0) break;
            if (!StorageNetwork.IsOwnedForUse(chest)) continue; //foreign: fetched globally instead
            if (!PrepareOwned(chest)) continue; //not syncable yet
            int took = TakeFrom(chest.GetInventory(), name, remaining, quality, worldLevelBased);
            if (took != 0)
            {
                remaining -= took;
                StorageLog.Action($"took {took} {name} from {Describe(chest)} for {reason}");
            }
        }
        // Returns what was actually taken, which is less than amount when owned chests run short:
        // amount 10 with 6 and 3 found returns 9.
        return amount - remaining;
    }

    /// One inventory's share of TakeFromOwned.
    public static int TakeFrom(Inventory inventory, string name, int amount, int quality, bool worldLevelBased)
    {
        int remaining = amount;
        // Iterates a copy because RemoveItem changes m_inventory during the loop.
        foreach (ItemDrop.ItemData item in inventory.m_inventory.ToList())
        {
            if (remaining <= 0) break;
            if (!StorageNetwork.Matches(item, name, quality, worldLevelBased)) continue;
            // Takes at most each stack's size: stacks of 5 and 20 with 12 wanted give 5, then 7,
            // leaving 13 in the second stack.
            int take = Mathf.Min(item.m_stack, remaining);
            // remaining only drops when the removal succeeded, so a failed RemoveItem leaves the
            // amount for later stacks.
            if (inventory.RemoveItem(item, take)) remaining -= take;
        }
        return amount - remaining;
    }

    /// <summary>
    /// Asks the owners of nearby foreign containers holding a matching item to hand them
    /// to us, within the per-key interval, the per-chest cooldown and the overall budget.
    /// </summary>
    public static void BorrowFor(string key, Func<ItemDrop.ItemData, bool> match)
    {
        // Nothing is asked while the mod or borrowing is off, or before the routed RPC instance
        // exists.
        if (!Settings.Enabled.Value || !Settings.Borrow.Value || ZRoutedRpc.instance is null) return;
        //at most one sweep per key every BorrowForInterval seconds
        if (s_nextBorrowFor.TryGetValue(key, out float nextAt) && Time.time < nextAt) return;
        // The interval is set before any chest is looked at, so a sweep that finds nothing still
        // waits its turn.
        s_nextBorrowFor[key] = Time.time + BorrowForInterval;
        int asked = 0;
        foreach (Container chest in StorageNetwork.Candidates)
        {
            if (asked >= MaxBorrowsPerCall) break;
            if (!BudgetAllows()) break;
            ZNetView nview = chest.m_nview;
            // Chests we already own need no borrowing.
            if (!nview || !nview.IsValid() || nview.IsOwner()) continue;
            ZDO zdo = nview.GetZDO();
            long owner = zdo.GetOwner();
            bool openNow = zdo.GetInt(ZDOVars.s_inUse, 0) == 1;
            // An unowned chest has no one to ask, and an open one would be refused by RPC_Borrow.
            if (owner == 0 || openNow) continue;
            var id = zdo.m_uid;
            // One request per chest at a time: chests already asked, or granted and still
            // arriving, are skipped.
            if (s_borrowPending.ContainsKey(id) || s_awaitingOwnership.ContainsKey(id)) continue;
            if (s_borrowCooldown.TryGetValue(id, out float retryAt) && Time.time < retryAt) continue;
            // Asks only chests whose locally synced inventory holds a usable item that passes
            // match.
            if (!chest.GetInventory().m_inventory.Any(item => StorageNetwork.IsUsableItem(item) && match(item))) continue;
            // The deadline is recorded before sending so Tick can expire the request if no reply
            // comes.
            s_borrowPending[id] = Time.time + BorrowTimeout;
            s_nextBorrowAllowed = Time.time + MinSecondsBetweenBorrows;
            ZRoutedRpc.instance.InvokeRoutedRPC(owner, BorrowRpc, id);
            BorrowsSent++;
            asked++;
        }
    }

    ///Rate limits on top of the per-chest cooldown.
    private static bool BudgetAllows()
        => Time.time >= s_nextBorrowAllowed
            && s_borrowPending.Count + s_awaitingOwnership.Count < MaxBorrowsInFlight;
    /// <summary>
    /// Overload keyed by the item name, matching on the item's shared m_name.
    /// </summary>
    public static void BorrowFor(string itemName) => BorrowFor(itemName, item => item.m_shared.m_name == itemName);

    /// Borrow requests sent this session.
    public static int BorrowsSent { get; private set; }
    /// <summary>
    /// Borrow requests that came back granted this session.
    /// </summary>
    public static int BorrowsGranted { get; private set; }
    /// <summary>
    /// Chests this client handed to other players in RPC_Borrow this session.
    /// </summary>
    public static int HandedAway { get; private set; }

    /// <summary>
    /// True while any borrow is sent and unanswered, or granted and not yet arrived.
    /// </summary>
    public static bool BorrowsInFlight => s_borrowPending.Count + s_awaitingOwnership.Count > 0;

    //Whether a chest is presently being handed to us: s_awaitingOwnership covers the
    //time where the request was granted but the ownership hasn't arrived yet.
    private static bool BeingHandedToUs(Container chest)
    {
        // A destroyed or invalid chest counts as not being handed.
        if (!chest || !chest.m_nview || !chest.m_nview.IsValid()) return false;
        var id = chest.m_nview.GetZDO().m_uid;
        // True when the chest is already ours, asked for, granted and in transit, or recently
        // received; Tick uses this to spare such a chest from being marked unresponsive.
        return chest.m_nview.IsOwner()
            || s_borrowPending.ContainsKey(id)
            || s_awaitingOwnership.ContainsKey(id)
            || s_borrowedAt.ContainsKey(id);
    }

    /// <summary>
    /// GameStartPatch calls this after Game.Start, once the routed RPC instance exists.
    /// </summary>
    public static void RegisterRpcs()
    {
        ZRoutedRpc.instance.Register<ZDOID>(BorrowRpc, RPC_Borrow);
        ZRoutedRpc.instance.Register<ZDOID, bool>(BorrowReplyRpc, RPC_BorrowReply);
    }

    /// <summary>
    /// Runs on the chest's current owner when another player asks to borrow it, and always replies,
    /// granted or not, so the asker can clear its pending entry.
    /// </summary>
    private static void RPC_Borrow(long sender, ZDOID id)
    {
        bool granted = false;
        ZDO zdo = ZDOMan.instance.GetZDO(id);
        // The chest must be loaded in this client's scene; an unknown ZDO or one without an
        // instance is refused.
        ZNetView nview = zdo != null ? ZNetScene.instance.FindInstance(zdo) : null;
        Container chest = nview ? nview.GetComponentInChildren<Container>() : null;
        // A chest this client received less than KeepBorrowed seconds ago isn't passed straight
        // on.
        bool recentlyGotIt = s_borrowedAt.TryGetValue(id, out float heldSince)
            && Time.time - heldSince < KeepBorrowed;
        // Grants only when we own the chest, the asker isn't us, and nothing is using it: not
        // open, its wagon not in use, and not the container shown in our inventory screen.
        if (chest && nview.IsOwner() && sender != ZDOMan.GetSessionID()
            && !recentlyGotIt && !chest.IsInUse()
            && !(chest.m_wagon && chest.m_wagon.InUse())
            && !(InventoryGui.instance && InventoryGui.instance.m_currentContainer == chest))
        {
            ZDOMan.instance.ForceSendZDO(sender, zdo.m_uid); // push it before anyone else claims it
            zdo.SetOwner(sender);
            granted = true;
            HandedAway++;
            StorageLog.Action($"handed {Describe(chest)} to player {sender}");
        }
        ZRoutedRpc.instance.InvokeRoutedRPC(sender, BorrowReplyRpc, id, granted);
    }

    /// <summary>
    /// Any reply ends the pending request and starts the per-chest cooldown, so a refused chest
    /// isn't asked again for BorrowCooldown seconds.
    /// </summary>
    private static void RPC_BorrowReply(long sender, ZDOID id, bool granted)
    {
        s_borrowPending.Remove(id);
        s_borrowCooldown[id] = Time.time + BorrowCooldown;
        if (!granted) return;
        // A grant doesn't make us the owner here; Tick waits up to BorrowTimeout for IsOwner to
        // turn true.
        s_awaitingOwnership[id] = Time.time + BorrowTimeout;
        s_borrowedAt[id] = Time.time;
        BorrowsGranted++;
    }

    /// Fetches sent and not yet answered.
    public static int PendingPulls => s_pending.Count;

    /// Pass the same reservation to a sweep of plans, or they'd all claim the same cell.
    public static PullPlan PlanPulls(string name, int quality, int amount, SlotReservation slots)
    {
        // Without a player, with a non-positive amount, or when MucHealth.CanUseNonOwnedChests is
        // false, the plan has no steps and Missing is the positive part of amount: -3 gives 0.
        var player = Player.m_localPlayer;
        if (!player || amount <= 0 || !MucHealth.CanUseNonOwnedChests)
            return new PullPlan { Missing = Mathf.Max(0, amount) };
        // Only foreign usable chests are planned; owned ones are taken from by TakeFromOwned.
        return Plan(StorageNetwork.Usable.Where(chest => !StorageNetwork.IsOwnedForUse(chest)).Select(chest => (chest, chest.GetInventory())),
            name, quality, amount, player.GetInventory(), slots);
    }

    /// <summary>
    /// Builds a plan without moving anything: every matching stack adds one step, each placed in a
    /// cell of target reserved through slots.
    /// </summary>
    public static PullPlan Plan(IEnumerable<(Container, Inventory)> chests, string name, int quality, int amount, Inventory target, SlotReservation slots)
    {
        var plan = new PullPlan();
        int remaining = amount;
        foreach ((Container chest, Inventory inventory) in chests)
        {
            if (remaining <= 0) break;
            foreach (ItemDrop.ItemData item in inventory.m_inventory)
            {
                if (remaining <= 0) break;
                if (!StorageNetwork.Matches(item, name, quality, worldLevelBased: true)) continue;
                // A step never exceeds a stack or one max stack, so it fits one cell: with 30
                // still needed, a stack of 40 with max 50 gives a step of 30.
                int take = Mathf.Min(new[] { item.m_stack, remaining, item.m_shared.m_maxStackSize });
                remaining -= take; //counted whether or not a slot turns up
                // When no cell is free, the step is dropped and counted in SlotsShort, so Ok is
                // false even when Missing is 0.
                if (slots.TryReserve(target, item, take, out Vector2i slot))
                    plan.Steps.Add((chest, item, take, slot));
                else plan.SlotsShort++;
            }
        }
        // Clamps a negative starting amount to 0.
        plan.Missing = Mathf.Max(0, remaining);
        return plan;
    }

    /// <summary>
    /// Carries out a plan's steps in order and returns the pulls begun; owned chests move at once
    /// and come back Finished, foreign ones go into s_pending for Tick.
    /// </summary>
    public static List<Pull> Start(PullPlan plan, string reason)
    {
        var started = new List<Pull>();
        var player = Player.m_localPlayer;
        if (!player) return started;
        Inventory target = player.GetInventory();
        foreach ((Container chest, ItemDrop.ItemData item, int amount, Vector2i slot) in plan.Steps)
        {
            if (!chest || !chest.GetInventory().ContainsItem(item)) continue; //gone since we planned
            string name = item.m_shared.m_name;
            // StartCount is the player's count of that item before the move; Tick compares against
            // it to see whether anything arrived.
            var pull = new Pull
            {
                Chest = chest, Name = name, Amount = amount, Slot = slot,
                StartCount = target.CountItems(name, -1, false), Deadline = Time.time + PullTimeout
            };
            // Ownership is checked again here because a chest can have become ours since planning,
            // for example through a borrow.
            if (StorageNetwork.IsOwnedForUse(chest))
            {
                //ours: move it directly
                if (PrepareOwned(chest) && chest.GetInventory().ContainsItem(item))
                {
                    target.MoveItemToThis(chest.GetInventory(), item, amount, slot.x, slot.y);
                    // Finished at once, so the pull never enters s_pending.
                    pull.Finished = true;
                    StorageLog.Action($"moved {amount} {name} from {Describe(chest)} for {reason}");
                    started.Add(pull);
                }
            }
            else
            {
                // For a foreign chest, the move is awaited rather than immediate; Tick decides
                // when it is done.
                bool accepted = target.MoveItemToThis(chest.GetInventory(), item, amount, slot.x, slot.y);
                //With MUC, a blocked slot means the request went out; without it, the move's result says so.
                if (MucInternals.Available ? !MucInternals.IsSlotBlocked(target, slot) : !accepted)
                {
                    StorageLog.Warning($"Couldn't fetch {amount} {name} from {Describe(chest)}: MUC didn't send the request");
                    continue;
                }
                // Only fetches that went out are tracked; one that didn't is logged and skipped
                // without marking the chest.
                s_pending.Add(pull);
                started.Add(pull);
                StorageLog.Action($"fetching {amount} {name} from {Describe(chest)} for {reason}");
            }
        }
        return started;
    }

    /// <summary>
    /// Must be called regularly: it expires borrow requests, cooldowns and hold times, notices
    /// granted chests becoming ours, and settles pending fetches.
    /// </summary>
    public static void Tick()
    {
        float now = Time.time;
        ExpireAll(s_borrowPending, now, id => //asked, no answer
        {
            StorageNetwork.MarkUnresponsive(FindChest(id));
        });
        ExpireAll(s_borrowCooldown, now);
        // Shifting now back by KeepBorrowed expires start times older than 30 seconds: granted at
        // 100, the entry goes at now 131 because 101 > 100.
        ExpireAll(s_borrowedAt, now - KeepBorrowed); //held for a while, then lendable again
        if (s_awaitingOwnership.Count > 0)
        {
            // Iterates a copy of the keys because entries are removed inside the loop.
            foreach (ZDOID id in s_awaitingOwnership.Keys.ToList())
            {
                Container chest = FindChest(id);
                // Ownership has arrived: the chest's current data is loaded, the wait ends, and
                // the storage view is invalidated so the chest now counts as owned.
                if (chest && chest.m_nview.IsOwner())
                {
                    //load what it arrived with
                    PrepareOwned(chest);
                    s_awaitingOwnership.Remove(id);
                    StorageNetwork.Invalidate();
                    StorageLog.Action($"borrowed {Describe(chest)}");
                }
                else if (now > s_awaitingOwnership[id]) s_awaitingOwnership.Remove(id);
            }
        }
        var player = Player.m_localPlayer;
        // Pending fetches are checked against the local player's inventory; without a player they
        // wait.
        if (!player || s_pending.Count == 0) return;
        Inventory inventory = player.GetInventory();
        foreach (Pull pull in s_pending)
        {
            // Answered means the MUC slot is no longer blocked, or, without MUC, the count grew by
            // the full amount: StartCount 4 and Amount 10 finish at 14 or more.
            if (MucInternals.Available ? !MucInternals.IsSlotBlocked(inventory, pull.Slot)
                                       : inventory.CountItems(pull.Name, -1, false) >= pull.StartCount + pull.Amount)
            {
                pull.Finished = true;
                //answered, but nothing arrived
                if (inventory.CountItems(pull.Name, -1, false) <= pull.StartCount)
                {
                    // An empty answer is expected while the chest is moving to us, so the chest
                    // isn't marked unresponsive.
                    if (BeingHandedToUs(pull.Chest))
                        StorageLog.Action($"fetch of {pull.Amount} {pull.Name} from {Describe(pull.Chest)} came back empty: the chest is being handed to us");
                    else
                    {
                        if (pull.Chest) StorageNetwork.MarkUnresponsive(pull.Chest);
                        StorageLog.Action($"fetch of {pull.Amount} {pull.Name} from {Describe(pull.Chest)} came back empty");
                    }
                }
                else StorageLog.Action($"fetch of {pull.Amount} {pull.Name} from {Describe(pull.Chest)} answered");
            }
            else if (now > pull.Deadline)
            {
                // On timeout the reserved cell goes to MucInternals.ReleaseSlot, and the chest is
                // marked unresponsive unless it is being handed to us.
                MucInternals.ReleaseSlot(inventory, pull.Slot);
                pull.Finished = true;
                if (pull.Chest && !BeingHandedToUs(pull.Chest)) StorageNetwork.MarkUnresponsive(pull.Chest);
                StorageLog.Warning($"Fetch of {pull.Amount} {pull.Name} from {Describe(pull.Chest)} got no reply in {PullTimeout:0} s");
                StorageLog.Action($"fetch of {pull.Amount} {pull.Name} from {Describe(pull.Chest)} timed out");
            }
        }
        // Finished pulls are removed after the loop, because the list can't change while it is
        // enumerated; any removal invalidates the storage view.
        if (s_pending.RemoveAll(p => p.Finished) > 0) StorageNetwork.Invalidate();
    }

    /// <summary>Drops every entry past its deadline, calling onExpired for each.</summary>
    private static void ExpireAll(Dictionary<ZDOID, float> deadlines, float now, Action<ZDOID> onExpired = null)
    {
        // Expired keys are collected first and removed afterwards, since a Dictionary can't change
        // during foreach; an entry exactly at its deadline stays until later because the test is
        // strict.
        if (deadlines.Count == 0) return;
        s_expired.Clear();
        foreach (var kv in deadlines) if (now > kv.Value) s_expired.Add(kv.Key);
        foreach (ZDOID id in s_expired)
        {
            deadlines.Remove(id);
            onExpired?.Invoke(id);
        }
    }
    private static Container FindChest(ZDOID id)
    {
        // Returns null when there's no ZDOMan, no such ZDO, or no instance of it in the loaded
        // scene.
        ZDO zdo = ZDOMan.instance?.GetZDO(id);
        ZNetView nview = zdo != null ? ZNetScene.instance.FindInstance(zdo) : null;
        return nview ? nview.GetComponentInChildren<Container>() : null;
    }

    public static string Describe(Container chest)
    {
        // Label for logs, safe on a destroyed chest, with the position rounded to whole units:
        // (12.6, 30.2, -4.4) shows as (13, 30, -4).
        if (!chest) return "a chest that's gone";
        Vector3 p = chest.transform.position;
        string name = chest.m_nview ? StorageNetwork.PrefabName(chest.m_nview.gameObject) : chest.name;
        return $"{name} at ({p.x:0}, {p.y:0}, {p.z:0})";
    }

    /// <summary>
    /// One fetch being tracked: the source chest, the item name and amount, the reserved cell, the
    /// player's count before the move, and when to give up.
    /// </summary>
    public sealed class Pull
    {
        public Container Chest;
        public string Name;
        public int Amount;
        public Vector2i Slot;
        public int StartCount;
        public float Deadline;
        /// <summary>
        /// Set when the fetch is done; Tick removes finished pulls from s_pending.
        /// </summary>
        public bool Finished;
    }

    /// <summary>
    /// Result of Plan: the moves to make, how much couldn't be found (Missing), and how many found
    /// stacks had no free cell (SlotsShort).
    /// </summary>
    public sealed class PullPlan
    {
        public readonly List<(Container Chest, ItemDrop.ItemData Item, int Amount, Vector2i Slot)> Steps = [];
        public int Missing;
        public int SlotsShort;
        /// <summary>
        /// Ok only when every unit was found and placed; Total sums what the steps will move.
        /// </summary>
        public bool Ok => Missing == 0 && SlotsShort == 0;
        public int Total => Steps.Sum(s => s.Amount);
    }

    /// <summary>
    /// Inventory slots already claimed: by fetches still in flight and by earlier steps
    /// of the same sweep.
    /// </summary>
    public sealed class SlotReservation
    {
        /// <summary>
        /// Starts with the cells of every pending fetch, so a new plan never targets a cell still
        /// awaiting an answer.
        /// </summary>
        private readonly HashSet<Vector2i> m_reserved = new(s_pending.Select(p => p.Slot));

        /// <summary>
        /// Finds a slot for the item: an unreserved matching stack with room for amount,
        /// else an empty unreserved cell, scanning from the second row and the first row last.
        /// </summary>
        public bool TryReserve(Inventory inventory, ItemDrop.ItemData item, int amount, out Vector2i slot)
        {
            foreach (ItemDrop.ItemData existing in inventory.m_inventory)
            {
                // A partial stack of the same type and quality is used only if it has room for the
                // whole amount: 45 of max 50 takes 5 but not 6.
                if (!m_reserved.Contains(existing.m_gridPos) && existing.IsSameType(item) && existing.m_quality == item.m_quality
                    && existing.m_shared.m_maxStackSize - existing.m_stack >= amount)
                {
                    slot = existing.m_gridPos;
                    m_reserved.Add(slot);
                    return true;
                }
            }
            // y runs from 1 to height and ry = y % height, so the rows go 1, 2, …, height-1 and
            // row 0 comes last: height 4 gives 1, 2, 3, 0.
            for (int y = 1; y <= inventory.GetHeight(); ++y)
            {
                int ry = y % inventory.GetHeight();
                for (int x = 0; x < inventory.GetWidth(); ++x)
                {
                    var candidate = new Vector2i(x, ry);
                    if (m_reserved.Contains(candidate) || inventory.GetItemAt(x, ry) is not null) continue;
                    slot = candidate;
                    m_reserved.Add(slot);
                    return true;
                }
            }
            // No stack with room and no free unreserved cell.
            slot = default;
            return false;
        }
    }
}
