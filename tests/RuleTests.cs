// The rules the jobs rest on, each group on a fresh plugin where it needs the world.
using System.Linq;
using BepInEx.Logging;
using CraftFromStorage;
using Example;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Checks the rules under the jobs one at a time: parsing of the name and selection settings,
    /// how pending smelter deliveries settle, how pulls are planned into stacks and free slots,
    /// when crafting waits, which recipe parts count as needs, and how shortfalls fail. Further
    /// groups cover what the status line says, when a chest is lent or claimed, how MultiUserChest
    /// health is judged and which chests and item stands count. Pure helpers are called directly;
    /// rules that read the world run after Host.Load on a fresh scene.
    /// </summary>
    public class RuleTests
    {
        [Fact]
        public void Name_lists_are_trimmed_and_toggle_ignoring_case()
        {
            // Names are trimmed and empty entries dropped; lookups in the result ignore case, as
            // the ROUNDLOG check shows.
            var names = Settings.SplitNames(" FineWood, ,roundlog,");
            Assert.Equal(new[] { "FineWood", "roundlog" }, names.ToArray());
            Assert.Contains("ROUNDLOG", names);
            Assert.Empty(Settings.SplitNames(null));

            // Toggling removes a name present in any case, or appends one that is missing.
            Assert.Equal("FineWood", Settings.Toggled("FineWood,RoundLog", "roundlog"));
            Assert.Equal("FineWood,Coal", Settings.Toggled("FineWood", "Coal"));
        }

        /// <summary>
        /// Selections are name=material pairs split by ';'; the first pair whose name matches
        /// exactly, case included, wins, so forge=Tin is passed over. A pair without '=' or with an
        /// empty name never matches, and null gives null.
        /// </summary>
        [Theory]
        [InlineData("Forge=CopperOre;Kiln=Wood", "Kiln", "Wood")]
        [InlineData("forge=Tin;Forge=Copper", "Forge", "Copper")]
        [InlineData("Forge;Kiln=Wood", "Forge", null)]
        [InlineData("=Tin", "", null)]
        [InlineData(null, "Forge", null)]
        public void Selection_is_the_first_pair_named_exactly(string selections, string smelter, string expected)
            => Assert.Equal(expected, Settings.SelectionIn(selections, smelter));

        /// <summary>
        /// Setting a selection removes the smelter's old pair and appends the new one at the end;
        /// Forge2 is a different name and stays.
        /// </summary>
        [Theory]
        [InlineData("Forge=A;Kiln=B", "Kiln=B;Forge=C")]
        [InlineData("Forge2=A", "Forge2=A;Forge=C")]
        [InlineData(null, "Forge=C")]
        public void New_selection_replaces_the_old_one_at_the_end(string selections, string expected)
            => Assert.Equal(expected, Settings.WithSelection(selections, "Forge", "C"));

        [Fact]
        public void Pending_deliveries_settle_on_rises_and_expire()
        {
            // A Channel tracks items sent to a smelter but not yet seen in its level; Sent takes
            // the level at sending and the time.
            var channel = new SmelterInFlight.Channel();
            channel.Sent(4f, 0f);
            channel.Sent(4f, 0.5f);
            // Two items pending on a level of 4 read as 6.
            Assert.Equal(6f, channel.Effective(4f, 1f));
            // The rise is measured from the last level seen, 4 here.
            Assert.Equal(6.25f, channel.Effective(5.25f, 1.1f)); // a rise of 1.25 settles one
            Assert.Equal(6f, channel.Effective(5f, 1.2f)); // a fall settles nothing
            Assert.Equal(6.25f, channel.Effective(5.25f, 1.3f)); // nor a rise under half an item
            Assert.Equal(9f, channel.Effective(9f, 1.4f)); // pending never goes below zero

            // An unsettled item still counts 3 seconds after it was sent and drops out just after.
            var stale = new SmelterInFlight.Channel();
            stale.Sent(0f, 0f);
            Assert.Equal(1f, stale.Effective(0f, 3f));
            Assert.Equal(0f, stale.Effective(0f, 3.01f));
        }

        /// <summary>
        /// The chest holds Wood stacks of 70, 8 and 20 with Stone between. For 65 the steps are 50
        /// (the 70 stack capped at the max stack of 50), 8, then 7 from the 20; for 100 every Wood
        /// stack is drawn, 78 in all, leaving 22 missing.
        /// </summary>
        [Theory]
        [InlineData(65, "50,8,7", 0)]
        [InlineData(100, "50,8,20", 22)]
        public void Plan_steps_are_capped_at_stack_and_max_stack(int amount, string steps, int missing)
        {
            Scene scene = Host.Load();
            var chest = new Inventory("chest", 5, 2);
            foreach ((string prefab, int stack) in new[] { ("Wood", 70), ("Stone", 30), ("Wood", 8), ("Wood", 20) })
            {
                chest.m_inventory.Add(scene.Drop(prefab).m_itemData.Clone());
                chest.m_inventory[^1].m_stack = stack;
            }

            ChestAccess.PullPlan plan = ChestAccess.Plan(new[] { ((Container)null, chest) }, "$item_wood", -1, amount,
                new Inventory("player", 8, 4), new ChestAccess.SlotReservation());

            Assert.Equal(steps, string.Join(",", plan.Steps.Select(s => s.Amount)));
            Assert.Equal(missing, plan.Missing);
        }

        [Fact]
        public void Slots_fill_a_stack_with_room_then_rows_from_the_second_and_run_out()
        {
            Scene scene = Host.Load();
            // A 2×4 inventory with one stack of 45 Wood, so 7 cells are empty.
            var target = new Inventory("player", 2, 4);
            ItemDrop.ItemData wood = scene.Put(target, "Wood", 45);
            // The reservation remembers what it handed out, so later calls see the stack full and
            // the cells taken.
            var slots = new ChestAccess.SlotReservation();

            // 6 doesn't fit on the stack of 45, 5 does; then the rows go 1, 2, 3, 0 until none is left.
            var cells = new[] { 6, 5, 1, 1, 1, 1, 1, 1, 1 }.Select(n => slots.TryReserve(target, wood, n, out Vector2i cell) ? cell.ToString() : "none");
            Assert.Equal("(0, 1) (0, 0) (1, 1) (0, 2) (1, 2) (0, 3) (1, 3) (1, 0) none", string.Join(" ", cells));

            // With a single free cell only one step fits; the rest of the 60 is reported as one
            // slot short, not as missing material.
            var chest = new Inventory("chest", 5, 2);
            scene.Put(chest, "Wood", 60);
            ChestAccess.PullPlan plan = ChestAccess.Plan(new[] { ((Container)null, chest) }, "$item_wood", -1, 60,
                new Inventory("small", 1, 1), new ChestAccess.SlotReservation());
            Assert.Equal((1, 1, 0), (plan.Steps.Count, plan.SlotsShort, plan.Missing));
        }

        /// <summary>
        /// Crafting waits only while the deadline is ahead, and then only for pending pulls or for
        /// borrows when the recipe can't yet be paid.
        /// </summary>
        [Theory]
        [InlineData(true, false, true, true, true)]
        [InlineData(false, true, false, true, true)]
        [InlineData(false, true, true, true, false)]
        [InlineData(false, false, false, true, false)]
        [InlineData(true, true, false, false, false)]
        public void Craft_waits_only_before_the_deadline_on_pulls_or_unpaid_borrows(bool pulls, bool borrows, bool payable, bool beforeDeadline, bool waits)
            => Assert.Equal(waits, CraftFlow.ShouldWait(pulls, borrows, payable, beforeDeadline));

        /// <summary>
        /// Duplicate Wood rows merge, 2 + 3 = 5, doubled by the last argument to 10. The upgrader
        /// part counts only at an upgrading station, and then alone: 1 × 2 = 2 Stone.
        /// </summary>
        [Theory]
        [InlineData(null, "$item_wood 10")]
        [InlineData(false, "$item_wood 10")]
        [InlineData(true, "$item_stone 2")]
        public void Recipe_needs_merge_names_and_count_upgrader_parts_only_at_an_upgrader(bool? upgrader, string expected)
        {
            Scene scene = Host.Load();
            var recipe = new Recipe { m_resources = new[] { ("Wood", 2, false), ("Wood", 3, false), ("Stone", 1, true) }
                .Select(r => new Piece.Requirement { m_resItem = scene.Drop(r.Item1), m_amount = r.Item2, m_upgraderResource = r.Item3 }).ToArray() };
            // With null the player has no station at all.
            if (upgrader != null)
            {
                scene.Player.m_currentStation = new GameObject("station").AddComponent<CraftingStation>();
                scene.Player.m_currentStation.m_upgrader = upgrader.Value;
            }

            var needs = Needs.ForRecipe(scene.Player, recipe, 1, 2);

            Assert.Equal(expected, string.Join(";", needs.Select(n => n.Name + " " + n.Amount)));
        }

        [Fact]
        public void One_ingredient_recipe_needs_the_first_one_payable_with_storage()
        {
            Scene scene = Host.Load();
            scene.Put(scene.AddChest(ZNet.LocalPlayer, 10).GetInventory(), "Wood", 3);
            scene.Put(scene.Player.GetInventory(), "Stone", 2);
            var recipe = new Recipe { m_requireOnlyOneIngredient = true, m_resources = new[] { ("Stone", 5), ("Wood", 3) }
                .Select(r => new Piece.Requirement { m_resItem = scene.Drop(r.Item1), m_amount = r.Item2 }).ToArray() };

            // Stone needs 5 but the player has only 2, so the Wood, met by 3 in the chest, is the
            // single need.
            Need need = Assert.Single(Needs.ForRecipe(scene.Player, recipe, 1, 1));

            Assert.Equal(("$item_wood", 3, 1), (need.Name, need.Amount, need.Quality));
        }

        /// <summary>
        /// The other player's chest holds 60 Wood and 32 stacks of Stone leave the player no free
        /// slot. 5 Wood needs one slot, 55 needs two (50 + 5), and 61 is more than reach holds.
        /// </summary>
        [Theory]
        [InlineData(5, "need 1 free inventory slot to fetch materials from chests other players have")]
        [InlineData(55, "need 2 free inventory slots to fetch")]
        [InlineData(61, "not enough Wood in reach")]
        public void Shortfall_fails_on_missing_material_or_slots(int amount, string problem)
        {
            Scene scene = Host.Load(muc: true);
            scene.Put(scene.AddChest(ZNet.OtherPlayer, 10).GetInventory(), "Wood", 60);
            for (int i = 0; i < 32; i++) scene.Put(scene.Player.GetInventory(), "Stone", 50);

            // On failure PlanShortfall returns null and gives the reason through message.
            var plans = Needs.PlanShortfall(new() { new Need("$item_wood", amount, -1) }, scene.Player.GetInventory(), out string message);

            Assert.Null(plans);
            Assert.StartsWith("Storage: " + problem, message);
        }

        [Fact]
        public void Status_line_names_each_skip_and_fetch()
        {
            Scene scene = Host.Load(muc: true);
            Settings.Enabled.Value = false;
            // When off, the line holds only the state and the toggle key.
            Assert.Equal("Storage: off [Home]", Status.Line());
            Settings.Enabled.Value = true;
            // A range of 250 m is cut to 128 m by the loaded area, which the line notes.
            Settings.Range.Value = 250;
            // An ownerless chest, an open one, one marked as not answering and one with Wood; a
            // pull from the last starts while its owner is silent, so it stays in flight.
            scene.AddChest(0, 12);
            scene.AddChest(ZNet.OtherPlayer, 14).SetInUse(true);
            StorageNetwork.MarkUnresponsive(scene.AddChest(ZNet.OtherPlayer, 16));
            scene.Put(scene.AddChest(ZNet.OtherPlayer, 18).GetInventory(), "Wood", 10);
            ZNet.instance.m_otherPlayerAnswers = false;
            ChestAccess.Start(ChestAccess.PlanPulls("$item_wood", -1, 5, new ChestAccess.SlotReservation()), "test");

            Assert.Equal("Storage [Home]: 1 chest within 128 m · range capped by loaded area · 1 skipped (no owner) · 1 in use · 1 not answering · fetching 1",
                Status.Line());
            // Widening the active area lifts the cap, so the full 250 m applies.
            ZoneSystem.instance.m_activeArea = 4;
            Assert.Equal((250f, false), (StorageNetwork.EffectiveRange, StorageNetwork.RangeCapped));
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void Status_line_says_only_own_chests_without_muc_in_multiplayer(bool otherOnline)
        {
            Host.Load();
            ZNet.instance.m_otherPlayerOnline = otherOnline;
            // Without MultiUserChest the note appears only when another player is online.
            Assert.Equal(otherOnline, Status.Line().EndsWith(" · only your chests (MultiUserChest missing or broken)"));
        }

        /// <summary>
        /// A chest is handed to an asking player only when we own it and it isn't open, on an
        /// attached cart or shown in our inventory screen; otherwise owner and counter stay as they
        /// were.
        /// </summary>
        [Theory]
        [InlineData("", true)]
        [InlineData("open", false)]
        [InlineData("cart in use", false)]
        [InlineData("shown", false)]
        [InlineData("not ours", false)]
        public void Chest_is_lent_only_when_ours_and_unused(string use, bool granted)
        {
            Scene scene = Host.Load();
            long owner = use == "not ours" ? 3 : ZNet.LocalPlayer;
            Container chest = scene.AddChest(owner, 10, use == "cart in use" ? "cart" : null);
            if (use == "open") chest.SetInUse(true);
            if (use == "cart in use") chest.m_wagon.m_attached = true;
            if (use == "shown") InventoryGui.instance.m_currentContainer = chest;

            scene.OtherAsks(chest);
            scene.Frames(3);

            Assert.Equal(granted ? ZNet.OtherPlayer : owner, Host.Owner(chest));
            Assert.Equal(granted ? 1 : 0, ChestAccess.HandedAway);
        }

        [Fact]
        public void Borrowed_chest_is_not_lent_on_for_30_seconds()
        {
            Scene scene = Host.Load(muc: true);
            Container chest = scene.AddChest(ZNet.OtherPlayer, 10);
            scene.Put(chest.GetInventory(), "Wood", 5);
            // Asking ahead for Wood moves the other player's chest to us.
            ChestAccess.BorrowFor("$item_wood");
            scene.Frames(3);
            Assert.Equal(ZNet.LocalPlayer, Host.Owner(chest));

            // A request soon after our borrow is refused.
            scene.OtherAsks(chest);
            scene.Frames(3);
            Assert.Equal(ZNet.LocalPlayer, Host.Owner(chest));

            // After 30 seconds the same request is granted.
            scene.Wait(30f);
            scene.OtherAsks(chest);
            scene.Frames(3);
            Assert.Equal(ZNet.OtherPlayer, Host.Owner(chest));
        }

        /// <summary>
        /// Missing when not installed, TooOld for an old version, Healthy otherwise; only Healthy
        /// allows other players' chests.
        /// </summary>
        [Theory]
        [InlineData(false, false, "Missing")]
        [InlineData(true, true, "TooOld")]
        [InlineData(true, false, "Healthy")]
        public void Muc_state_follows_install_and_version(bool muc, bool old, string state)
        {
            Host.Load(muc, old);
            Assert.Equal(state, MucHealth.State.ToString());
            Assert.Equal(state == "Healthy", MucHealth.CanUseNonOwnedChests);
            Assert.Equal(state == "Healthy", MucInternals.Available);
        }

        [Fact]
        public void Muc_without_its_patches_is_reported_broken()
        {
            Host.Load(muc: true);
            // Removes MultiUserChest's own patches from Container.RPC_RequestOpen, found by its
            // Harmony id, before the check runs again.
            new Harmony("x").Unpatch(AccessTools.Method(typeof(Container), nameof(Container.RPC_RequestOpen)), HarmonyPatchType.All, MucHealth.Guid);

            MucHealth.Check(new ManualLogSource("t"));

            Assert.Equal(MucState.PatchesMissing, MucHealth.State);
            Assert.Contains("patches are missing on Container.RPC_RequestOpen (", MucHealth.Problem);
        }

        /// <summary>
        /// The range is 30 m, so 31 m is out. Chests on carts and ships count only with
        /// CartsAndShips on, and the excluded list matches prefab names with spaces and case
        /// ignored.
        /// </summary>
        [Theory]
        [InlineData(10f, null, false, true)]
        [InlineData(31f, null, false, false)]
        [InlineData(10f, "cart", false, false)]
        [InlineData(10f, "ship", false, false)]
        [InlineData(10f, "cart", true, true)]
        [InlineData(10f, "private", false, false)]
        public void Candidates_skip_far_carried_and_excluded_chests(float distance, string parent, bool cartsAndShips, bool candidate)
        {
            Scene scene = Host.Load();
            Settings.CartsAndShips.Value = cartsAndShips;
            Settings.ExcludedContainers.Value = " Piece_Chest_Private ,piece_cart";
            Container chest = parent == "private" ? scene.AddChest(ZNet.LocalPlayer, distance, null, "piece_chest_private")
                : scene.AddChest(ZNet.LocalPlayer, distance, parent);
            Assert.Equal(candidate, StorageNetwork.Candidates.Contains(chest));
        }

        /// <summary>
        /// An ownerless chest is usable and claimed for the local player only in single player;
        /// otherwise it counts as skipped and keeps owner 0.
        /// </summary>
        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void Chest_with_no_owner_is_claimed_only_in_single_player(bool singlePlayer)
        {
            Scene scene = Host.Load();
            ZNet.instance.m_otherPlayerOnline = !singlePlayer;
            Container chest = scene.AddChest(0, 10);

            Assert.Equal(singlePlayer, StorageNetwork.Usable.Contains(chest));
            Assert.Equal(singlePlayer ? 0 : 1, StorageNetwork.SkippedNoOwner);
            Assert.Equal(singlePlayer, ChestAccess.PrepareOwned(chest));
            Assert.Equal(singlePlayer ? ZNet.LocalPlayer : 0, Host.Owner(chest));
        }

        [Fact]
        public void Counts_split_owned_from_foreign_chests_and_add_item_stands_in_reach()
        {
            Scene scene = Host.Load(muc: true);
            scene.Put(scene.AddChest(ZNet.LocalPlayer, 10).GetInventory(), "Wood", 5);
            scene.Put(scene.AddChest(ZNet.OtherPlayer, 12).GetInventory(), "Wood", 7);
            // Two item stands holding Wood, at 5 m and 40 m; only the near one is within range.
            foreach (float x in new[] { 5f, 40f })
            {
                ItemStand stand = new GameObject("itemstand").AddComponent<ItemStand>();
                stand.m_attachedItem = "Wood";
                stand.transform.position = new Vector3(x, 0f, 0f);
            }

            // Owned chests give 5, adding the other player's gives 12, and the near item stand
            // makes 13.
            Assert.Equal(5, StorageNetwork.Count("$item_wood", ownedOnly: true));
            Assert.Equal(12, StorageNetwork.Count("$item_wood"));
            Assert.Equal(13, StorageNetwork.Count("$item_wood", includeItemStands: true));
        }
    }
}
