/*
 * Drives the mod inside a simulated game and checks what a player would see. Each test hands
 * Sandbox.Run one or more actions; an action starts the game with Game.Start or Host.Start,
 * advances time with Game.Frames, uses the BoneLib page through Game.Select and Game.Press, and
 * asserts on page text, scene objects, saved Prefs and MelonLogger lines. When a test passes
 * several actions, the later ones start the game again and read back what the earlier one saved.
 * Frame counts are part of what is checked: many assertions only hold after an exact number of
 * frames. The helpers at the end read page elements and labels, move the left palm relative to the
 * chest point, and holster spawned items.
 */
using System;
using System.IO;
using System.Linq;
using BoneLib.BoneMenu;
using Example;
using Il2Cpp;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Interaction;
using Il2CppSLZ.Marrow.StandIn;
using Il2CppSLZ.Marrow.Warehouse;
using LabFusion.Player;
using MelonLoader;
using UnityEngine;
using Xunit;

namespace BoneMenu.Tests
{
    // Jobs 3-6 and 21-24 (the BoneLib page, the catalog, saved settings, avatar memory, body
    // scale, headset battery, chest ball), then the rules those jobs rest on.
    public class CoreTests
    {
        /// <summary>
        /// Two avatar barcodes used as swap targets and as favourite and recent entries; Tall is
        /// the taller body that the scale and touch-zone tests rely on.
        /// </summary>
        private const string Tall = "SLZ.BONELAB.Content.Avatar.Tall";
        private const string Short = "SLZ.BONELAB.Content.Avatar.Short";

        // ---------------------------------------------------------------- jobs --

        [Fact]
        public void PageStatusAndBarcodeLinesFollowTheState()
        {
            // The catalog is not read on the first frame. The barcode line says "reading..." after
            // the second frame and gives the counts after the third, and only then does the status
            // turn READY.
            Sandbox.Run(() =>
            {
                Host.Start();
                Assert.Equal("Status: loaded, waiting for a level", Status.ElementName);
                Assert.Equal("Barcodes: not read yet", Barcodes);
                Game.Frames(2);
                Assert.Equal("Barcodes: reading...", Barcodes);
                Game.Frames(1);
                Assert.Equal("Barcodes: 6 avatars, 8 spawnables", Barcodes);
                Assert.Equal("Status: READY - touch your chest twice", Status.ElementName);
                // Kept so later states can be compared with it: an open menu keeps this colour, a
                // disabled menu changes it.
                Color ready = Status.ElementColor;

                Game.Select("Open / close menu now");
                Game.Frames(1);
                Assert.Equal("Status: menu OPEN (touch chest twice to close)", Status.ElementName);
                Assert.Equal(ready, Status.ElementColor);

                Game.Select("Menu enabled");
                Game.Frames(1);
                Assert.Equal("Status: menu DISABLED - enable it in the BoneLib menu", Status.ElementName);
                Assert.NotEqual(ready, Status.ElementColor);

                // Destroying the rig removes the player body. With the menu still disabled, the
                // status drops its hint; enabling the menu again without a body returns it to the
                // waiting-for-a-level text.
                UnityEngine.Object.Destroy(Game.Rig.gameObject);
                Game.Frames(1);
                Assert.Equal("Status: menu DISABLED", Status.ElementName);
                Game.Select("Menu enabled");
                Game.Frames(1);
                Assert.Equal("Status: loaded, waiting for a level", Status.ElementName);
            });
        }

        [Fact]
        public void PageControlsSwitchBallMenuStickScrollAndFont()
        {
            // The second action is a restart. It proves that disabling the menu and the
            // stick-scroll setting were both saved by the first action.
            Sandbox.Run(() =>
            {
                Game.Start();
                GameObject ball = Game.Find("BoneMenuChestBall");
                // Each Select flips the ball's activeSelf, and the change only shows after a
                // frame.
                Game.Select("Chest ball");
                Game.Frames(1);
                Assert.False(ball.activeSelf);
                Game.Select("Chest ball");
                Game.Frames(1);
                Assert.True(ball.activeSelf);

                Game.Select("Open / close menu now");
                Game.Frames(1);
                Assert.True(MenuSet.IsAnyOpen);
                // Holds the label from before the reset. Unity's overloaded == reports a destroyed
                // object as null, so "label == null" proves the old label was destroyed, and a
                // fresh Find proves it was rebuilt while the menu stayed open.
                GameObject label = Game.Find("MenuBattery");
                Game.Select("Reset Font");
                Game.Frames(1);
                Game.AssertLogged("Menu font reset; menu labels rebuilt.");
                Assert.True(label == null);
                Assert.NotNull(Game.Find("MenuBattery"));
                Assert.True(MenuSet.IsAnyOpen);

                // Disabling the menu closes an open menu. After that, neither a double chest touch
                // nor the open/close entry opens it, and the entry logs a refusal.
                Game.Select("Menu enabled");
                Game.Frames(1);
                Assert.False(MenuSet.IsAnyOpen);
                Game.TouchChest(true); Game.TouchChest(true);
                Assert.False(MenuSet.IsAnyOpen);
                Game.Select("Open / close menu now");
                Game.Frames(1);
                Assert.False(MenuSet.IsAnyOpen);
                Game.AssertLogged("The main menu is disabled.");

                // This Select turns stick scroll on. The next lines toggle it off the way the
                // menu's button does, and SyncSpawnGunStickScroll is what brings the page's bool
                // element in line. The last Select turns it on again, which is the value the
                // restart finds.
                Game.Select("Spawn gun stick scroll");
                Assert.True(Prefs.SpawnGunThumbstickScroll);
                // What the menu's Stick button runs.
                Prefs.SpawnGunThumbstickScroll = !Prefs.SpawnGunThumbstickScroll;
                Prefs.Save();
                BoneLibPage.SyncSpawnGunStickScroll(Prefs.SpawnGunThumbstickScroll);
                Assert.False(((BoolElement)Game.Element("Spawn gun stick scroll")).Value);
                Game.Select("Spawn gun stick scroll");
            }, () =>
            {
                // Prefs.MenuEnabled is still false after the restart, so the page element starts
                // unchecked and chest touches do nothing.
                Game.Start();
                Assert.False(Prefs.MenuEnabled);
                Assert.False(((BoolElement)Game.Element("Menu enabled")).Value);
                Assert.True(((BoolElement)Game.Element("Spawn gun stick scroll")).Value);
                Game.TouchChest(true); Game.TouchChest(true);
                Assert.False(MenuSet.IsAnyOpen);
            });
        }

        /// <summary>
        /// 14 stock crates plus 40 bulk spawnables give 54 to check. The count is logged on the
        /// second frame. After the third frame the first 40 are read but nothing is published yet.
        /// The fourth frame reads the last 14 and publishes both lists at once.
        /// </summary>
        [Fact]
        public void CatalogReadsFortyCratesPerFrameIntoSortedListsAndRescans()
        {
            Sandbox.Run(() =>
            {
                Host.Start();
                Game.AddPallet("Bulk", Enumerable.Range(0, 40).Select(i => (Crate)new SpawnableCrate
                { Barcode = new Barcode("Bulk.Spawnable.Item" + i.ToString("00")), Title = "item " + i.ToString("00") }).ToArray());
                Game.Frames(1);
                Assert.Empty(Catalog.Avatars);
                Game.Frames(1);
                Game.AssertLogged("reading barcodes: 54 crates to check");
                Game.Frames(1);
                Assert.True(Catalog.Scanning);
                Assert.Empty(Catalog.Spawnables);
                Game.Frames(1);
                Assert.False(Catalog.Scanning);

                // Avatars are ordered by title. Spawnables number 8 stock plus 40 bulk = 48, with
                // "Barrel" first and the bulk items starting at index 3.
                Assert.Equal(new[] { "Anomaly", "Poly Blank", "Robot", "Short", "Strong", "Tall" }, Catalog.Avatars.Select(e => e.Title));
                Assert.Equal(48, Catalog.Spawnables.Count);
                Assert.Equal("Barrel", Catalog.Spawnables[0].Title);
                Assert.Equal("item 00", Catalog.Spawnables[3].Title);
                // A stock avatar whose entry keeps its pallet's title as Category but carries no
                // Crate, while the Crowbar spawnable keeps its Crate. Redacted is set for Anomaly
                // and Null Body and clear for Robot.
                CatalogEntry robot = Catalog.Avatars[2];
                Assert.Equal("Prop Pack", robot.Category);
                Assert.Null(robot.Crate);
                Assert.True(Catalog.Avatars[0].Redacted);
                Assert.False(robot.Redacted);
                CatalogEntry crowbar = Catalog.Spawnables.Single(e => e.Barcode == "Modder.PropPack.Spawnable.Crowbar");
                Assert.Equal("Crowbar", crowbar.Title);
                Assert.NotNull(crowbar.Crate);
                Assert.True(Catalog.Spawnables.Single(e => e.Title == "Null Body").Redacted);

                // A pallet added after the pass is not listed until Rescan is pressed on the open
                // menu. The three frames cover the start and the end of a 15-crate pass, and Zed
                // then sorts last with 7 avatars.
                Game.AddPallet("Late", new AvatarCrate { Barcode = new Barcode("Late.Avatar.Zed"), Title = "Zed" });
                Game.Select("Open / close menu now");
                Game.Frames(1);
                Game.Press("Rescan");
                Game.Frames(3);
                Assert.Equal("Zed", Catalog.Avatars.Last().Title);
                Assert.Equal("Barcodes: 7 avatars, 48 spawnables", Barcodes);
            });
        }

        /// <summary>
        /// The first start changes every kind of saved setting, and the second start checks each
        /// one after the restart.
        /// </summary>
        [Fact]
        public void SettingsFavouritesRecentsCategoriesHotkeysYawAndLoadoutsSurviveARestart()
        {
            Sandbox.Run(() =>
            {
                Game.Start();
                Theme.Set(3);
                // The change adds to the factor: 0.2 on top of the starting 1.0 reads back as 1.2.
                Prefs.ChangeMenuScale(0.2f);
                Prefs.LeftHanded = !Prefs.LeftHanded; Prefs.Save();
                Prefs.MenuFollowInstant = !Prefs.MenuFollowInstant; Prefs.Save();
                Prefs.TabletEnabled = !Prefs.TabletEnabled; Prefs.Save();
                // Cycles through 0..2; starting from 0 this saves 1, which the restart expects.
                Prefs.SpawnMode = (Prefs.SpawnMode + 1) % 3; Prefs.Save();
                Prefs.ToggleFavorite(0, Tall);
                Prefs.ToggleFavorite(1, GameHost.Pistol);
                Prefs.RecordRecent(0, Short);
                Prefs.RecordRecent(1, GameHost.Sword);
                // CreateCustomCategory returns the stored name, which carries a "★ " prefix, so
                // the toggle and the later check use "★ My guns".
                Prefs.ToggleCustomCategory(1, Prefs.CreateCustomCategory(1, "My guns"), GameHost.Pistol);
                Assert.True(QuickActions.CycleAvatarBinding());
                Assert.Equal(2, Prefs.QuickAvatarBinding);
                // Stores the avatar worn right now, here the default one, as QuickAvatarBarcode.
                Assert.True(QuickActions.SaveAvatarNow());
                Prefs.QuickSpawnEnabled = !Prefs.QuickSpawnEnabled; Prefs.Save();
                // Yaw index 1 is the spawner panel; the restart reads it back through
                // SpawnerPanelYaw.
                Prefs.SetPanelYaw(1, 25f);
                // The pistol goes into body slot 1 and is saved as loadout slot 2. After the
                // restart, ApplySlot puts it back in that holster one frame later.
                Holster(GameHost.Pistol, 1);
                Assert.True((bool)Game.Loadouts("SaveSlot", 2, Game.Rig));
            }, () =>
            {
                Game.Start();
                Assert.Equal(3, Theme.Index);
                Assert.Equal(1.2f, Prefs.MenuScaleFactor, 3);
                Assert.True(Prefs.LeftHanded && Prefs.MenuFollowInstant && !Prefs.TabletEnabled);
                Assert.Equal(1, Prefs.SpawnMode);
                Assert.Equal(new[] { Tall }, Prefs.FavoriteAvatars);
                Assert.Equal(new[] { GameHost.Pistol }, Prefs.FavoriteSpawnables);
                Assert.Equal(new[] { Short }, Prefs.RecentAvatars);
                Assert.Equal(new[] { GameHost.Sword }, Prefs.RecentSpawnables);
                Assert.True(Prefs.IsInCustomCategory(1, "★ My guns", GameHost.Pistol));
                Assert.Equal(2, Prefs.QuickAvatarBinding);
                Assert.Equal(GameHost.DefaultAvatar, Prefs.QuickAvatarBarcode);
                Assert.False(Prefs.QuickSpawnEnabled);
                Assert.Equal(25f, Prefs.SpawnerPanelYaw);
                Assert.Equal(1, (int)Game.Loadouts("Count", 2));
                Assert.True((bool)Game.Loadouts("ApplySlot", 2, Game.Rig));
                Game.Frames(1);
                Assert.Equal(GameHost.Pistol, Barcode(Game.Rig.inventory.bodySlots[1].inventorySlotReceiver.GetHost()));
            });
        }

        /// <summary>
        /// After the reload the game first hands out the default avatar, seen at 100 frames. By 150
        /// frames the kept Tall avatar is back, and the log line gives both barcodes and the
        /// "(keep)" reason.
        /// </summary>
        [Fact]
        public void LevelRestartPutsTheKeptAvatarBack()
        {
            Sandbox.Run(() =>
            {
                Game.Start();
                Game.Frames(400);
                Actions.SwapAvatar(Tall);
                Game.Frames(50);
                Host.LoadLevel();
                Game.Frames(100);
                Assert.Equal(GameHost.DefaultAvatar, LocalAvatar.AvatarBarcode);
                Game.Frames(50);
                Assert.Equal(Tall, LocalAvatar.AvatarBarcode);
                Game.AssertLogged("level restarted: game gave you " + GameHost.DefaultAvatar + ", switching you to " + Tall + " (keep)");
            });
        }

        /// <summary>
        /// The backpack ability is switched on first so its object exists. At the default height
        /// the menu root is 0.8 and the tablet 1. Tall is 2.4 m against 1.76 m, so k is about
        /// 1.364: the root becomes about 1.091 and the tablet and backpack about 1.364.
        /// </summary>
        [Fact]
        public void MenuTabletAndBackpackScaleWithTheAvatarHeight()
        {
            Sandbox.Run(() =>
            {
                Game.Start();
                Abilities.Toggle(Ability("Backpack holster"), Game.Rig);
                Game.Select("Open / close menu now");
                Game.Frames(5);
                Assert.Equal(0.8f, Game.Find("BoneMenuRoot").transform.localScale.x, 3);
                Assert.Equal(1f, Game.Find("AlphaClip_Tablet").transform.localScale.x, 3);
                Actions.SwapAvatar(Tall);
                Game.Frames(150);
                float k = 2.4f / 1.76f;
                Assert.Equal(0.8f * k, Game.Find("BoneMenuRoot").transform.localScale.x, 3);
                Assert.Equal(k, Game.Find("AlphaClip_Tablet").transform.localScale.x, 3);
                Assert.Equal(k, Game.Find("AlphaClip_Backpack").transform.localScale.x, 3);
            });
        }

        /// <summary>
        /// With readings set but the menu closed, the text stays "BATTERY --". Opening the menu
        /// shows 87% for 0.874 with status 1, which adds no CHG.
        /// </summary>
        [Fact]
        public void MenuHeaderShowsHeadsetBattery()
        {
            Sandbox.Run(() =>
            {
                Game.Start();
                OVRManager.isHmdPresent = true;
                OVRManager.batteryLevel = 0.874f;
                OVRManager.batteryStatus = 1;
                Game.Frames(5);
                Assert.Equal("BATTERY --", HeadsetBattery.Text);
                Game.Select("Open / close menu now");
                Game.Frames(2);
                Assert.Equal("BATTERY 87%", Label("MenuBattery"));
                // Status 0 shows CHG, but readings are polled on an interval rather than every
                // frame: 700 frames later the text is unchanged, and 60 frames after that it has
                // refreshed.
                OVRManager.batteryStatus = 0;
                Game.Frames(700);
                Assert.Equal("BATTERY 87%", Label("MenuBattery"));
                Game.Frames(60);
                Assert.Equal("BATTERY 87% CHG", Label("MenuBattery"));
                // Losing the headset brings back the dash text on the next poll, within 760
                // frames.
                OVRManager.isHmdPresent = false;
                Game.Frames(760);
                Assert.Equal("BATTERY --", Label("MenuBattery"));
            });
        }

        /// <summary>
        /// At rest the ball pulses: over 20 frames its scale stays within 0.081..0.099 and swings
        /// by more than 0.005. It sits exactly on the chest point.
        /// </summary>
        [Fact]
        public void ChestBallPulsesFlashesOnTouchAndHidesWhenOff()
        {
            Sandbox.Run(() =>
            {
                Game.Start();
                GameObject ball = Game.Find("BoneMenuChestBall");
                float[] sizes = Enumerable.Range(0, 20).Select(_ => { Game.Frames(1); return ball.transform.localScale.x; }).ToArray();
                Assert.True(sizes.Min() >= 0.081f - 1e-4f && sizes.Max() <= 0.099f + 1e-4f);
                Assert.True(sizes.Max() - sizes.Min() > 0.005f);
                Assert.Equal(ChestTrigger.UpperBodyPoint(Game.Rig.physicsRig), ball.transform.position);
                Color idle = CoreColor(ball);

                // A palm on the chest point makes the ball grow past 0.14 and change colour in one
                // frame. Moved 0.5 away for 20 frames, it falls below 0.1 and its idle colour
                // returns.
                MoveLeftPalm(0f);
                Game.Frames(1);
                Assert.True(ball.transform.localScale.x > 0.14f);
                Assert.NotEqual(idle, CoreColor(ball));
                MoveLeftPalm(0.5f);
                Game.Frames(20);
                Assert.True(ball.transform.localScale.x < 0.1f);
                Assert.Equal(idle, CoreColor(ball));

                // Switching the ball off hides it. Switching it back on while the menu is disabled
                // still leaves it hidden, so both settings must be on for it to show.
                Game.Select("Chest ball");
                Game.Frames(1);
                Assert.False(ball.activeSelf);
                Game.Select("Chest ball");
                Game.Select("Menu enabled");
                Game.Frames(1);
                Assert.False(ball.activeSelf);
            });
        }

        // ------------------------------------------------------- Main's status logic --

        [Fact]
        public void OpenCloseNowRefusesWhileDisabledOrWithoutABody()
        {
            // Checks each refusal and its log line: the menu is disabled, then there is no body. A
            // new level supplies a body, and the menu opens.
            Sandbox.Run(() =>
            {
                Game.Start();
                Game.Select("Menu enabled");
                Game.Select("Open / close menu now");
                Game.Frames(1);
                Assert.False(MenuSet.IsAnyOpen);
                Game.AssertLogged("The main menu is disabled.");
                Game.Select("Menu enabled");
                Game.AssertLogged("Main menu enabled; touch your chest twice to open it.");
                UnityEngine.Object.Destroy(Game.Rig.gameObject);
                Game.Frames(1);
                Game.Select("Open / close menu now");
                Game.AssertLogged("No player body yet: cannot open the menu.");
                Game.AssertLogged("[debug] no player body yet");
                GameHost.LoadLevel();
                Game.Frames(1);
                Game.Select("Open / close menu now");
                Game.Frames(1);
                Assert.True(MenuSet.IsAnyOpen);
                // "player body found" is logged once for the first body and once after the level
                // load, never while the body is gone.
                Assert.Equal(2, MelonLogger.Lines.Count(l => l.Contains("player body found")));
            });
        }

        // ---------------------------------------------------------------- Catalog --

        // (barcode, title, pallet title or null for none, listed title or null, category)
        private static readonly (string, string, string, string, string)[] CrateCases =
        {
            ("Mod.Pack.Gun", "  ", "Pack", "Gun", "Pack"),
            ("Mod.Pack.", "", "Pack", "Mod.Pack.", "Pack"),
            ("Mod.Pack.Thing", "  Padded ", "  Spaced Pack ", "Padded", "Spaced Pack"),
            ("Mod.Pack.Thing", "Thing", "   ", "Thing", "Other"),
            ("Mod.Pack.Thing", "Thing", null, "Thing", "Other"),
            ("", "Nameless", "Pack", null, null),
        };

        /// <summary>
        /// Each case is its own start. A blank or whitespace title falls back to the barcode's last
        /// segment ("Gun"), or to the whole barcode when that segment is empty ("Mod.Pack.").
        /// Titles and pallet titles are trimmed, and a blank or null pallet gives "Other". An empty
        /// barcode is not listed, so the count stays at the stock 8.
        /// </summary>
        [Fact]
        public void CatalogEntryTitleAndCategoryRules()
        {
            Sandbox.Run(Each(CrateCases, ((string barcode, string title, string pallet, string expectTitle, string expectCategory) c) =>
            {
                var (barcode, title, pallet, expectTitle, expectCategory) = c;
                Host.Start();
                var crate = new SpawnableCrate { Barcode = new Barcode(barcode), Title = title };
                // AddPallet needs a title, so a null-pallet case is added under "x" and then
                // detached from its pallet before the scan.
                Game.AddPallet(pallet ?? "x", crate);
                if (pallet == null) crate.Pallet = null;
                Game.Frames(3);
                CatalogEntry entry = Catalog.Spawnables.SingleOrDefault(e => e.Barcode == barcode);
                Assert.Equal(expectTitle, entry?.Title);
                Assert.Equal(expectCategory, entry?.Category);
                Assert.Equal(expectTitle == null ? 8 : 9, Catalog.Spawnables.Count);
            }));
        }

        /// <summary>
        /// While the warehouse is empty, no pass starts and Dirty stays set, so the scan waits for
        /// crates. The new pallet then has 1 plain crate and 44 avatars, which makes 14 + 45 = 59
        /// to check.
        /// </summary>
        [Fact]
        public void CatalogSkipsOtherCratesWaitsForCratesAndRestartsWhenAskedMidPass()
        {
            Sandbox.Run(() =>
            {
                Host.Start();
                AssetWarehouse full = AssetWarehouse.Instance;
                AssetWarehouse.Instance = new AssetWarehouse();
                Game.Frames(5);
                Assert.False(Catalog.Scanning);
                Assert.True(Catalog.Dirty);
                AssetWarehouse.Instance = full;
                Game.AddPallet("Bulk", Enumerable.Range(0, 45).Select(i => i == 0 ? new Crate { Barcode = new Barcode("Bulk.Plain") }
                    : (Crate)new AvatarCrate { Barcode = new Barcode("Bulk.Avatar." + i), Title = "A" + i }).ToArray());
                Game.Frames(2);
                Assert.True(Catalog.Scanning);
                // A request made during a pass restarts it. Nothing is published before the
                // restart ends, and the "59 crates" line is logged twice.
                Catalog.RequestScan();
                Game.Frames(1);
                Assert.Empty(Catalog.Avatars);
                Game.Frames(3);
                Assert.Equal(2, MelonLogger.Lines.Count(l => l.Contains("reading barcodes: 59 crates")));
                // 6 stock plus 44 bulk avatars. The plain crate is neither kind, so spawnables
                // stay at 8. Version 1 shows that only the finished pass was published.
                Assert.Equal(50, Catalog.Avatars.Count);
                Assert.Equal(8, Catalog.Spawnables.Count);
                Assert.Equal(1, Catalog.Version);
            });
        }

        // ------------------------------------------------------- Prefs and Loadouts --

        [Fact]
        public void HandEditedSettingsAreClampedAndBadEntriesDropped()
        {
            // Settings are written by hand before the first start. Favourites, categories and
            // loadouts hold base64 fields. Favourites are split by ";"; categories by "|" into
            // name:members. Loadout slots are split by "|" and items by ";" as index:name:barcode.
            Sandbox.Run(() =>
            {
                Directory.CreateDirectory("UserData");
                File.WriteAllText("UserData/MelonPreferences.cfg", string.Join("\n",
                    "[telvania]",
                    "MenuColor = 99", "MenuSkin = 2", "MenuScaleFactor = 3.0", "SpawnMode = 7",
                    "QuickAvatarBinding = 5", "QuickSpawnBinding = 9", "SpawnerPanelYaw = -100.0", "AbilityPanelYaw = 12.5",
                    "FavoriteAvatars = \"!!bad;" + Game.B64(Tall) + ";" + Game.B64(Tall) + ";" + Game.B64("a;b|c") + "\"",
                    "CustomSpawnableCategories = \":" + Game.B64("x") + "|" + Game.B64("   ") + ":|" + Game.B64(" Guns ") + ":" + Game.B64(GameHost.Pistol) + "|%%:\"",
                    "", "[telvania_loadouts]",
                    "SavedLoadouts = \"1:" + Game.B64("SideRt") + ":" + Game.B64(GameHost.Pistol) + ";x:" + Game.B64("Hip") + ":QQ==;0:" + Game.B64("Hip") + ":!!;0:"
                        + Game.B64("Hip") + ":;2::QQ==|3:" + Game.B64("BackRt") + ":" + Game.B64("Gone.Item") + "|0:" + Game.B64("SideRt") + ":" + Game.B64(GameHost.Sword)
                        + "||0:" + Game.B64("Hip") + ":QQ==\"", ""));
                Game.Start();
                // Skin 2 is refused, leaving -1, and colour 99 reads back as 12. Scale 3.0 is
                // capped at 1.4 and spawn mode 7 at 2. Avatar binding 5 is kept but spawn binding
                // 9 resets to 0, and spawner yaw -100 is capped at -60.
                Assert.Equal(-1, Theme.SkinIndex);
                Assert.Equal(12, Theme.Index);
                Assert.Equal(1.4f, Prefs.MenuScaleFactor);
                Assert.Equal(2, Prefs.SpawnMode);
                Assert.Equal(5, Prefs.QuickAvatarBinding);
                Assert.Equal(0, Prefs.QuickSpawnBinding);
                Assert.Equal(-60f, Prefs.SpawnerPanelYaw);
                Assert.Equal(12.5f, Prefs.PanelYaw(2));
                // The undecodable entry and the second Tall are dropped. "a;b|c" survives because
                // the encoding hides its separators.
                Assert.Equal(new[] { Tall, "a;b|c" }, Prefs.FavoriteAvatars);
                // Categories with an empty or blank name and the "%%" entry are dropped. " Guns "
                // is trimmed and given the "★ " prefix, and the membership lookup ignores case.
                Assert.Equal(new[] { "★ Guns" }, Prefs.CustomCategoryNames(1));
                Assert.True(Prefs.IsInCustomCategory(1, "★ guns", GameHost.Pistol));

                // Slot 0 keeps only its first item: the others have a non-numeric index, an
                // undecodable or empty barcode, or an empty name. Slots 1 and 2 keep one item
                // each. The empty text between "||" makes slot 3 empty.
                Assert.Equal(new[] { 1, 1, 1, 0 }, Enumerable.Range(0, 4).Select(i => (int)Game.Loadouts("Count", i)));
                // Logged loadout numbers are one-based: slot 1 is "Loadout 2", whose only item is
                // not in the catalog, so the apply fails.
                Assert.False((bool)Game.Loadouts("ApplySlot", 1, Game.Rig));
                Game.AssertLogged("Loadout 2 skipped missing item: Gone.Item");
                Assert.False((bool)Game.Loadouts("ApplySlot", 3, Game.Rig));
                Game.AssertLogged("Loadout 4 is empty.");
                // The sword's entry starts with index 0, yet it lands in body slot 1, where the
                // pistol saved under "SideRt" also goes.
                Assert.True((bool)Game.Loadouts("ApplySlot", 2, Game.Rig));
                Game.Frames(1);
                Assert.Equal(GameHost.Sword, Barcode(Game.Rig.inventory.bodySlots[1].inventorySlotReceiver.GetHost()));
            });
        }

        /// <summary>
        /// Recents keep at most 80 entries, newest first. Item.0..Item.84 leave Item.84..Item.5.
        /// Recording "ITEM.50" matches Item.50 regardless of case and moves it to the front with
        /// the new spelling, so the count stays 80 and Item.0 is gone (-1).
        /// </summary>
        [Fact]
        public void RecentsFavouritesAndCategoriesKeepTheirListRules()
        {
            Sandbox.Run(() =>
            {
                Game.Start();
                for (int i = 0; i < 85; i++) Prefs.RecordRecent(1, "Item." + i);
                Prefs.RecordRecent(1, "ITEM.50");
                Assert.Equal(80, Prefs.RecentSpawnables.Count);
                Assert.Equal(new[] { "ITEM.50", "Item.84" }, Prefs.RecentSpawnables.Take(2));
                Assert.Equal(-1, Prefs.RecentIndex(1, "Item.0"));
                // Favourites also ignore case: the upper-case Tall removes the entry just added,
                // and an empty barcode is ignored.
                Prefs.ToggleFavorite(0, Tall);
                Prefs.ToggleFavorite(0, Tall.ToUpperInvariant());
                Prefs.ToggleFavorite(0, "");
                Assert.Empty(Prefs.FavoriteAvatars);
                // Blank names give null. Names are trimmed and cut to 20 characters, so "A very
                // long category name" becomes "A very long category". The second call also cuts to
                // "a VERY long category", matches the existing name regardless of case and returns
                // it.
                Assert.Null(Prefs.CreateCustomCategory(0, "   "));
                Assert.Equal("★ A very long category", Prefs.CreateCustomCategory(0, "  A very long category name  "));
                Assert.Equal("★ A very long category", Prefs.CreateCustomCategory(0, "a VERY long category!!"));
                // Without the "★ " prefix the name matches no category, so nothing is added. A yaw
                // index of 7 is out of range: setting it is ignored and reading it gives 0.
                Prefs.ToggleCustomCategory(0, "A very long category", Tall);
                Assert.False(Prefs.IsInCustomCategory(0, "★ A very long category", Tall));
                Prefs.SetPanelYaw(7, 30f);
                Assert.Equal(0f, Prefs.PanelYaw(7));
            }, () =>
            {
                Game.Start();
                Assert.Equal(80, Prefs.RecentSpawnables.Count);
                Assert.Equal("ITEM.50", Prefs.RecentSpawnables[0]);
                Assert.Equal(new[] { "★ A very long category" }, Prefs.CustomCategoryNames(0));
                Assert.Empty(Prefs.CustomCategoryNames(1));
            });
        }

        // (a skin rather than a colour, the choice, skin index and colour index after a restart);
        // skin 2 is refused, so the skin saved by the case before stays.
        private static readonly (bool, int, int, int)[] ThemeCases =
        {
            (false, 7, -1, 7), (false, 13, 4, 13), (false, 14, 5, 14),
            (true, 0, 0, 0), (true, 1, 1, -1), (true, 3, 3, -1), (true, 2, 3, -1),
        };

        /// <summary>
        /// Choosing a colour clears the skin to -1, and choosing a skin clears the colour to -1,
        /// except skin 0, which reads back as colour 0. Colours 13 and 14 read back with skins 4
        /// and 5.
        /// </summary>
        [Fact]
        public void ColourOrSkinChoiceSurvivesARestart()
        {
            // Each case is two starts: choose, then restart and read it back.
            Sandbox.Run(ThemeCases.SelectMany(c => new Action[]
            {
                () =>
                {
                    // Each pair runs in the same folder, so a refused choice leaves whatever the
                    // case before it saved.
                    Game.Start();
                    if (c.Item1) Theme.SetSkin(c.Item2); else Theme.Set(c.Item2);
                    Prefs.Save();
                },
                () =>
                {
                    Game.Start();
                    Assert.Equal((c.Item3, c.Item4), (Theme.SkinIndex, Theme.Index));
                },
            }).ToArray());
        }

        /// <summary>
        /// Saving slot 0 again after the pistol is dropped succeeds and overwrites it with zero
        /// items. Slot 4 is out of range, so saving fails. Applying the empty slot fails and logs
        /// it, and the restart counts 0 items.
        /// </summary>
        [Fact]
        public void EmptyHolstersSaveAnEmptyLoadout()
        {
            Sandbox.Run(() =>
            {
                Game.Start();
                Holster(GameHost.Pistol, 0);
                Assert.True((bool)Game.Loadouts("SaveSlot", 0, Game.Rig));
                Game.Rig.inventory.bodySlots[0].inventorySlotReceiver.DropWeapon();
                Assert.True((bool)Game.Loadouts("SaveSlot", 0, Game.Rig));
                Game.AssertLogged("Loadout 1 saved with 0 native holster item(s).");
                Assert.False((bool)Game.Loadouts("SaveSlot", 4, Game.Rig));
                Assert.False((bool)Game.Loadouts("ApplySlot", 0, Game.Rig));
                Game.AssertLogged("Loadout 1 is empty.");
            }, () =>
            {
                Game.Start();
                Assert.Equal(0, (int)Game.Loadouts("Count", 0));
            });
        }

        // ------------------------------------------------------------ AvatarMemory --

        [Fact]
        public void RestartGivesBackTheKeptOrTheOriginalAvatar()
        {
            // Swapping to Short right after the reload does not stick. By 150 frames the mod has
            // put back Tall when KeepOnRestart is set, or the avatar the game started with when it
            // is not. The result still holds 400 frames later.
            Sandbox.Run(Each(new[] { (true, Tall), (false, GameHost.DefaultAvatar) }, ((bool keep, string expected) c) =>
            {
                var (keep, expected) = c;
                Game.Start();
                Game.Frames(400);
                Actions.SwapAvatar(Tall);
                Game.Frames(50);
                AvatarMemory.KeepOnRestart = keep;
                Host.LoadLevel();
                Actions.SwapAvatar(Short);
                Game.Frames(150);
                Assert.Equal(expected, LocalAvatar.AvatarBarcode);
                Game.Frames(400);
                Assert.Equal(expected, LocalAvatar.AvatarBarcode);
            }));
        }

        /// <summary>
        /// When LocalAvatar.AvatarOverride is set, the restart is left alone: the default avatar
        /// stays and no "level restarted" line is logged.
        /// </summary>
        [Fact]
        public void AnotherModsAvatarOverrideIsLeftAlone()
        {
            Sandbox.Run(() =>
            {
                Game.Start();
                Game.Frames(400);
                Actions.SwapAvatar(Tall);
                Game.Frames(50);
                LocalAvatar.AvatarOverride = Short;
                Host.LoadLevel();
                Game.Frames(400);
                Assert.Equal(GameHost.DefaultAvatar, LocalAvatar.AvatarBarcode);
                Assert.False(Game.Logged("level restarted"));
            });
        }

        // --------------------------------------------------------------- BodyScale --

        [Fact]
        public void BodyScaleFollowsHeightWithinItsLimits()
        {
            // (avatar height, factor): clamped to 0.25..6; under 0.1 m the last factor is kept.
            Sandbox.Run(Each(new[] { (2.4f, 2.4f / 1.76f), (20f, 6f), (0.3f, 0.25f), (0.05f, 1f) }, c =>
            {
                // The reference height is 1.76 m: 2.4 m gives about 1.364, 20 m is capped at 6,
                // and 0.3 m rises to the 0.25 floor. At 0.05 m the factor from the fresh start, 1,
                // is kept.
                Game.Start();
                Game.Rig.avatar.height = c.Item1;
                Game.Frames(200);
                Assert.Equal(c.Item2, BodyScale.Factor, 3);
            }));
        }

        // ---------------------------------------------------------- HeadsetBattery --

        // (Android, headset present, level, status, header text)
        private static readonly (bool, bool, float, int, string)[] BatteryCases =
        {
            (false, true, 0.874f, 1, "BATTERY 87%"),
            (false, true, 1.0009f, 2, "BATTERY 100% CHG"),
            (false, true, 0.5f, 3, "BATTERY 50%"),
            (false, true, 0.5f, 4, "BATTERY --"),
            (false, true, 1.2f, 1, "BATTERY --"),
            (false, true, -1f, 1, "BATTERY --"),
            (false, false, 0.5f, 1, "BATTERY --"),
            (true, false, 0.42f, (int)BatteryStatus.Full, "BATTERY 42% CHG"),
            (true, true, -1f, 1, "BATTERY --"),
        };

        /// <summary>
        /// Levels from 0 to just over 1 are shown as a whole percent (1.0009 shows 100%); 1.2, -1,
        /// a missing headset and status 4 show the dash. On Android, SystemInfo's reading is used
        /// even without a headset. The "not exposed" line is logged exactly once whenever the dash
        /// is shown.
        /// </summary>
        [Fact]
        public void BatteryReadingsAndTheirLimits()
        {
            Sandbox.Run(Each(BatteryCases, ((bool android, bool hmd, float level, int status, string text) c) =>
            {
                var (android, hmd, level, status, text) = c;
                Game.Start();
                if (android)
                {
                    Application.platform = RuntimePlatform.Android;
                    SystemInfo.batteryLevel = level;
                    SystemInfo.batteryStatus = (BatteryStatus)status;
                }
                OVRManager.isHmdPresent = hmd;
                OVRManager.batteryLevel = level;
                OVRManager.batteryStatus = status;
                Game.Select("Open / close menu now");
                Game.Frames(2);
                Assert.Equal(text, Label("MenuBattery"));
                Assert.Equal(text == "BATTERY --" ? 1 : 0, MelonLogger.Lines.Count(l => l.Contains("Headset battery: not exposed")));
            }));
        }

        // ------------------------------------------------------------ ChestTrigger --

        [Fact]
        public void TwoTouchesOpenOnlyWithinOneSecond()
        {
            // (frames from one touch to the next, opens): 0.9 s opens, 1.2 s does not.
            Sandbox.Run(Each(new[] { (45, true), (60, false) }, c =>
            {
                // Subtracting 2 makes the span from touch to touch the case's frame count. Taking
                // the comment above, 45 frames is 0.9 s and 60 frames is 1.2 s, so the game runs
                // at 50 frames a second.
                Game.Start();
                Game.TouchChest(true);
                Game.Frames(c.Item1 - 2);
                Game.TouchChest(true);
                Assert.Equal(c.Item2, MenuSet.IsAnyOpen);
            }));
        }

        [Fact]
        public void AHandStayingNearTheChestCountsOnceUntilItLeaves()
        {
            // The zone has two radii. At 0.17 the palm has not left, so coming back to 0.10 is not
            // a new touch. At 0.20 it has left, and 0.13 is a second touch, which opens the menu
            // after exactly two logged touches.
            Sandbox.Run(() =>
            {
                Game.Start();
                PalmAt(0.10f);
                PalmAt(0.17f);
                PalmAt(0.10f);
                Assert.False(MenuSet.IsAnyOpen);
                PalmAt(0.20f);
                PalmAt(0.13f);
                Assert.True(MenuSet.IsAnyOpen);
                Assert.Equal(2, MelonLogger.Lines.Count(l => l.Contains("chest touch detected")));
            });
        }

        [Fact]
        public void AFastHandPassingThroughTheChestBetweenFramesCounts()
        {
            // Going from 0.4 in front to 0.4 behind in one frame never samples a point inside the
            // zone, yet each crossing counts, so two crossings open the menu.
            Sandbox.Run(() =>
            {
                Game.Start();
                PalmAt(0.4f);
                PalmAt(-0.4f);
                PalmAt(-0.4f);
                PalmAt(0.4f);
                Assert.True(MenuSet.IsAnyOpen);
            });
        }

        [Fact]
        public void AThirdQuickTouchStartsANewPair()
        {
            // The first two touches open the menu. A third touch starts a new pair and does not
            // close it; the fourth completes that pair and closes it.
            Sandbox.Run(() =>
            {
                Game.Start();
                Game.TouchChest(true); Game.TouchChest(true);
                Assert.True(MenuSet.IsAnyOpen);
                Game.TouchChest(true);
                Assert.True(MenuSet.IsAnyOpen);
                Game.TouchChest(true);
                Assert.False(MenuSet.IsAnyOpen);
            });
        }

        [Fact]
        public void TheTouchZoneGrowsWithTheBody()
        {
            // At the default size, 0.17 in front is outside the touch zone. After the Tall swap
            // the zone is about 1.364 times larger, so the same moves make two touches.
            Sandbox.Run(() =>
            {
                Game.Start();
                PalmAt(0.17f); PalmAt(0.4f); PalmAt(0.17f);
                Assert.False(MenuSet.IsAnyOpen);
                Actions.SwapAvatar(Tall);
                Game.Frames(150);
                PalmAt(0.17f); PalmAt(0.4f); PalmAt(0.17f);
                Assert.True(MenuSet.IsAnyOpen);
            });
        }

        // --------------------------------------------------------------- ChestBall --

        [Fact]
        public void ALevelLoadLeavesNoOldMenuOrBallBehind()
        {
            // Loading a level with the menu open destroys the old menu root and leaves one ball.
            // That ball follows the new body to x = 3, and a double touch then builds exactly one
            // new root.
            Sandbox.Run(() =>
            {
                Game.Start();
                Game.Select("Open / close menu now");
                Game.Frames(1);
                Host.LoadLevel();
                Game.Rig.transform.position = new Vector3(3f, 0f, 0f);
                Game.Frames(2);
                Assert.DoesNotContain(UnityEngine.Object.FindObjectsOfType<Transform>(), t => t.name == "BoneMenuRoot");
                GameObject[] balls = UnityEngine.Object.FindObjectsOfType<Transform>().Where(t => t.name == "BoneMenuChestBall").Select(t => t.gameObject).ToArray();
                Assert.Single(balls);
                Assert.Equal(ChestTrigger.UpperBodyPoint(Game.Rig.physicsRig), balls[0].transform.position);
                Game.TouchChest(true); Game.TouchChest(true);
                Assert.Single(UnityEngine.Object.FindObjectsOfType<Transform>(), t => t.name == "BoneMenuRoot");
            });
        }

        // ---------------------------------------------------------------- helpers --

        // One start of the game per case, each in a fresh load context, all in the test's one folder.
        private static Action[] Each<T>(T[] cases, Action<T> body) => cases.Select(c => (Action)(() => body(c))).ToArray();

        /// <summary>
        /// The status line is the page's first element and the barcode line its second, so
        /// reordering the page breaks these helpers.
        /// </summary>
        private static Element Status => Game.Page.Elements[0];

        private static string Barcodes => Game.Page.Elements[1].ElementName;

        private static string Label(string name) => Text(Game.Find(name));

        /// <summary>
        /// Prefers a TextMeshPro component and falls back to a legacy TextMesh; a label with
        /// neither throws.
        /// </summary>
        private static string Text(GameObject go)
        {
            var tmp = go.GetComponent<Il2CppTMPro.TextMeshPro>();
            return tmp != null ? tmp.text : go.GetComponent<TextMesh>().text;
        }

        /// <summary>
        /// Single throws unless exactly one child renderer is named "Core". The colour comes from
        /// "_BaseColor" when the shader has that property, otherwise from Material.color.
        /// </summary>
        private static Color CoreColor(GameObject ball)
        {
            Material m = ball.GetComponentsInChildren<Renderer>().Single(r => r.name == "Core").sharedMaterial;
            return m.HasProperty("_BaseColor") ? m.GetColor("_BaseColor") : m.color;
        }

        /// <summary>
        /// Places the left palm off the chest point along a fixed diagonal scaled by away: 0 puts
        /// it on the point, and 0.5 moves it 0.5 left, 0.15 down and 0.2 forward.
        /// </summary>
        private static void MoveLeftPalm(float away) =>
            GameHost.MoveHand(true, ChestTrigger.UpperBodyPoint(Game.Rig.physicsRig) + new Vector3(-away, -away * 0.3f, away * 0.4f));

        // The left palm at a distance in front of the chest point (negative: behind it), for a frame.
        private static void PalmAt(float distance)
        {
            // Offsets along the torso's forward direction rather than world axes, so the distances
            // hold however the body is turned.
            PhysicsRig phys = Game.Rig.physicsRig;
            GameHost.MoveHand(true, ChestTrigger.UpperBodyPoint(phys) + FloatingMenu.TorsoForward(phys) * distance);
            Game.Frames(1);
        }

        /// <summary>
        /// Single throws unless exactly one ability has that name.
        /// </summary>
        private static Ability Ability(string name) => Abilities.All.Single(a => a.Name == name);

        /// <summary>
        /// Reads the barcode through the loadout code's "BarcodeOf"; an empty slot gives null.
        /// </summary>
        private static string Barcode(InteractableHost host) =>
            host != null ? (string)Game.Loadouts("BarcodeOf", host.gameObject) : null;

        /// <summary>
        /// The spawned item is put into the body slot from the spawn callback, and one frame is
        /// advanced before callers save or check a loadout.
        /// </summary>
        private static void Holster(string barcode, int slot)
        {
            Actions.Spawn(barcode, Vector3.zero, Quaternion.identity, null, go =>
                Game.Rig.inventory.bodySlots[slot].inventorySlotReceiver.InsertInSlot(go.GetComponent<InteractableHost>()));
            Game.Frames(1);
        }

        // Runs what a press on the open menu's button with that label runs.
    }
}
