/*
 * Drives the menu end to end inside a scripted game sandbox. Each test starts the game and then
 * presses buttons by their labels or moves simulated hands and controllers frame by frame. It then
 * checks preferences, theme state, logged lines and private fields, which Game.Get reads by name.
 * Where Sandbox.Run gets a second action, that action starts the game again and checks values set
 * in the first, so those values must have been stored. The private helpers at the end spawn items
 * into hands or holsters, grab the tablet, poke the wrist menu and hold buttons for a counted
 * number of frames. Every helper needs Game.Start to have run first.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.StandIn;
using Il2CppSLZ.Marrow.Warehouse;
using MelonLoader;
using UnityEngine;
using Xunit;

namespace BoneMenu.Tests
{
    /// <summary>
    /// Holds no instance state. Every test goes through Sandbox.Run and the static Game, GameHost,
    /// Prefs and Theme state, so tests share nothing but what the sandbox carries between its
    /// actions.
    /// </summary>
    public class PanelTests
    {
        // ------------------------------------------------------------------ job 13: tools tab --

        [Fact]
        public void ToolsTabTogglesAbilitiesHeightLoadoutsAndQuickAccess()
        {
            // Walks the tools tab. It toggles an ability, nudges the height override, saves and
            // loads a holster loadout behind a confirm step, and flips the quick-access switches.
            Sandbox.Run(() =>
            {
                Game.Start();
                Game.OpenMenu();
                Game.Press("TOOLS");
                Game.Press("Low gravity");
                Assert.True(Abilities.All.Single(a => a.Name == "Low gravity").Enabled);
                // The header counts enabled abilities out of all of them, so one toggle reads
                // 1/20.
                Assert.Equal("ABILITIES  1/20 ON", Game.Text(Game.FirstOpen, "_abilityHeaderText"));
                // Enabled and disabled ability buttons are told apart by their Normal colour,
                // which must match the panel's AbilityOn or AbilityOff colour.
                Assert.Equal(Game.Get(Game.FirstOpen, "AbilityOn"), Game.Get(Game.Button("Low gravity").button, "Normal"));
                Assert.Equal(Game.Get(Game.FirstOpen, "AbilityOff"), Game.Get(Game.Button("Super speed").button, "Normal"));
                Game.Press("+0.5");
                Game.Press("-0.1");
                // The log reports only the last step. The +0.5 press left the override at 2.26 and
                // the -0.1 press took it to 2.16.
                Game.AssertLogged("Height override set to 2.16 m (was 2.26)");
                Assert.StartsWith("2.16 m  (changed)", Game.Text(Game.FirstOpen, "_sizeText"));
                Game.Press("RESET");
                // RESET clears the override to null rather than writing a default height.
                Assert.Null(LabFusion.Player.LocalAvatar.HeightOverride);

                // The first pistol is kept so the end of this block can show that loading spawns a
                // new instance rather than reusing it.
                GameObject first = Holster(0, GameHost.Pistol);
                // The button shows slot 2, but the store counts from zero, so the save lands in
                // LoadoutCount(1).
                Game.Press("2");
                Game.Press("SAVE");
                Assert.Equal(1, LoadoutCount(1));
                Game.Press("2:1");
                Game.Press("LOAD");
                // LOAD first only retitles the panel to ask for confirmation. CANCEL restores the
                // title, and only LOAD then CONFIRM actually loads.
                Assert.Equal("LOAD SLOT 2?", Game.Text(Game.FirstOpen, "_loadoutTitle"));
                Game.Press("CANCEL");
                Assert.Equal("LOADOUT", Game.Text(Game.FirstOpen, "_loadoutTitle"));
                Game.Press("LOAD");
                Game.Press("CONFIRM");
                Game.AssertLogged("Loadout 2 loaded: 1 native holster item(s) requested.");
                Assert.Equal(GameHost.Pistol, Slotted(0));
                // Slot 0 holds a pistol again, but a different GameObject from the one holstered
                // before.
                Assert.NotSame(first, Game.Rig.inventory.bodySlots[0].inventorySlotReceiver.GetHost().gameObject);

                // Each quick-access button is labelled with its current state, so pressing "WRIST
                // MENU: ON" turns it off. The TABLET label flips to OFF the same way.
                Game.Press("WRIST MENU: ON");
                Assert.False(Prefs.QuickMenuEnabled);
                Game.Press("SIDE: LEFT");
                Assert.False(Prefs.QuickMenuLeft);
                Game.Press("TABLET: ON");
                Assert.False(Prefs.TabletEnabled);
                Assert.Equal("TABLET: OFF", Game.Label(Game.Button("TABLET").button));
            });
        }

        // --------------------------------------------------------------- job 14: settings page --

        [Fact]
        public void SettingsPageWalksItsControlsAndSkinsPaintTheMenu()
        {
            // Walks the settings page: menu scale, spawn-gun scroll, colour and skin choices, the
            // toggles, grip release, the sub-pages, the layout switch and the panel yaw. The
            // second action restarts the game to check the stored choices.
            Sandbox.Run(() =>
            {
                Game.Start();
                Game.OpenMenu();
                Game.Press("Settings");
                Game.Press("+");
                // One "+" press raises the scale by 5 percent, from 1.00 to 1.05, and the label
                // shows it as 105%.
                Assert.Equal(1.05f, Prefs.MenuScaleFactor, 3);
                Assert.Equal("UI SIZE: 105%", Game.Text(Game.FirstOpen, "_menuScaleText"));
                Game.Press("Stick: OFF");
                Assert.True(Prefs.SpawnGunThumbstickScroll);
                // The thumbstick-scroll preference is mirrored by a BoneMenu BoolElement, and both
                // must change together.
                Assert.True(((BoneLib.BoneMenu.BoolElement)Game.Element("Spawn gun stick scroll")).Value);
                Game.Press("Blue");
                // Picking a plain colour sets Theme.Index to 1 and clears any skin to -1. The
                // chosen button then shows its name in square brackets.
                Assert.Equal((1, -1), (Theme.Index, Theme.SkinIndex));
                Assert.Equal("[Blue]", Game.Label(Game.Button("[Blue]").button));
                Game.Press("Bubble gum");
                Assert.True(Theme.IsBubbleGum);
                // Part searches the first open panel's hierarchy, inactive objects included, for a
                // child whose name starts with the given text.
                Assert.True(Part("BubbleGumGradient").activeInHierarchy);

                // Choosing another skin shows its own background and hides the previous skin's
                // one.
                Game.Press("VELRINEX");
                Assert.True(Theme.IsVelrinex);
                Assert.True(Part("VelrinexBackground").activeInHierarchy);
                Assert.False(Part("BubbleGumGradient").activeInHierarchy);
                // The button text colour is read from the _shownColor field of the button's Text
                // object, not from the button itself.
                Assert.Equal(Theme.VelrinexText, (Color)Game.Get(Game.Get(Game.Button("[VELRINEX]").button, "Text"), "_shownColor"));
                Assert.Equal(Theme.VelrinexButton, Game.Get(Game.Button("Hands: RIGHT").button, "Shown"));
                Game.Press("QUALEZA");
                // QUALEZA is skin 0. A skin index of -1 means that a plain colour is in use
                // instead.
                Assert.Equal(0, Theme.SkinIndex);
                Assert.True(Part("QualezaBackground").activeInHierarchy);
                Assert.False(Part("VelrinexBackground").activeInHierarchy);
                Game.Press("SOLO DREAD");
                Assert.True(Theme.IsSoloDread);

                // Each toggle is labelled with its current state, so these five presses turn mod
                // tags off and the other four settings on.
                Game.Press("Mod tags: ON");
                Game.Press("Redacted: OFF");
                Game.Press("Hands: RIGHT");
                Game.Press("Panic key: OFF");
                Game.Press("Follow: SMOOTH");
                Assert.False(Prefs.ShowModTags);
                Assert.True(Prefs.ShowRedacted && Prefs.LeftHanded && Prefs.PanicButtonEnabled && Prefs.MenuFollowInstant);
                Assert.Equal("Follow: INSTANT", Game.Label(Game.Button("Follow").button));

                // A sword is put in the left hand so that UNSTICK GRIPS has something to release.
                Hold(true, GameHost.Sword);
                Game.Press("UNSTICK GRIPS");
                Assert.False(GameHost.LeftHand.HasAttachedObject());

                // CREDITS and HOTKEYS swap the settings sub-page in place and retitle it. Back
                // returns the panel to tab 0.
                Game.Press("CREDITS");
                Assert.Equal("CREDITS", Game.Text(Game.FirstOpen, "_settingsTitle"));
                Game.Press("HOTKEYS");
                Assert.Equal("HOTKEYS", Game.Text(Game.FirstOpen, "_settingsTitle"));
                Game.Press("Back");
                Assert.Equal(0, (int)Game.Get(Game.FirstOpen, "_tab"));

                Game.Press("Settings");
                // "Layout: ONE" names the current layout, so pressing it switches to three panels,
                // and all three are open at once.
                Game.Press("Layout: ONE");
                Assert.True(Prefs.ThreeMenus);
                Assert.Equal(3, Game.OpenMenus().Count());
                Game.Press("Settings");
                Game.Press("+15");
                Game.Press("+15");
                // Two +15 presses set a yaw of 30 degrees for the first open panel.
                Assert.Equal(30f, Prefs.SpawnerPanelYaw);
                Assert.Equal("30°", Game.Text(Game.FirstOpen, "_rotationText"));
                Vector3 facing = Root(Game.FirstOpen).transform.forward;
                Assert.Equal(-15f, MathF.Atan2(facing.x, facing.z) * 180f / MathF.PI, 0);   // fanned out at -45, turned +30
            },
            () =>
            {
                // After the restart, the skin, the three-panel layout and the yaw set in the first
                // action still hold.
                Game.Start();
                Assert.Equal((Theme.SoloDreadSkin, true, 30f), (Theme.SkinIndex, Prefs.ThreeMenus, Prefs.SpawnerPanelYaw));
            });
        }

        // ------------------------------------------------------- job 15: three-menu layout --

        [Fact]
        public void ThreePanelsFanOutAndTheTitleStripDragsAPinnedPanel()
        {
            // Checks where the three pinned panels sit, then drags the centre panel by its title
            // strip with the right trigger. The drag must move only that panel and must not close
            // the menu or swap the avatar.
            Sandbox.Run(() =>
            {
                Game.Start();
                // The layout request takes effect on the next frame, so one frame passes before
                // the menu is opened.
                Game.Menu.RequestLayout(true);
                Game.Frames(1);
                Game.OpenMenu();
                // Each panel is keyed by its FixedTab, and the three keys must be exactly 0, 1 and
                // 2.
                var panels = Game.OpenMenus().ToDictionary(m => m.FixedTab, m => Root(m).transform);
                Assert.Equal(new[] { 0, 1, 2 }, panels.Keys.OrderBy(k => k));
                Vector3 chest = ChestTrigger.UpperBodyPoint(Game.Rig.physicsRig);
                // Each panel must sit 0.9 m from the upper-body point on the floor plane. Atan2(x,
                // z) gives its yaw from +z in degrees. For tab 2, the offset is about (0.636, 0,
                // 0.636), because 0.9 × sin 45° ≈ 0.636, and that gives 45.
                foreach (var (tab, yaw) in new[] { (0, 0f), (1, -45f), (2, 45f) })
                {
                    Vector3 flat = panels[tab].position - chest;
                    flat.y = 0f;
                    Assert.Equal(0.9f, flat.magnitude, 2);
                    Assert.Equal(yaw, MathF.Atan2(flat.x, flat.z) * 180f / MathF.PI, 0);
                }

                Transform centre = panels[0];
                Vector3 before = centre.position;
                // The fingertip goes to a point on the title strip, 5 cm in front of the panel
                // surface along its local z.
                Game.TipTo(false, centre.TransformPoint(new Vector3(0.08f, 0.255f, -0.05f)));
                Game.Frames(1);
                // The trigger is held for two frames before the hand moves so the grab is
                // registered first. It is then held for 60 frames while the hand is 0.2 m to the
                // right.
                GameHost.RightController.trigger = 1f;
                Game.Frames(2);
                GameHost.RightHand.transform.position += Vector3.right * 0.2f;
                Game.Frames(60);
                GameHost.RightController.trigger = 0f;
                Game.Frames(2);
                // The panel must follow the hand's offset exactly: 0.2 m along x and no change in
                // height.
                Assert.Equal(0.2f, (centre.position - before).x, 3);
                Assert.Equal(0f, (centre.position - before).y, 3);
                Assert.Equal(3, Game.OpenMenus().Count());
                Assert.Equal(GameHost.DefaultAvatar, Game.Avatar);
                Assert.False(Game.Logged("[debug] menu closed"));
            });
        }

        // ------------------------------------------------------------------- job 16: tablet --

        [Fact]
        public void TabletOnTheBackOpensTheMenuWhileHeldAndDocksOrDrops()
        {
            // Grabbing the tablet docked on the back opens the menu on its screen. Releasing the
            // grip near the dock puts it back. Releasing it out in front drops it as a free rigid
            // body.
            Sandbox.Run(() =>
            {
                Game.Start();
                object tablet = Game.Get(Game.Menu, "_tablet");
                Transform body = ((GameObject)Game.Get(tablet, "_root")).transform;
                Vector3 docked = body.position;
                // The docked tablet must sit more than 0.2 m behind the chest along world z.
                Assert.True(docked.z < Game.Rig.physicsRig.m_chest.position.z - 0.2f);

                GrabTablet(body);
                Assert.True(Game.Menu.TabletOpen);
                Game.AssertLogged("Tablet: menu on screen.");
                FloatingMenu screen = Game.OpenMenus().Single();
                Assert.True(screen.TabletFollow);
                // The single open panel follows the tablet and stays within 5 cm of its root.
                Assert.True(Vector3.Distance(Root(screen).transform.position, body.position) < 0.05f);

                // Releasing 0.3 m above the docked spot counts as putting the tablet away. The
                // tablet then returns to exactly its docked position and the menu closes.
                GameHost.MoveHand(false, docked + Vector3.up * 0.3f);
                Game.Frames(1);
                GameHost.RightController.gripForce = 0f;
                Game.Frames(1);
                Game.AssertLogged("Tablet: put away on your back.");
                Assert.False(Game.Menu.IsOpen);
                Assert.Equal(docked, body.position);

                GrabTablet(body);
                // Releasing 0.6 m ahead of the chest drops the tablet instead. Its rigidbody
                // becomes non-kinematic and the tablet stays in front, with z above 0.3.
                GameHost.MoveHand(false, Game.Rig.physicsRig.m_chest.position + new Vector3(0.3f, 0f, 0.6f));
                Game.Frames(1);
                GameHost.RightController.gripForce = 0f;
                Game.Frames(1);
                Game.AssertLogged("Tablet: dropped.");
                Assert.False(Game.Menu.IsOpen);
                Assert.False(body.GetComponent<Rigidbody>().isKinematic);
                Assert.True(body.position.z > 0.3f);
            });
        }

        // -------------------------------------------------------- job 17: wrist quick menu --

        [Fact]
        public void WristQuickMenuOpensTheMenuOnATabAndFollowsWristMenuAndSide()
        {
            // The wrist quick menu starts on the left hand. Poking one of its buttons opens the
            // main menu on that tab, following the wrist. The menu moves to the right hand when
            // QuickMenuLeft is cleared and hides when QuickMenuEnabled is cleared.
            Sandbox.Run(() =>
            {
                Game.Start();
                Transform wrist = WristMenu().transform;
                Assert.True(wrist.gameObject.activeSelf);
                Assert.True(Vector3.Distance(wrist.position, GameHost.LeftHand.transform.position) < 0.15f);
                // PokeWrist picks a button by its local height on the wrist menu. Here +0.09 opens
                // AVATARS, which is tab 0, and -0.09 opens ABILITIES, which is tab 2.
                PokeWrist(false, 0.09f);
                Game.AssertLogged("wrist quick menu: AVATARS");
                FloatingMenu menu = Game.OpenMenus().Single();
                Assert.True(menu.WristFollow);
                Assert.Equal(0, (int)Game.Get(menu, "_tab"));
                Assert.True(Vector3.Distance(Root(menu).transform.position, GameHost.LeftHand.transform.position) < 0.4f);

                Prefs.QuickMenuLeft = false;
                // Twenty frames are given for the wrist menu to settle on the right hand after the
                // side changes.
                Game.Frames(20);
                Assert.True(Vector3.Distance(WristMenu().transform.position, GameHost.RightHand.transform.position) < 0.15f);
                PokeWrist(true, -0.09f);
                Game.AssertLogged("wrist quick menu: ABILITIES");
                Assert.Equal(2, (int)Game.Get(Game.OpenMenus().Single(), "_tab"));

                Prefs.QuickMenuEnabled = false;
                Game.Frames(1);
                Assert.False(WristMenu().activeSelf);
            });
        }

        // ------------------------------------------------------------------ job 18: hotkeys --

        [Fact]
        public void QuickKeysSaveOnHoldUseOnPressAndTheHotkeysPageRebindsClearsAndTurnsOff()
        {
            // A long hold on a quick key saves the current avatar or held item, and a short press
            // uses it. The hotkeys page then rebinds the avatar key, clears it and turns it off.
            Sandbox.Run(() =>
            {
                Game.Start();
                // Holding the left stick click for 1.3 s, which is 65 frames, saves the current
                // avatar. After a swap, a 0.5 s press, which is 25 frames, swaps back to it.
                Hold(ref GameHost.LeftController.thumbstickButton, 1.3f);
                Assert.Equal(GameHost.DefaultAvatar, Prefs.QuickAvatarBarcode);
                Actions.SwapAvatar("SLZ.BONELAB.Content.Avatar.Short");
                Game.Frames(2);
                Hold(ref GameHost.LeftController.thumbstickButton, 0.5f);
                Assert.Equal(GameHost.DefaultAvatar, Game.Avatar);

                GameObject melon = Hold(false, "SLZ.BONELAB.Content.Spawnable.Watermelon");
                // The right stick key saves the barcode of the item in the right hand. Once that
                // item is gone, a short press spawns a new one in front.
                Hold(ref GameHost.RightController.thumbstickButton, 1.3f);
                Assert.Equal("SLZ.BONELAB.Content.Spawnable.Watermelon", Prefs.QuickSpawnBarcode);
                GameHost.RightHand.DetachObject();
                UnityEngine.Object.Destroy(melon);
                Hold(ref GameHost.RightController.thumbstickButton, 0.5f);
                Game.AssertLogged("Quick item spawned in front: SLZ.BONELAB.Content.Spawnable.Watermelon");

                Game.OpenMenu();
                Game.Press("Settings");
                Game.Press("HOTKEYS");
                // The hotkeys page shows the saved avatar by a display name rather than by its
                // barcode.
                Assert.Equal("SAVED: Strong", Game.Text(Game.FirstOpen, "_avatarSavedText"));
                Game.Press("LEFT STICK");
                // The binding is stored in Prefs as an int, so the enum value is cast before
                // comparing.
                Assert.Equal((int)QuickBinding.LeftX, Prefs.QuickAvatarBinding);
                Assert.Equal("LEFT X", Game.Label(Game.Get(Game.FirstOpen, "_avatarKeyButton")));
                Game.Press("CLEAR");
                Assert.Equal("NOT SAVED - HOLD TO SAVE CURRENT", Game.Text(Game.FirstOpen, "_avatarSavedText"));
                Game.Press("AVATAR: ON");
                Assert.False(Prefs.QuickAvatarEnabled);
                Game.Press("Back");
                Game.Press("CLOSE");
                // The log is cleared so that the last check sees only what this final hold writes.
                // With the avatar key turned off, holding the rebound key neither saves nor logs
                // anything.
                MelonLogger.ClearLines();
                Hold(ref GameHost.LeftController.aButton, 1.3f);
                Assert.Equal("", Prefs.QuickAvatarBarcode);
                Assert.False(Game.Logged("Quick avatar"));
            });
        }

        // ================================================================ rules and branches ==

        [Fact]
        public void QuickBindingCycleSkipsTheOtherKeyAndButtonsOfToolsThatAreOn()
        {
            // Cycling a quick-key binding passes over keys that are already claimed: the other
            // quick key, and buttons used by tools that are switched on. ConflictFor names the
            // tool that holds a key and returns an empty string when none does.
            Sandbox.Run(() =>
            {
                Game.Start();
                Assert.True(QuickActions.CycleAvatarBinding());
                Assert.Equal(QuickBinding.LeftX, (QuickBinding)Prefs.QuickAvatarBinding);   // RIGHT STICK is the item key
                Abilities.Toggle(Abilities.All.OfType<JetpackAbility>().Single(), Game.Rig);
                PointDeleteTool.Enabled = true;
                // With the jetpack on, it claims RIGHT A, and Point Delete claims RIGHT B. The
                // second cycle ends on LeftStick rather than on either of them.
                Assert.Equal("JETPACK", QuickActions.ConflictFor(QuickBinding.RightA));
                Assert.Equal("POINT DELETE", QuickActions.ConflictFor(QuickBinding.RightB));
                Assert.True(QuickActions.CycleAvatarBinding());
                Assert.Equal(QuickBinding.LeftStick, (QuickBinding)Prefs.QuickAvatarBinding);

                PointDeleteTool.Enabled = false;
                Prefs.LeftHanded = true;                  // the jetpack's A is the left X now
                Assert.Equal("JETPACK", QuickActions.ConflictFor(QuickBinding.LeftX));
                // Once LeftHanded moves the jetpack to the left hand, RIGHT A is free again, so
                // the item key's cycle can land on it.
                Assert.Equal("", QuickActions.ConflictFor(QuickBinding.RightA));
                Assert.True(QuickActions.CycleSpawnBinding());
                Assert.Equal(QuickBinding.RightA, (QuickBinding)Prefs.QuickSpawnBinding);
                Prefs.QuickAvatarEnabled = false;
                // ConflictSummary reports the avatar key as switched off before it reports any
                // conflict.
                Assert.Equal("AVATAR: OFF", QuickActions.ConflictSummary);
            },
            () =>
            {
                // Bindings are kept as ints in Prefs, so the check after the restart compares raw
                // numbers rather than QuickBinding values.
                Game.Start();
                Assert.Equal((0, 3), (Prefs.QuickAvatarBinding, Prefs.QuickSpawnBinding));
            });
        }

        /// <summary>
        /// Each case holds the avatar key for the given time, at 0.02 s a frame. 0.2 s is 10
        /// frames, 0.5 s is 25 and 1.2 s is 60. The case then checks which single save or load line
        /// was logged, if any.
        /// </summary>
        [Theory]
        [InlineData(0.2f, false, "")]                                         // too short: nothing
        [InlineData(0.5f, false, "Quick avatar saved")]                       // nothing saved yet: a press saves
        [InlineData(0.5f, true, "Quick avatar loaded")]                       // a press uses the saved avatar
        [InlineData(1.2f, true, "Quick avatar saved")]                        // a long hold saves over it
        public void QuickAvatarKeyActsByHowLongItIsHeld(float seconds, bool saved, string logged)
        {
            Sandbox.Run(() =>
            {
                Game.Start();
                if (saved) Prefs.QuickAvatarBarcode = "SLZ.BONELAB.Content.Avatar.Tall";
                MelonLogger.ClearLines();
                Hold(ref GameHost.LeftController.thumbstickButton, seconds);
                // The two substrings match only the "saved" and "loaded" lines. That way a short
                // tap must log neither, and every other case exactly one.
                Assert.Equal(logged == "" ? 0 : 1, MelonLogger.Lines.Count(l => l.Contains("Quick avatar s") || l.Contains("Quick avatar l")));
                if (logged != "") Game.AssertLogged(logged);
                // This expression picks the barcode that should remain stored. For (0.5 s, not
                // saved), the press saves the default avatar. For (0.2 s, not saved), it stays
                // empty. For (0.5 s, saved), it stays the preset barcode.
                string expectSaved = logged == "Quick avatar saved" ? GameHost.DefaultAvatar : saved ? "SLZ.BONELAB.Content.Avatar.Tall" : "";
                Assert.Equal(expectSaved, Prefs.QuickAvatarBarcode);
                Assert.Equal(logged == "Quick avatar loaded" ? "SLZ.BONELAB.Content.Avatar.Tall" : GameHost.DefaultAvatar, Game.Avatar);
            });
        }

        /// <summary>
        /// An avatar key bound to RIGHT A is refused while the panic key also uses that button, and
        /// it works once the panic key is off. With an empty hand, holding the item key saves the
        /// item the head is looking at.
        /// </summary>
        [Fact]
        public void QuickKeyBlockedByAToolAndItemKeySavesTheLookedAtItem()
        {
            Sandbox.Run(() =>
            {
                Game.Start();
                Prefs.QuickAvatarBinding = (int)QuickBinding.RightA;
                Prefs.QuickAvatarBarcode = "SLZ.BONELAB.Content.Avatar.Tall";
                Prefs.PanicButtonEnabled = true;
                Hold(ref GameHost.RightController.aButton, 0.5f);
                Game.AssertLogged("Quick avatar key blocked: PANIC KEY also uses RIGHT A.");
                Assert.Equal(GameHost.DefaultAvatar, Game.Avatar);
                Prefs.PanicButtonEnabled = false;
                Hold(ref GameHost.RightController.aButton, 0.5f);
                Assert.Equal("SLZ.BONELAB.Content.Avatar.Tall", Game.Avatar);

                Transform head = Game.Rig.physicsRig.m_head;
                // A barrel is spawned 2 m straight along the head's forward direction. One frame
                // is allowed for it to appear before the item key is held.
                Actions.Spawn("SLZ.BONELAB.Content.Spawnable.PropBarrel", head.position + head.forward * 2f, Quaternion.identity);
                Game.Frames(1);
                Hold(ref GameHost.RightController.thumbstickButton, 1.2f);
                Assert.Equal("SLZ.BONELAB.Content.Spawnable.PropBarrel", Prefs.QuickSpawnBarcode);
                Assert.Equal("SAVED: Barrel", QuickActions.SpawnSummary);
            });
        }

        /// <summary>
        /// Theme.Set and Theme.SetSkin ignore out-of-range indices and retired skins without
        /// bumping Version. Each accepted change bumps it once. The final skin must survive a
        /// restart.
        /// </summary>
        [Fact]
        public void ThemeSetAndSetSkinAcceptOnlyKnownChoicesAndPersist()
        {
            Sandbox.Run(() =>
            {
                Game.Start();
                int version = Theme.Version;
                Theme.Set(-1);
                Theme.Set(Theme.Colors.Length);
                Theme.SetSkin(Theme.RetiredVioletSkin);
                Theme.SetSkin(6);
                // After four rejected calls, the theme is still on colour 0 with no skin, at the
                // same Version.
                Assert.Equal((version, 0, -1), (Theme.Version, Theme.Index, Theme.SkinIndex));

                Theme.Set(Theme.OrangeCreamIndex);
                Assert.True(Theme.IsOrangeCream);
                Assert.Equal(new Color(1.00f, 0.95f, 0.85f, 1f), Theme.AccentEnd);
                // Picking the light-yellow colour also selects its matching skin, and it clears
                // the orange-cream state.
                Theme.Set(Theme.LightYellowColorIndex);
                Assert.Equal((Theme.LightYellowSkin, Theme.LightYellowColorIndex), (Theme.SkinIndex, Theme.Index));
                Assert.False(Theme.IsOrangeCream);
                Theme.SetSkin(Theme.RenzoSkin);
                // Choosing a skin clears the colour index to -1 and takes the skin's own accent.
                Assert.Equal((-1, Theme.RenzoAccent), (Theme.Index, Theme.Accent));
                Theme.Set(5);
                Assert.Equal((5, -1, Theme.Colors[5]), (Theme.Index, Theme.SkinIndex, Theme.Accent));
                // Four accepted changes were made: orange cream, light yellow, the Renzo skin and
                // colour 5. So Version rose by exactly 4.
                Assert.Equal(version + 4, Theme.Version);
                Theme.SetSkin(Theme.SoloDreadSkin);
            },
            () =>
            {
                Game.Start();
                Assert.True(Theme.IsSoloDread);
                Assert.Equal(Theme.SoloDreadAccent, Theme.Accent);
            });
        }

        /// <summary>
        /// Saving an empty loadout and applying an empty slot both return false. Saving counts only
        /// holsters whose body slot is active. Applying a stored loadout after a restart drops
        /// whatever is holstered and puts the saved items back.
        /// </summary>
        [Fact]
        public void LoadoutSaveSkipsInactiveHolstersAndApplyRefusesAnEmptySlot()
        {
            Sandbox.Run(() =>
            {
                Game.Start();
                Assert.False((bool)Game.Loadouts("SaveSlot", 4, Game.Rig));
                Assert.False((bool)Game.Loadouts("ApplySlot", 2, Game.Rig));
                // Slots are counted from zero in code, but messages count from one, so applying
                // slot 2 reports "Loadout 3".
                Game.AssertLogged("Loadout 3 is empty.");
                Holster(0, GameHost.Pistol);
                Holster(3, GameHost.Sword);
                // With body slot 3 inactive, only the pistol in slot 0 is saved. Once the slot is
                // active again, both items are saved.
                Game.Rig.inventory.bodySlots[3].gameObject.SetActive(false);
                Assert.True((bool)Game.Loadouts("SaveSlot", 0, Game.Rig));
                Assert.Equal(1, LoadoutCount(0));
                Game.Rig.inventory.bodySlots[3].gameObject.SetActive(true);
                Assert.True((bool)Game.Loadouts("SaveSlot", 1, Game.Rig));
                Assert.Equal(2, LoadoutCount(1));
            },
            () =>
            {
                Game.Start();
                Assert.Equal((1, 2), (LoadoutCount(0), LoadoutCount(1)));
                // A different item is holstered first so the check can see it pushed out when the
                // loadout is applied.
                GameObject crowbar = Holster(0, "Modder.PropPack.Spawnable.Crowbar");
                Assert.True((bool)Game.Loadouts("ApplySlot", 1, Game.Rig));
                Game.Frames(2);
                Assert.False(crowbar.GetComponent<Rigidbody>().isKinematic);     // dropped from its holster
                Assert.Equal(GameHost.Pistol, Slotted(0));
                Assert.Equal(GameHost.Sword, Slotted(3));
            });
        }

        // Entries as Loadouts stores them: "index:base64(slot name):base64(barcode)".
        [Theory]
        [InlineData(3, "sidelf", 0, "")]                                     // the name wins over a wrong index, any case
        [InlineData(1, "Gone", 1, "")]                                       // an unknown name falls back to the index
        [InlineData(9, "Gone", -1, "could not find native slot: Gone")]
        [InlineData(0, "SideLf", -1, "skipped missing item: Missing.Item")]
        public void LoadoutApplyFindsItsSlotByNameThenIndex(int index, string name, int placed, string warning)
        {
            // Each case writes one stored loadout entry straight into the preferences file before
            // the game starts. It then applies loadout 0 and checks which of the four body slots,
            // if any, received the pistol.
            Sandbox.Run(() =>
            {
                // Only the case that expects a missing-item warning stores a barcode that cannot
                // be spawned.
                string barcode = warning.Contains("Missing") ? "Missing.Item" : GameHost.Pistol;
                string entry = index + ":" + Game.B64(name) + ":" + Game.B64(barcode);
                System.IO.Directory.CreateDirectory("UserData");
                // The saved value holds this entry in the first slot, followed by "||||".
                // LoadoutCount(0) being 1 shows that the entry was read into slot 0.
                System.IO.File.WriteAllText("UserData/MelonPreferences.cfg", "[telvania_loadouts]\nSavedLoadouts = \"" + entry + "||||\"\n");
                Game.Start();
                Assert.Equal(1, LoadoutCount(0));
                // ApplySlot returns true only when an item was placed.
                Assert.Equal(placed >= 0, (bool)Game.Loadouts("ApplySlot", 0, Game.Rig));
                Game.Frames(2);
                // Every one of the four slots is checked, so an item placed in the wrong slot
                // fails as well as a missing one.
                for (int i = 0; i < 4; i++) Assert.Equal(i == placed ? GameHost.Pistol : "", Slotted(i));
                if (warning != "")
                {
                    Game.AssertLogged(warning);
                    // Whenever nothing could be placed, the apply also logs that the loadout,
                    // numbered from one, had no available items.
                    Game.AssertLogged("Loadout 1 has no available native holster items.");
                }
            });
        }

        /// <summary>
        /// OpenTab accepts only tabs 0 to 2. In the single layout it opens one panel that follows
        /// the wrist. In the three-panel layout it opens only the pinned panel for that tab. While
        /// the tablet is out it stays on the tablet. With the menu disabled, neither Toggle nor
        /// OpenTab opens anything.
        /// </summary>
        [Fact]
        public void OpenTabAcceptsOnlyTheThreeTabsAndOpensOnlyThatPinnedPanel()
        {
            Sandbox.Run(() =>
            {
                Game.Start();
                MenuSet set = Game.Menu;
                set.OpenTab(3);
                set.OpenTab(-1);
                Assert.False(set.IsOpen);
                set.OpenTab(1);
                FloatingMenu single = Game.OpenMenus().Single();
                Assert.Equal((true, 1), (single.WristFollow, (int)Game.Get(single, "_tab")));

                // Of several layout requests in one frame, only the last takes effect once the
                // frame has run.
                set.RequestLayout(true);
                set.RequestLayout(false);
                set.RequestLayout(true);
                Game.Frames(1);
                Assert.True(Prefs.ThreeMenus);
                Assert.Equal(3, Game.OpenMenus().Count());          // an open menu stays open in the new layout
                set.OpenTab(2);
                Assert.Equal(2, Game.OpenMenus().Single().FixedTab);

                // Rebuild keeps all three panels open.
                set.Rebuild();
                Assert.Equal(3, Game.OpenMenus().Count());
                GrabTablet(((GameObject)Game.Get(Game.Get(set, "_tablet"), "_root")).transform);
                Assert.True(set.TabletOpen);
                Assert.Single(Game.OpenMenus());
                set.OpenTab(0);
                Assert.True(Game.OpenMenus().Single().TabletFollow);
                // Toggle stows the tablet when it is out, so the menu ends up closed.
                set.Toggle(Game.Rig);                              // stows the tablet rather than opening panels
                Assert.False(set.IsOpen);
                Game.AssertLogged("Tablet: pulled out with the right hand.");
                Prefs.MenuEnabled = false;
                set.Toggle(Game.Rig);
                set.OpenTab(1);
                Assert.False(set.IsOpen);
            });
        }

        /// <summary>
        /// The tablet opens only for a squeeze that starts once the hand is at the handle, with an
        /// empty right hand, reached from behind the chest. A tablet that falls far below the world
        /// is returned to its dock.
        /// </summary>
        [Fact]
        public void TabletGrabNeedsAFreshSqueezeAnEmptyHandAndAReachBehindTheChest()
        {
            Sandbox.Run(() =>
            {
                Game.Start();
                Transform body = ((GameObject)Game.Get(Game.Get(Game.Menu, "_tablet"), "_root")).transform;
                // The handle is 0.21 m up the tablet's local y axis from its root, the same point
                // GrabTablet reaches for.
                Vector3 handle = body.TransformPoint(new Vector3(0f, 0.21f, 0f));

                // The grip is already squeezed when the hand arrives, so this squeeze does not
                // count as a grab.
                GameHost.RightController.gripForce = 1f;            // squeezed while reaching
                Game.Frames(1);
                GameHost.MoveHand(false, handle);
                Game.Frames(2);
                Assert.False(Game.Menu.TabletOpen);
                GameHost.RightController.gripForce = 0f;

                GameObject pistol = Hold(false, GameHost.Pistol);   // a full hand
                GrabTablet(body);
                Assert.False(Game.Menu.TabletOpen);
                GameHost.RightHand.DetachObject();
                UnityEngine.Object.Destroy(pistol);
                GameHost.RightController.gripForce = 0f;
                Game.Frames(1);

                Vector3 chest = ChestTrigger.UpperBodyPoint(Game.Rig.physicsRig);
                // Here the hand is at handle height but level with the chest along z, so the reach
                // does not count.
                GameHost.MoveHand(false, new Vector3(handle.x, handle.y, chest.z));   // beside, not behind
                Game.Frames(1);
                GameHost.RightController.gripForce = 1f;
                Game.Frames(2);
                Assert.False(Game.Menu.TabletOpen);
                GameHost.RightController.gripForce = 0f;
                Game.Frames(1);

                GrabTablet(body);
                Assert.True(Game.Menu.TabletOpen);
                GameHost.MoveHand(false, chest + new Vector3(0f, 0f, 1.5f));
                Game.Frames(1);
                GameHost.RightController.gripForce = 0f;
                Game.Frames(1);
                // The dropped tablet is teleported to y = -25. After one frame it must be
                // kinematic again and back behind the chest.
                body.position = new Vector3(0f, -25f, 0f);          // fell out of the world
                Game.Frames(1);
                Assert.True(body.GetComponent<Rigidbody>().isKinematic);
                Assert.True(body.position.z < chest.z - 0.2f);
            });
        }

        /// <summary>
        /// Returns how many items the zero-based loadout slot holds, by calling the loadout store's
        /// Count by name.
        /// </summary>
        private static int LoadoutCount(int slot) => (int)Game.Loadouts("Count", slot);

        /// <summary>
        /// Searches inactive children too, so a hidden skin background can be checked. First throws
        /// when no child name starts with the prefix.
        /// </summary>
        private static GameObject Part(string name) =>
            ((GameObject)Game.Get(Game.FirstOpen, "_root")).GetComponentsInChildren<Transform>(true).First(t => t.name.StartsWith(name)).gameObject;

        /// <summary>
        /// Spawns the item at the hand and waits one frame for the spawn callback to set item. It
        /// then attaches the first Grip found under the item. If the callback has not run by then,
        /// item is still null and the attach throws.
        /// </summary>
        private static GameObject Hold(bool left, string barcode)
        {
            GameObject item = null;
            Hand hand = left ? GameHost.LeftHand : GameHost.RightHand;
            Actions.Spawn(barcode, hand.transform.position, Quaternion.identity, null, go => item = go);
            Game.Frames(1);
            hand.AttachObject(item.GetComponentInChildren<Grip>());
            return item;
        }

        /// <summary>
        /// The hand reaches the handle and waits a frame before squeezing, so the squeeze starts
        /// only once the hand is in place, as the tablet requires. Two more frames let the grab
        /// take effect.
        /// </summary>
        private static void GrabTablet(Transform tablet)
        {
            GameHost.MoveHand(false, tablet.TransformPoint(new Vector3(0f, 0.21f, 0f)));
            Game.Frames(1);
            GameHost.RightController.gripForce = 1f;
            Game.Frames(2);
        }

        /// <summary>
        /// Returns the wrist quick menu's root object, read from the menu set's private fields.
        /// </summary>
        private static GameObject WristMenu() => (GameObject)Game.Get(Game.Get(Game.Menu, "_quickMenu"), "_root");

        /// <summary>
        /// The fingertip starts 5 cm in front of the wrist menu and is then pushed to 2 cm past its
        /// surface along local z. The y value chooses which button is pressed.
        /// </summary>
        private static void PokeWrist(bool left, float y)
        {
            Transform wrist = WristMenu().transform;
            Game.TipTo(left, wrist.TransformPoint(new Vector3(0f, y, -0.05f)));
            Game.Frames(1);
            Game.TipTo(left, wrist.TransformPoint(new Vector3(0f, y, 0.02f)));
            Game.Frames(2);
        }

        // Holds a controller button for a time (frames of 0.02 s), then lets go.
        private static void Hold(ref bool button, float seconds)
        {
            button = true;
            // Rounding turns the time into whole frames: 1.3 s is 65 frames and 0.5 s is 25. The
            // two frames after release let the release be handled before the caller checks
            // anything.
            Game.Frames((int)Math.Round(seconds / 0.02f));
            button = false;
            Game.Frames(2);
        }

        /// <summary>
        /// Returns an empty string for an empty holster, otherwise the barcode of the holstered
        /// item's host.
        /// </summary>
        private static string Slotted(int slot)
        {
            var host = Game.Rig.inventory.bodySlots[slot].inventorySlotReceiver.GetHost();
            return host == null ? "" : (string)Game.Loadouts("BarcodeOf", host.gameObject);
        }

        /// <summary>
        /// Reads a panel's private root object, whose transform gives the panel's position and
        /// facing.
        /// </summary>
        private static GameObject Root(FloatingMenu menu) => (GameObject)Game.Get(menu, "_root");

        /// <summary>
        /// Spawns the item at the body slot's receiver and waits two frames for the spawn callback.
        /// It then inserts the item's InteractableHost into that slot. Both the spawn and the
        /// insert are asserted, so a failed holster stops the test at this point.
        /// </summary>
        private static GameObject Holster(int slot, string barcode)
        {
            GameObject item = null;
            var receiver = Game.Rig.inventory.bodySlots[slot].inventorySlotReceiver;
            Actions.Spawn(barcode, receiver.transform.position, Quaternion.identity, null, go => item = go);
            Game.Frames(2);
            Assert.NotNull(item);
            Assert.True(receiver.InsertInSlot(item.GetComponentInParent<InteractableHost>()));
            return item;
        }
    }
}
