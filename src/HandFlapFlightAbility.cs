/*
 * Watches the vertical speed of both palms on each physics step through one detector per hand. A
 * downstroke on either hand opens a 0.28-second lift window. During that window, every cached
 * non-kinematic body rising slower than 5.5 gets an upward acceleration of 17. The body cache is
 * filled on enable and refilled whenever it is found empty, and Reset clears both detectors and
 * the window.
 */
using System.Collections.Generic;
using Il2CppSLZ.Marrow;
using UnityEngine;

namespace BoneMenu
{
    /// <summary>
    /// Flapping flight. Raising a palm and then sweeping it down gives a short burst
    /// of lift.
    /// </summary>
    public class HandFlapFlightAbility : Ability
    {
        private readonly List<Rigidbody> _body = new List<Rigidbody>();
        private readonly Flap _left = new Flap();
        private readonly Flap _right = new Flap();
        /// <summary>
        /// Seconds of lift left; it counts down by dt and lift stops once it reaches zero or below.
        /// </summary>
        private float _liftRemaining;

        public override string Name => "Hand flap flight";
        public override SyncKind Sync => SyncKind.LocalOnly;

        public override void OnEnable(RigManager rig)
        {
            AbilityInput.CacheBody(rig, _body);
            Reset();
        }

        public override void OnDisable(RigManager rig)
        {
            _body.Clear();
            Reset();
        }

        private void Reset()
        {
            _left.Reset();
            _right.Reset();
            _liftRemaining = 0f;
        }

        public override void FixedTick(RigManager rig)
        {
            if (rig == null || rig.physicsRig == null) return;
            if (_body.Count == 0) AbilityInput.CacheBody(rig, _body);

            Transform leftPalm = AbilityHands.Palm(rig.physicsRig.leftHand);
            Transform rightPalm = AbilityHands.Palm(rig.physicsRig.rightHand);
            if (leftPalm == null && rightPalm == null) return;

            // The floor keeps the per-hand speed division finite if the fixed step is reported as
            // zero.
            float dt = Mathf.Max(Time.fixedDeltaTime, 0.001f);
            // The non-short-circuit | makes both detectors update on every step; with || the right
            // palm would miss a sample whenever the left one fires, and its previous position
            // would go stale.
            if (_left.Downstroke(leftPalm, dt) | _right.Downstroke(rightPalm, dt))
                _liftRemaining = 0.28f;
            if (_liftRemaining <= 0f) return;

            foreach (Rigidbody rb in _body)
            {
                // The 5.5 cap is checked per body, so parts already rising fast stop receiving
                // lift while slower parts still get it.
                if (rb == null || rb.isKinematic || rb.velocity.y >= 5.5f) continue;
                rb.AddForce(Vector3.up * 17f, ForceMode.Acceleration);
            }
            // At a fixed step of 0.02, a full window lasts 14 steps.
            _liftRemaining -= dt;
        }

        private sealed class Flap
        {
            private bool _started;
            private Vector3 _previous;
            private float _filteredSpeed;
            private bool _armed;

            public void Reset()
            {
                _started = false;
                _filteredSpeed = 0f;
                _armed = false;
            }

            /// <summary>
            /// The first call after a Reset only records the palm position, because there is no
            /// earlier sample to compare.
            /// </summary>
            public bool Downstroke(Transform palm, float dt)
            {
                if (palm == null) return false;
                Vector3 p = palm.position;
                if (!_started)
                {
                    _previous = p;
                    _started = true;
                    return false;
                }
                float speed = (p.y - _previous.y) / dt;
                _previous = p;
                // Smooths the speed by moving 35% toward each new sample. For example, from 0 with
                // two samples of -3, the filtered value goes to -1.05 and then to about -1.73,
                // which passes -1.45.
                _filteredSpeed = Mathf.Lerp(_filteredSpeed, speed, 0.35f);
                // The hand must first rise faster than 0.65 to arm the detector, so a hand held
                // low or drifting down never fires.
                if (_filteredSpeed > 0.65f) _armed = true;
                if (!_armed || _filteredSpeed >= -1.45f) return false;
                // Disarming means one sweep gives one burst; the palm must rise again before the
                // next one.
                _armed = false;
                return true;
            }
        }
    }
}
