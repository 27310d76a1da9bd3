/*
 * Exercises BoneMenu's abilities, the point-delete tool and the panic grip reset against a
 * simulated game, with one xUnit fact per behaviour. Each fact runs its body through Sandbox.Run
 * and calls Game.Start first. It then drives input by setting fields on GameHost's controllers,
 * advances play with Game.Frames, and checks rigidbody velocities, destroyed objects, named line
 * renderers and MelonLogger lines. Prefs, PointDeleteTool.Enabled, Abilities.All and the
 * controller fields are static state that the facts set directly. The private helpers at the end
 * wrap the common steps: enabling an ability, spawning and holding props, moving palms and making
 * one clean button press.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BoneLib.BoneMenu;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.StandIn;
using MelonLoader;
using UnityEngine;
using Xunit;

namespace BoneMenu.Tests
{
    public class AbilityTests
    {
        /// <summary>
        /// Barcode passed to Actions.Spawn for the props that the point-delete facts aim at.
        /// </summary>
        private const string Melon = "SLZ.BONELAB.Content.Spawnable.Watermelon";

        // ---------------------------------------------------------------- tools: jobs 19, 20 --

        [Fact]
        public void PointDeleteLasersFromPalmsAndBOrYDespawnsThePointedProp()
        {
            Sandbox.Run(() =>
            {
                Game.Start();
                PointDeleteTool.Enabled = true;
                GameObject right = Spawn(Melon, Ahead(false, 1.5f));
                GameObject left = Spawn(Melon, Ahead(true, 1.5f));
                Game.Frames(1);
                LineRenderer laser = Laser(1);
                Assert.True(laser.enabled);
                Assert.True(Laser(0).enabled);
                // The expected end is 0.175 m short of the prop spawned 1.5 m ahead. With the
                // right palm at z 0.4, for example, it is 0.4 + 1.5 - 0.175 = 1.725, so the laser
                // stops where it meets the melon rather than at its centre.
                Assert.Equal(Palm(false).position.z + 1.5f - 0.175f, laser.GetPosition(1).z, 3);

                GameHost.RightController.bButton = true;   // B
                Game.Frames(1);
                // B on the right controller deletes only what the right laser points at; the left
                // melon survives until Y is pressed.
                Assert.True(right == null);
                Assert.False(left == null);
                GameHost.LeftController.bButton = true;    // Y
                Game.Frames(1);
                Assert.True(left == null);
                // Count reads every MelonLogger line, so the two removals must give exactly two
                // matching lines.
                Assert.Equal(2, Count("Point delete removed a local spawned prop."));
            });
        }

        [Fact]
        public void PanicKeyAResetsBothHandsGrips()
        {
            Sandbox.Run(() =>
            {
                Game.Start();
                // The panic button does nothing unless this preference is set;
                // PanicKeyOnlyOnPressEdgesAndOnlyWhenOn shows A being left to the game otherwise.
                Prefs.PanicButtonEnabled = true;
                Hold(true, GameHost.Pistol);
                Hold(false, GameHost.Sword);
                // Holding sets both an attached object and bodyJointsIgnored on the hands, and the
                // reset must clear both on both hands.
                Assert.True(GameHost.LeftHand.HasAttachedObject() && GameHost.RightHand.bodyJointsIgnored);
                GameHost.RightController.aButton = true;
                Game.Frames(1);
                Assert.False(GameHost.LeftHand.HasAttachedObject());
                Assert.False(GameHost.RightHand.HasAttachedObject());
                Assert.False(GameHost.LeftHand.bodyJointsIgnored || GameHost.RightHand.bodyJointsIgnored);
                Game.AssertLogged("Grip reset: released both player hands");
            });
        }

        // ---------------------------------------------------------------- abilities: 25-37 --

        [Fact]
        public void JetpackLiftsWhileAHeld()
        {
            Sandbox.Run(() =>
            {
                Game.Start();
                On<JetpackAbility>();
                // The log reports how many body parts the ability cached when it was enabled; the
                // assertion below then checks every rigidbody in the rig's selfRbs.
                Game.AssertLogged("Jetpack: found 5 body parts to lift.");
                GameHost.RightController.aButton = true;
                Game.Frames(5);
                GameHost.RightController.aButton = false;
                Game.Frames(3);
                // The expected 1.3 m/s is five held frames at 13 m/s² over a 0.02 s step each (5 ×
                // 13 × 0.02). The three released frames must add nothing and take nothing away.
                foreach (Rigidbody rb in Body()) Assert.Equal(5 * 13f * 0.02f, rb.velocity.y, 3);
            });
        }

        [Fact]
        public void HandFlapFlightLiftsAfterBothHandsRaiseAndSweepDown()
        {
            Sandbox.Run(() =>
            {
                Game.Start();
                On<HandFlapFlightAbility>();
                // Raising both palms 0.04 m a frame for six frames (0.24 m in all) arms the flap
                // but gives no lift on its own.
                MoveHands(0.04f, 6);
                Assert.Equal(0f, Pelvis().velocity.y);
                // The downward sweep of 0.1 m a frame is what turns into lift, which is checked
                // three frames later.
                MoveHands(-0.1f, 3);
                Game.Frames(3);
                Assert.True(Pelvis().velocity.y > 1f, "lift " + Pelvis().velocity.y);
            });
        }

        [Fact]
        public void SpiderManRopeHooksTheWallAndPulls()
        {
            Sandbox.Run(() =>
            {
                Game.Start();
                On<SpiderManAbility>();
                GameHost.RightController.trigger = 1f;
                Game.Frames(15);
                Game.AssertLogged("Spider-man: rope shot 14.1 m to a surface.");
                Game.AssertLogged("Spider-man: rope landed, pulling.");
                LineRenderer rope = Line("MelteRel_SpiderManRope");
                Assert.True(rope.enabled);
                // The rope ends at z 14.5, on the wall's face, the same end the point-delete laser
                // reaches in PointDeleteBranches. The pull must then drive the whole body along +z
                // faster than 10 m/s.
                Assert.Equal(14.5f, rope.GetPosition(1).z, 3);
                Assert.True(Game.Rig.physicsRig.wholeBodyVelocity.z > 10f, "pull " + Game.Rig.physicsRig.wholeBodyVelocity);

                // The palm aims at open sky beside a box: the sphere cast starts in the box, which is
                // no surface, so the rope goes on to the hand's forward and hooks the wall.
                GameHost.RightController.trigger = 0f;
                Game.Frames(1);
                GameHost.RightHand.palmPositionTransform.rotation = Quaternion.LookRotation(Vector3.up, Vector3.back);
                Game.BoxBesideRightPalm();
                GameHost.RightController.trigger = 1f;
                Game.Frames(15);
                Assert.Equal(14.5f, rope.GetPosition(1).z, 3);
            });
        }

        [Fact]
        public void ConfettiGunSpawnsAndFiresTheBlasterOnTriggerAndGrip()
        {
            Sandbox.Run(() =>
            {
                Game.Start();
                On<ConfettiGunAbility>();
                // Trigger and grip together on one controller make the combo; trigger alone does
                // nothing, as ConfettiFiresOnComboEdgesAfterItsCooldown shows.
                GameHost.RightController.trigger = 1f;
                GameHost.RightController.gripForce = 1f;
                Game.Frames(2);
                // Single fails unless exactly one blaster exists after the combo. That blaster
                // must already have fired once and be moving forward at 24 m/s.
                Gun gun = Guns().Single();
                Assert.Equal("Confetti Blaster", gun.gameObject.name);
                Assert.Equal(1, gun.shotsFired);
                Assert.Equal(24f, gun.GetComponent<Rigidbody>().velocity.z, 3);
            });
        }

        [Fact]
        public void SuperJumpAddsUpwardVelocityOncePerAPress()
        {
            Sandbox.Run(() =>
            {
                Game.Start();
                On<SuperJumpAbility>();
                // A stays held for four frames, yet each body part gains 4.5 m/s only once, so the
                // jump fires on the press edge.
                GameHost.RightController.aButton = true;
                Game.Frames(4);
                foreach (Rigidbody rb in Body()) Assert.Equal(4.5f, rb.velocity.y, 3);
            });
        }

        [Fact]
        public void DashPushesAlongTheTorsoFacingOnB()
        {
            Sandbox.Run(() =>
            {
                Game.Start();
                On<DashAbility>();
                GameHost.RightController.bButton = true;
                Game.Frames(2);
                // The whole 7.5 m/s lands on +z, the torso's facing in the host rig, with nothing
                // on x or y.
                Assert.Equal(new Vector3(0f, 0f, 7.5f), Pelvis().velocity);
                Game.AssertLogged("Dash: added 7.5 m/s forward velocity.");
            });
        }

        [Fact]
        public void SuperDashRagdollsABurstThenRecovers()
        {
            Sandbox.Run(() =>
            {
                Game.Start();
                On<SuperDashAbility>();
                GameHost.RightController.bButton = true;
                Game.Frames(2);
                // The burst ragdolls the rig and sets the pelvis to 10 m/s forward; 45 frames
                // later the ragdoll must have ended.
                Assert.True(Game.Rig.physicsRig.ragdolled);
                Assert.Equal(10f, Pelvis().velocity.z, 3);
                Game.AssertLogged("Super dash: ragdolled burst at 10.0 m/s.");
                Game.Frames(45);
                Assert.False(Game.Rig.physicsRig.ragdolled);
            });
        }

        [Fact]
        public void BackfilpOnYRagdollsFlipsBackwardAndUp()
        {
            Sandbox.Run(() =>
            {
                Game.Start();
                On<BackfilpAbility>();
                GameHost.LeftController.bButton = true;   // Y
                Game.Frames(2);
                Assert.True(Game.Rig.physicsRig.ragdolled);
                Assert.Equal(new Vector3(0f, 5.5f, -9f), Pelvis().velocity);
                // -2π rad/s about x is one full backward turn a second, to go with the backward
                // (-z) and upward push in the velocity.
                Assert.Equal(-2f * Mathf.PI, Pelvis().angularVelocity.x, 3);
                Game.AssertLogged("Backfilp: local ragdoll, backward 9.0 m/s, up 5.5 m/s.");
            });
        }

        [Fact]
        public void StickRagdollLaunchesTowardTheLeftStick()
        {
            Sandbox.Run(() =>
            {
                Game.Start();
                On<StickRagdollAbility>();
                // With the left stick fully right, the launch takes x from the stick (7.5 m/s),
                // adds 2.8 m/s up and leaves z at zero.
                GameHost.LeftController.thumbstickAxis = new Vector2(1f, 0f);
                Game.Frames(2);
                Assert.True(Game.Rig.physicsRig.ragdolled);
                Vector3 v = Pelvis().velocity;
                Assert.Equal(7.5f, v.x, 3);
                Assert.Equal(2.8f, v.y, 3);
                Assert.Equal(0f, v.z, 3);
            });
        }

        [Fact]
        public void AirBrakeOnXCancelsHorizontalVelocity()
        {
            Sandbox.Run(() =>
            {
                Game.Start();
                On<AirBrakeAbility>();
                // Every body part gets a mixed velocity; X must zero x and z but keep the -1 m/s
                // fall.
                SetBodyVelocity(new Vector3(3f, -1f, 2f));
                GameHost.LeftController.aButton = true;   // X
                Game.Frames(1);
                foreach (Rigidbody rb in Body()) Assert.Equal(new Vector3(0f, -1f, 0f), rb.velocity);
            });
        }

        [Fact]
        public void LowGravityCancelsMostOfGravity()
        {
            Sandbox.Run(() =>
            {
                Game.Start();
                On<LowGravityAbility>();
                Game.Frames(10);
                // The velocity is positive, so the expectation counts only the ability's push
                // against gravity. That push is 65 percent of 9.81 m/s² over ten 0.02 s steps: 10
                // × 9.81 × 0.65 × 0.02 ≈ 1.275 m/s.
                foreach (Rigidbody rb in Body()) Assert.Equal(10 * 9.81f * 0.65f * 0.02f, rb.velocity.y, 3);
            });
        }

        [Fact]
        public void SuperSpeedRaisesTheRemapRigSpeedCapAndRestoresIt()
        {
            Sandbox.Run(() =>
            {
                Game.Start();
                SuperSpeedAbility speed = On<SuperSpeedAbility>();
                Game.Frames(3);
                // The host's speed cap of 2 becomes 5 while the ability is on, a factor of 2.5;
                // toggling it off puts 2 back.
                Assert.Equal(5f, Game.Rig.remapHeptaRig.maxVelocity, 3);
                Abilities.Toggle(speed, Game.Rig);
                Assert.Equal(2f, Game.Rig.remapHeptaRig.maxVelocity, 3);
            });
        }

        [Fact]
        public void SuperStrengthRaisesAvatarStrengthsAndRestoresThem()
        {
            Sandbox.Run(() =>
            {
                Game.Start();
                SuperStrengthAbility strength = On<SuperStrengthAbility>();
                Game.Frames(3);
                var a = Game.Rig.avatar;
                // The upper, lower and grip strengths go from 1.5 to 15 each, ten times as much,
                // and all three return to 1.5 on toggle off.
                Assert.Equal(new[] { 15f, 15f, 15f }, new[] { a._strengthUpper, a._strengthLower, a._strengthGrip });
                Abilities.Toggle(strength, Game.Rig);
                Assert.Equal(new[] { 1.5f, 1.5f, 1.5f }, new[] { a._strengthUpper, a._strengthLower, a._strengthGrip });
            });
        }

        // ---------------------------------------------------------------- rules and branches --

        [Fact]
        public void InputButtonsFollowHandedness()
        {
            Sandbox.Run(() =>
            {
                Game.Start();
                // Each case gives the ability button, the handedness, the physical press as side
                // then face ("RA" is the right controller's A, "LB" the left's B), and whether
                // IsHeld should see it. Left-handed swaps sides, so RightA is read from the left
                // controller and LeftY from the right controller's B.
                var cases = new (JetpackButton button, bool leftHanded, string pressed, bool expected)[]
                {
                    (JetpackButton.RightA, false, "RA", true), (JetpackButton.RightA, false, "LA", false),
                    (JetpackButton.RightA, true, "LA", true), (JetpackButton.RightA, true, "RA", false),
                    (JetpackButton.RightB, true, "LB", true), (JetpackButton.LeftX, true, "RA", true),
                    (JetpackButton.LeftY, false, "LB", true), (JetpackButton.LeftY, true, "RB", true),
                };
                foreach (var c in cases)
                {
                    // Both controllers' A and B are cleared first, so a press left from the
                    // previous case cannot satisfy the next one.
                    foreach (BaseController x in new[] { GameHost.LeftController, GameHost.RightController }) x.aButton = x.bButton = false;
                    Prefs.LeftHanded = c.leftHanded;
                    // The first letter of pressed picks the controller and the second picks A; any
                    // other letter means B.
                    BaseController ctl = c.pressed[0] == 'L' ? GameHost.LeftController : GameHost.RightController;
                    if (c.pressed[1] == 'A') ctl.aButton = true; else ctl.bButton = true;
                    Assert.True(c.expected == AbilityInput.IsHeld(c.button), c.ToString());
                }
            });
        }

        [Fact]
        public void InputReadsNothingWithoutARigAndTopFacesNeedBoth()
        {
            Sandbox.Run(() =>
            {
                Game.Start();
                GameHost.RightController.bButton = true;
                // Right B alone is not enough: TopFaceButtonsHeld needs B held on both
                // controllers.
                Assert.False(AbilityInput.TopFaceButtonsHeld());
                GameHost.LeftController.bButton = true;
                GameHost.LeftController.thumbstickAxis = new Vector2(0.5f, 0.5f);
                Assert.True(AbilityInput.TopFaceButtonsHeld());
                // Thumbstick(true) reads the left controller's stick.
                Assert.Equal(new Vector2(0.5f, 0.5f), AbilityInput.Thumbstick(true));
                // Once the rig is destroyed, input reads nothing, even though the buttons and the
                // stick stay set.
                UnityEngine.Object.Destroy(Game.Rig.gameObject);
                Assert.False(AbilityInput.IsHeld(JetpackButton.RightB));
                Assert.Equal(Vector2.zero, AbilityInput.Thumbstick(true));
                var bodies = new List<Rigidbody> { null };
                // CacheBody with no rig empties the given list, including the null placed in it
                // beforehand.
                AbilityInput.CacheBody(null, bodies);
                Assert.Empty(bodies);
            });
        }

        [Fact]
        public void ToggleWithoutARigOnlyFlipsAndANewRigReRunsOnEnable()
        {
            Sandbox.Run(() =>
            {
                Game.Start();
                JetpackAbility jet = Game.Ability<JetpackAbility>();
                // A null rig only flips Enabled and logs ON. OnEnable does not run, so the body
                // parts are never cached, as the missing "found" line shows.
                Abilities.Toggle(jet, null);
                Assert.True(jet.Enabled);
                Game.AssertLogged("Ability Jetpack (A) ON");
                Assert.False(Game.Logged("Jetpack: found"));
                GameHost.RightController.aButton = true;
                Game.Frames(3);
                Assert.Equal(0f, Pelvis().velocity.y);   // nothing cached: inert

                Example.Host.LoadLevel();                 // a new rig
                GameHost.RightController.aButton = true;
                Game.Frames(3);
                // LoadLevel brings a new rig; the still-enabled jetpack runs its enable step
                // again, finds the body and lifts it.
                Game.AssertLogged("Jetpack: found 5 body parts to lift.");
                Assert.True(Pelvis().velocity.y > 0f);
            });
        }

        [Fact]
        public void AFailingAbilityFailsShutExceptInLatePose()
        {
            Sandbox.Run(() =>
            {
                Game.Start();
                // Each stage gets one Throwing ability, which throws from just that stage's
                // method.
                foreach (string stage in new[] { "enable", "disable", "tick", "fixed", "late" })
                {
                    // A failure in LateTick is logged every frame and leaves the ability on; a
                    // failure anywhere else is logged once and turns the ability off.
                    bool staysOn = stage == "late";
                    var bad = new Throwing(stage);
                    Abilities.All.Add(bad);
                    // For the disable stage the ability starts enabled, so the toggle below runs
                    // OnDisable.
                    if (stage == "disable") bad.Enabled = true;
                    Abilities.Toggle(bad, Game.Rig);
                    Game.Frames(3);
                    Assert.True(staysOn == bad.Enabled, stage);
                    // Three frames give three late failures, so LateTick runs once a frame, while
                    // every other stage logs its failure only once.
                    Assert.True((staysOn ? 3 : 1) == MelonLogger.Lines.Count(l => l.Contains("Ability Throwing " + stage + " ") && l.Contains("failed")), stage);
                    // Removed so that later stages run without it.
                    Abilities.All.Remove(bad);
                }
            });
        }

        [Fact]
        public void PointDeleteBranches()
        {
            Sandbox.Run(() =>
            {
                Game.Start();
                PointDeleteTool.Enabled = true;
                // pointed sits 1 m ahead of the right palm, and far sits 4.5 m ahead of the left
                // palm, past the tool's 4 m reach.
                GameObject pointed = Spawn(Melon, Ahead(false, 1f));
                GameObject far = Spawn(Melon, Ahead(true, 4.5f));

                // Held object is deleted instead of the pointed one.
                GameObject held = Hold(false, GameHost.Pistol);
                Press(GameHost.RightController);
                Assert.True(held == null);
                Assert.False(pointed == null);

                // Within the 0.3 s cooldown a new press does nothing.
                Press(GameHost.RightController);
                Assert.False(pointed == null);
                // These fifteen frames, with the three each Press spends, make 21 frames since the
                // first delete. At 1/60 s a frame that is 0.35 s, past the 0.3 s cooldown.
                Game.Frames(15);
                Press(GameHost.RightController);
                Assert.True(pointed == null);

                // Beyond 4 m nothing is hit; the laser ends 4 m out.
                Press(GameHost.LeftController);
                Assert.False(far == null);
                // When nothing lies within reach, the left laser ends exactly 4 m along the palm's
                // forward.
                Assert.Equal(Palm(true).position.z + 4f, Laser(0).GetPosition(1).z, 3);

                // Something that is not a spawned prop (the wall) is never deleted.
                Game.Rig.transform.position = new Vector3(0f, 0f, 12f);
                Press(GameHost.LeftController);
                // With the rig moved to z 12, the wall is within 4 m of the left palm, so the
                // laser stops on the wall's face at z 14.5.
                Assert.Equal(14.5f, Laser(0).GetPosition(1).z, 3);
                Assert.Contains(UnityEngine.Object.FindObjectsOfType<BoxCollider>(), b => b.gameObject.name == "Wall");

                // Menu open: lasers off and buttons ignored.
                GameObject near = Spawn(Melon, Ahead(false, 1f));
                // Selecting this entry toggles the menu; the second Select below closes it again.
                Game.Select("Open / close menu now");
                Game.Frames(1);
                Press(GameHost.RightController);
                Assert.False(near == null);
                Assert.False(Laser(1).enabled);

                // Disabled: lasers hidden.
                Game.Select("Open / close menu now");
                PointDeleteTool.Enabled = false;
                Game.Frames(1);
                Assert.False(Laser(0).enabled || Laser(1).enabled);
                Press(GameHost.RightController);
                Assert.False(near == null);

                // A new level: the lasers are built again.
                PointDeleteTool.Enabled = true;
                // LoadLevel gives a new rig, and one frame is enough for the enabled tool to show
                // both lasers again.
                Example.Host.LoadLevel();
                Game.Frames(1);
                Assert.True(Laser(0).enabled && Laser(1).enabled);
            });
        }

        [Fact]
        public void PanicKeyOnlyOnPressEdgesAndOnlyWhenOn()
        {
            Sandbox.Run(() =>
            {
                Game.Start();
                Hold(false, GameHost.Sword);
                GameHost.RightController.aButton = true;
                Game.Frames(3);
                Assert.True(GameHost.RightHand.HasAttachedObject());   // off: A is left to the game
                Prefs.PanicButtonEnabled = true;
                Game.Frames(5);                                        // held A turning armed counts once
                GameHost.RightController.aButton = false;
                Game.Frames(1);
                GameHost.RightController.aButton = true;
                Game.Frames(1);
                // Two resets are expected: one when arming while A was already down (not one per
                // held frame), and one for the fresh press after the release.
                Assert.Equal(2, Count("Grip reset: released"));
                Actions.ResetGrips(null);
                // ResetGrips with a null rig logs this failure instead of resetting.
                Game.AssertLogged("Grip reset failed: player hands are not available.");
            });
        }

        [Fact]
        public void DashCooldownDropsEarlyPressesAndCapsSpeed()
        {
            Sandbox.Run(() =>
            {
                Game.Start();
                On<DashAbility>();
                Press(GameHost.RightController);
                Press(GameHost.RightController);   // inside 0.3 s: dropped
                Assert.Equal(7.5f, Pelvis().velocity.z, 3);
                Game.Frames(15);
                Press(GameHost.RightController);   // capped at 11 m/s
                // 7.5 + 7.5 would be 15 m/s, so the second dash adds only the 3.5 m/s left below
                // the 11 m/s cap.
                Assert.Equal(11f, Pelvis().velocity.z, 3);
                Game.Frames(15);
                Press(GameHost.RightController);   // at the cap nothing is added
                Assert.Equal(11f, Pelvis().velocity.z, 3);
                // Only two "added" lines appear: neither the dropped press nor the press at the
                // cap logs one.
                Assert.Equal(2, Count("Dash: added"));
            });
        }

        [Fact]
        public void StickRagdollNeedsRecentringAndItsCooldown()
        {
            Sandbox.Run(() =>
            {
                Game.Start();
                GameHost.LeftController.thumbstickAxis = new Vector2(0f, 1f);   // pushed at enable
                On<StickRagdollAbility>();
                Game.Frames(3);
                // A stick already pushed when the ability turns on does not launch; it must go
                // back to centre first.
                Assert.False(Game.Rig.physicsRig.ragdolled);
                GameHost.LeftController.thumbstickAxis = Vector2.zero;
                Game.Frames(1);
                GameHost.LeftController.thumbstickAxis = new Vector2(0f, 1f);
                Game.Frames(70);                                                  // held: fires once
                Assert.Equal(1, Count("Stick ragdoll: local launch"));
                Assert.False(Game.Rig.physicsRig.ragdolled);                     // recovered after 1.2 s
            });
        }

        [Fact]
        public void ScaledValuesRecaptureOutsideChanges()
        {
            Sandbox.Run(() =>
            {
                Game.Start();
                SuperSpeedAbility speed = On<SuperSpeedAbility>();
                Game.Rig.remapHeptaRig.maxVelocity = 3f;   // the game sets its own cap
                Game.Frames(2);
                // The outside cap of 3 becomes the new base and is scaled by the same 2.5 as
                // before: 3 × 2.5 = 7.5. Toggling off restores 3, not the original 2.
                Assert.Equal(7.5f, Game.Rig.remapHeptaRig.maxVelocity, 3);
                Abilities.Toggle(speed, Game.Rig);
                Assert.Equal(3f, Game.Rig.remapHeptaRig.maxVelocity, 3);
            });
        }

        [Fact]
        public void ConfettiFiresOnComboEdgesAfterItsCooldown()
        {
            Sandbox.Run(() =>
            {
                Game.Start();
                On<ConfettiGunAbility>();
                GameHost.LeftController.trigger = 1f;       // trigger alone: nothing
                Game.Frames(2);
                Assert.Empty(Guns());
                GameHost.LeftController.gripForce = 1f;
                Game.Frames(5);                              // held: one shot
                GameHost.LeftController.gripForce = 0f;
                Game.Frames(1);
                GameHost.LeftController.gripForce = 1f;     // pressed within 0.2 s: used up
                Game.Frames(10);
                Assert.Single(Guns());
                GameHost.LeftController.gripForce = 0f;
                Game.Frames(1);
                GameHost.LeftController.gripForce = 1f;
                Game.Frames(1);
                // A fresh combo after the cooldown spawns a second blaster, and each of the two
                // blasters has fired exactly once.
                Assert.Equal(2, Guns().Count(g => g.shotsFired == 1));
            });
        }

        [Fact]
        public void SpiderManHoldingHandIsBusyAndReleasingDropsTheRope()
        {
            Sandbox.Run(() =>
            {
                Game.Start();
                On<SpiderManAbility>();
                Hold(false, GameHost.Pistol);
                GameHost.RightController.trigger = 1f;
                Game.Frames(3);
                Game.AssertLogged("Spider-man: right hand is holding something, so the trigger is left to it.");
                Assert.False(Game.Logged("rope shot"));

                // The free left hand still shoots a rope, and letting go of its trigger drops the
                // rope at once.
                GameHost.LeftController.trigger = 1f;
                Game.Frames(10);
                Assert.True(Line("MelteRel_SpiderManRope").enabled);
                GameHost.LeftController.trigger = 0f;
                Game.Frames(1);
                Assert.False(Line("MelteRel_SpiderManRope").enabled);
            });
        }

        [Fact]
        public void AnOpenMenuHoldsBackFlipsAndDropsRopes()
        {
            Sandbox.Run(() =>
            {
                Game.Start();
                On<BackfilpAbility>();
                On<SpiderManAbility>();
                GameHost.LeftController.trigger = 1f;
                Game.Frames(10);
                Assert.True(Line("MelteRel_SpiderManRope").enabled);
                Game.Select("Open / close menu now");
                Game.Frames(1);
                // Opening the menu drops the live rope.
                Assert.False(Line("MelteRel_SpiderManRope").enabled);
                GameHost.LeftController.bButton = true;   // Y while the menu is open
                Game.Frames(2);
                Game.Select("Open / close menu now");
                Game.Frames(3);                            // closed with Y still held: no flip
                Assert.False(Game.Rig.physicsRig.ragdolled);
                Assert.False(Line("MelteRel_SpiderManRope").enabled);   // a held trigger is no fresh pull
                GameHost.LeftController.bButton = false;
                Game.Frames(1);
                GameHost.LeftController.bButton = true;
                Game.Frames(2);
                // Only a fresh Y press after the menu closes does the flip.
                Assert.True(Game.Rig.physicsRig.ragdolled);
            });
        }

        [Fact]
        public void FlapAndJetpackLimits()
        {
            Sandbox.Run(() =>
            {
                Game.Start();
                On<HandFlapFlightAbility>();
                MoveHands(-0.1f, 4);                       // a sweep without a raise first
                Game.Frames(2);
                Assert.Equal(0f, Pelvis().velocity.y);
                // Flap is switched off again so that its lift does not mix into the jetpack check.
                Abilities.Toggle(Game.Ability<HandFlapFlightAbility>(), Game.Rig);

                On<JetpackAbility>();
                SetBodyVelocity(new Vector3(0f, 3f, 0f));   // above the 2.5 m/s cap: hover
                GameHost.RightController.aButton = true;
                Game.Frames(1);
                // At 3 m/s, over the 2.5 m/s cap, the jetpack only hovers. One frame adds 9.81 ×
                // 0.02 ≈ 0.196 m/s, exactly one step of gravity, giving 3.196 m/s.
                Assert.Equal(3f + 9.81f * 0.02f, Pelvis().velocity.y, 3);
            });
        }

        // ---------------------------------------------------------------- helpers --

        private sealed class Throwing : Ability
        {
            /// <summary>
            /// The stage decides which one of the five overrides below throws; the other four do
            /// nothing.
            /// </summary>
            private readonly string _stage;
            public Throwing(string stage) { _stage = stage; }
            public override string Name => "Throwing " + _stage;
            public override SyncKind Sync => SyncKind.LocalOnly;
            public override void OnEnable(RigManager rig) { if (_stage == "enable") throw new InvalidOperationException("x"); }
            public override void OnDisable(RigManager rig) { if (_stage == "disable") throw new InvalidOperationException("x"); }
            public override void Tick(RigManager rig) { if (_stage == "tick") throw new InvalidOperationException("x"); }
            public override void FixedTick(RigManager rig) { if (_stage == "fixed") throw new InvalidOperationException("x"); }
            public override void LateTick(RigManager rig) { if (_stage == "late") throw new InvalidOperationException("x"); }
        }

        /// <summary>
        /// Toggles the ability through Game.Toggle and fails the fact unless it ended up enabled,
        /// so calling this for an ability that is already on fails.
        /// </summary>
        private static T On<T>() where T : Ability
        {
            T a = Game.Toggle<T>();
            Assert.True(a.Enabled);
            return a;
        }

        /// <summary>
        /// Copies the physics rig's selfRbs into a List so the facts can loop over an ordinary
        /// collection.
        /// </summary>
        private static List<Rigidbody> Body()
        {
            var list = new List<Rigidbody>();
            foreach (Rigidbody rb in Game.Rig.physicsRig.selfRbs) list.Add(rb);
            return list;
        }

        private static Rigidbody Pelvis() => Game.Rig.physicsRig.m_pelvis.GetComponent<Rigidbody>();

        private static void SetBodyVelocity(Vector3 v)
        {
            foreach (Rigidbody rb in Body()) rb.velocity = v;
        }

        private static Transform Palm(bool left) => (left ? GameHost.LeftHand : GameHost.RightHand).palmPositionTransform;

        /// <summary>
        /// Gives the point that many metres along the palm's forward from the palm position; the
        /// facts compare only z because the palms face along +z.
        /// </summary>
        private static Vector3 Ahead(bool left, float metres) => Palm(left).position + Palm(left).forward * metres;

        private static GameObject Spawn(string barcode, Vector3 at)
        {
            GameObject got = null;
            Actions.Spawn(barcode, at, Quaternion.identity, null, g => got = g);
            // The callback has to run before Actions.Spawn returns; otherwise got is still null
            // here and the fact fails.
            Assert.NotNull(got);
            return got;
        }

        private static GameObject Hold(bool left, string barcode)
        {
            // The prop is spawned at the palm and put into that hand, and PutInHand has to report
            // success.
            GameObject go = Spawn(barcode, Palm(left).position);
            Assert.True(Actions.PutInHand(go, Game.Rig, left));
            return go;
        }

        /// <summary>
        /// Each frame moves both palms by dy (negative for down) and then advances one frame, so
        /// the flap code sees a steady sweep of dy per frame.
        /// </summary>
        private static void MoveHands(float dy, int frames)
        {
            for (int i = 0; i < frames; i++)
            {
                GameHost.MoveHand(true, Palm(true).position + Vector3.up * dy);
                GameHost.MoveHand(false, Palm(false).position + Vector3.up * dy);
                Game.Frames(1);
            }
        }

        /// <summary>
        /// Two frames down, then one frame up: the press edge is seen, and the release makes the
        /// next Press a fresh edge. Each call spends three frames.
        /// </summary>
        private static void Press(BaseController c)
        {
            c.bButton = true;
            Game.Frames(2);
            c.bButton = false;
            Game.Frames(1);
        }

        /// <summary>
        /// Single fails the fact unless exactly one LineRenderer carries this name.
        /// </summary>
        private static LineRenderer Line(string name) =>
            UnityEngine.Object.FindObjectsOfType<LineRenderer>().Single(l => l.gameObject.name == name);

        /// <summary>
        /// Index 0 is the left palm's laser and index 1 the right palm's.
        /// </summary>
        private static LineRenderer Laser(int i) => Line("AlphaClip_PointDeleteLaser_" + i);

        private static Gun[] Guns() => UnityEngine.Object.FindObjectsOfType<Gun>();

        /// <summary>
        /// Counts matching log lines, so a message logged twice counts twice.
        /// </summary>
        private static int Count(string text) => MelonLogger.Lines.Count(l => l.Contains(text));
    }
}
