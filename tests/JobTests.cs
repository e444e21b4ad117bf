// One test per job of the plugin, each on a freshly loaded plugin in a stand-in world.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CraftFromStorage;
using Example;
using HarmonyLib;
using ValheimMods.Shared;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Runs each job of the plugin end to end. Every test loads the plugin through Host.Load and
    /// builds a scene of chests, a smelter and the player. It then drives crafting, building,
    /// smelting, keys or console commands and checks inventories, chest owners, messages, status
    /// text, log files and settings. Host.Output captures what the plugin prints, so tests can
    /// assert on log text. Settings and counters such as ChestAccess.HandedAway or MucHealth.State
    /// are static and are read after the test's own Host.Load. Loading with muc: true adds
    /// MultiUserChest, which is what lets other players' chests be used.
    /// </summary>
    public class JobTests
    {
        [Fact]
        public void Load_binds_settings_patches_and_adds_the_runner()
        {
            Scene scene = null;
            // The lambda assigns scene because Host.Output returns only the captured text.
            string output = Host.Output(() => scene = Host.Load(muc: true));

            Assert.Contains("CraftFromStorage 1.0.1 loaded", output);
            Assert.Contains("MultiUserChest 0.6.2 found and healthy", output);
            // Unity's implicit bool conversion makes this true only when a Runner component was
            // added to the plugin's object.
            Assert.True(scene.Plugin.GetComponent<Runner>());
            Assert.True(File.Exists(scene.Plugin.Config.ConfigFilePath));
            Assert.Equal(MucState.Healthy, MucHealth.State);
            Assert.True(MucInternals.Available);
        }

        [Fact]
        public void Crafting_counts_and_takes_from_nearby_chests()
        {
            Scene scene = Host.Load();
            // The second argument of AddChest is the distance from the player; 10 m is inside the
            // 30 m range the status lines report.
            Container chest = scene.AddChest(ZNet.LocalPlayer, 10);
            scene.Put(chest.GetInventory(), "Wood", 20);
            scene.Put(scene.Player.GetInventory(), "Wood", 2);
            scene.Select("Club");
            scene.Frames(1);
            // The requirement row shows what is on hand against the cost of one Club: 2 in the
            // inventory plus 20 in the chest give 22, against 6.
            Assert.Equal("22/6", InventoryGui.instance.m_recipeRequirementList[0].transform.Find("res_amount").GetComponent<TMPro.TMP_Text>().text);

            // Two Clubs cost 12 Wood: the player's own 2 go first, then 10 come from the chest,
            // leaving 0 and 10 as asserted below.
            scene.Craft(2);

            Assert.Contains("TopLeft: Crafted Club", scene.TakeMessages());
            Assert.Equal(0, scene.Player.GetInventory().CountItems("$item_wood"));
            Assert.Equal(10, chest.GetInventory().CountItems("$item_wood"));
            Assert.Equal(2, scene.Player.GetInventory().CountItems("$item_club"));

            // The upgrade costs 3 Wood, all from the chest since the player has none left, so 10
            // drops to 7 and the Club's quality rises to 2.
            scene.Select("Club", upgrade: true);
            scene.Craft();
            Assert.Equal(7, chest.GetInventory().CountItems("$item_wood"));
            Assert.Equal(2, scene.Player.GetInventory().GetItem("$item_club").m_quality);
        }

        /// <summary>
        /// Static flag read by Broken: it lets the other mod's transpiler apply once, then makes
        /// every later run of it throw.
        /// </summary>
        private static bool s_breakPatching;
        /// <summary>
        /// Passes the code through untouched, or throws while s_breakPatching is set. Harmony
        /// reruns every transpiler of a method when another patch is added to it, so a later patch
        /// of Player.TryPlacePiece fails.
        /// </summary>
        private static IEnumerable<CodeInstruction> Broken(IEnumerable<CodeInstruction> code) => s_breakPatching ? throw new InvalidOperationException("broken by another mod") : code;

        [Fact]
        public void Failed_patching_takes_every_patch_off_and_adds_no_runner()
        {
            Scene scene = null;
            string output = Host.Output(() => scene = Host.Load(muc: true, beforePlugin: () =>
            {
                // Cleared first so the other mod's own Patch call succeeds.
                s_breakPatching = false;
                new Harmony("another.mod").Patch(AccessTools.Method(typeof(Player), nameof(Player.TryPlacePiece)), transpiler: new HarmonyMethod(typeof(JobTests), nameof(Broken)));
                // Set before the plugin loads, so its patch of TryPlacePiece meets the throwing
                // transpiler.
                s_breakPatching = true;
            }));
            // Reset at once because the flag is static and would break any later patch of
            // TryPlacePiece in the run.
            s_breakPatching = false;

            Assert.Contains("Patching failed, so CraftFromStorage stays off", output);
            Assert.False(scene.Plugin.GetComponent<Runner>());
            Assert.DoesNotContain("CraftFromStorage 1.0.1 loaded", output);
            // No method may keep a patch under the plugin's Harmony id, so patches applied before
            // the failure were taken off as well.
            Assert.DoesNotContain(Harmony.GetAllPatchedMethods(), m => Harmony.GetPatchInfo(m).Owners.Contains("ralletro.CraftFromStorage"));
            // The MultiUserChest check never ran, so the state stays Unknown.
            Assert.Equal(MucState.Unknown, MucHealth.State);
        }

        [Fact]
        public void Crafting_fetches_from_other_players_chests_then_stops_when_they_dont_arrive()
        {
            Scene scene = Host.Load(muc: true);
            // With borrowing off, Wood is fetched from the other player's chest without taking it
            // over, which is why its owner stays OtherPlayer.
            Settings.Borrow.Value = false;
            Container chest = scene.AddChest(ZNet.OtherPlayer, 10);
            scene.Put(chest.GetInventory(), "Wood", 10);
            scene.Select("Club");

            scene.Craft();
            Assert.Contains("TopLeft: Crafted Club", scene.TakeMessages());
            // One Club takes 6 of the 10 Wood, leaving 4.
            Assert.Equal(4, chest.GetInventory().CountItems("$item_wood"));
            Assert.Equal(ZNet.OtherPlayer, Host.Owner(chest));

            // From here the other client no longer answers, so the next fetch can't complete.
            ZNet.instance.m_otherPlayerAnswers = false;
            scene.Put(chest.GetInventory(), "Wood", 6);
            scene.Craft();
            // After 6 seconds the fetch is given up; only the first Club exists.
            scene.Wait(6f);
            Assert.Contains("Center: Storage: Wood didn't arrive from storage, crafting stopped", scene.TakeMessages());
            Assert.Equal(1, scene.Player.GetInventory().CountItems("$item_club"));
        }

        [Fact]
        public void Building_takes_from_owned_chests_and_fetches_from_others()
        {
            Scene scene = Host.Load(muc: true);
            Settings.Borrow.Value = false;
            Container mine = scene.AddChest(ZNet.LocalPlayer, 10);
            scene.Put(mine.GetInventory(), "Wood", 5);
            // The piece costs 4 Wood, as the owned chest's drop from 5 to 1 shows.
            scene.Player.m_buildPiece = scene.Piece;

            Assert.True(scene.Player.TryPlacePiece(scene.Piece));
            Assert.Equal(1, mine.GetInventory().CountItems("$item_wood"));

            Container theirs = scene.AddChest(ZNet.OtherPlayer, 12);
            scene.Put(theirs.GetInventory(), "Wood", 10);
            // Clears older messages so the next check sees only the two placement attempts.
            scene.TakeMessages();
            // The owned chest holds just 1 Wood, so 3 must be fetched from the other player's
            // chest; placing fails while that runs, and a second try only repeats a waiting
            // notice.
            Assert.False(scene.Player.TryPlacePiece(scene.Piece));
            Assert.False(scene.Player.TryPlacePiece(scene.Piece));
            Assert.Equal(new[] { "Center: Storage: fetching materials, place again in a moment", "Center: Storage: still fetching materials…" }, scene.TakeMessages());
            scene.Frames(5);
            Assert.True(scene.Player.TryPlacePiece(scene.Piece));
            // The placement took 3 from theirs (10 to 7) and the last 1 from mine, leaving none in
            // mine or in the player's inventory.
            Assert.Equal(7, theirs.GetInventory().CountItems("$item_wood"));
            Assert.Equal(0, mine.GetInventory().CountItems("$item_wood") + scene.Player.GetInventory().CountItems("$item_wood"));
        }

        [Fact]
        public void Smelters_show_storage_and_take_ore_and_fuel_from_it()
        {
            Scene scene = Host.Load(muc: true);
            Settings.Borrow.Value = false;
            Container theirs = scene.AddChest(ZNet.OtherPlayer, 10);
            scene.Put(theirs.GetInventory(), "CopperOre", 3);
            Container mine = scene.AddChest(ZNet.LocalPlayer, 10);
            scene.Put(mine.GetInventory(), "Coal", 2);
            Switch ore = scene.Smelter.m_addOreSwitch, fuel = scene.Smelter.m_addWoodSwitch;

            // Hover text counts storage next to the inventory before anything is fetched.
            Assert.EndsWith("Adding: Copper ore — 0 in inventory, 3 in storage", ore.GetHoverText());
            Assert.EndsWith("2 Coal in storage", fuel.GetHoverText());
            // The ore sits in another player's chest, so the first use starts a fetch of all 3 and
            // returns false instead of adding.
            Assert.False(ore.Interact(scene.Player, false, false));
            Assert.Contains("Center: Storage: fetching 3 Copper ore", scene.TakeMessages());
            scene.Frames(5);
            Assert.Equal(3, scene.Player.GetInventory().CountItems("$item_copperore"));

            // With the ore in hand one use adds one; the fuel comes straight from the owned chest,
            // which drops from 2 Coal to 1.
            Assert.True(ore.Interact(scene.Player, false, false));
            Assert.True(fuel.Interact(scene.Player, false, false));
            scene.Frames(1);
            Assert.Equal(new[] { "Center: Added Copper ore", "Center: Added Coal" }, scene.TakeMessages());
            Assert.Equal((1, 1f), (scene.Smelter.GetQueueSize(), scene.Smelter.GetFuel()));
            Assert.Equal(1, mine.GetInventory().CountItems("$item_coal"));

            // Capping the queue at 1, which is already filled, makes the next use refuse.
            scene.Smelter.m_maxOre = 1;
            Assert.False(ore.Interact(scene.Player, false, false));
            Assert.Contains("Center: It's full", scene.TakeMessages());
        }

        [Fact]
        public void Smelter_hover_counts_what_is_on_its_way_to_another_players_smelter()
        {
            Scene scene = Host.Load();
            // With the smelter's ZDO owned by another player, adds go to that owner instead of the
            // local queue.
            scene.Smelter.m_nview.GetZDO().SetOwner(ZNet.OtherPlayer);
            scene.Put(scene.Player.GetInventory(), "CopperOre", 2);

            Assert.True(scene.Smelter.m_addOreSwitch.Interact(scene.Player, false, false));
            // The hover counts the ore on its way, showing 1/10 while the local queue still reads
            // 0.
            Assert.StartsWith("Smelter (1/10)", scene.Smelter.m_addOreSwitch.GetHoverText());
            Assert.Equal(0, scene.Smelter.GetQueueSize());
        }

        [Fact]
        public void Change_material_cycles_saves_and_refuses_the_use_key()
        {
            Scene scene = Host.Load();
            Container mine = scene.AddChest(ZNet.LocalPlayer, 10);
            scene.Put(mine.GetInventory(), "CopperOre", 2);
            scene.Put(mine.GetInventory(), "TinOre", 2);
            // The material keys act on whatever the player hovers, so the ore switch is set as
            // hovered.
            scene.Player.m_hovering = scene.Smelter.m_addOreSwitch.gameObject;

            // The third argument of Interact is the alternate use, which cycles to the next
            // material in storage: from copper ore to tin ore here.
            Assert.True(scene.Smelter.m_addOreSwitch.Interact(scene.Player, false, true));
            Assert.Contains("TopLeft: Smelter: Tin ore", scene.TakeMessages());
            // The choice is stored per smelter as name=material and saved to the config file at
            // once.
            Assert.Equal("smelter=TinOre", Settings.SmeltSelections.Value);
            Assert.Contains("Selected materials = smelter=TinOre", File.ReadAllText(scene.Plugin.Config.ConfigFilePath));

            // E is the Use key, so this shortcut is undone on the next frame with a notice.
            Settings.ChangeMaterialKey.Value = new BepInEx.Configuration.KeyboardShortcut(KeyCode.E);
            scene.Frames(1);
            Assert.Equal(KeyCode.None, Settings.ChangeMaterialKey.Value.MainKey);
            Assert.Contains("TopLeft: Change material key can't be your Use key (E); it's back to Alt Place + Use", scene.TakeMessages());

            // A valid two-key shortcut works like the alternate use and cycles back to copper ore.
            Settings.ChangeMaterialKey.Value = new BepInEx.Configuration.KeyboardShortcut(KeyCode.F, KeyCode.LeftShift);
            scene.Press(KeyCode.F, KeyCode.LeftShift);
            Assert.Contains("TopLeft: Smelter: Copper ore", scene.TakeMessages());
        }

        [Fact]
        public void Blocklist_key_toggles_the_hovered_material_and_keeps_it_out()
        {
            Scene scene = Host.Load();
            Container mine = scene.AddChest(ZNet.LocalPlayer, 10);
            scene.Put(mine.GetInventory(), "CopperOre", 5);
            scene.Player.m_hovering = scene.Smelter.m_addOreSwitch.gameObject;

            // The alternate use selects copper ore, the only material in storage, so End has a
            // material to blocklist.
            Assert.True(scene.Smelter.m_addOreSwitch.Interact(scene.Player, false, true));
            scene.Press(KeyCode.End);
            Assert.Contains("TopLeft: Copper ore: never put into smelters automatically", scene.TakeMessages());
            Assert.Contains("CopperOre", Settings.SmeltBlocklist.Value);
            // A blocklisted material is refused with a notice and nothing leaves the chest, which
            // still holds 5.
            Assert.False(scene.Smelter.m_addOreSwitch.Interact(scene.Player, false, false));
            Assert.Contains("Center: Storage: Copper ore is blocklisted", scene.TakeMessages());
            Assert.Equal(5, mine.GetInventory().CountItems("$item_copperore"));

            // Pressing End again clears it, and the next use takes one ore, 5 down to 4.
            scene.Press(KeyCode.End);
            Assert.Contains("TopLeft: Copper ore: allowed", scene.TakeMessages());
            Assert.True(scene.Smelter.m_addOreSwitch.Interact(scene.Player, false, false));
            Assert.Equal(4, mine.GetInventory().CountItems("$item_copperore"));
        }

        [Fact]
        public void Toggle_key_turns_nearby_storage_off_and_on()
        {
            Scene scene = Host.Load();
            Container mine = scene.AddChest(ZNet.LocalPlayer, 10);
            scene.Put(mine.GetInventory(), "Wood", 10);

            scene.Press(KeyCode.Home);
            Assert.Contains("TopLeft: Use nearby storage: off", scene.TakeMessages());
            // With storage off the placement fails with the game's own message, and the chest
            // keeps all 10 Wood.
            Assert.False(scene.Player.TryPlacePiece(scene.Piece));
            Assert.Contains("Center: Missing requirements", scene.TakeMessages());
            Assert.Equal(10, mine.GetInventory().CountItems("$item_wood"));

            // The toggle doesn't fire while Left Control is held, so Settings.Enabled stays false.
            scene.Press(KeyCode.Home, KeyCode.LeftControl);
            Assert.False(Settings.Enabled.Value);
            scene.Press(KeyCode.Home);
            Assert.Contains("TopLeft: Use nearby storage: on", scene.TakeMessages());
            Assert.True(scene.Player.TryPlacePiece(scene.Piece));
        }

        [Fact]
        public void Status_line_shows_while_building_with_its_counters()
        {
            Scene scene = Host.Load();
            // Three chests in range: one owned, one with no owner (0) and one of another player's
            // held open.
            scene.AddChest(ZNet.LocalPlayer, 10);
            scene.AddChest(0, 12);
            scene.AddChest(ZNet.OtherPlayer, 14).SetInUse(true);
            scene.Frames(1);
            // The status line stays hidden until the player is in build mode.
            Assert.Null(scene.StatusLine);

            scene.Player.m_buildPiece = scene.Piece;
            scene.Frames(1);
            // Without MultiUserChest only the owned chest counts; the ownerless and the open one
            // are listed as skipped and in use.
            Assert.Equal("Storage [Home]: 1 chest within 30 m · 1 skipped (no owner) · 1 in use · only your chests (MultiUserChest missing or broken)", scene.StatusLine);
        }

        [Fact]
        public void Storage_console_command_prints_status_and_audits_into_the_log()
        {
            Scene scene = Host.Load();
            // 12 Wood in the chest and 3 Stone on the player make the audit's 15 items of 2 kinds.
            scene.Put(scene.AddChest(ZNet.LocalPlayer, 10).GetInventory(), "Wood", 12);
            scene.Put(scene.Player.GetInventory(), "Stone", 3);

            // The plain command prints the status line and the session's borrow counters; the
            // audit adds a summary line and writes the full list to the plugin's log.
            scene.Console.TryRunCommand("storage");
            scene.Console.TryRunCommand("storage audit");

            Assert.Equal(new[]
            {
                "Storage [Home]: 1 chest within 30 m · only your chests (MultiUserChest missing or broken)",
                "Borrowing this session: asked 0, granted 0, handed to others 0",
                "Storage audit: 1 chests in reach + your inventory: 15 items, 2 kinds (full list in BepInEx/CraftFromStorage.log)",
            }, scene.Console.m_lines);
            Assert.Contains("AUDIT   Wood ($item_wood): 12", Host.Read(scene.LogPath));
        }

        [Fact]
        public void Borrowing_asks_ahead_answers_others_and_marks_silent_owners()
        {
            // Borrowing stays on, so selecting a recipe asks ahead for the other player's chest
            // holding Wood.
            Scene scene = Host.Load(muc: true);
            Container theirs = scene.AddChest(ZNet.OtherPlayer, 10);
            scene.Put(theirs.GetInventory(), "Wood", 10);
            scene.Select("Club");
            scene.Wait(1.5f);

            Assert.Equal(ZNet.LocalPlayer, Host.Owner(theirs));
            Assert.Equal((1, 1), (ChestAccess.BorrowsSent, ChestAccess.BorrowsGranted));

            // The other player's client runs in this process too, so its hand-over counted as well.
            int handed = ChestAccess.HandedAway;
            Container mine = scene.AddChest(ZNet.LocalPlayer, 5);
            // The other client asks for an owned chest that isn't in use, so it is handed over
            // within a few frames.
            scene.OtherAsks(mine);
            scene.Frames(3);
            Assert.Equal(ZNet.OtherPlayer, Host.Owner(mine));
            Assert.Equal(handed + 1, ChestAccess.HandedAway);

            // With the other client silent, the ask for Resin for a Torch goes unanswered, and
            // after 7 seconds that chest counts as not answering.
            ZNet.instance.m_otherPlayerAnswers = false;
            scene.Put(scene.AddChest(ZNet.OtherPlayer, 6).GetInventory(), "Resin", 1);
            scene.Select("Torch");
            scene.Wait(7f);
            Assert.Equal(1, StorageNetwork.Unresponsive);
            Assert.Contains("1 not answering", scene.StatusLine);
        }

        [Fact]
        public void Action_log_records_takes_only_when_on()
        {
            Scene scene = Host.Load();
            Container mine = scene.AddChest(ZNet.LocalPlayer, 10);
            scene.Put(mine.GetInventory(), "Wood", 10);
            scene.Player.m_buildPiece = scene.Piece;

            Assert.True(scene.Player.TryPlacePiece(scene.Piece));
            // With LogActions off nothing is written to the log file.
            Assert.Equal("", Host.Read(scene.LogPath));
            Settings.LogActions.Value = true;
            Assert.True(scene.Player.TryPlacePiece(scene.Piece));
            // Each take is logged with amount, item, chest prefab, position and job; the chest
            // sits at x = 10 and the piece costs 4 Wood.
            Assert.EndsWith(" took 4 $item_wood from piece_chest_wood at (10, 0, 0) for building" + Environment.NewLine, Host.Read(scene.LogPath));
        }

        [Fact]
        public void An_old_MultiUserChest_leaves_other_players_chests_alone()
        {
            // mucOld loads a MultiUserChest that is too old, which turns off use of other players'
            // chests.
            Scene scene = Host.Load(muc: true, mucOld: true);
            Settings.Borrow.Value = false;
            scene.Put(scene.AddChest(ZNet.OtherPlayer, 10).GetInventory(), "Wood", 10);
            scene.Select("Club");

            scene.Craft();
            Assert.Equal(MucState.TooOld, MucHealth.State);
            Assert.False(MucInternals.Available);
            // The only Wood is in the other player's chest, so crafting fails with the game's
            // message.
            Assert.Contains("Center: Missing requirements", scene.TakeMessages());
        }

        [Fact]
        public void Enchanted_items_in_chests_are_never_used()
        {
            Scene scene = Host.Load(epicLoot: true);
            Container mine = scene.AddChest(ZNet.LocalPlayer, 10);
            // Clone gives a separate Wood item that carries EpicLoot's magic marker in its custom
            // data.
            ItemDrop.ItemData magic = scene.Drop("Wood").m_itemData.Clone();
            magic.m_customData[EpicLoot.EpicLootPlugin.MagicKey] = "1";
            // Ten magic Wood in slot (0, 0), more than the 6 a Club needs, yet crafting must fail.
            mine.GetInventory().AddItem(magic, 10, 0, 0);
            scene.Select("Club");

            scene.Craft();
            Assert.Contains("Center: Missing requirements", scene.TakeMessages());
            // Six plain Wood in slot (1, 0) are enough; afterwards the chest still holds the 10
            // magic ones in their slot.
            mine.GetInventory().AddItem(scene.Drop("Wood").m_itemData, 6, 1, 0);
            scene.Craft();
            Assert.Contains("TopLeft: Crafted Club", scene.TakeMessages());
            Assert.Equal(10, mine.GetInventory().CountItems("$item_wood"));
            Assert.True(EpicLoot.API.IsMagicItem(mine.GetInventory().GetItemAt(0, 0)));
        }

        [Fact]
        public void Chests_count_by_range_cart_and_name_and_unowned_ones_are_claimed_alone()
        {
            Scene scene = Host.Load();
            // With no other player online, an ownerless chest may be claimed.
            ZNet.instance.m_otherPlayerOnline = false;
            Container unowned = scene.AddChest(0, 10);
            scene.Put(unowned.GetInventory(), "Wood", 3);
            // Three more chests with 3 Wood each: one at 40 m, out of range, one on a cart and one
            // of the excluded prefab.
            foreach (Container chest in new[] { scene.AddChest(0, 40), scene.AddChest(0, 5, "cart"), scene.AddChest(0, 5, null, "piece_chest_private") })
                scene.Put(chest.GetInventory(), "Wood", 3);
            Settings.ExcludedContainers.Value = "piece_chest_private";
            scene.Player.m_buildPiece = scene.Piece;

            // Only the 3 Wood in the ownerless chest are in reach, short of the 4 the piece needs.
            Assert.False(scene.Player.TryPlacePiece(scene.Piece));
            Settings.CartsAndShips.Value = true;
            // Counting carts adds the cart chest: 3 come from the ownerless chest and 1 from the
            // cart, so the counts read 0, 3, 2 and 3 for the chests as added.
            Assert.True(scene.Player.TryPlacePiece(scene.Piece));
            Assert.Equal(ZNet.LocalPlayer, Host.Owner(unowned));
            Assert.Equal(new[] { 0, 3, 2, 3 }, scene.Chests.Select(c => c.GetInventory().CountItems("$item_wood")));
        }

        [Fact]
        public void Guards_contain_patch_errors_report_frame_errors_and_wrong_replacement_counts()
        {
            Scene scene = Host.Load();
            scene.AddChest(ZNet.LocalPlayer, 10);
            scene.Player.m_buildPiece = scene.Piece;
            // Clearing ZoneSystem.instance makes the storage code throw a NullReferenceException;
            // Invalidate makes the next lookup run again.
            ZoneSystem.instance = null;
            StorageNetwork.Invalidate();
            bool have = true;

            string output = Host.Output(() =>
            {
                // The guard logs the error once and the check answers false, since the player has
                // no Wood of their own.
                have = scene.Player.HaveRequirementItems(scene.Recipes["Club"], false, 1);
                // Three seconds of frames give exactly two Runner failures, each reported.
                scene.Wait(3f);
                // An empty instruction list holds none of the one expected CountItems call, so 0
                // against 1 is reported under the given label; ToList enumerates the result so
                // that report falls inside the capture.
                Hooks.ReplaceCalls(new List<CodeInstruction>(), Hooks.CountItems, Hooks.Self(nameof(Hooks.CountForCrafting)), 1, "Somewhere").ToList();
            });

            Assert.False(have);
            Assert.Single(output.Split('\n'), l => l.Contains("Error in counting materials in storage (the game goes on without it): System.NullReferenceException"));
            Assert.Equal(2, output.Split('\n').Count(l => l.Contains("Runner (nearby storage) failed: System.NullReferenceException")));
            Assert.Contains("Somewhere: calls to CountItems: expected 1, replaced 0", output);
        }
    }
}
