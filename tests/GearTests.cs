/*
 * Drives the gear abilities through a simulated game inside xunit facts and theories, checking
 * what each one changes in the scene, on the player's camera and hands, and in the log. Each test
 * runs in `Sandbox.Run`, calls `Game.Start`, switches one ability on with `Game.Toggle`, then sets
 * controller inputs on `GameHost` and advances time with `Game.Frames`. The shared helpers at the
 * bottom turn inputs into gestures. `Hold`, `LetGo`, `Aim`, `Pull` and `Click` act on a hand, a
 * controller and the spawn gun panel, while `Alive` and `PanelTexts` read back what is still in
 * the scene. The frame counts in the tests assume 0.02 s per frame (40 frames is called 0.8 s), so
 * any timing change in an ability shows up as a frame-count failure here.
 */
using System;
using System.Linq;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Data;
using Il2CppSLZ.Marrow.Pool;
using Il2CppSLZ.Marrow.StandIn;
using Il2CppSLZ.Marrow.Warehouse;
using Il2CppTMPro;
using MelonLoader;
using UnityEngine;
using Xunit;

namespace BoneMenu.Tests
{
    // Jobs 38-44 (VR headset, full-auto guns, swordfist, wrist and backpack holsters, thigh spawn
    // gun, laser eyes) and the rules they rest on.
    public class GearTests
    {
        // ------------------------------------------------------------------ jobs --

        [Fact]
        public void VrHeadsetChordShowsAndHidesPanoramaOverlay()
        {
            // Pressing both B buttons as a chord turns the overlay on and pressing again turns it
            // off. The final Skybox check also assumes the head camera started with Skybox clear
            // flags, since the overlay switches it to SolidColor.
            Sandbox.Run(() =>
            {
                Game.Start();
                // The culling mask is saved before the ability runs so the later checks can prove
                // it was changed and then put back exactly.
                Camera cam = HeadCamera();
                int mask = cam.cullingMask;
                Game.Toggle<VrHeadsetAbility>();
                Chord(true);
                Game.Frames(2);
                GameObject overlay = Game.Find("MelteRel_VRHeadset_Overlay");
                Assert.NotNull(overlay);
                Assert.NotNull(Game.Find("MelteRel_ScenePanorama"));
                Assert.Equal(CameraClearFlags.SolidColor, cam.clearFlags);
                Assert.NotEqual(mask, cam.cullingMask);
                Game.AssertLogged("overlay on");
                // The chord has to be released and pressed again, because a chord that stays down
                // is one press, not a stream of toggles.
                Chord(false);
                Game.Frames(2);
                Chord(true);
                Game.Frames(2);
                Assert.Null(Game.Find("MelteRel_VRHeadset_Overlay"));
                Assert.Equal(mask, cam.cullingMask);
                Assert.Equal(CameraClearFlags.Skybox, cam.clearFlags);
                Game.AssertLogged("VR headset: overlay off.");
            });
        }

        [Fact]
        public void FullAutoMakesHeldGunAutomaticAndRestoresOnRelease()
        {
            // Holding a pistol in the right hand (`left` is false) makes it automatic, and letting
            // go returns it to SEMIAUTOMATIC, the pistol's own mode in this setup.
            Sandbox.Run(() =>
            {
                Game.Start();
                Gun gun = Prop(GameHost.Pistol, new Vector3(1f, 1f, 1f)).GetComponent<Gun>();
                Game.Toggle<FullAutoGunsAbility>();
                Hold(false, gun.gameObject);
                Game.Frames(10);
                Assert.Equal(Gun.FireMode.AUTOMATIC, gun.fireMode);
                LetGo(false);
                Game.Frames(10);
                Assert.Equal(Gun.FireMode.SEMIAUTOMATIC, gun.fireMode);
            });
        }

        [Fact]
        public void SwordfistGripLaunchesSwordFromPalm()
        {
            // A full right grip in a single frame spawns a longsword 0.18 m ahead of the palm,
            // moving at 24 m/s along palm.forward.
            Sandbox.Run(() =>
            {
                Game.Start();
                Game.Toggle<SwordfistAbility>();
                Transform palm = GameHost.RightHand.palmPositionTransform;
                GameHost.RightController.gripForce = 1f;
                Game.Frames(1);
                GameObject sword = Game.Find("Longsword");
                Assert.NotNull(sword);
                // `palm.forward * 0.18f` is the spawn offset; comparing against the palm's own
                // forward makes the check independent of how the hand is posed.
                AssertNear(palm.position + palm.forward * 0.18f, sword.transform.position);
                AssertNear(palm.forward * 24f, sword.GetComponent<Rigidbody>().velocity);
                Game.Frames(5);
                // Five more frames with the grip still closed leave exactly one pooled object, so
                // a held clench fires once and does not repeat.
                Assert.Single(Alive<Poolee>());
            });
        }

        [Fact]
        public void WristHolsterStoresReleasedWeaponAndOtherHandDrawsIt()
        {
            // The right hand carries the pistol to the left wrist and lets go there. The pistol is
            // stored on that wrist, and the right hand can then grip it again to draw it.
            Sandbox.Run(() =>
            {
                Game.Start();
                Game.Toggle<WristHolstersAbility>();
                GameObject pistol = Prop(GameHost.Pistol, new Vector3(1f, 1f, 1f));
                Hold(false, pistol);
                // The right grip is closed before the hand reaches the wrist. That way release
                // happens on the LetGo edge at the wrist, not earlier.
                GameHost.RightController.gripForce = 1f;
                Vector3 wristPoint = WristPoint(true);
                GameHost.MoveHand(false, wristPoint);
                Game.Frames(2);
                LetGo(false);
                // The hand is moved well away after release, so the following position check shows
                // the pistol stayed on the wrist and did not follow the hand.
                GameHost.MoveHand(false, new Vector3(0.5f, 1.2f, 0.6f));
                Game.Frames(2);
                Game.AssertLogged("Wrist holster: stored M1911 on the left wrist.");
                AssertNear(wristPoint, pistol.transform.position);
                // The hand goes back to the stored pistol's current position; the grip is set
                // again because `LetGo` opened it.
                GameHost.MoveHand(false, pistol.transform.position);
                GameHost.RightController.gripForce = 1f;
                Game.Frames(2);
                Game.AssertLogged("Wrist holster: drew with the right hand.");
                Assert.Equal(pistol, GameHost.RightHand.m_CurrentAttachedGO);
            });
        }

        [Fact]
        public void BackpackStoresItemInSlotAndCanBeTakenOffAndPutBack()
        {
            // Enabling the backpack builds six slot rings and a pack, and a release at ring 5
            // stores into slot 5. The pack can then be grabbed by its handle, dropped in front,
            // picked up again and released behind the player to be worn again.
            Sandbox.Run(() =>
            {
                Game.Start();
                Game.Toggle<BackpackHolsterAbility>();
                Game.Frames(1);
                // Counting active line renderers by name prefix confirms that one ring is drawn
                // per slot, six in all.
                Assert.Equal(6, Alive<LineRenderer>().Count(l => l.name.StartsWith("AlphaClip_BackpackHolster_")));
                GameObject pack = Game.Find("AlphaClip_Backpack");
                // The worn position is kept so the re-attach at the end can be checked against it.
                Vector3 worn = pack.transform.position;
                GameObject pistol = Prop(GameHost.Pistol, new Vector3(1f, 1f, 1f));
                Hold(false, pistol);
                Vector3 ring = Game.Find("AlphaClip_BackpackHolster_5").transform.position;
                GameHost.MoveHand(false, ring);
                Game.Frames(2);
                LetGo(false);
                Game.Frames(2);
                Game.AssertLogged("Backpack holster: stored M1911 in slot 5.");
                AssertNear(ring, pistol.transform.position);

                // Take it off by the handle behind the back and drop it out front.
                GameHost.MoveHand(false, Game.Ability<BackpackHolsterAbility>().WornHandleWorld);
                GameHost.RightController.gripForce = 1f;
                Game.Frames(2);
                Game.AssertLogged("Backpack: detached into the right hand.");
                // Dragging the pack forward while it is gripped means the drop happens away from
                // the wearer's back. The next step shows that releasing there drops the pack
                // instead of re-attaching it.
                GameHost.MoveHand(false, new Vector3(0.3f, 1.3f, 1.2f));
                Game.Frames(2);
                GameHost.RightController.gripForce = 0f;
                Game.Frames(2);
                Game.AssertLogged("Backpack: dropped.");
                // Once dropped, the pack's box collider is enabled, so it rests in the world as a
                // solid object.
                Assert.True(pack.GetComponent<BoxCollider>().enabled);
                // The stored pistol still sits at slot 5's ring after the pack moved, so stored
                // items follow the pack.
                AssertNear(Game.Find("AlphaClip_BackpackHolster_5").transform.position, pistol.transform.position);

                // Pick it up again and let go at the back.
                GameHost.MoveHand(false, Game.Ability<BackpackHolsterAbility>().WornHandleWorld);
                GameHost.RightController.gripForce = 1f;
                Game.Frames(2);
                // This point is behind and near the head height used by the rig, which is where a
                // release counts as putting the pack back on.
                GameHost.MoveHand(false, new Vector3(0f, 1.45f, -0.2f));
                Game.Frames(2);
                GameHost.RightController.gripForce = 0f;
                Game.Frames(2);
                Game.AssertLogged("Backpack: re-attached to your back.");
                Assert.True(Game.Ability<BackpackHolsterAbility>().IsWorn);
                AssertNear(worn, pack.transform.position);
            });
        }

        [Fact]
        public void ThighSpawnGunOpensSelectsAndSpawnsWhereAimed()
        {
            // Holding the left B button (logged as Y) for 25 frames opens the spawn panel. After a
            // pick, aiming the right hand at the floor and pulling the trigger spawns the item,
            // but only on trigger release.
            Sandbox.Run(() =>
            {
                Game.Start();
                Game.Toggle<ThighSpawnGunAbility>();
                GameHost.LeftController.bButton = true;
                Game.Frames(25);
                Game.AssertLogged("panel opened by Y hold");
                Click("Watermelon");
                Game.AssertLogged("Thigh spawn gun selected: Watermelon (SLZ.BONELAB.Content.Spawnable.Watermelon)");
                Aim(false, new Vector3(0.5f, 0f, 2.5f));
                Game.Frames(1);
                GameHost.RightController.trigger = 1f;
                Game.Frames(3);
                // Three frames with the trigger held have spawned nothing yet, which proves the
                // spawn waits for release.
                Assert.Null(Game.Find("Watermelon"));
                GameHost.RightController.trigger = 0f;
                Game.Frames(2);
                GameObject melon = Game.Find("Watermelon");
                Assert.NotNull(melon);
                // The item appears 0.1 m above the aimed floor point, within 2 cm.
                AssertNear(new Vector3(0.5f, 0.1f, 2.5f), melon.transform.position, 0.02f);
                Assert.Contains("SPAWNED: Watermelon", PanelTexts());
            });
        }

        [Fact]
        public void LaserEyesKillTheNpcLookedAt()
        {
            // Pulling both triggers fully kills the NPC in front of the player within one frame,
            // on both its own flag and its puppet master. A beam object is shown and is gone again
            // after 20 frames.
            Sandbox.Run(() =>
            {
                Game.Start();
                Game.Toggle<LaserEyesAbility>();
                GameHost.LeftController.trigger = 1f;
                GameHost.RightController.trigger = 1f;
                Game.Frames(1);
                Assert.True(GameHost.Npc.isDead);
                Assert.True(GameHost.Npc.puppetMaster.isDead);
                Assert.NotNull(Game.Find("AlphaClip_LaserEyes"));
                Game.AssertLogged("Laser eyes: fired at NPC Ford.");
                Game.Frames(20);
                Assert.Null(Game.Find("AlphaClip_LaserEyes"));
            });
        }

        // ------------------------------------------------------------------ rules --

        [Fact]
        public void VrHeadsetKeepsOverlayEnvironmentAndRestoresCameraAndFog()
        {
            // The overlay reapplies its camera and fog settings every frame while it is on, and
            // turning the ability off restores the values that were there before rather than
            // defaults.
            Sandbox.Run(() =>
            {
                Game.Start();
                Camera cam = HeadCamera();
                // The mask 0x55, the 80 m clip plane and fog on are set first so the restore
                // checks at the end can tell saved values from any defaults.
                cam.cullingMask = 0x55;
                cam.farClipPlane = 80f;
                RenderSettings.fog = true;
                // The chord is already down when the ability is enabled. It must be released and
                // pressed again before it counts.
                Chord(true);
                Game.Toggle<VrHeadsetAbility>();
                Game.Frames(3);
                Assert.Null(Game.Find("MelteRel_VRHeadset_Overlay"));   // a chord held while enabling is no press
                Chord(false);
                Game.Frames(1);
                Chord(true);
                Game.Frames(1);
                Assert.NotNull(Game.Find("MelteRel_VRHeadset_Overlay"));
                Assert.False(RenderSettings.fog);
                // While on, the overlay forces a 125 m far clip plane and turns fog off.
                Assert.Equal(125f, cam.farClipPlane);
                int overlayMask = cam.cullingMask;
                // Another writer changes the mask and fog mid-overlay; 40 frames later the
                // overlay's values are back, so they are enforced continuously, not set once.
                cam.cullingMask = -1;
                RenderSettings.fog = true;
                Game.Frames(40);
                Assert.Equal(overlayMask, cam.cullingMask);
                Assert.False(RenderSettings.fog);
                // Turning the ability off restores the camera and fog synchronously, inside the
                // toggle call, with no frame needed.
                Game.Toggle<VrHeadsetAbility>();
                Assert.Null(Game.Find("MelteRel_VRHeadset_Overlay"));
                Assert.Equal(0x55, cam.cullingMask);
                Assert.Equal(80f, cam.farClipPlane);
                Assert.True(RenderSettings.fog);
            });
        }

        [Fact]
        public void VrHeadsetNeverRepeatsASceneAndBuildsEachScenesParts()
        {
            // Over twelve on/off cycles, consecutive scenes always differ, and each scene builds
            // only its own extra objects.
            Sandbox.Run(() =>
            {
                Game.Start();
                Game.Toggle<VrHeadsetAbility>();
                string last = null;
                for (int i = 0; i < 12; i++)
                {
                    // The log is cleared each round so `Single` finds only this round's "overlay
                    // on." line.
                    MelonLogger.ClearLines();
                    Chord(true);
                    Game.Frames(1);
                    string line = MelonLogger.Lines.Single(l => l.Contains(" overlay on."));
                    // The scene name is cut from the log text between the "VR headset: " prefix
                    // (12 characters) and the fixed trailing sentence. If either wording changes,
                    // this parse breaks.
                    string scene = line.Substring(line.IndexOf("VR headset: ") + 12).Replace(" overlay on. Press B + Y again to return.", "");
                    Assert.NotEqual(last, scene);
                    last = scene;
                    // The moon ground object must exist exactly when the scene is "moon", and the
                    // poster exactly when it is "hot coco", so no scene leaks another's parts.
                    Assert.Equal(scene == "moon", Game.Find("MelteRel_MoonGround") != null);
                    Assert.Equal(scene == "hot coco", Game.Find("MelteRel_HotCocoPoster") != null);
                    Chord(false);
                    Game.Frames(1);
                    Chord(true);
                    Game.Frames(1);
                    Chord(false);
                    Game.Frames(1);
                    // After press, release, press, release, the panorama object is gone, so every
                    // round starts with the overlay off.
                    Assert.Null(Game.Find("MelteRel_ScenePanorama"));
                }
            });
        }

        [Fact]
        public void MoonTexturesCacheEmbeddedImagesAndDrawFallbacks()
        {
            // The texture loaders are reached by reflection because the type is looked up by name
            // in the plugin assembly. Each is called as a static method with an argument array.
            Sandbox.Run(() =>
            {
                Game.Start();
                Type moon = typeof(Main).Assembly.GetType("BoneMenu.MoonTextures");
                Func<string, object[], Texture2D> call = (m, a) => (Texture2D)moon.GetMethod(m).Invoke(null, a);
                Texture2D sky = call("LoadPanorama", new object[] { "Panoramas.Moon.jpg", "Sky" });
                Assert.True(sky.width > 2 && sky.height > 2);
                // A second load of the same resource under another label returns the same texture,
                // so the cache is keyed by resource name, not by label.
                Assert.Same(sky, call("LoadPanorama", new object[] { "Panoramas.Moon.jpg", "Other" }));
                // A poster from the same image is a different texture from the panorama one.
                Texture2D poster = call("LoadPoster", new object[] { "Panoramas.Moon.jpg", "Poster" });
                Assert.NotSame(sky, poster);
                moon.GetMethod("ReleaseQuestCache").Invoke(null, null);   // off Android: kept
                Assert.Same(sky, call("LoadPanorama", new object[] { "Panoramas.Moon.jpg", "Sky" }));
                // After the cached texture is destroyed, the next load builds a new one instead of
                // returning the dead reference.
                UnityEngine.Object.Destroy(sky);
                Texture2D again = call("LoadPanorama", new object[] { "Panoramas.Moon.jpg", "Sky" });
                Assert.True(again != null && !ReferenceEquals(again, sky));
                // An unknown resource returns null and logs the missing name rather than throwing.
                Assert.Null(call("LoadPanorama", new object[] { "Panoramas.Nope.jpg", "Nope" }));
                Game.AssertLogged("VR headset: missing embedded image Panoramas.Nope.jpg.");

                Texture2D surface = call("MoonSurface", new object[0]);
                Assert.Same(surface, call("MoonSurface", new object[0]));
                // Sixty-four pixels are sampled along a diagonal (x up to 1008, y up to 441) as a
                // fingerprint of the generated surface.
                Color[] first = Enumerable.Range(0, 64).Select(i => surface.GetPixel(i * 16, i * 7)).ToArray();
                UnityEngine.Object.Destroy(surface);
                Texture2D rebuilt = call("MoonSurface", new object[0]);
                Assert.Equal(1024, rebuilt.width);
                // The rebuilt surface matches the fingerprint pixel for pixel, so the surface is
                // generated deterministically and is 1024 wide.
                Assert.Equal(first, Enumerable.Range(0, 64).Select(i => rebuilt.GetPixel(i * 16, i * 7)).ToArray());

                Texture2D drawnSky = call("SkyPanorama", new object[0]);
                // The bottom 128 rows across the first 512 columns of the drawn sky are sampled on
                // a sparse grid, and every sample must be gray (equal channels).
                for (int y = 0; y < 128; y += 9)
                    for (int x = 0; x < 512; x += 13)
                    {
                        Color c = drawnSky.GetPixel(x, y);
                        Assert.True(c.r == c.g && c.g == c.b, "ground not gray at " + x + "," + y);
                    }
                Color grass = call("GrassyField", new object[0]).GetPixel(0, 0);
                Assert.True(grass.g > grass.r && grass.g > grass.b);
                // The desert's row 255 is bluer than it is red, which checks the sky-coloured side
                // of that texture.
                Color desertTop = call("Desert", new object[0]).GetPixel(0, 255);
                Assert.True(desertTop.b > desertTop.r);
            });
        }

        [Fact]
        public void FullAutoTouchesOnlyGunsTheLocalPlayerHoldsAndRestoresTheirOwnMode()
        {
            // Full auto only touches guns the local player holds, and it restores each gun's own
            // mode: MANUAL stays MANUAL, not the usual SEMIAUTOMATIC.
            Sandbox.Run(() =>
            {
                Game.Start();
                Gun manual = Prop(GameHost.Pistol, new Vector3(1f, 1f, 1f)).GetComponent<Gun>();
                manual.fireMode = Gun.FireMode.MANUAL;
                Gun other = Prop(GameHost.Pistol, new Vector3(3f, 1f, 3f)).GetComponent<Gun>();
                // A second rig holds the other pistol, so the ability has a held gun that belongs
                // to someone else and must leave alone.
                RigManager stranger = GameHost.SpawnRig(new Vector3(3f, 0f, 3f), 0f);
                other.GetComponent<Grip>().Snatch(stranger.physicsRig.rightHand);
                Game.Toggle<FullAutoGunsAbility>();
                Game.Frames(5);
                Assert.Equal(Gun.FireMode.MANUAL, manual.fireMode);          // never held
                Assert.Equal(Gun.FireMode.SEMIAUTOMATIC, other.fireMode);    // another player's hand
                Hold(true, manual.gameObject);
                Game.Frames(10);
                Assert.Equal(Gun.FireMode.AUTOMATIC, manual.fireMode);
                // Switching off while the gun is held restores its mode immediately, without
                // waiting for a frame or a release.
                Game.Toggle<FullAutoGunsAbility>();                               // off while held
                Assert.Equal(Gun.FireMode.MANUAL, manual.fireMode);
                Game.Toggle<FullAutoGunsAbility>();
                Game.Frames(2);
                Assert.Equal(Gun.FireMode.AUTOMATIC, manual.fireMode);
                Gun late = Prop(GameHost.Pistol, new Vector3(1f, 1f, 2f)).GetComponent<Gun>();
                Hold(false, late.gameObject);
                Game.Frames(20);
                // At 20 frames (0.4 s), a gun spawned after enabling is still untouched because
                // the gun list is only rebuilt every 1.5 s. By 90 frames (1.8 s) it has been
                // picked up.
                Assert.Equal(Gun.FireMode.SEMIAUTOMATIC, late.fireMode);     // not yet in the 1.5 s gun list
                Game.Frames(70);
                Assert.Equal(Gun.FireMode.AUTOMATIC, late.fireMode);
                LetGo(true);
                Game.Frames(10);
                // Releasing restores MANUAL, the gun's own earlier mode, which shows the original
                // mode was remembered per gun.
                Assert.Equal(Gun.FireMode.MANUAL, manual.fireMode);
            });
        }

        [Fact]
        public void SwordfistFiresOncePerClenchAboveThreshold()
        {
            // A clench fires once when the grip rises strictly above the threshold, and it fires
            // again only after the grip has opened.
            Sandbox.Run(() =>
            {
                Game.Start();
                Game.Toggle<SwordfistAbility>();
                // A grip of exactly 0.72 spawns nothing over three frames, so the comparison is
                // strictly greater than.
                GameHost.LeftController.gripForce = 0.72f;   // exactly the threshold: no clench
                Game.Frames(3);
                Assert.Empty(Alive<Poolee>());
                GameHost.LeftController.gripForce = 0.9f;
                Game.Frames(10);
                Assert.Single(Alive<Poolee>());
                // Dropping the grip to 0 for one frame re-arms it, and the next full grip fires a
                // second sword in a single frame.
                GameHost.LeftController.gripForce = 0f;
                Game.Frames(1);
                GameHost.LeftController.gripForce = 1f;
                Game.Frames(1);
                Assert.Equal(2, Alive<Poolee>().Length);
            });
        }

        [Fact]
        public void WristHolsterMovesCollidersAndPhysicsAndDrawsOnlyForTheOtherFreeSqueezingHandInRange()
        {
            // While an item is holstered, its colliders and physics are switched over: the grip
            // box becomes a trigger, solid parts are turned off and gravity is off. Only the
            // other, empty hand in range with its grip squeezed can draw it, and drawing puts
            // everything back.
            Sandbox.Run(() =>
            {
                Game.Start();
                Game.Toggle<WristHolstersAbility>();
                GameObject pistol = Prop(GameHost.Pistol, new Vector3(1f, 1f, 1f));
                BoxCollider grip = pistol.GetComponent<BoxCollider>();
                // Three extra child colliders cover the cases: a solid part, a trigger sensor, and
                // one that is already disabled.
                BoxCollider solid = Part(pistol, "Sight", false, true);
                BoxCollider sensor = Part(pistol, "Sensor", true, true);
                BoxCollider off = Part(pistol, "Off", false, false);
                Rigidbody rb = pistol.GetComponent<Rigidbody>();
                Hold(false, pistol);
                GameHost.MoveHand(false, WristPoint(true));
                Game.Frames(2);
                // Detaching without opening the right grip means the right hand is still squeezing
                // when the item lands in the holster.
                HandOf(false).DetachObject();                 // let go, grip still closed
                Game.Frames(2);
                Assert.True(grip.isTrigger && grip.enabled);
                Assert.False(solid.enabled);
                Assert.True(sensor.enabled && sensor.isTrigger);
                Assert.False(rb.useGravity);
                Game.Frames(3);
                // The right grip has stayed closed since the release, and the item was not drawn,
                // so a squeeze carried over from the store does not count.
                Assert.Null(HandOf(false).m_CurrentAttachedGO);   // drawing blocked until both grips open
                GameHost.RightController.gripForce = 0f;
                Game.Frames(1);
                // A squeeze from the left hand, which owns this wrist, must not draw the item.
                GameHost.LeftController.gripForce = 1f;      // the wrist's own hand cannot draw
                // The right hand is placed 0.3 m off to the side, which is outside the draw range.
                GameHost.MoveHand(false, pistol.transform.position + new Vector3(0.3f, 0f, 0f));
                GameHost.RightController.gripForce = 1f;     // out of range
                Game.Frames(2);
                GameObject melon = Prop("SLZ.BONELAB.Content.Spawnable.Watermelon", new Vector3(2f, 1f, 2f));
                Hold(false, melon);
                // A right hand already holding the melon, placed right on the pistol, must not
                // take it.
                GameHost.MoveHand(false, pistol.transform.position);   // busy hand
                Game.Frames(2);
                Assert.Null(HandOf(true).m_CurrentAttachedGO);
                Assert.Equal(melon, HandOf(false).m_CurrentAttachedGO);
                HandOf(false).DetachObject();
                // `HolsterThreshold` (0.55) on an empty right hand in range is enough to draw
                // within one frame.
                GameHost.RightController.gripForce = HolsterThreshold;
                Game.Frames(1);
                Assert.Equal(pistol, HandOf(false).m_CurrentAttachedGO);
                // After the draw, the grip collider is solid again and the solid part is
                // re-enabled. The sensor stays a trigger and the collider that was off before
                // storing stays off, so each collider gets back its own earlier state.
                Assert.False(grip.isTrigger);
                Assert.True(solid.enabled && sensor.isTrigger);
                Assert.False(off.enabled);
                Assert.True(rb.useGravity);
            });
        }

        [Fact]
        public void BackpackGivesEachReleasedItemItsOwnSlotUntilFullAndRestoresOnDisable()
        {
            // Every item released at the pack centre takes the next free slot, from 1 to 6. A
            // seventh item is refused, and disabling the ability gives all items their physics
            // back and removes the pack.
            Sandbox.Run(() =>
            {
                Game.Start();
                Game.Toggle<BackpackHolsterAbility>();
                Game.Frames(1);
                Vector3 centre = Game.Find("AlphaClip_Backpack").transform.position;
                var items = new System.Collections.Generic.List<GameObject>();
                for (int i = 0; i < 3; i++)
                {
                    // Two pistols are made per round at distinct spots. Both hands carry them to
                    // the same centre point, so the pack, not the release position, decides the
                    // slot.
                    GameObject a = Prop(GameHost.Pistol, new Vector3(1f, 1f, i)), b = Prop(GameHost.Pistol, new Vector3(2f, 1f, i));
                    items.Add(a);
                    items.Add(b);
                    Hold(true, a);
                    Hold(false, b);
                    GameHost.MoveHand(true, centre);
                    GameHost.MoveHand(false, centre);
                    Game.Frames(1);
                    LetGo(true);
                    LetGo(false);
                    Game.Frames(1);
                }
                for (int slot = 1; slot <= 6; slot++) Game.AssertLogged("in slot " + slot + ".");
                // Six distinct resting positions confirm that no two items share a slot.
                Assert.Equal(6, items.Select(g => g.transform.position).Distinct().Count());
                GameObject seventh = Prop(GameHost.Pistol, new Vector3(1f, 1f, 5f));
                Hold(false, seventh);
                GameHost.MoveHand(false, centre);
                Game.Frames(1);
                LetGo(false);
                Game.Frames(1);
                // The count stays at six storage lines after the seventh release, so a full pack
                // does not store it.
                Assert.Equal(6, MelonLogger.Lines.Count(l => l.Contains("Backpack holster: stored")));
                Assert.All(items, g => Assert.False(g.GetComponent<Rigidbody>().useGravity));
                Game.Toggle<BackpackHolsterAbility>();
                // Gravity and solid colliders come back inside the toggle call, before any frame
                // runs.
                Assert.All(items, g => Assert.True(g.GetComponent<Rigidbody>().useGravity && !g.GetComponent<BoxCollider>().isTrigger));
                // One frame is needed before the pack is gone, consistent with Unity's
                // `Object.Destroy` taking effect at the end of the frame.
                Game.Frames(1);
                Assert.Null(Game.Find("AlphaClip_Backpack"));
            });
        }

        [Fact]
        public void BackpackDroppedBelowTheLevelComesBackToTheBack()
        {
            // A pack that has been dropped and then falls to y = -21 is put back on the player's
            // back, worn and kinematic, at its original worn position.
            Sandbox.Run(() =>
            {
                Game.Start();
                // The ability instance is read before enabling so the same instance's `IsWorn` can
                // be checked later.
                var pack = Game.Ability<BackpackHolsterAbility>();
                Game.Toggle<BackpackHolsterAbility>();
                Game.Frames(1);
                GameObject root = Game.Find("AlphaClip_Backpack");
                Vector3 worn = root.transform.position;
                GameHost.MoveHand(true, pack.WornHandleWorld);
                GameHost.LeftController.gripForce = 1f;
                Game.Frames(1);
                GameHost.MoveHand(true, new Vector3(-1f, 1.2f, 1.5f));
                Game.Frames(1);
                GameHost.LeftController.gripForce = 0f;
                Game.Frames(1);
                Assert.False(pack.IsWorn);
                // The pack is teleported straight below the level instead of letting it fall, so
                // one frame is enough to trigger the return.
                root.transform.position = new Vector3(0f, -21f, 0f);
                Game.Frames(1);
                Assert.True(pack.IsWorn);
                AssertNear(worn, root.transform.position);
                Assert.True(root.GetComponent<Rigidbody>().isKinematic);
            });
        }

        [Fact]
        public void ThighSpawnGunGrabFromThighOpensPanelRightBShutsItAndReleaseReturnsIt()
        {
            // Gripping the gun on the thigh with the left hand opens the panel. The right B button
            // closes it, the panel is showing again once B is up and the gun is still held, and
            // opening the grip below 0.20 returns the gun to the thigh.
            Sandbox.Run(() =>
            {
                Game.Start();
                Game.Toggle<ThighSpawnGunAbility>();
                Game.Frames(1);
                Transform weapon = Child(Game.Find("MelteRel_ThighSpawnGun"), "Weapon");
                Vector3 onThigh = weapon.position;
                // This point in the gun's local space is where the left hand is placed to grip the
                // gun on the thigh.
                GameHost.MoveHand(true, weapon.TransformPoint(new Vector3(0f, 0.105f, 0.012f)));
                GameHost.LeftController.gripForce = 1f;
                Game.Frames(2);
                Game.AssertLogged("Thigh spawn gun: gripped with the left hand.");
                Game.AssertLogged("panel opened by grab");
                Assert.NotEmpty(PanelTexts());
                GameHost.RightController.bButton = true;
                Game.Frames(1);
                Assert.Empty(PanelTexts());
                GameHost.RightController.bButton = false;
                // A grip of 0.3 keeps the gun held because it is above 0.20. The panel shows again
                // after B is released.
                GameHost.LeftController.gripForce = 0.3f;     // still held above 0.20
                Game.Frames(1);
                Assert.NotEmpty(PanelTexts());
                GameHost.LeftController.gripForce = 0.1f;
                Game.Frames(1);
                Game.AssertLogged("returned to the thigh");
                Assert.Empty(PanelTexts());
                // Once returned, the gun sits within 1 cm of where it started on the thigh.
                AssertNear(onThigh, weapon.position, 0.01f);
            });
        }

        [Fact]
        public void ThighSpawnGunNeedsAPickDespawnsOnlySpawnedPropsAndUndoes()
        {
            // Pulling with nothing picked shows a prompt instead of spawning. In despawn mode,
            // only props that were spawned can be removed, and UNDO takes back the last spawn.
            Sandbox.Run(() =>
            {
                Game.Start();
                // The cone is made through `AssetSpawner`, so it counts as a spawned prop that
                // despawn mode may remove.
                GameObject cone = Prop("Modder.PropPack.Spawnable.TrafficCone", new Vector3(0.5f, 0.25f, 2.5f));
                Game.Toggle<ThighSpawnGunAbility>();
                GameHost.LeftController.bButton = true;
                Game.Frames(25);
                Aim(false, new Vector3(-0.5f, 0f, 2.5f));
                Pull();
                Assert.Contains("PICK AN ITEM FIRST", PanelTexts());
                // Clicking SPAWN switches the mode button's label to DESPAWN.
                Click("SPAWN");
                Assert.Contains("DESPAWN", PanelTexts());
                Aim(false, new Vector3(-0.5f, 0f, 2.5f));
                Pull();
                // Bare floor is refused with a message instead of being removed.
                Assert.Contains("NOT A SPAWNED PROP", PanelTexts());
                Aim(false, cone.transform.position);
                Pull();
                Assert.Null(Game.Find("Traffic Cone"));
                // Clicking DESPAWN switches back to spawn mode before the barrel is picked.
                Click("DESPAWN");
                Click("Barrel");
                Aim(false, new Vector3(-0.5f, 0f, 2.5f));
                Pull();
                Assert.NotNull(Game.Find("Barrel"));
                Click("UNDO");
                Game.Frames(1);
                Assert.Null(Game.Find("Barrel"));
            });
        }

        [Fact]
        public void ThighSpawnGunCategoriesAndSearchFilterTheItems()
        {
            // Categories narrow the list. Search covers all palettes, with typed keys shown in the
            // field followed by a caret, and X clears the search back to the category view.
            Sandbox.Run(() =>
            {
                Game.Start();
                Game.Toggle<ThighSpawnGunAbility>();
                GameHost.LeftController.bButton = true;
                Game.Frames(25);
                Assert.Contains("Watermelon", PanelTexts());
                Click("Prop Pack");
                Assert.Contains("Traffic Cone", PanelTexts());
                Assert.DoesNotContain("Watermelon", PanelTexts());
                Click("SEARCH ALL PALETTES...");
                foreach (string key in new[] { "m", "e", "l" }) Click(key);
                Assert.Contains("SEARCH: mel|", PanelTexts());
                Click("DONE");
                // After DONE, "mel" matches exactly one item, and the result count shows the query
                // in quotes.
                Assert.Contains("1 RESULT FOR \"mel\"", PanelTexts());
                Assert.DoesNotContain("Traffic Cone", PanelTexts());
                Click("Watermelon");
                Game.AssertLogged("Thigh spawn gun selected: Watermelon");
                Click("X");
                Assert.Contains("SEARCH ALL PALETTES...", PanelTexts());
                Assert.Contains("Traffic Cone", PanelTexts());
            });
        }

        [Fact]
        public void ThighSpawnGunStickScrollStepsCategoriesOnlyWhenSwitchedOn()
        {
            // Pushing the right stick sideways steps categories only once the preference is on.
            // The first push steps at once, a held push repeats after between 0.28 and 0.32 s, and
            // the stick must come back to centre before a push in the other direction counts.
            Sandbox.Run(() =>
            {
                Game.Start();
                Game.Toggle<ThighSpawnGunAbility>();
                GameHost.LeftController.bButton = true;
                Game.Frames(25);
                GameHost.RightController.thumbstickAxis = new Vector2(1f, 0f);
                // With the preference off, five frames of full right stick leave the category
                // unchanged.
                Game.Frames(5);
                Assert.DoesNotContain("CATEGORY: RECENT", PanelTexts());
                Prefs.SpawnGunThumbstickScroll = true;
                // The stick is centred for a frame after the preference is switched on, so the
                // next push starts from a neutral stick.
                GameHost.RightController.thumbstickAxis = Vector2.zero;
                Game.Frames(1);
                GameHost.RightController.thumbstickAxis = new Vector2(1f, 0f);
                Game.Frames(1);
                Assert.Contains("CATEGORY: RECENT", PanelTexts());
                Game.Frames(14);                               // 0.28 s: still waiting
                Assert.Contains("CATEGORY: RECENT", PanelTexts());
                Game.Frames(2);
                Assert.Contains("CATEGORY: FAVORITES", PanelTexts());
                // Reversing straight from right to left without passing centre does nothing,
                // because the stick is not re-armed.
                GameHost.RightController.thumbstickAxis = new Vector2(-1f, 0f);
                Game.Frames(1);
                Assert.Contains("CATEGORY: FAVORITES", PanelTexts());  // not re-armed in the middle
                GameHost.RightController.thumbstickAxis = Vector2.zero;
                Game.Frames(1);
                GameHost.RightController.thumbstickAxis = new Vector2(-1f, 0f);
                Game.Frames(1);
                Assert.Contains("CATEGORY: RECENT", PanelTexts());
            });
        }

        [Theory]
        [InlineData(5, false, true, "TAP (movement tap)")]
        [InlineData(20, false, false, "HOLD (spawn gun hold)")]
        [InlineData(5, true, false, "CHORD (B+Y, VR headset)")]
        public void SpawnGunButtonSortsYPresses(int frames, bool withB, bool tap, string kind)
        {
            // Each row holds Y, adds right B or not, then releases Y. A short Y alone is a tap, a
            // long Y alone is a hold, and Y with B is the headset chord. Y has already been down
            // for 2 frames before `frames` is added.
            Sandbox.Run(() =>
            {
                Game.Start();
                Game.Toggle<ThighSpawnGunAbility>();
                GameHost.LeftController.bButton = true;
                Game.Frames(2);
                GameHost.RightController.bButton = withB;
                Game.Frames(frames);
                // With the 2 earlier frames, the 5-frame rows hold Y for 7 frames and are not
                // holds. The 20-frame row holds it for 22 frames and is one, and B always prevents
                // a hold.
                Assert.Equal(frames >= 16 && !withB, SpawnGunButton.HoldActive);
                GameHost.LeftController.bButton = false;
                Game.Frames(1);
                // The tap is reported only on the frame Y is released.
                Assert.Equal(tap, SpawnGunButton.TapThisFrame);
                Game.AssertLogged("s -> " + kind);
                Game.Frames(1);
                // One frame later the tap flag is clear again, so it is a one-frame pulse.
                Assert.False(SpawnGunButton.TapThisFrame);
            });
        }

        [Fact]
        public void SpawnGunModelLoadsThePlaceholderAndRefusesMissingMaterials()
        {
            // Enabling the spawn gun loads the embedded model with three parts of three vertices
            // each and logs its size. `Load` returns null without a parent or with any of the
            // three materials missing.
            Sandbox.Run(() =>
            {
                Game.Start();
                Game.Toggle<ThighSpawnGunAbility>();
                Game.Frames(1);
                GameObject model = Game.Find("MelteRel_SpawnGunModel");
                Assert.NotNull(model);
                Assert.Equal(new[] { 3, 3, 3 }, new[] { "Body", "Detail", "Glow" }
                    .Select(n => Child(model, "MelteRel_SpawnGun_" + n).GetComponent<MeshFilter>().sharedMesh.vertices.Length));
                Game.AssertLogged("Spawn gun model: loaded embedded mesh (0.12 x 0.49 x 0.19 m).");
                var mat = new Material(Shader.Find("Unlit/Color"));
                // Even when it fails, `Load` still sets `bounds` to the model's 0.12 x 0.49 x 0.19
                // m size through its out parameter.
                Assert.Null(SpawnGunModel.Load(null, mat, mat, mat, out Bounds bounds));
                Assert.Equal(new Vector3(0.12f, 0.49f, 0.19f), bounds.size);
                Assert.Null(SpawnGunModel.Load(model.transform, mat, null, mat, out bounds));
                Game.AssertLogged("Spawn gun model: hologram materials are unavailable.");
            });
        }

        [Theory]
        [InlineData(0, "58", "bad mesh header")]
        [InlineData(4, "02", "unsupported mesh version")]
        [InlineData(5, "04", "unexpected mesh part count")]
        [InlineData(10, "04", "bad part size")]
        [InlineData(50, "03", "bad vertex index")]
        [InlineData(14, "0000C07F", "non-finite vertex")]
        [InlineData(122, "06", "truncated mesh data")]
        public void SpawnGunModelReaderRejectsDamagedMeshData(int offset, string hex, string reason)
        {
            // Each row overwrites bytes in a copy of the plugin assembly at a given distance past
            // a six-byte marker. It then loads that copy separately and expects `Load` to fail
            // with the named reason and leave no model behind.
            Sandbox.Run(() =>
            {
                Game.Start();
                // The assembly is read from disk so the embedded mesh resource can be changed
                // without touching the loaded copy.
                byte[] dll = System.IO.File.ReadAllBytes(typeof(Main).Assembly.Location);
                // The marker must occur in the file; `IndexOf` throws if it does not, which fails
                // the test.
                int at = IndexOf(dll, new byte[] { (byte)'A', (byte)'C', (byte)'S', (byte)'M', 1, 3 });
                byte[] patch = Convert.FromHexString(hex);
                Array.Copy(patch, 0, dll, at + offset, patch.Length);
                var here = System.Runtime.Loader.AssemblyLoadContext.GetLoadContext(typeof(Main).Assembly);
                // Loading into a separate context lets the modified copy sit beside the original.
                // The context passes every dependency to the host context, so `Transform` and
                // `Material` here are the same types the copy expects.
                var ctx = new Patched(here);
                var asm = ctx.LoadFromStream(new System.IO.MemoryStream(dll));
                var parent = new GameObject("Parent");
                var mat = new Material(Shader.Find("Unlit/Color"));
                // The last element stands for the out parameter; reflection writes the out value
                // back into this array after `Invoke`.
                object[] args = { parent.transform, mat, mat, mat, null };
                object result = asm.GetType("BoneMenu.SpawnGunModel").GetMethod("Load").Invoke(null, args);
                Assert.Null(result);
                // The bounds still hold the default size, so a failed read falls back to fixed
                // dimensions.
                Assert.Equal(new Vector3(0.12f, 0.49f, 0.19f), ((Bounds)args[4]).size);
                Game.AssertLogged("Spawn gun model failed; keeping the procedural gun: " + reason);
                Game.Frames(1);
                Assert.Null(Game.Find("MelteRel_SpawnGunModel"));
            });
        }

        [Theory]
        [InlineData("menu")]
        [InlineData("held")]
        [InlineData("one trigger")]
        [InlineData("wall")]
        [InlineData("look away")]
        public void LaserEyesHoldFireWithoutAClearTarget(string blocker)
        {
            // Each blocker stops the laser for 60 frames: the menu open, an item held, one trigger
            // at 0.6, a wall in the way, or the head turned away. Only the wall and turned-head
            // cases get far enough to log that no target was found.
            Sandbox.Run(() =>
            {
                Game.Start();
                Game.Toggle<LaserEyesAbility>();
                if (blocker == "menu") MenuSet.Current.Toggle(GameHost.Rig);
                if (blocker == "held") Hold(true, Prop("SLZ.BONELAB.Content.Spawnable.Watermelon", new Vector3(1f, 1f, 1f)));
                // The cover box is placed 1.7 m up and 2.5 m ahead to sit on the line of sight.
                if (blocker == "wall") new GameObject("Cover").AddComponent<BoxCollider>().transform.position = new Vector3(0f, 1.7f, 2.5f);
                if (blocker == "look away") GameHost.Rig.physicsRig.m_head.rotation = Quaternion.Euler(0f, 90f, 0f);
                GameHost.LeftController.trigger = blocker == "one trigger" ? 0.6f : 1f;
                GameHost.RightController.trigger = 1f;
                Game.Frames(60);
                Assert.False(GameHost.Npc.isDead);
                Assert.Null(Game.Find("AlphaClip_LaserEyes"));
                int noTarget = MelonLogger.Lines.Count(l => l.Contains("no player or NPC target was found"));
                // Menu, held item and half trigger never reach a target search, so no message is
                // logged for them. Wall and look-away log it exactly once over 60 frames instead
                // of every frame.
                Assert.Equal(blocker == "wall" || blocker == "look away" ? 1 : 0, noTarget);
            });
        }

        [Fact]
        public void LaserEyesPickTheNpcNearestTheGazeAndWaitOutTheCooldown()
        {
            // Among NPCs inside the gaze cone, the one nearest the gaze direction is killed. The
            // far NPC, about 17 degrees off, is outside the cone. The next shot waits for a
            // cooldown between 0.8 and 0.88 s.
            Sandbox.Run(() =>
            {
                Game.Start();
                var near = GameHost.SpawnNpc(new Vector3(0.6f, 0f, 8f), 180f);   // ~4 degrees off the gaze
                var far = GameHost.SpawnNpc(new Vector3(2.5f, 0f, 8f), 180f);    // ~17 degrees off: outside the cone
                // The head looks straight at the near NPC, so it is closer to the gaze than the
                // default NPC.
                GameHost.Rig.physicsRig.m_head.rotation = Quaternion.LookRotation(new Vector3(0.6f, -0.1f, 8f), Vector3.up);
                Game.Toggle<LaserEyesAbility>();
                GameHost.LeftController.trigger = 1f;
                GameHost.RightController.trigger = 1f;
                Game.Frames(1);
                Assert.True(near.isDead);
                Assert.False(GameHost.Npc.isDead || far.isDead);
                GameHost.Rig.physicsRig.m_head.rotation = Quaternion.identity;
                // Looking forward again at 40 frames (0.8 s) does not fire yet. By 44 frames (0.88
                // s) the default NPC is dead.
                Game.Frames(40);                                  // 0.8 s: still cooling down
                Assert.False(GameHost.Npc.isDead);
                Game.Frames(4);
                Assert.True(GameHost.Npc.isDead);
                Assert.False(far.isDead);
            });
        }

        // ------------------------------------------------------------------ helpers --

        private const float HolsterThreshold = 0.55f;

        /// <summary>
        /// Adds a child box collider with the given trigger and enabled states, so the holster can
        /// be checked on colliders other than the item's own grip box.
        /// </summary>
        private static BoxCollider Part(GameObject item, string name, bool trigger, bool enabled)
        {
            var go = new GameObject(name);
            go.transform.SetParent(item.transform, false);
            var box = go.AddComponent<BoxCollider>();
            box.isTrigger = trigger;
            box.enabled = enabled;
            return box;
        }

        /// <summary>
        /// Includes inactive children. `First` throws when no child has the name, which fails the
        /// test.
        /// </summary>
        private static Transform Child(GameObject root, string name) =>
            root.GetComponentsInChildren<Transform>(true).First(t => t.name == name);

        /// <summary>
        /// Waits a frame for the aim to settle, presses the trigger for one frame, releases it,
        /// then waits 18 frames so the spawn gun has acted on the release before the next check.
        /// </summary>
        private static void Pull()
        {
            Game.Frames(1);
            GameHost.RightController.trigger = 1f;
            Game.Frames(1);
            GameHost.RightController.trigger = 0f;
            Game.Frames(18);
        }

        /// <summary>
        /// A collectible load context whose dependency lookups all go back to the host context, so
        /// only the modified assembly itself is a second copy.
        /// </summary>
        private sealed class Patched : System.Runtime.Loader.AssemblyLoadContext
        {
            private readonly System.Runtime.Loader.AssemblyLoadContext _host;

            public Patched(System.Runtime.Loader.AssemblyLoadContext host) : base(true) { _host = host; }

            protected override System.Reflection.Assembly Load(System.Reflection.AssemblyName name) => _host.LoadFromAssemblyName(name);
        }

        /// <summary>
        /// Plain linear search for the first position where all pattern bytes match. It stops where
        /// the pattern would run past the end and throws when there is no match.
        /// </summary>
        private static int IndexOf(byte[] data, byte[] pattern)
        {
            for (int i = 0; i + pattern.Length <= data.Length; i++)
                if (!pattern.Where((b, k) => data[i + k] != b).Any()) return i;
            throw new InvalidOperationException("pattern not found");
        }

        /// <summary>
        /// The player's view camera is the camera found under the physics rig's head.
        /// </summary>
        private static Camera HeadCamera() => GameHost.Rig.physicsRig.m_head.GetComponentInChildren<Camera>();

        /// <summary>
        /// Sets both B buttons together, which is the B + Y chord the headset listens for.
        /// </summary>
        private static void Chord(bool down)
        {
            GameHost.RightController.bButton = down;
            GameHost.LeftController.bButton = down;
        }

        /// <summary>
        /// Destroyed components still appear from `FindObjectsOfType` until they are collected.
        /// Unity's overloaded null check drops them, so counts reflect only live objects.
        /// </summary>
        private static T[] Alive<T>() where T : Component => UnityEngine.Object.FindObjectsOfType<T>().Where(c => c != null).ToArray();

        /// <summary>
        /// Registers a spawnable for the barcode and spawns it at the given point. It returns
        /// whatever object the spawn callback had set by the time `Spawn` returned, or null if the
        /// callback had not run yet.
        /// </summary>
        private static GameObject Prop(string barcode, Vector3 at)
        {
            var spawnable = new Spawnable { crateRef = new SpawnableCrateReference(barcode) };
            AssetSpawner.Register(spawnable);
            GameObject made = null;
            AssetSpawner.Spawn(spawnable, at, Quaternion.identity, spawnCallback: g => made = g);
            return made;
        }

        private static Hand HandOf(bool left) => left ? GameHost.LeftHand : GameHost.RightHand;

        private static BaseController ControllerOf(bool left) => left ? GameHost.LeftController : GameHost.RightController;

        /// <summary>
        /// `Snatch` attaches the item, and the grip force is set to 1 so the abilities that read
        /// the controller also see a closed hand.
        /// </summary>
        private static void Hold(bool left, GameObject item)
        {
            item.GetComponent<Grip>().Snatch(HandOf(left));
            ControllerOf(left).gripForce = 1f;
        }

        /// <summary>
        /// Detaches the item and opens the grip, the reverse of `Hold`, so abilities see a real
        /// release.
        /// </summary>
        private static void LetGo(bool left)
        {
            HandOf(left).DetachObject();
            ControllerOf(left).gripForce = 0f;
        }

        /// <summary>
        /// The palm sits away from the hand's pivot, so each rotation moves the palm. Four passes
        /// let the aim from the palm settle onto the target.
        /// </summary>
        private static void Aim(bool left, Vector3 target)
        {
            Hand hand = HandOf(left);
            for (int i = 0; i < 4; i++)
                hand.transform.rotation = Quaternion.LookRotation(target - hand.palmPositionTransform.position, Vector3.up);
        }

        /// <summary>
        /// The holster point is 4.5 cm along the hand's up axis and 5.5 cm back along its forward
        /// axis from the hand transform.
        /// </summary>
        private static Vector3 WristPoint(bool left)
        {
            Transform wrist = HandOf(left).transform;
            return wrist.position + wrist.up * 0.045f - wrist.forward * 0.055f;
        }

        /// <summary>
        /// Returns the text of every active label parented directly to the spawn panel. Labels on
        /// other objects or hidden ones are ignored.
        /// </summary>
        private static string[] PanelTexts() =>
            Alive<TextMeshPro>().Where(t => t.gameObject.activeInHierarchy && t.transform.parent != null
                && t.transform.parent.name == "MelteRel_ThighSpawnGunPanel").Select(t => t.text).ToArray();

        /// <summary>
        /// Finds the first active panel label with the exact text and aims the right hand at its
        /// spot on the panel plane. It then taps the trigger for one frame and waits 5 frames so
        /// the panel can redraw.
        /// </summary>
        private static void Click(string label)
        {
            TextMeshPro text = Alive<TextMeshPro>().First(t => t.gameObject.activeInHierarchy && t.text == label
                && t.transform.parent != null && t.transform.parent.name == "MelteRel_ThighSpawnGunPanel");
            Vector3 local = text.transform.localPosition;
            // The label's local z is dropped so the aim lands on the panel surface itself, not in
            // front of or behind it.
            Aim(false, text.transform.parent.TransformPoint(new Vector3(local.x, local.y, 0f)));
            Game.Frames(1);
            GameHost.RightController.trigger = 1f;
            Game.Frames(1);
            GameHost.RightController.trigger = 0f;
            Game.Frames(5);
        }

        /// <summary>
        /// Passes when the two points are within the tolerance, 5 mm by default, and puts both
        /// vectors in the failure message.
        /// </summary>
        private static void AssertNear(Vector3 expected, Vector3 actual, float tolerance = 0.005f) =>
            Assert.True(Vector3.Distance(expected, actual) <= tolerance, "expected " + expected + " but was " + actual);
    }
}
