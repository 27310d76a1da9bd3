/*
 * End-to-end tests for a floating in-game menu. Each test runs inside Sandbox.Run and starts the
 * game. It then drives the menu the way a player would: pressing tiles by their labels, touching
 * the chest and moving hands. Afterwards it checks the current avatar, saved prefs, log lines and
 * pooled spawned objects. Toggle labels name the current state, so pressing one moves to the next
 * state, and the assertions that follow pin down each cycle. The private helpers at the end read
 * the open menu's slot lists by field name through Game.Get, so tile order and visibility come
 * from the menu's own state.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Example;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Pool;
using Il2CppSLZ.Marrow.StandIn;
using Il2CppSLZ.Marrow.Warehouse;
using MelonLoader;
using UnityEngine;
using Xunit;

namespace BoneMenu.Tests
{
    /// <summary>
    /// The tests share no fields; each one builds its state from Game.Start. The barcode constants
    /// name what the assertions compare against Game.Avatar and the prefs lists.
    /// </summary>
    public class MenuTests
    {
        [Fact]
        public void ButtonsPressByPokeAndByTriggerOncePerCooldown()
        {
            Sandbox.Run(() =>
            {
                Game.Start();
                Game.OpenMenu();
                Game.Press("Poly Blank", after: 1);
                Assert.Equal("SLZ.BONELAB.Core.Avatar.PolyBlank", Game.Avatar);
                // The second press comes right after the first, so it is expected to be ignored:
                // the log must hold exactly one avatar-picked line.
                Game.Press("Poly Blank");
                Assert.Single(MelonLogger.Lines, l => l.Contains("avatar picked"));

                // Game.Button gives the menu and tile for a label. Here the tile is reached by
                // placing the right controller's tip near it rather than by a poke, and a full
                // trigger value of 1 selects it.
                var (menu, tile) = Game.Button("Short");
                Game.TipTo(false, Game.OnButton(menu, tile, -0.1f));
                Game.Frames(1);
                GameHost.RightController.trigger = 1f;
                Game.Frames(2);
                Assert.Equal("SLZ.BONELAB.Content.Avatar.Short", Game.Avatar);
            });
        }

        /// <summary>
        /// Full barcodes behind the tiles, compared with the current avatar, the recent-avatar list
        /// and the favorites.
        /// </summary>
        private const string Short = "SLZ.BONELAB.Content.Avatar.Short";
        private const string Tall = "SLZ.BONELAB.Content.Avatar.Tall";
        private const string Barrel = "SLZ.BONELAB.Content.Spawnable.PropBarrel";
        private const string Melon = "SLZ.BONELAB.Content.Spawnable.Watermelon";

        // ------------------------------------------------------------------ jobs 7-12 --

        [Fact]
        public void TwoChestTouchesOpenTheMenuTwoMoreCloseItAndTheBallFlashesEachTouch()
        {
            Sandbox.Run(() =>
            {
                Game.Start();
                // The ball's local x scale is the flash signal. It is above 0.14 right after a
                // touch and back below 0.1 twenty frames later.
                Transform ball = Object.FindObjectsOfType<Transform>().Single(t => t.name == "BoneMenuChestBall");
                // One touch only flashes the ball; the second touch, here from the left hand,
                // opens the menu.
                Game.TouchChest();
                Assert.True(ball.localScale.x > 0.14f);
                Assert.False(MenuSet.IsAnyOpen);
                Game.Frames(20);
                Assert.True(ball.localScale.x < 0.1f);
                Game.TouchChest(left: true);
                Assert.True(ball.localScale.x > 0.14f);
                Assert.True(MenuSet.IsAnyOpen);
                Game.Frames(20);
                // Closing follows the same two-touch rule: the first touch leaves the menu open
                // and the second closes it.
                Game.TouchChest();
                Assert.True(MenuSet.IsAnyOpen);
                Game.TouchChest();
                Assert.True(ball.localScale.x > 0.14f);
                Assert.False(MenuSet.IsAnyOpen);
            });
        }

        [Fact]
        public void AvatarTilesSwapAndRecordRecentAndKeepOrOriginalSetsTheRestartAvatar()
        {
            Sandbox.Run(() =>
            {
                Game.Start();
                Game.Frames(400);
                Game.OpenMenu();
                Game.Press("Short");
                Assert.Equal(Short, Game.Avatar);
                Assert.Equal(Short, Prefs.RecentAvatars[0]);
                Game.Frames(50);
                // A level reload followed by 300 frames exercises the restart path. With the keep
                // setting on, the picked avatar survives it.
                Host.LoadLevel();
                Game.Frames(300);
                Assert.Equal(Short, Game.Avatar);

                Game.OpenMenu();
                // Pressing the KEEP label turns the setting off and relabels the button ORIGINAL,
                // which the lookup that follows relies on.
                Game.Press("On restart: KEEP my avatar");
                Assert.False(AvatarMemory.KeepOnRestart);
                Game.Button("On restart: back to ORIGINAL avatar");
                Game.Press("Tall");
                // Recent avatars are kept newest first, so Tall comes before Short.
                Assert.Equal(new[] { Tall, Short }, Prefs.RecentAvatars);
                Game.Frames(50);
                Host.LoadLevel();
                Game.Frames(300);
                // With ORIGINAL chosen, the reload brings back GameHost.DefaultAvatar instead of
                // Tall.
                Assert.Equal(GameHost.DefaultAvatar, Game.Avatar);
            });
        }

        [Fact]
        public void SpawnTilesSpawnInFrontInHandOrAtAimUndoAndDeleteToggle()
        {
            Sandbox.Run(() =>
            {
                Game.Start();
                Game.OpenMenu();
                Game.Press("SPAWN");
                Game.Press("Barrel");
                Transform head = Game.Rig.physicsRig.m_head;
                // FRONT placement takes the head's forward vector flattened onto the horizontal
                // plane, goes 0.9 m along it and 0.2 m below head height. The barrel must land
                // within 1 cm of that point.
                Vector3 flat = new Vector3(head.forward.x, 0f, head.forward.z).normalized;
                Assert.True(Vector3.Distance(head.position + flat * 0.9f + Vector3.down * 0.2f, Spawned("Barrel").transform.position) < 0.01f);

                // The label names the current spawn mode and a press advances it. Pressing FRONT
                // gives mode 1, where items go to a hand, and pressing HAND gives mode 2, aim;
                // mode 0 is front.
                Game.Press("Spawn: FRONT");
                Assert.Equal(1, Prefs.SpawnMode);
                Game.Press("M1911");
                Assert.Equal("M1911", GameHost.RightHand.m_CurrentAttachedGO.name);

                Game.Press("Spawn: HAND");
                Assert.Equal(2, Prefs.SpawnMode);
                // The right hand is pitched 50 degrees about x, and after five frames the aim dot
                // must be showing at y 0.01 to three decimals.
                GameHost.RightHand.transform.rotation = Quaternion.Euler(50f, 0f, 0f);
                Game.Frames(5);
                var pointer = (LineRenderer)Game.Get(Game.FirstOpen, "_spawnPointerLine");
                var dot = (GameObject)Game.Get(Game.FirstOpen, "_spawnPointerDot");
                Assert.True(pointer.enabled && dot.activeSelf);
                Assert.Equal(0.01f, dot.transform.position.y, 3);
                Vector3 aimed = dot.transform.position;
                // The left-hand press spawns the watermelon at the aimed dot raised by 0.11 m.
                Game.Press("Watermelon", left: true);
                Assert.True(Vector3.Distance(aimed + Vector3.up * 0.11f, Spawned("Watermelon").transform.position) < 0.01f);

                // Undo removes only the newest spawn, the watermelon, and leaves the barrel in
                // place.
                Game.Press("Undo last", left: true);
                Assert.Null(Spawned("Watermelon"));
                Assert.NotNull(Spawned("Barrel"));
                // Pressing the OFF label enables the point delete tool and relabels the button ON.
                Game.Press("Delete: OFF", left: true);
                Assert.True(PointDeleteTool.Enabled);
                Game.Button("Delete: ON");
            });
        }

        [Fact]
        public void SearchSortStarsAndPagingFilterAndPageTheList()
        {
            Sandbox.Run(() =>
            {
                Game.Start();
                Game.OpenMenu();
                Game.Press("SPAWN");
                Game.Press("Search items...");
                // Each letter is its own key tile. While typing, the search label shows the text
                // with a trailing bar; after DONE it shows the text without the bar.
                foreach (string key in new[] { "c", "o", "n", "e" }) Game.Press(key);
                Assert.Equal("Search: cone|", Game.Label(Game.Button("Search: cone|").button));
                Game.Press("DONE");
                Assert.Equal(new[] { "Traffic Cone" }, Tiles());
                Game.Press("Search: cone");
                // CLEAR then DONE empties the query, which brings back all seven base items.
                Game.Press("CLEAR");
                Game.Press("DONE");
                Assert.Equal(7, Tiles().Length);

                // Picking Barrel and then M1911 fills the spawn recents newest first, and starring
                // Longsword makes it the only favorite.
                Game.Press("Barrel");
                Game.Press("M1911");
                PressStar("Longsword");
                // Sort labels cycle A-Z, RECENTS, FAVS. Pressing A-Z lists recents, pressing
                // RECENTS lists favorites, and pressing FAVS returns to A-Z.
                Game.Press("SORT: A-Z");
                Assert.Equal(new[] { "M1911", "Barrel" }, Tiles());
                Game.Press("SORT: RECENTS");
                Assert.Equal(new[] { "Longsword" }, Tiles());
                Game.Press("SORT: FAVS");

                // Thirty Bulk items plus the seven base ones make 37, spread over three pages once
                // Rescan has run.
                AddPallet("Bulk", 30);
                Game.Press("Rescan");
                Game.Frames(5);
                Assert.Equal("Page 1/3  -  37 found", Game.Text(Game.FirstOpen, "_pageText"));
                // The > key moves one page. From page 2, +10 clamps to the last page, 3, and -10
                // from there clamps to page 1.
                Game.Press(">");
                Assert.Equal("Page 2/3  -  37 found", Game.Text(Game.FirstOpen, "_pageText"));
                Assert.Equal("Bulk 15", Tiles()[0]);
                Game.Press("+10");
                Assert.Equal("Page 3/3  -  37 found", Game.Text(Game.FirstOpen, "_pageText"));
                Game.Press("-10");
                Assert.Equal("Page 1/3  -  37 found", Game.Text(Game.FirstOpen, "_pageText"));
            });
        }

        [Fact]
        public void CategoriesFilterByPalletAndANewCustomCategoryCollectsItems()
        {
            Sandbox.Run(() =>
            {
                Game.Start();
                Game.OpenMenu();
                Game.Press("SPAWN");
                // The category picker lists ALL first, then one tile per pallet, then the entry
                // for a new custom category.
                Game.Press("CAT: ALL");
                Assert.Equal(new[] { "ALL CATEGORIES", "BONELAB Content", "BONELAB Core", "Prop Pack", "+ NEW CATEGORY" }, CategoryTiles());
                Game.Press("Prop Pack");
                Assert.Equal(new[] { "Crowbar", "Traffic Cone" }, Tiles());
                // Choosing a pallet relabels the category button with that pallet's title.
                Game.Button("CAT: Prop Pack");

                Game.Press("CAT: Prop Pack");
                // After a new category is named, the list opens in add mode with all seven tiles.
                // Stars choose its members, DONE shows only those members, and ADD ITEMS reopens
                // add mode.
                Game.Press("+ NEW CATEGORY");
                foreach (string key in new[] { "f", "u", "n" }) Game.Press(key);
                Game.Press("DONE");
                Assert.Equal("CAT: ★ fun", Game.Label(Game.Button("CAT: ★ fun").button));
                Assert.Equal(7, Tiles().Length);
                PressStar("Barrel");
                Game.Press("DONE");
                Assert.Equal(new[] { "Barrel" }, Tiles());
                Game.Press("ADD ITEMS");
                PressStar("Longsword");
                Game.Press("DONE");
                Assert.Equal(new[] { "Barrel", "Longsword" }, Tiles());
                // Stars inside a custom category change only its member list, never the global
                // favorites.
                Assert.Empty(Prefs.FavoriteSpawnables);
            });
        }

        // ------------------------------------------------- list filter, sort and paging --

        [Fact]
        public void SearchNeedsEveryWordInTitleBarcodeOrCategoryPerTabAndStopsAtTwenty()
        {
            Sandbox.Run(() =>
            {
                Game.Start();
                Game.OpenMenu();
                Game.Press("SPAWN");
                Game.Press("Search items...");
                // Every word must match somewhere. Only the Prop Pack category matches "pack" and
                // only the Traffic Cone title matches "cone", which leaves one item. "spawnable"
                // is expected to match all seven items, and "null" matches none.
                Type("pack cone");
                Assert.Equal("Page 1/1  -  1 found", Game.Text(Game.FirstOpen, "_pageText"));
                Game.Press("CLEAR");
                Type("spawnable");
                Assert.Equal("Page 1/1  -  7 found", Game.Text(Game.FirstOpen, "_pageText"));
                Game.Press("CLEAR");
                Type("null");
                Assert.Equal("Page 1/1  -  0 found", Game.Text(Game.FirstOpen, "_pageText"));
                Game.Press("CLEAR");
                // CAPS makes the keys upper case. The query stops at twenty characters, so of the
                // 22 letters typed the label ends at K.
                Game.Press("CAPS");
                Type("LONGSWORDABCDEFGHIJKLM");
                Game.Button("Search: LONGSWORDABCDEFGHIJK|");
                // Eleven BACK presses remove ABCDEFGHIJK and leave LONGSWORD.
                for (int i = 0; i < 11; i++) Game.Press("BACK", after: 11);
                Game.Press("DONE");
                Assert.Equal(new[] { "Longsword" }, Tiles());
                // Search text is kept per tab. AVATARS shows an empty search and its five tiles,
                // while SPAWN still holds LONGSWORD.
                Game.Press("AVATARS");
                Game.Button("Search items...");
                Assert.Equal(5, Tiles().Length);
                Game.Press("SPAWN");
                Game.Button("Search: LONGSWORD");
            });
        }

        [Fact]
        public void SortModesArePerListRecentsFollowTheLastPickAndAStarTogglesOff()
        {
            Sandbox.Run(() =>
            {
                Game.Start();
                Game.OpenMenu();
                Game.Press("SPAWN");
                // Barrel is picked twice but keeps a single recents entry, moved to the front.
                Game.Press("Barrel");
                Game.Press("M1911");
                Game.Press("Barrel");
                Game.Press("SORT: A-Z");
                Assert.Equal(new[] { "Barrel", "M1911" }, Tiles());
                // AVATARS keeps its own sort mode, still A-Z, while the spawn list is on RECENTS.
                Game.Press("AVATARS");
                Game.Button("SORT: A-Z");
                Assert.Equal(5, Tiles().Length);
                Game.Press("SPAWN");
                Game.Press("SORT: RECENTS");
                // FAVS with no stars yet finds zero items.
                Assert.Equal("Page 1/1  -  0 found", Game.Text(Game.FirstOpen, "_pageText"));
                Game.Press("SORT: FAVS");
                // Starring Longsword a second time removes it again. That leaves Barrel as the
                // only favorite tile and the only saved favorite barcode.
                PressStar("Longsword");
                PressStar("Barrel");
                PressStar("Longsword");
                Game.Press("SORT: A-Z");
                Game.Press("SORT: RECENTS");
                Assert.Equal(new[] { "Barrel" }, Tiles());
                Assert.Equal(new[] { Barrel }, Prefs.FavoriteSpawnables);
            });
        }

        [Fact]
        public void PagesClampAndResetAndTheCategoryPickerPagesAndFilters()
        {
            Sandbox.Run(() =>
            {
                Game.Start();
                // There are 7 base items, 30 Bulk items and 16 one-item pallets, giving 53 items
                // on four pages. The categories are ALL, the three base pallets, Bulk, the sixteen
                // new pallets and the new-category entry, 22 in all.
                AddPallet("Bulk", 30);
                for (int i = 0; i < 16; i++) AddPallet("Pallet " + i, 1);
                Game.Frames(2);
                Game.OpenMenu();
                Game.Press("SPAWN");
                Game.Press("Rescan");
                Game.Frames(5);
                Assert.Equal("Page 1/4  -  53 found", Game.Text(Game.FirstOpen, "_pageText"));
                // From page 1, +10 clamps to page 4, and < then steps back to page 3.
                Game.Press("+10");
                Game.Press("<");
                Assert.Equal("Page 3/4  -  53 found", Game.Text(Game.FirstOpen, "_pageText"));
                Game.Press("Search items...");
                Type("bulk");
                // A new search resets the list to page 1, and > on the last page stays there.
                Game.Press("DONE");
                Assert.Equal("Page 1/2  -  30 found", Game.Text(Game.FirstOpen, "_pageText"));
                Game.Press(">");
                Game.Press(">");
                Assert.Equal("Page 2/2  -  30 found", Game.Text(Game.FirstOpen, "_pageText"));

                Game.Press("CAT: ALL");
                Assert.Equal("Categories 1/2  -  22 found", Game.Text(Game.FirstOpen, "_pageText"));
                Game.Press("+10");
                Assert.Equal("Categories 2/2  -  22 found", Game.Text(Game.FirstOpen, "_pageText"));
                // The new-category entry always comes last, so it sits on the last category page.
                Assert.Equal("+ NEW CATEGORY", CategoryTiles().Last());
                // Filtering the category list by text also drops the new-category entry.
                Game.Press("Find a category...");
                Type("pallet 1");
                Game.Press("DONE");
                Assert.Equal("Categories 1/1  -  8 found", Game.Text(Game.FirstOpen, "_pageText"));
                Assert.DoesNotContain("+ NEW CATEGORY", CategoryTiles());
                // Picking Pallet 12 keeps the earlier "bulk" search, so nothing is found until
                // that search is cleared. The pallet's one item was titled Extra 12 by AddPallet.
                Game.Press("Pallet 12");
                Assert.Equal("Page 1/1  -  0 found", Game.Text(Game.FirstOpen, "_pageText"));
                Game.Press("Search: bulk");
                Game.Press("CLEAR");
                Game.Press("DONE");
                Assert.Equal(new[] { "Extra 12" }, Tiles());
                Game.Button("CAT: Pallet 12");
            });
        }

        [Fact]
        public void RedactedItemsAndTheirCategoriesShowOnlyWhenAskedAndAHiddenCategoryFallsBackToAll()
        {
            Sandbox.Run(() =>
            {
                Game.Start();
                // A single redacted crate sits in its own pallet. Both the item and the pallet's
                // category stay hidden until redacted items are shown.
                var pallet = new Pallet { Title = "Secret" };
                pallet.Crates.Add(new SpawnableCrate { Barcode = new Barcode("Test.Secret.Spawnable.Thing"), Title = "Hidden Thing", size = Vector3.one * 0.2f, Redacted = true });
                GameHost.Warehouse.AddPallet(pallet);
                Game.OpenMenu();
                Game.Press("SPAWN");
                Game.Press("Rescan");
                Game.Frames(5);
                Game.Press("CAT: ALL");
                Assert.DoesNotContain("Secret", CategoryTiles());
                Game.Press("BACK TO ITEMS");
                Game.Press("Settings");
                // Pressing OFF shows redacted items, and the count rises from 7 to the 9 the test
                // expects.
                Game.Press("Redacted: OFF");
                Game.Press("Back");
                Assert.Equal(9, Tiles().Length);
                Game.Press("CAT: ALL");
                Game.Press("Secret");
                Assert.Equal(new[] { "Hidden Thing" }, Tiles());
                Game.Press("Settings");
                // Hiding redacted items again while Secret is selected makes the list fall back to
                // ALL with seven tiles.
                Game.Press("Redacted: ON");
                Game.Press("Back");
                Game.Button("CAT: ALL");
                Assert.Equal(7, Tiles().Length);
            });
        }

        // ---------------------------------------------------------- custom categories --

        [Fact]
        public void CustomCategoryNamesAreNeededAndReusedAndItsStarsOnlyTouchTheList()
        {
            Sandbox.Run(() =>
            {
                Game.Start();
                Game.OpenMenu();
                Game.Press("SPAWN");
                Game.Press("CAT: ALL");
                // DONE with an empty name makes no category, and the picker keeps showing.
                Game.Press("+ NEW CATEGORY");
                Game.Press("DONE");
                Assert.Empty(Prefs.CustomSpawnableCategories);
                Assert.Contains("+ NEW CATEGORY", CategoryTiles());

                Game.Press("+ NEW CATEGORY");
                Type("fun");
                Game.Press("DONE");
                Game.Press("Search items...");
                Type("cone");
                Game.Press("DONE");
                // Right after naming, the list is in add mode, so the page text starts with ADD
                // ITEMS.
                Assert.StartsWith("ADD ITEMS  -  Page 1/1  -  1 found", Game.Text(Game.FirstOpen, "_pageText"));
                PressStar("Traffic Cone");
                Game.Press("DONE");
                Assert.Equal(new[] { "Traffic Cone" }, Tiles());
                Assert.Empty(Prefs.FavoriteSpawnables);

                Game.Press("CAT: ★ fun");
                Game.Press("+ NEW CATEGORY");
                Game.Press("CAPS");
                // Typing FUN in caps reuses the existing fun category instead of adding a second
                // one.
                Type("FUN");
                Game.Press("DONE");
                Assert.Single(Prefs.CustomSpawnableCategories);
                Game.Button("CAT: ★ fun");
                // The cone is already a member, so its star removes it and the category ends up
                // empty.
                PressStar("Traffic Cone");
                Game.Press("DONE");
                Assert.Equal("Page 1/1  -  0 found", Game.Text(Game.FirstOpen, "_pageText"));
                Game.Button("ADD ITEMS");

                // Custom categories belong to the spawn list only, so the avatar picker has no fun
                // entry.
                Game.Press("AVATARS");
                Game.Press("CAT: ALL");
                Assert.DoesNotContain("★ fun", CategoryTiles());
            });
        }

        // ------------------------------------------------------------- spawn placement --

        [Fact]
        public void HandSpawnsTakeTheFreeHandThenTheFrontAndAimFallsBackOrFollowsTheLeftHand()
        {
            Sandbox.Run(() =>
            {
                Game.Start();
                Game.OpenMenu();
                Game.Press("SPAWN");
                Game.Press("Spawn: FRONT");
                // In hand mode the first item goes to the right hand and the next to the free left
                // hand. With both hands full, the barrel falls back to the FRONT position.
                Game.Press("M1911");
                Game.Press("Longsword");
                Assert.Equal("Longsword", GameHost.LeftHand.m_CurrentAttachedGO.name);
                Transform head = Game.Rig.physicsRig.m_head;
                Vector3 flat = new Vector3(head.forward.x, 0f, head.forward.z).normalized;
                Game.Press("Barrel");
                Game.AssertLogged("Spawn in hand: both hands are full; spawning in front instead.");
                Assert.True(Vector3.Distance(head.position + flat * 0.9f + Vector3.down * 0.2f, Spawned("Barrel").transform.position) < 0.01f);

                Game.Press("Spawn: HAND");
                // The head and right hand are pitched up 60 degrees and the hand is moved 0.8 m
                // right, so the aim finds no surface and no dot shows.
                head.rotation = Quaternion.Euler(-60f, 0f, 0f);
                GameHost.RightHand.transform.rotation = Quaternion.Euler(-60f, 0f, 0f);
                GameHost.RightHand.transform.position += Vector3.right * 0.8f;
                // A box beside the palm is no surface to aim at, though the sphere cast starts in it.
                Game.BoxBesideRightPalm();
                Game.Frames(5);
                var dot = (GameObject)Game.Get(Game.FirstOpen, "_spawnPointerDot");
                Assert.True(dot == null || !dot.activeSelf);
                Game.Press("Watermelon", left: true);
                Game.AssertLogged("AIM spawn found no surface within 10.0 m; spawning in front instead.");
                // The aim fallback differs from FRONT: it places the item 3 m along the head's
                // unflattened forward vector.
                Assert.True(Vector3.Distance(head.position + head.forward * 3f, Spawned("Watermelon").transform.position) < 0.01f);

                Game.Press("Settings", left: true);
                // Pressing Hands: RIGHT switches handedness, so the aim pointer follows the left
                // hand. Its dot must land under the left palm's x position to two decimals.
                Game.Press("Hands: RIGHT", left: true);
                Game.Press("Back", left: true);
                GameHost.LeftHand.transform.rotation = Quaternion.Euler(50f, 0f, 0f);
                Game.Frames(5);
                dot = (GameObject)Game.Get(Game.FirstOpen, "_spawnPointerDot");
                Assert.True(dot.activeSelf);
                Assert.Equal(0.01f, dot.transform.position.y, 3);
                Assert.Equal(GameHost.LeftHand.palmPositionTransform.position.x, dot.transform.position.x, 2);
                // Leaving the spawn tab hides the dot.
                Game.Press("AVATARS", left: true);
                Assert.False(dot.activeSelf);
            });
        }

        [Fact]
        public void UndoSkipsWhatIsAlreadyGoneAndAMissingCrateSpawnsNothing()
        {
            Sandbox.Run(() =>
            {
                Game.Start();
                Game.OpenMenu();
                Game.Press("SPAWN");
                Game.Press("Barrel");
                Game.Press("Watermelon");
                // The watermelon is destroyed outside the menu, so undo skips it and despawns the
                // barrel. A further undo only logs that nothing is left.
                Object.Destroy(Spawned("Watermelon"));
                Game.Press("Undo last");
                Assert.Null(Spawned("Barrel"));
                Game.Press("Undo last");
                Game.AssertLogged("Nothing to despawn.");

                // got starts as a live marker object, so the null assertion proves the callback
                // really passed null rather than leaving got unset.
                bool called = false;
                GameObject got = new GameObject("marker");
                Actions.Spawn("Missing.Pallet.Spawnable.Nothing", Vector3.zero, Quaternion.identity, null, go => { called = true; got = go; });
                Assert.True(called);
                Assert.Null(got);
                Game.AssertLogged("Game does not have spawnable: Missing.Pallet.Spawnable.Nothing");
                // A missing crate must leave no pooled object behind.
                Assert.Empty(Object.FindObjectsOfType<Poolee>());
            });
        }

        // ------------------------------------------------------------------ chest touch --

        [Fact]
        public void BothHandsAtOnceAreOneTouchAndSwitchingTheMenuOffForgetsAPendingTouch()
        {
            Sandbox.Run(() =>
            {
                Game.Start();
                // Both hands enter the chest point in the same frame and leave together. That
                // counts as one touch, logged once, so the menu stays shut.
                Vector3 chest = ChestTrigger.UpperBodyPoint(Game.Rig.physicsRig);
                GameHost.MoveHand(true, chest);
                GameHost.MoveHand(false, chest);
                Game.Frames(1);
                GameHost.MoveHand(true, chest + Vector3.forward * 0.4f + Vector3.left * 0.2f);
                GameHost.MoveHand(false, chest + Vector3.forward * 0.4f + Vector3.right * 0.2f);
                Game.Frames(1);
                Assert.Single(MelonLogger.Lines, l => l.Contains("chest touch detected"));
                Assert.False(MenuSet.IsAnyOpen);

                // Turning Menu enabled off and back on drops the earlier pending touch, so two
                // fresh touches are needed to open the menu.
                Game.Select("Menu enabled");
                Game.Select("Menu enabled");
                Game.TouchChest();
                Assert.False(MenuSet.IsAnyOpen);
                Game.TouchChest();
                Assert.True(MenuSet.IsAnyOpen);
            });
        }

        // ---------------------------------------------------------------- helpers --

        private static IEnumerable<object> Buttons(FloatingMenu menu, string field) => ((IEnumerable)Game.Get(menu, field)).Cast<object>();

        /// <summary>
        /// A tile counts as shown only when it is non-null and both its Visible and Active members
        /// are true.
        /// </summary>
        private static bool Shown(object b) => b != null && (bool)Game.Get(b, "Visible") && (bool)Game.Get(b, "Active");

        // The labels of the shown item tiles, in slot order.
        private static string[] Tiles() => Buttons(Game.FirstOpen, "_slots").Where(Shown).Select(Game.Label).ToArray();

        /// <summary>
        /// These are the shown category tiles in slot order, read the same way as the item tiles.
        /// </summary>
        private static string[] CategoryTiles() => Buttons(Game.FirstOpen, "_categorySlots").Where(Shown).Select(Game.Label).ToArray();

        /// <summary>
        /// _favoriteSlots is expected to run parallel to _slots, so a tile's star sits at the same
        /// index. If the tile is missing or hidden, the assertion fails before any poke.
        /// </summary>
        private static void PressStar(string tile, bool left = false)
        {
            FloatingMenu menu = Game.FirstOpen;
            int slot = Buttons(menu, "_slots").ToList().FindIndex(b => Shown(b) && Game.Label(b) == tile);
            Assert.True(slot >= 0, "no tile " + tile);
            Game.Poke(menu, Buttons(menu, "_favoriteSlots").ElementAt(slot), left);
        }

        /// <summary>
        /// A space goes through the SPACE key and every other character presses its own key label,
        /// so upper-case text needs CAPS pressed first.
        /// </summary>
        private static void Type(string text)
        {
            foreach (char c in text) Game.Press(c == ' ' ? "SPACE" : c.ToString(), after: 11);
        }

        /// <summary>
        /// Bulk items are titled Bulk 00 to Bulk 29 with two digits, so they sort in number order.
        /// Any other title needs at least seven characters, because its items take the name Extra
        /// plus the title from index 7 onward: Pallet 12 gives Extra 12. Barcodes drop the spaces,
        /// for example Test.Pallet12.Spawnable.Item0.
        /// </summary>
        private static void AddPallet(string title, int count)
        {
            var crates = new Crate[count];
            for (int i = 0; i < count; i++)
            {
                string name = title == "Bulk" ? "Bulk " + i.ToString("00") : "Extra " + title.Substring(7);
                crates[i] = new SpawnableCrate { Barcode = new Barcode("Test." + title.Replace(" ", "") + ".Spawnable.Item" + i), Title = name, size = Vector3.one * 0.2f };
            }
            Game.AddPallet(title, crates);
        }

        /// <summary>
        /// Only pooled objects are searched, by exact name, and null comes back when none is left.
        /// </summary>
        private static GameObject Spawned(string name) =>
            Object.FindObjectsOfType<Poolee>().Select(p => p.gameObject).FirstOrDefault(g => g.name == name);
    }
}
