/*
 * Player movement abilities for the rig: dashes, ragdoll launches, a flip, braking, gravity
 * changes and a speed-cap multiplier. Each ability caches the body rigidbodies into its own list
 * when enabled and clears that list when disabled, and it does nothing while the list is empty.
 * Abilities that react to buttons or the stick read input in Tick each frame and only set a queued
 * flag. FixedTick then consumes that flag and changes velocity or ragdoll state during the physics
 * step. Prefs.LeftHanded picks the labels, the stick, and whether the thigh spawn gun's tap
 * replaces the direct button read.
 */
using System;
using System.Collections.Generic;
using Il2CppSLZ.Marrow;
using LabFusion.Player;
using LabFusion.Scene;
using MelonLoader;
using UnityEngine;

namespace BoneMenu
{
    /// <summary>
    /// A one-shot push along the torso's horizontal facing. Local-only: each
    /// player adds velocity to their own body, and the game's own sync puts
    /// the movement on the network.
    /// </summary>
    public class DashAbility : Ability
    {
        public override string Name => Prefs.LeftHanded ? "Dash (Y)" : "Dash (B)";
        public override SyncKind Sync => SyncKind.LocalOnly;

        /// <summary>
        /// Filled by AbilityInput.CacheBody on enable and cleared on disable. While it is empty,
        /// FixedTick returns without dashing.
        /// </summary>
        private readonly List<Rigidbody> _body = new List<Rigidbody>();
        /// <summary>
        /// The button state from the previous Tick. A dash queues only on the rising edge from
        /// released to held.
        /// </summary>
        private bool _wasHeld;
        /// <summary>
        /// Set in Tick and consumed by the next FixedTick. Several presses before one physics step
        /// still produce a single dash.
        /// </summary>
        private bool _dashQueued;
        /// <summary>
        /// The earliest Time.time at which another dash may apply. Zero means no cooldown is
        /// pending.
        /// </summary>
        private float _nextDashTime;

        public override void OnEnable(RigManager rig)
        {
            AbilityInput.CacheBody(rig, _body);
            // Starts the edge baseline from the current button state, so a button already held at
            // enable does not fire until it is released and pressed again.
            _wasHeld = AbilityInput.IsHeld(JetpackButton.RightB);
            _dashQueued = false;
            _nextDashTime = 0f;
        }

        public override void OnDisable(RigManager rig)
        {
            // Emptying the list makes any FixedTick that runs after disable a no-op.
            _body.Clear();
            _dashQueued = false;
        }

        public override void Tick(RigManager rig)
        {
            // While the thigh spawn gun is active (left-handed), its button
            // drives the dash through the "Dash" tap.
            if (ThighSpawnGunAbility.Active && Prefs.LeftHanded)
            {
                // Keeps _wasHeld in step with the spawn gun button while this path owns input, so
                // the baseline is current when control returns to the direct button read.
                _wasHeld = SpawnGunButton.Held;
                if (SpawnGunButton.TapThisFrame)
                {
                    SpawnGunButton.ConsumeTap("Dash");
                    _dashQueued = true;
                }
                // Returning here skips the direct button read, so the two input paths never both
                // queue a dash in one frame.
                return;
            }
            // A fresh press of the button queues one pending dash.
            bool held = AbilityInput.IsHeld(JetpackButton.RightB);
            // Only a press counts. Holding the button across many frames queues a single dash.
            if (held && !_wasHeld)
            {
                _dashQueued = true;
            }
            _wasHeld = held;
        }

        // Velocity is physics state: apply it from FixedUpdate.
        public override void FixedTick(RigManager rig)
        {
            if (!_dashQueued)
            {
                return;
            }
            // The flag is cleared before the checks below. A press that is rejected by cooldown or
            // a missing rig is dropped, not kept for a later step.
            _dashQueued = false;
            if (_body.Count == 0 || Time.time < _nextDashTime || rig == null || rig.physicsRig == null)
            {
                return;
            }
            PhysicsRig phys = rig.physicsRig;
            Vector3 fwd = FloatingMenu.TorsoForward(phys);
            // Flattening to the horizontal plane keeps the push level. A torso facing nearly
            // straight up or down leaves almost no vector.
            fwd.y = 0;
            // A squared length of 0.001 is a length of about 0.03. Below that the direction is too
            // unreliable to normalise, so the press is dropped.
            if (fwd.sqrMagnitude <= 0.001f)
            {
                return;
            }
            fwd.Normalize();
            // Cap the total speed along the dash direction at ~11 m/s.
            float along = Vector3.Dot(phys.wholeBodyVelocity, fwd);
            // along is the current speed in the dash direction. For example, with DashVelocity 6
            // and DashMaxSpeed 11: at rest add = 6, at 8 m/s add = 3, and at 12 m/s add = -1,
            // which skips the dash. Moving backward makes along negative, so DashVelocity alone
            // limits the push.
            float add = Mathf.Min(Settings.DashVelocity, Settings.DashMaxSpeed - along);
            if (add <= 0f)
            {
                return;
            }
            AbilityHands.AddVelocity(_body, fwd * add, skipKinematic: true);
            // The cooldown starts only after a dash is applied. Rejected presses do not extend it.
            _nextDashTime = Time.time + Settings.DashCooldown;
            Melon<Main>.Logger.Msg("Dash: added " + add.ToString("F1") + " m/s forward velocity.");
        }
    }

    /// <summary>
    /// A velocity burst that ragdolls the rig for a short while, then
    /// recovers it.
    /// </summary>
    public class SuperDashAbility : Ability
    {
        /// <summary>
        /// The constants cap the burst together. At rest add = min(10, 15) = 10. At 8 m/s forward
        /// add = min(10, 7) = 7, for a total of 15. At 15 m/s add = 0, which the 0.1 threshold
        /// rejects.
        /// </summary>
        private const float BurstSpeed = 10f;            // m/s added along travel
        private const float MaximumForwardSpeed = 15f;   // never accumulate past this
        private const float RagdollDuration = 0.85f;
        private const float Cooldown = 1.4f;

        public override string Name => Prefs.LeftHanded ? "Super dash (Y)" : "Super dash (B)";
        public override SyncKind Sync => SyncKind.LocalOnly;

        private readonly List<Rigidbody> _body = new List<Rigidbody>();
        /// <summary>
        /// The rig this ability ragdolled. While it is non-null, a recovery is pending at
        /// _recoverAt.
        /// </summary>
        private PhysicsRig _ragdollRig;
        private bool _wasHeld;
        private bool _dashQueued;
        private float _recoverAt;
        private float _nextDashTime;

        public override void OnEnable(RigManager rig)
        {
            // Undoes any ragdoll left from an earlier enable before the body is recached.
            Recover();
            AbilityInput.CacheBody(rig, _body);
            _wasHeld = AbilityInput.IsHeld(JetpackButton.RightB);
            _dashQueued = false;
            _nextDashTime = 0f;
        }

        public override void OnDisable(RigManager rig)
        {
            Recover();
            _body.Clear();
            _dashQueued = false;
        }

        public override void Tick(RigManager rig)
        {
            // Recovery is checked each frame, before the input branches. It still happens while
            // the thigh spawn gun path returns early.
            if (_ragdollRig != null && Time.time >= _recoverAt)
            {
                Recover();
            }
            // The thigh spawn gun owns the button; see DashAbility.
            if (ThighSpawnGunAbility.Active && Prefs.LeftHanded)
            {
                _wasHeld = SpawnGunButton.Held;
                if (SpawnGunButton.TapThisFrame)
                {
                    SpawnGunButton.ConsumeTap("Super Dash");
                    _dashQueued = true;
                }
                return;
            }
            bool held = AbilityInput.IsHeld(JetpackButton.RightB);
            if (held && !_wasHeld)
            {
                _dashQueued = true;
            }
            _wasHeld = held;
        }

        public override void FixedTick(RigManager rig)
        {
            if (!_dashQueued)
            {
                return;
            }
            _dashQueued = false;
            if (_body.Count == 0 || Time.time < _nextDashTime || rig == null || rig.physicsRig == null)
            {
                return;
            }
            PhysicsRig phys = rig.physicsRig;
            Vector3 fwd = FloatingMenu.TorsoForward(phys);
            fwd.y = 0;
            if (fwd.sqrMagnitude <= 0.001f)
            {
                return;
            }
            fwd.Normalize();
            float along = Vector3.Dot(phys.wholeBodyVelocity, fwd);
            float add = Mathf.Min(BurstSpeed, MaximumForwardSpeed - along);
            // Rejects bursts of 0.1 m/s or less, so the rig is not ragdolled for a negligible
            // push.
            if (add <= 0.1f)
            {
                return;
            }
            // Releases any ragdoll still pending before _ragdollRig is overwritten. Otherwise the
            // reference to that ragdoll would be lost.
            Recover();
            // The rig is ragdolled before the velocity is added, so the burst acts on the
            // ragdolled body. Recovery follows RagdollDuration (0.85 s) later, inside the 1.4 s
            // cooldown.
            phys.RagdollRig();
            _ragdollRig = phys;
            _recoverAt = Time.time + RagdollDuration;
            AbilityHands.AddVelocity(_body, fwd * add, skipKinematic: true);
            _nextDashTime = Time.time + Cooldown;
            // Logs the resulting speed along the dash direction, which is the existing speed plus
            // the added part.
            Melon<Main>.Logger.Msg("Super dash: ragdolled burst at " + (along + add).ToString("F1") + " m/s.");
        }

        private void Recover()
        {
            if (_ragdollRig == null)
            {
                return;
            }
            // A failed UnRagdollRig is logged, not thrown. The fields below are cleared either
            // way, so recovery is attempted only once per ragdoll.
            try
            {
                _ragdollRig.UnRagdollRig();
            }
            catch (Exception e)
            {
                Melon<Main>.Logger.Warning("Super dash recovery failed: " + e.Message);
            }
            _ragdollRig = null;
            _recoverAt = 0f;
        }
    }

    /// <summary>
    /// Backflip from the left Y button. While the level is networked this uses
    /// LabFusion's Knockout ragdoll; offline (or if that fails) it falls back
    /// to the local rig ragdoll. It is guarded against overlapping another
    /// ragdoll.
    /// </summary>
    public class BackfilpAbility : Ability
    {
        public override string Name => Prefs.LeftHanded ? "Backfilp (B)" : "Backfilp (Y)";
        /// <summary>
        /// Marked as synced because, on a networked level, the ragdoll goes through LabFusion's
        /// LocalRagdoll.Knockout.
        /// </summary>
        public override SyncKind Sync => SyncKind.LabFusionSynced;

        private readonly List<Rigidbody> _body = new List<Rigidbody>();
        private PhysicsRig _ragdollRig;
        /// <summary>
        /// True while a Fusion knockout started by this ability is still in its window. Tick clears
        /// it after _recoverAt, and CancelFusionRagdoll clears it on disable.
        /// </summary>
        private bool _usedFusionRagdoll;
        /// <summary>
        /// The horizontal axis the flip spins about. It is computed when a flip fires and held for
        /// the spin window.
        /// </summary>
        private Vector3 _spinAxis;
        private bool _flipSpin;
        /// <summary>
        /// The spin is applied only while _flipSpin is set and Time.time has not passed _spinUntil.
        /// </summary>
        private float _spinUntil;
        private bool _wasHeld;
        private bool _flipQueued;
        private float _recoverAt;
        private float _nextFlipTime;

        public override void OnEnable(RigManager rig)
        {
            Recover();
            _usedFusionRagdoll = false;
            AbilityInput.CacheBody(rig, _body);
            // Use the current Y state as the edge baseline: if Y is held while
            // the ability is enabled, it must be released and pressed again
            // before the flip queues.
            _wasHeld = AbilityInput.IsHeld(JetpackButton.LeftY);
            _flipQueued = false;
            _nextFlipTime = 0f;
            _flipSpin = false; _spinUntil = 0f;
            Melon<Main>.Logger.Msg("Backfilp ready: press " + (Prefs.LeftHanded ? "B" : "Y") + ".");
        }

        public override void OnDisable(RigManager rig)
        {
            // Asks a Fusion knockout started here to end first, then releases any local ragdoll.
            // This way disabling mid-flip does not leave either one running under this ability's
            // control.
            CancelFusionRagdoll();
            Recover();
            _body.Clear();
            _flipQueued = false;
            _flipSpin = false; _spinUntil = 0f;
        }

        public override void Tick(RigManager rig)
        {
            // A local ragdoll is released by Recover. The Fusion knockout was given the same
            // duration when started, so on that path only the local flags are reset.
            if (_ragdollRig != null && Time.time >= _recoverAt)
            {
                Recover();
            }
            else if (_usedFusionRagdoll && Time.time >= _recoverAt)
            {
                _usedFusionRagdoll = false;
                _flipSpin = false;
            }
            // While a menu is open, the baseline follows the button and any queued flip is
            // dropped. Pressing Y in a menu, or closing one with Y held, does not flip.
            if (MenuSet.IsAnyOpen)
            {
                _wasHeld = AbilityInput.IsHeld(JetpackButton.LeftY);
                _flipQueued = false;
                return;
            }
            // While the thigh spawn gun is active (right-handed), the flip is
            // driven by the "Backflip" tap.
            if (ThighSpawnGunAbility.Active && !Prefs.LeftHanded)
            {
                _wasHeld = SpawnGunButton.Held;
                if (SpawnGunButton.TapThisFrame)
                {
                    SpawnGunButton.ConsumeTap("Backflip");
                    _flipQueued = true;
                }
                return;
            }
            bool held = AbilityInput.IsHeld(JetpackButton.LeftY);
            if (held && !_wasHeld)
            {
                _flipQueued = true;
            }
            _wasHeld = held;
        }

        public override void FixedTick(RigManager rig)
        {
            ApplyFlipSpin(rig);
            if (!_flipQueued)
            {
                return;
            }
            _flipQueued = false;
            // Besides the cooldown, a flip is refused while this ability's local ragdoll or any
            // LocalRagdoll knockout is active, so two ragdolls never overlap.
            if (MenuSet.IsAnyOpen
                || _body.Count == 0
                || _ragdollRig != null
                || LocalRagdoll.KnockedOut
                || Time.time < _nextFlipTime
                || rig == null
                || rig.physicsRig == null)
            {
                return;
            }
            PhysicsRig phys = rig.physicsRig;
            Vector3 fwd = FloatingMenu.TorsoForward(phys);
            fwd.y = 0;
            if (fwd.sqrMagnitude <= 0.001f)
            {
                return;
            }
            fwd.Normalize();
            Vector3 backward = -fwd;
            Vector3 vel = phys.wholeBodyVelocity;
            // Tops up speed to the targets instead of adding a fixed amount. With
            // BackfilpBackSpeed 4, moving forward at 2 m/s gives a backward dot of -2, so addBack
            // = 6. Already moving back at 5 m/s gives 0. addUp follows the same rule on vel.y.
            float addBack = Mathf.Max(0f, Settings.BackfilpBackSpeed - Vector3.Dot(vel, backward));
            float addUp = Mathf.Max(0f, Settings.BackfilpUpSpeed - vel.y);
            Vector3 impulse = backward * addBack + Vector3.up * addUp;

            // Recover also clears the spin flags, so it must run before the spin for this flip is
            // set up.
            Recover();
            _usedFusionRagdoll = false;
            // Flip about the horizontal axis across the torso.
            _spinAxis = Vector3.Cross(fwd, Vector3.up);
            if (_spinAxis.sqrMagnitude > 0.0001f) { _spinAxis.Normalize(); } else { _spinAxis = Vector3.right; }
            _flipSpin = true;
            _spinUntil = Time.time + Settings.BackfilpRagdollDuration;
            bool fusion = false;
            try
            {
                // If the networked check throws, the level is treated as offline and the local
                // ragdoll is used.
                fusion = NetworkSceneManager.IsLevelNetworked;
            }
            catch
            {
            }
            if (fusion)
            {
                try
                {
                    LocalRagdoll.Knockout(Settings.BackfilpRagdollDuration, false);
                    _usedFusionRagdoll = true;
                    // Sets _recoverAt to match the knockout length, so Tick clears the Fusion
                    // flags when the knockout should be over.
                    _recoverAt = Time.time + Settings.BackfilpRagdollDuration;
                }
                catch (Exception e)
                {
                    Melon<Main>.Logger.Warning("Backfilp: Fusion ragdoll failed, using the local one: " + e.Message);
                    RagdollLocally(phys);
                }
            }
            else
            {
                RagdollLocally(phys);
            }

            // The impulse is added after the ragdoll starts. ApplyFlipSpin runs again right away
            // so the spin begins on this same physics step, not the next one.
            AbilityHands.AddVelocity(_body, impulse, skipKinematic: true);
            ApplyFlipSpin(rig);

            // The cooldown counts from the flip itself, not from recovery.
            _nextFlipTime = Time.time + Settings.BackfilpCooldown;
            Melon<Main>.Logger.Msg("Backfilp: " + (fusion ? "Fusion" : "local") + " ragdoll, backward " +
                addBack.ToString("F1") + " m/s, up " + addUp.ToString("F1") + " m/s.");
        }

        /// <summary>
        /// Holds a pitch spin on the body for the length of the flip window.
        /// </summary>
        private void ApplyFlipSpin(RigManager rig)
        {
            if (!_flipSpin)
            {
                return;
            }
            if (Time.time > _spinUntil)
            {
                _flipSpin = false;
                return;
            }
            if (rig == null || rig.physicsRig == null)
            {
                return;
            }
            // Spin the pelvis rigidbody; the body rigidbody set is only the
            // fallback if no pelvis rigidbody is resolvable.
            Vector3 target = _spinAxis * (2f * Mathf.PI);
            Rigidbody pelvisRb = null;
            try
            {
                // Looks first on the pelvis object, then up its parents. Exceptions from a missing
                // or destroyed pelvis are swallowed and lead to the body-list fallback.
                pelvisRb = rig.physicsRig.m_pelvis.GetComponent<Rigidbody>();
                if (pelvisRb == null)
                {
                    pelvisRb = rig.physicsRig.m_pelvis.transform.GetComponentInParent<Rigidbody>();
                }
            }
            catch
            {
            }
            // When a non-kinematic pelvis rigidbody exists, only it is driven, and the return
            // skips the body list.
            if (pelvisRb != null && !pelvisRb.isKinematic)
            {
                SetSpin(pelvisRb, target);
                return;
            }
            foreach (Rigidbody rb in _body)
            {
                if (rb != null && !rb.isKinematic)
                {
                    SetSpin(rb, target);
                }
            }
        }

        /// <summary>
        /// Replaces only the spin component along _spinAxis and keeps the rest. With av =
        /// (1,0.5,0), axis (-1,0,0) and target (-2π,0,0), comp = (1,0,0) and the result is
        /// (-2π,0.5,0). Because this runs every FixedTick during the window, the spin is held at
        /// the target.
        /// </summary>
        private void SetSpin(Rigidbody rb, Vector3 target)
        {
            Vector3 av = rb.angularVelocity;
            Vector3 comp = Vector3.Project(av, _spinAxis);
            rb.angularVelocity = av + (target - comp);
        }

        /// <summary>
        /// Records the ragdolled rig and its recovery time, so Tick and Recover can undo it later.
        /// </summary>
        private void RagdollLocally(PhysicsRig phys)
        {
            phys.RagdollRig();
            _ragdollRig = phys;
            _recoverAt = Time.time + Settings.BackfilpRagdollDuration;
        }

        private void Recover()
        {
            // Do not clear _usedFusionRagdoll here: OnDisable must still be
            // able to drop a backfilp-owned Fusion ragdoll.
            _flipSpin = false; _spinUntil = 0f;
            // _spinUntil is reset above even when no local ragdoll exists, so a Fusion-path spin
            // also stops here.
            if (_ragdollRig == null)
            {
                return;
            }
            try
            {
                _ragdollRig.UnRagdollRig();
            }
            catch (Exception e)
            {
                Melon<Main>.Logger.Warning("Backfilp recovery failed: " + e.Message);
            }
            _ragdollRig = null;
            _recoverAt = 0f;
        }

        private void CancelFusionRagdoll()
        {
            // Only a knockout this ability started is cleared. The flag is reset before the call,
            // so a thrown exception does not cause repeated attempts.
            if (!_usedFusionRagdoll)
            {
                return;
            }
            _usedFusionRagdoll = false;
            try
            {
                LocalRagdoll.ToggleRagdoll(false);
            }
            catch (Exception e)
            {
                Melon<Main>.Logger.Warning("Backfilp: could not clear the Fusion ragdoll: " + e.Message);
            }
        }
    }

    /// <summary>
    /// Ragdoll launch from the dominant thumbstick: left stick when
    /// right-handed, right stick when left-handed. Pushing past a deadzone
    /// ragdolls the player and launches them in the stick direction (forward
    /// = torso facing). The stick must return under the deadzone before it
    /// can fire again, so a held push never re-fires.
    /// </summary>
    public class StickRagdollAbility : Ability
    {
        public override string Name => Prefs.LeftHanded ? "Stick ragdoll (R)" : "Stick ragdoll (L)";
        public override SyncKind Sync => SyncKind.LabFusionSynced;

        private readonly List<Rigidbody> _body = new List<Rigidbody>();
        private PhysicsRig _ragdollRig;
        private bool _usedFusionRagdoll;
        private Vector3 _spinAxis;
        private bool _spinning;
        private float _spinUntil;
        /// <summary>
        /// _launchLeft is the stick that fired. _lastStickLeft detects a handedness change between
        /// frames.
        /// </summary>
        private bool _launchLeft;
        private bool _lastStickLeft;
        /// <summary>
        /// Set only when the stick is inside the deadzone. Each push beyond it fires once, then
        /// waits for the stick to recenter.
        /// </summary>
        private bool _armed;
        private bool _launchQueued;
        /// <summary>
        /// The stick vector captured in Tick, for FixedTick to use. It is zeroed whenever a launch
        /// is dropped or consumed.
        /// </summary>
        private Vector2 _launchStick;
        private float _recoverAt;
        private float _nextLaunchTime;

        public override void OnEnable(RigManager rig)
        {
            Recover();
            _usedFusionRagdoll = false;
            AbilityInput.CacheBody(rig, _body);
            _launchQueued = false;
            // Right-handed players launch with the left stick. Left-handed players use the right
            // stick.
            _launchLeft = !Prefs.LeftHanded;
            _lastStickLeft = _launchLeft;
            _launchStick = Vector2.zero;
            _nextLaunchTime = 0f;
            _spinning = false; _spinUntil = 0f;
            const float Deadzone = Settings.StickRagdollDeadZone;
            Vector2 cur = AbilityInput.Thumbstick(_launchLeft);
            // Compares squared lengths so no square root is needed. A stick already pushed at
            // enable starts unarmed and must recenter first.
            _armed = cur.sqrMagnitude < Deadzone * Deadzone;
            Melon<Main>.Logger.Msg("Stick ragdoll ready: push the " + (_launchLeft ? "left" : "right") +
                " stick in a direction (" + _body.Count + " body parts).");
        }

        public override void OnDisable(RigManager rig)
        {
            CancelFusionRagdoll();
            Recover();
            _body.Clear();
            _launchQueued = false;
            _launchStick = Vector2.zero;
            _armed = false;
            _spinning = false; _spinUntil = 0f;
        }

        public override void Tick(RigManager rig)
        {
            if (_ragdollRig != null && Time.time >= _recoverAt)
            {
                Recover();
            }
            else if (_usedFusionRagdoll && Time.time >= _recoverAt)
            {
                _usedFusionRagdoll = false;
                _spinning = false;
            }
            bool useLeft = !Prefs.LeftHanded;
            // Handedness changed while enabled: the stick switches, any pending launch is dropped,
            // and the new stick must recenter before firing.
            if (useLeft != _lastStickLeft)
            {
                _lastStickLeft = useLeft;
                _launchLeft = useLeft;
                _launchQueued = false;
                _launchStick = Vector2.zero;
                _armed = false;
            }
            // Disarms while a menu is open, so a stick used to navigate a menu does not launch
            // when the menu closes until it returns under the deadzone.
            if (MenuSet.IsAnyOpen)
            {
                _launchQueued = false;
                _launchStick = Vector2.zero;
                _armed = false;
                return;
            }
            // Deadzone / latch / recenter logic.
            const float Deadzone = Settings.StickRagdollDeadZone;
            Vector2 stick = AbilityInput.Thumbstick(useLeft);
            // With a deadzone of 0.5, (0.3,0.3) has squared length 0.18, which is under 0.25, so
            // the stick arms. (0.5,0.4) gives 0.41 and may fire.
            if (stick.sqrMagnitude < Deadzone * Deadzone)
            {
                _armed = true;
                return;
            }
            if (!_armed)
            {
                return;
            }
            _armed = false;
            _launchLeft = useLeft;
            _launchStick = stick;
            // Disarming before queuing means holding the stick out queues a single launch.
            _launchQueued = true;
            Melon<Main>.Logger.Msg("Stick ragdoll: " + (_launchLeft ? "left" : "right") + " stick pushed " +
                stick.x.ToString("F2") + "," + stick.y.ToString("F2") + ".");
        }

        // Velocity/ragdoll work is physics state: apply it from FixedUpdate.
        public override void FixedTick(RigManager rig)
        {
            ApplySpin(rig);
            if (!_launchQueued)
            {
                return;
            }
            _launchQueued = false;
            Vector2 stick = _launchStick;
            _launchStick = Vector2.zero;
            const float Deadzone = Settings.StickRagdollDeadZone;
            // Rechecks the captured vector. A zeroed _launchStick fails this check and is ignored.
            if (stick.sqrMagnitude < Deadzone * Deadzone)
            {
                return;
            }
            if (MenuSet.IsAnyOpen
                || _body.Count == 0
                || _ragdollRig != null
                || LocalRagdoll.KnockedOut
                || Time.time < _nextLaunchTime
                || rig == null
                || rig.physicsRig == null)
            {
                return;
            }
            PhysicsRig phys = rig.physicsRig;
            Vector3 fwd = FloatingMenu.TorsoForward(phys);
            fwd.y = 0;
            if (fwd.sqrMagnitude <= 0.001f)
            {
                return;
            }
            fwd.Normalize();
            // For fwd = (0,0,1), Cross(up, fwd) is (1,0,0), the player's right. The fallbacks
            // apply only if that vector degenerates.
            Vector3 right = Vector3.Cross(Vector3.up, fwd);
            if (right.sqrMagnitude <= 0.001f)
            {
                right = phys.m_head.right;
            }
            right.y = 0;
            if (right.sqrMagnitude <= 0.001f)
            {
                right = Vector3.right;
            }
            right.Normalize();
            // Maps the stick onto the ground plane. (1,0) launches right, (0,1) launches forward,
            // and (-0.7,-0.7) launches back-left. A zero result falls back to forward.
            Vector3 dir = right * stick.x + fwd * stick.y;
            if (dir.sqrMagnitude <= 0.001f)
            {
                dir = fwd;
            }
            dir.Normalize();

            Vector3 vel = phys.wholeBodyVelocity;
            float along = Vector3.Dot(vel, dir);
            // As with the backfilp, speed along dir and upward speed are topped up to the targets.
            // An existing motion that already reaches a target adds nothing for that part.
            float add = Mathf.Max(0f, Settings.StickRagdollSpeed - along);
            float addUp = Mathf.Max(0f, Settings.StickRagdollUpSpeed - vel.y);
            Vector3 impulse = dir * add + Vector3.up * addUp;

            Recover();
            _usedFusionRagdoll = false;
            // Tumble about the horizontal axis across the launch direction.
            _spinAxis = Vector3.Cross(Vector3.up, dir);
            if (_spinAxis.sqrMagnitude > 0.0001f) { _spinAxis.Normalize(); } else { _spinAxis = Vector3.right; }
            _spinning = true;
            _spinUntil = Time.time + Settings.StickRagdollDuration;
            bool fusion = false;
            try
            {
                fusion = NetworkSceneManager.IsLevelNetworked;
            }
            catch
            {
            }
            if (fusion)
            {
                try
                {
                    LocalRagdoll.Knockout(Settings.StickRagdollDuration, false);
                    _usedFusionRagdoll = true;
                    _recoverAt = Time.time + Settings.StickRagdollDuration;
                }
                catch (Exception e)
                {
                    Melon<Main>.Logger.Warning("Stick ragdoll: Fusion ragdoll failed, using the local one: " + e.Message);
                    RagdollLocally(phys);
                }
            }
            else
            {
                RagdollLocally(phys);
            }
            AbilityHands.AddVelocity(_body, impulse, skipKinematic: true);
            ApplySpin(rig);
            // The cooldown counts from the launch.
            _nextLaunchTime = Time.time + Settings.StickRagdollCooldown;
            Melon<Main>.Logger.Msg("Stick ragdoll: " + (fusion ? "Fusion" : "local") + " launch, stick " +
                stick.x.ToString("F2") + "," + stick.y.ToString("F2") + ", speed " + add.ToString("F1") + " m/s.");
        }

        private void ApplySpin(RigManager rig)
        {
            if (!_spinning)
            {
                return;
            }
            if (Time.time > _spinUntil)
            {
                _spinning = false;
                return;
            }
            if (rig == null || rig.physicsRig == null)
            {
                return;
            }
            // Same tumble as the backfilp, faster; the pelvis rigidbody is
            // preferred, the body set is the fallback.
            Vector3 target = _spinAxis * (2f * Mathf.PI * (4f / 3f));
            Rigidbody pelvisRb = null;
            try
            {
                pelvisRb = rig.physicsRig.m_pelvis.GetComponent<Rigidbody>();
                if (pelvisRb == null)
                {
                    pelvisRb = rig.physicsRig.m_pelvis.transform.GetComponentInParent<Rigidbody>();
                }
            }
            catch
            {
            }
            // A non-kinematic pelvis rigidbody takes the whole spin. Otherwise each non-kinematic
            // body rigidbody gets it.
            if (pelvisRb != null && !pelvisRb.isKinematic)
            {
                SetSpin(pelvisRb, target);
                return;
            }
            foreach (Rigidbody rb in _body)
            {
                if (rb != null && !rb.isKinematic)
                {
                    SetSpin(rb, target);
                }
            }
        }

        /// <summary>
        /// Overwrites only the component along _spinAxis. Components on other axes are left as they
        /// are.
        /// </summary>
        private void SetSpin(Rigidbody rb, Vector3 target)
        {
            Vector3 av = rb.angularVelocity;
            Vector3 comp = Vector3.Project(av, _spinAxis);
            rb.angularVelocity = av + (target - comp);
        }

        private void RagdollLocally(PhysicsRig phys)
        {
            phys.RagdollRig();
            _ragdollRig = phys;
            _recoverAt = Time.time + Settings.StickRagdollDuration;
        }

        private void Recover()
        {
            // The spin stops on every call, even when no local ragdoll is pending.
            _spinning = false; _spinUntil = 0f;
            if (_ragdollRig == null)
            {
                return;
            }
            try
            {
                _ragdollRig.UnRagdollRig();
            }
            catch (Exception e)
            {
                Melon<Main>.Logger.Warning("Stick ragdoll recovery failed: " + e.Message);
            }
            _ragdollRig = null;
            _recoverAt = 0f;
        }

        private void CancelFusionRagdoll()
        {
            if (!_usedFusionRagdoll)
            {
                return;
            }
            // The flag is cleared before the call, so a failure is logged once and not retried.
            _usedFusionRagdoll = false;
            try
            {
                LocalRagdoll.ToggleRagdoll(false);
            }
            catch (Exception e)
            {
                Melon<Main>.Logger.Warning("Stick ragdoll: could not clear the Fusion ragdoll: " + e.Message);
            }
        }
    }

    /// <summary>
    /// Cancels horizontal velocity once per press of the X button.
    /// </summary>
    public class AirBrakeAbility : Ability
    {
        public override string Name => Prefs.LeftHanded ? "Air brake (A)" : "Air brake (X)";
        public override SyncKind Sync => SyncKind.LocalOnly;

        private readonly List<Rigidbody> _body = new List<Rigidbody>();
        private bool _wasHeld;

        public override void OnEnable(RigManager rig)
        {
            AbilityInput.CacheBody(rig, _body);
            // Seeds the edge baseline, so X held at enable does not brake until it is pressed
            // again.
            _wasHeld = AbilityInput.IsHeld(JetpackButton.LeftX);
        }

        public override void OnDisable(RigManager rig)
        {
            _body.Clear();
        }

        public override void FixedTick(RigManager rig)
        {
            // Reading the button here keeps the brake to a single edge and
            // applies the velocity from physics state.
            bool held = AbilityInput.IsHeld(JetpackButton.LeftX);
            // Brakes only on a press while the body list and the physics rig exist. The baseline
            // below is updated on every step either way.
            if (held && !_wasHeld && _body.Count > 0 && rig != null && rig.physicsRig != null)
            {
                Vector3 vel = rig.physicsRig.wholeBodyVelocity;
                vel.y = 0;
                // 0.0625 is 0.25 squared, so the brake applies only when horizontal speed is at
                // least 0.25 m/s. Adding -vel removes that horizontal motion and leaves vertical
                // speed untouched.
                if (vel.sqrMagnitude >= 0.0625f)
                {
                    AbilityHands.AddVelocity(_body, -vel, skipKinematic: false);
                }
            }
            _wasHeld = held;
        }
    }

    /// <summary>
    /// Cancels 65% of downward gravity on each body rigidbody.
    /// </summary>
    public class LowGravityAbility : Ability
    {
        private readonly List<Rigidbody> _body = new List<Rigidbody>();
        public override string Name => "Low gravity";
        public override SyncKind Sync => SyncKind.LocalOnly;
        public override void OnEnable(RigManager rig) { AbilityInput.CacheBody(rig, _body); }
        public override void OnDisable(RigManager rig) { _body.Clear(); }

        public override void FixedTick(RigManager rig)
        {
            // Skips when gravity is zero or points up, so no extra upward push is added in those
            // cases.
            if (_body.Count == 0 || Physics.gravity.y >= 0f)
            {
                return;
            }
            // An upward acceleration of 65% of the current gravity on each body rigidbody.
            float grav = -Physics.gravity.y;
            // For Physics.gravity = (0,-9.81,0), grav is 9.81 and the upward acceleration is 9.81
            // × LowGravityReduction. The body then falls with the remaining fraction of gravity.
            float offset = grav * Settings.LowGravityReduction;
            AbilityHands.AddAcceleration(_body, Vector3.up * offset, skipKinematic: false);
        }
    }

    /// <summary>
    /// Turns the rig 180 degrees about the head's right axis and reverses
    /// gravity on the body rigidbodies. On disable, each rigidbody's original
    /// useGravity value and the rig's original position and rotation are
    /// restored.
    /// </summary>
    public class UpsideDownGravityAbility : Ability
    {
        public override string Name => "Upside-down gravity";
        public override SyncKind Sync => SyncKind.LocalOnly;
        public override void OnEnable(RigManager rig)
        {
            // Defensive: drop any lingering gravity overrides before capturing
            // the original values again.
            RestoreGravity();
            _flipped = false;
            AbilityInput.CacheBody(rig, _body);
            foreach (Rigidbody rb in _body)
            {
                if (rb == null)
                {
                    continue;
                }
                // Null entries are skipped. useGravity is turned off so Unity's gravity no longer
                // acts, and FixedTick applies the reversed gravity instead.
                _originalGravity[rb] = rb.useGravity;
                rb.useGravity = false;
            }

            // Rotate the whole rig root about its head.
            if (rig == null || rig.physicsRig == null || rig.physicsRig.m_head == null)
            {
                return;
            }
            // Saved before the rotation, so OnDisable can put the rig back.
            _originalRigRotation = rig.transform.rotation;
            _originalRigPosition = rig.transform.position;
            Vector3 axis = rig.physicsRig.m_head.right;
            if (axis.sqrMagnitude < 0.001f)
            {
                axis = rig.transform.right;
            }
            // Rotates the root about the head: newPos = head + q × (pos − head). A root 1.6 m
            // below the head has offset (0,-1.6,0), which becomes (0,1.6,0). The head stays in
            // place and the body ends above it, upside down.
            Quaternion q = Quaternion.AngleAxis(180f, axis.normalized);
            var headPos = rig.physicsRig.m_head.position;
            rig.transform.SetPositionAndRotation(headPos + (q * (rig.transform.position - headPos)), q * rig.transform.rotation);
            _flipped = true;
        }

        /// <summary>
        /// Applies -Physics.gravity as acceleration (ignoring body mass) to every body rigidbody.
        /// </summary>
        public override void FixedTick(RigManager rig)
        {
            if (_body.Count == 0)
            {
                // Recaches if the list is empty, such as when the body was not available at
                // enable.
                AbilityInput.CacheBody(rig, _body);
            }
            // With useGravity off, adding -Physics.gravity accelerates each rigidbody upward at
            // gravity's strength, regardless of its mass.
            AbilityHands.AddAcceleration(_body, -Physics.gravity, skipKinematic: true);
        }

        public override void OnDisable(RigManager rig)
        {
            RestoreGravity();
            if (_flipped && rig != null)
            {
                // Returns the rig to the position and rotation saved at enable, not to its current
                // position turned back over.
                rig.transform.SetPositionAndRotation(_originalRigPosition, _originalRigRotation);
            }
            _flipped = false;
            _body.Clear();
        }

        /// <summary>
        /// Restore useGravity values without touching the rig's rotation.
        /// </summary>
        private void RestoreGravity()
        {
            foreach (KeyValuePair<Rigidbody, bool> kv in _originalGravity)
            {
                // Each restore is wrapped on its own, so one failing rigidbody does not stop the
                // others. The dictionary is cleared afterward, so a second call does nothing.
                try
                {
                    if (kv.Key != null)
                    {
                        kv.Key.useGravity = kv.Value;
                    }
                }
                catch
                {
                }
            }
            _originalGravity.Clear();
        }

        /// <summary>
        /// The state used to undo the flip: _flipped records whether the rig was actually rotated.
        /// _originalGravity maps each rigidbody to its useGravity value before enable.
        /// </summary>
        private bool _flipped;
        private Quaternion _originalRigRotation;
        private Vector3 _originalRigPosition;
        private readonly List<Rigidbody> _body = new List<Rigidbody>();
        private readonly Dictionary<Rigidbody, bool> _originalGravity = new Dictionary<Rigidbody, bool>();
    }

    /// <summary>
    /// Per-instance memory of a vanilla value that a multiplier ability fights
    /// over. Multipliers are levels, never stacks: Next() recaptures the
    /// vanilla value whenever something else has changed it, and otherwise
    /// returns base * m.
    /// </summary>
    public class ScaledValue
    {
        /// <summary>
        /// _base is the captured vanilla value. _lastSet is the value last returned, which is used
        /// to detect outside changes.
        /// </summary>
        private float _base;
        private float _lastSet;
        private bool _hasBase;

        public float Next(float current, float multiplier)
        {
            // If the current value still matches what was last set, the base is kept and the
            // multiplier does not stack. With vanilla 4 and multiplier 2.5, the first call returns
            // 10, later calls with 10 still return 10, and if something sets 5, the base becomes 5
            // and the result becomes 12.5.
            if (!_hasBase || Mathf.Abs(current - _lastSet) > 0.001f)
            {
                _base = current;
                _hasBase = true;
            }
            _lastSet = _base * multiplier;
            return _lastSet;
        }

        /// <summary>The remembered vanilla value (or <paramref name="current"/> if never scaled).</summary>
        public float Original(float current)
        {
            // Returns the captured base. If nothing was captured, it returns the current value, so
            // restoring is a no-op.
            return _hasBase ? _base : current;
        }

        public void Forget()
        {
            // The next Next call captures a fresh base from the value it is given.
            _hasBase = false;
        }
    }

    /// <summary>
    /// Scales the rig's speed cap (RemapRig.maxVelocity) by 2.5x, restoring
    /// the original value when toggled off.
    /// </summary>
    public class SuperSpeedAbility : Ability
    {
        public override string Name => "Super speed";
        public override SyncKind Sync => SyncKind.LocalOnly;
        private readonly ScaledValue _speed = new ScaledValue();

        public override void OnEnable(RigManager rig)
        {
            // Forgets any earlier base, so the value present at enable becomes the vanilla one.
            _speed.Forget();
            Apply();
        }

        public override void OnDisable(RigManager rig)
        {
            RemapRig remap = BoneLib.Player.RemapRig;
            if (remap != null)
            {
                // Writes back the captured base. If Apply never ran because RemapRig was missing,
                // Original returns the current value and nothing changes.
                remap.maxVelocity = _speed.Original(remap.maxVelocity);
            }
            _speed.Forget();
        }

        /// <summary>
        /// Reapplied every frame, so if something else resets maxVelocity, ScaledValue recaptures
        /// it and scales it again on the next frame.
        /// </summary>
        public override void Tick(RigManager rig) { Apply(); }

        private void Apply()
        {
            RemapRig remap = BoneLib.Player.RemapRig;
            if (remap == null)
            {
                return;
            }
            // Writes base × SuperSpeedMultiplier. While nothing else changes maxVelocity, repeated
            // frames keep writing the same value.
            remap.maxVelocity = _speed.Next(remap.maxVelocity, Settings.SuperSpeedMultiplier);
        }
    }
}
