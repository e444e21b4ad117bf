namespace CraftFromStorage;

using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

/// <summary>
/// Reaching into chests near the player. Only whoever owns a chest's ZDO writes its
/// inventory, so there are two ways in:
///   - You own the chest: items are moved or removed directly, after reloading the chest
///     if its data changed since it was last read.
///   - Someone else owns it: the move goes through MUC's slot request, and the pull waits
///     for the reply. A chest holding a wanted item can also be borrowed: its owner is
///     asked by RPC to hand the ZDO over.
/// </summary>
internal static class ChestAccess
{
    private const string BorrowRpc = "ralletro.CraftFromStorage.Borrow";
    private const string BorrowReplyRpc = "ralletro.CraftFromStorage.BorrowReply";

    private const float BorrowTimeout = 5f;
    private const float BorrowCooldown = 15f;
    private const float BorrowForInterval = 3f;
    private const int MaxBorrowsPerCall = 8;
    private const float PullTimeout = 5f;
    private const float KeepBorrowed = 30f;
    private const int MaxBorrowsInFlight = 3;
    private const float MinSecondsBetweenBorrows = 0.3f;

    private static readonly Dictionary<ZDOID, float> s_borrowPending = new();
    private static readonly Dictionary<ZDOID, float> s_awaitingOwnership = new();
    private static readonly Dictionary<ZDOID, float> s_borrowCooldown = new();
    private static readonly Dictionary<string, float> s_nextBorrowFor = new();
    private static float s_nextBorrowAllowed;
    private static readonly Dictionary<ZDOID, float> s_borrowedAt = new();
    private static readonly List<Pull> s_pending = new();
    private static readonly List<ZDOID> s_expired = new();

    public sealed class Pull
    {
        public Container Chest;
        public string Name;
        public int Amount;
        public Vector2i Slot;
        public int StartCount;
        public float Deadline;
        public bool Finished;
    }

    public sealed class PullPlan
    {
        public readonly List<(Container chest, ItemDrop.ItemData item, int amount, Vector2i slot)> Steps = new();
        public int Missing;
        public int SlotsShort;

        public bool Ok => Missing == 0 && SlotsShort == 0;
        public int Total => Steps.Sum(s => s.amount);
    }

    /// <summary>Inventory slots promised to planned or running moves, so two moves never aim at the same one.</summary>
    public sealed class SlotReservation
    {
        /// <summary>
        /// Slots held by moves already running start out reserved, so a new plan can't aim at a
        /// slot a pending fetch is still filling.
        /// </summary>
        private readonly HashSet<Vector2i> m_reserved = new(s_pending.Select(p => p.Slot));

        public bool TryReserve(Inventory inventory, ItemDrop.ItemData item, int amount, out Vector2i slot)
        {
            foreach (ItemDrop.ItemData existing in inventory.m_inventory)
            {
                // A stack qualifies only if it is unreserved, the same type and quality, and has
                // room for the whole amount; a stack of 48 with max 50 can't take 3.
                if (m_reserved.Contains(existing.m_gridPos) || !existing.IsSameType(item) || existing.m_quality != item.m_quality ||
                    existing.m_shared.m_maxStackSize - existing.m_stack < amount) continue;
                slot = existing.m_gridPos;
                m_reserved.Add(slot);
                return true;
            }
            // Empty slots from the second row on, the top row last.
            for (int row = 1; row <= inventory.GetHeight(); row++)
            {
                // row runs 1..height, so row % height visits rows 1..height-1 and then wraps to 0,
                // leaving the top row for last; a 5-row inventory is searched 1,2,3,4,0.
                int y = row % inventory.GetHeight();
                for (int x = 0; x < inventory.GetWidth(); x++)
                {
                    Vector2i free = new(x, y);
                    if (m_reserved.Contains(free) || inventory.GetItemAt(x, y) != null) continue;
                    slot = free;
                    m_reserved.Add(slot);
                    return true;
                }
            }
            slot = default;
            return false;
        }
    }

    /// <summary>
    /// Whether the chest can be written locally (an unowned one is claimed in single player),
    /// with its inventory reloaded first if the ZDO changed since it was last read.
    /// </summary>
    public static bool PrepareOwned(Container chest)
    {
        ZNetView view = chest.m_nview;
        if (!view || !view.IsValid()) return false;
        if (!view.IsOwner())
        {
            // Only an unowned ZDO is claimed, and only in single player; in multiplayer a chest
            // owned by nobody is left alone.
            if (view.GetZDO().GetOwner() == 0 && StorageNetwork.IsSinglePlayer())
                view.ClaimOwnership();
            else
                return false;
        }
        // The reload is skipped while the chest is open (m_inUse), so an open chest isn't reloaded
        // under the viewer.
        if (view.GetZDO().DataRevision != chest.m_lastRevision && !chest.m_inUse)
            chest.Load();
        return true;
    }

    /// <summary>Removes up to the amount of matching items from chests you own; returns how many were taken.</summary>
    public static int TakeFromOwned(string name, int amount, int quality, bool worldLevelBased, string reason)
    {
        int left = amount;
        foreach (Container chest in StorageNetwork.Usable)
        {
            if (left <= 0) break;
            if (!StorageNetwork.IsOwnedForUse(chest) || !PrepareOwned(chest)) continue;
            Inventory inventory = chest.GetInventory();
            // The inventory is iterated over a copy because RemoveItem changes the list during the
            // loop.
            foreach (ItemDrop.ItemData item in inventory.m_inventory.ToList())
            {
                if (left <= 0) break;
                if (!StorageNetwork.Matches(item, name, quality, worldLevelBased)) continue;
                int take = Mathf.Min(item.m_stack, left);
                // left only drops when the removal succeeds, so the return value counts items that
                // actually left a chest.
                if (inventory.RemoveItem(item, take))
                {
                    left -= take;
                    StorageLog.Action($"took {take} {name} from {Describe(chest)} for {reason}");
                }
            }
        }
        return amount - left;
    }

    public static int BorrowsSent { get; private set; }
    public static int BorrowsGranted { get; private set; }
    public static int HandedAway { get; private set; }

    public static void RegisterRpcs()
    {
        ZRoutedRpc.instance.Register<ZDOID>(BorrowRpc, RPC_Borrow);
        ZRoutedRpc.instance.Register<ZDOID, bool>(BorrowReplyRpc, (_, id, granted) => RPC_BorrowReply(id, granted));
    }

    /// <summary>
    /// Asks the owners of candidate chests holding a matching item to hand them over.
    /// The key limits how often each kind of shortage can ask.
    /// </summary>
    public static void BorrowFor(string key, Func<ItemDrop.ItemData, bool> match)
    {
        if (!Settings.Enabled.Value || !Settings.Borrow.Value || ZRoutedRpc.instance == null) return;
        // Each key can ask at most once per BorrowForInterval seconds; the next time is set before
        // any request is sent, so a call that sends nothing still uses the slot.
        if (s_nextBorrowFor.TryGetValue(key, out float next) && Time.time < next) return;
        s_nextBorrowFor[key] = Time.time + BorrowForInterval;
        int sent = 0;
        foreach (Container chest in StorageNetwork.Candidates)
        {
            if (sent >= MaxBorrowsPerCall) break;
            // Running out of budget ends the whole call rather than skipping the chest, because
            // later chests would meet the same limit.
            if (!BudgetAllows()) return;
            ZNetView view = chest.m_nview;
            if (!view || !view.IsValid() || view.IsOwner()) continue;
            ZDO zdo = view.GetZDO();
            long owner = zdo.GetOwner();
            // Chests with no owner, or marked in use on their ZDO, are never asked for.
            if (owner == 0 || zdo.GetInt(ZDOVars.s_inUse) == 1) continue;
            ZDOID id = zdo.m_uid;
            // A chest with a request out or a handoff on its way is not asked again.
            if (s_borrowPending.ContainsKey(id) || s_awaitingOwnership.ContainsKey(id)) continue;
            if (s_borrowCooldown.TryGetValue(id, out float wait) && Time.time < wait) continue;
            if (!chest.GetInventory().m_inventory.Any(item => StorageNetwork.IsUsableItem(item) && match(item))) continue;
            // This entry expires in Tick after BorrowTimeout with no reply, and the chest is then
            // marked unresponsive.
            s_borrowPending[id] = Time.time + BorrowTimeout;
            s_nextBorrowAllowed = Time.time + MinSecondsBetweenBorrows;
            ZRoutedRpc.instance.InvokeRoutedRPC(owner, BorrowRpc, id);
            BorrowsSent++;
            sent++;
        }
    }

    /// <summary>
    /// Outgoing borrows are rate-limited overall: at most MaxBorrowsInFlight requests out at
    /// once, and a new request no sooner than MinSecondsBetweenBorrows after the last.
    /// </summary>
    private static bool BudgetAllows() =>
        Time.time >= s_nextBorrowAllowed &&
        s_borrowPending.Count + s_awaitingOwnership.Count < MaxBorrowsInFlight;

    public static void BorrowFor(string itemName) => BorrowFor(itemName, item => item.m_shared.m_name == itemName);

    private static void RPC_Borrow(long sender, ZDOID id)
    {
        bool granted = false;
        ZDO zdo = ZDOMan.instance.GetZDO(id);
        ZNetView view = zdo != null ? ZNetScene.instance.FindInstance(zdo) : null;
        Container chest = view ? view.GetComponentInChildren<Container>() : null;
        bool alreadyBorrowed = s_borrowedAt.TryGetValue(id, out float borrowedAt) && Time.time - borrowedAt < KeepBorrowed;
        // The owner refuses requests from itself, a chest it handed away less than KeepBorrowed
        // seconds ago, a chest or wagon in use, and the chest it has open.
        if (chest && view.IsOwner() && sender != ZDOMan.GetSessionID() && !alreadyBorrowed && !chest.IsInUse() &&
            (!chest.m_wagon || !chest.m_wagon.InUse()) &&
            (!InventoryGui.instance || InventoryGui.instance.m_currentContainer != chest))
        {
            // Push the chest's state to the new owner first, in the same frame as the handoff,
            // so it has the current contents when ownership arrives.
            ZDOMan.instance.ForceSendZDO(sender, zdo.m_uid);
            zdo.SetOwner(sender);
            granted = true;
            HandedAway++;
            StorageLog.Action($"handed {Describe(chest)} to player {sender}");
        }
        // A reply goes back whether granted or not, so the asker can clear its pending entry and
        // start the cooldown.
        ZRoutedRpc.instance.InvokeRoutedRPC(sender, BorrowReplyRpc, id, granted);
    }

    private static void RPC_BorrowReply(ZDOID id, bool granted)
    {
        s_borrowPending.Remove(id);
        // The cooldown starts on every reply, granted or refused, so the same chest isn't asked
        // again for BorrowCooldown seconds.
        s_borrowCooldown[id] = Time.time + BorrowCooldown;
        if (!granted) return;
        // Granting only starts ownership moving; Tick waits up to BorrowTimeout for the local view
        // to report ownership.
        s_awaitingOwnership[id] = Time.time + BorrowTimeout;
        s_borrowedAt[id] = Time.time;
        BorrowsGranted++;
    }

    /// <summary>Moves still in flight.</summary>
    public static int PendingPulls => s_pending.Count;

    /// <summary>
    /// Plans moves of the wanted amount from chests someone else owns, reserving an inventory
    /// slot for each. Nothing moves until the plan is started.
    /// </summary>
    public static PullPlan PlanPulls(string name, int quality, int amount, SlotReservation slots)
    {
        PullPlan plan = new();
        Player player = Player.m_localPlayer;
        int missing = amount;
        // With no player, no amount, or MUC unusable for foreign chests, the whole amount is
        // reported missing; negative amounts become 0.
        if (!player || amount <= 0 || !MucHealth.CanUseNonOwnedChests)
        {
            plan.Missing = Mathf.Max(0, amount);
            return plan;
        }
        Inventory inventory = player.GetInventory();
        foreach (Container chest in StorageNetwork.Usable)
        {
            if (missing <= 0) break;
            if (StorageNetwork.IsOwnedForUse(chest)) continue;
            foreach (ItemDrop.ItemData item in chest.GetInventory().m_inventory)
            {
                if (missing <= 0) break;
                if (!StorageNetwork.Matches(item, name, quality, true)) continue;
                // Each step moves at most one stack's worth, so it fits the single slot reserved
                // for it.
                int take = Mathf.Min(new[] { item.m_stack, missing, item.m_shared.m_maxStackSize });
                // missing is reduced even when no slot is found, so a plan counts slot shortfall
                // apart from shortfall in stock.
                missing -= take;
                if (slots.TryReserve(inventory, item, take, out Vector2i slot))
                    plan.Steps.Add((chest, item, take, slot));
                else
                    plan.SlotsShort++;
            }
        }
        plan.Missing = missing;
        return plan;
    }

    /// <summary>Starts the plan's moves — own chests now, foreign ones through MUC's request.</summary>
    public static List<Pull> Start(PullPlan plan, string reason)
    {
        List<Pull> started = new();
        Player player = Player.m_localPlayer;
        if (!player) return started;
        Inventory inventory = player.GetInventory();
        foreach ((Container chest, ItemDrop.ItemData item, int take, Vector2i slot) in plan.Steps)
        {
            // Steps whose chest is gone or no longer holds the item are skipped without a Pull.
            if (!chest || !chest.GetInventory().ContainsItem(item)) continue;
            string name = item.m_shared.m_name;
            Pull pull = new()
            {
                Chest = chest,
                Name = name,
                Amount = take,
                Slot = slot,
                StartCount = inventory.CountItems(name, -1, false),
                Deadline = Time.time + PullTimeout,
            };
            if (StorageNetwork.IsOwnedForUse(chest))
            {
                // Ownership and the item are checked again after PrepareOwned, since a reload can
                // replace what the plan saw.
                if (PrepareOwned(chest) && chest.GetInventory().ContainsItem(item))
                {
                    inventory.MoveItemToThis(chest.GetInventory(), item, take, slot.x, slot.y);
                    pull.Finished = true;
                    StorageLog.Action($"moved {take} {name} from {Describe(chest)} for {reason}");
                    started.Add(pull);
                }
                continue;
            }
            bool accepted = inventory.MoveItemToThis(chest.GetInventory(), item, take, slot.x, slot.y);
            // With MUC internals available, a blocked slot shows the request went out; otherwise
            // the return of MoveItemToThis decides.
            if (!(MucInternals.Available ? MucInternals.IsSlotBlocked(inventory, slot) : accepted))
            {
                StorageLog.Warning($"Couldn't fetch {take} {name} from {Describe(chest)}: MUC didn't send the request");
                continue;
            }
            s_pending.Add(pull);
            started.Add(pull);
            StorageLog.Action($"fetching {take} {name} from {Describe(chest)} for {reason}");
        }
        return started;
    }

    /// <summary>Checks on moves waiting for MUC's replies and on borrowed chests, and drops stale borrow state.</summary>
    public static void Tick()
    {
        float now = Time.time;
        ExpireAll(s_borrowPending, now, id => { StorageNetwork.MarkUnresponsive(FindChest(id)); });
        ExpireAll(s_borrowCooldown, now, null);
        // Shifted by KeepBorrowed, so an entry stays until KeepBorrowed seconds after the borrow.
        ExpireAll(s_borrowedAt, now - KeepBorrowed, null);
        if (s_awaitingOwnership.Count > 0)
        {
            // Keys are copied because entries are removed during the loop.
            foreach (ZDOID id in s_awaitingOwnership.Keys.ToList())
            {
                Container chest = FindChest(id);
                if (chest && chest.m_nview.IsOwner())
                {
                    PrepareOwned(chest);
                    s_awaitingOwnership.Remove(id);
                    StorageNetwork.Invalidate();
                    StorageLog.Action($"borrowed {Describe(chest)}");
                }
                else if (now > s_awaitingOwnership[id])
                {
                    s_awaitingOwnership.Remove(id);
                }
            }
        }
        Player player = Player.m_localPlayer;
        if (!player || s_pending.Count == 0) return;
        Inventory inventory = player.GetInventory();
        foreach (Pull pull in s_pending)
        {
            // With MUC the reserved slot stays blocked until the request is answered; without
            // it, wait until the items have arrived.
            if (MucInternals.Available ? !MucInternals.IsSlotBlocked(inventory, pull.Slot) : inventory.CountItems(pull.Name, -1, false) >= pull.StartCount + pull.Amount)
            {
                pull.Finished = true;
                // Finished with no rise in count means the reply brought nothing, so the chest is
                // marked unresponsive.
                if (inventory.CountItems(pull.Name, -1, false) <= pull.StartCount)
                {
                    if (pull.Chest) StorageNetwork.MarkUnresponsive(pull.Chest);
                    StorageLog.Action($"fetch of {pull.Amount} {pull.Name} from {Describe(pull.Chest)} came back empty");
                }
                else
                {
                    StorageLog.Action($"fetch of {pull.Amount} {pull.Name} from {Describe(pull.Chest)} answered");
                }
            }
            else if (now > pull.Deadline)
            {
                // Don't leave the slot tied up waiting for a reply that isn't coming.
                MucInternals.ReleaseSlot(inventory, pull.Slot);
                pull.Finished = true;
                if (pull.Chest) StorageNetwork.MarkUnresponsive(pull.Chest);
                StorageLog.Warning($"Fetch of {pull.Amount} {pull.Name} from {Describe(pull.Chest)} got no reply in {PullTimeout:0} s");
                StorageLog.Action($"fetch of {pull.Amount} {pull.Name} from {Describe(pull.Chest)} timed out");
            }
        }
        // The cached storage view is refreshed only when some pull finished.
        if (s_pending.RemoveAll(p => p.Finished) > 0)
            StorageNetwork.Invalidate();
    }

    private static void ExpireAll(Dictionary<ZDOID, float> deadlines, float now, Action<ZDOID> onExpired)
    {
        if (deadlines.Count == 0) return;
        // Reused so deadlines ticking every frame don't allocate per frame.
        s_expired.Clear();
        foreach (KeyValuePair<ZDOID, float> entry in deadlines)
            if (now > entry.Value) s_expired.Add(entry.Key);
        // Removal happens in a second pass, since a Dictionary can't be changed while it is
        // enumerated.
        foreach (ZDOID id in s_expired)
        {
            deadlines.Remove(id);
            onExpired?.Invoke(id);
        }
    }

    private static Container FindChest(ZDOID id)
    {
        ZDO zdo = ZDOMan.instance?.GetZDO(id);
        ZNetView view = zdo != null ? ZNetScene.instance.FindInstance(zdo) : null;
        return view ? view.GetComponentInChildren<Container>() : null;
    }

    public static string Describe(Container chest)
    {
        if (!chest) return "a chest that's gone";
        Vector3 p = chest.transform.position;
        string prefab = chest.m_nview ? StorageNetwork.PrefabName(chest.m_nview.gameObject) : chest.name;
        return $"{prefab} at ({p.x:0}, {p.y:0}, {p.z:0})";
    }
}
