/*
 * Detects a double tap of either hand on a point ahead of and below the head, with every distance
 * scaled by BodyScale.Factor. A touch counts on the frame a hand enters the enter radius after
 * being outside it, and Update returns true only when a second touch follows within
 * DoubleTouchWindowSeconds. Each hand keeps an inside flag and its previous offset from the chest,
 * which Reset clears along with both touch times.
 */
using UnityEngine;
using MelonLoader;
using Il2CppSLZ.Marrow;

namespace BoneMenu
{
    public class ChestTrigger
    {
        /// <summary>
        /// Holds the unpaired first tap. With -100 as the start value, t minus it stays above any
        /// window shorter than 100 seconds.
        /// </summary>
        private float _lastTouchTime = -100f;
        /// <summary>
        /// Set on every touch, paired or not, so ChestBall can time its flash.
        /// </summary>
        public float LastTouchTime { get; private set; } = -100f;

        private bool _leftInside;
        private bool _rightInside;
        private Vector3 _leftPreviousRelative;
        private Vector3 _rightPreviousRelative;
        private bool _leftHasPrevious;
        private bool _rightHasPrevious;
        private float _nextDebugTime;

        public void Reset()
        {
            _leftInside = false;
            _rightInside = false;
            _leftHasPrevious = false;
            _rightHasPrevious = false;
            _lastTouchTime = -100f;
            LastTouchTime = -100f;
        }

        public bool Update(RigManager rig)
        {
            if (rig == null) return false;
            var phys = rig.physicsRig;
            if (phys == null || phys.m_head == null) return false;

            Vector3 chest = UpperBodyPoint(phys);

            if (Time.time >= _nextDebugTime)
            {
                _nextDebugTime = Time.time + 4f;
                // -1 in the log marks a missing hand.
                float leftDistance = phys.leftHand != null ? Vector3.Distance(HandPosition(phys.leftHand), chest) : -1f;
                float rightDistance = phys.rightHand != null ? Vector3.Distance(HandPosition(phys.rightHand), chest) : -1f;
                Melon<Main>.Logger.Msg("[debug] hand distance to chest (m): left " + leftDistance.ToString("F2")
                    + ", right " + rightDistance.ToString("F2") + "  (touch needs <= " + Settings.ChestTouchRadius.ToString("F2") + ")");
            }

            bool touched = false;
            // Both hands are checked every frame, so each keeps its inside flag and previous
            // offset current even when the other one touched.
            if (CheckHand(phys.leftHand, chest, ref _leftInside, ref _leftPreviousRelative, ref _leftHasPrevious)) touched = true;
            if (CheckHand(phys.rightHand, chest, ref _rightInside, ref _rightPreviousRelative, ref _rightHasPrevious)) touched = true;

            if (touched)
            {
                float t = Time.time;
                LastTouchTime = t;
                Melon<Main>.Logger.Msg("[debug] chest touch detected");
                // With a 0.4 s window, taps at 10.0 and 10.3 give 0.3, which pairs and returns
                // true.
                if (t - _lastTouchTime <= Settings.DoubleTouchWindowSeconds)
                {
                    _lastTouchTime = -100f; // so a third quick tap isn't missed
                    return true;
                }
                _lastTouchTime = t;
            }
            return false;
        }

        private static bool CheckHand(Hand hand, Vector3 chest, ref bool inside, ref Vector3 previousRelative, ref bool hasPrevious)
        {
            if (hand == null) return false;
            Vector3 relative = HandPosition(hand) - chest;
            float distance = relative.magnitude;
            float enterDistance = Settings.ChestTouchRadius * BodyScale.Factor;
            float minSqrDistance = relative.sqrMagnitude;

            // Closest point of the segment from the last offset to this one, so a fast hand that
            // crosses the sphere between frames still counts. Previous (0.3,0,0), now (-0.3,0,0):
            // t = 0.18 / 0.36 = 0.5, point (0,0,0), distance 0.
            if (hasPrevious)
            {
                Vector3 displacement = relative - previousRelative;
                float denominator = displacement.sqrMagnitude;
                // Near-zero movement is skipped so the division cannot blow up.
                if (denominator > 0.000001f)
                {
                    float t = Mathf.Clamp01(-Vector3.Dot(previousRelative, displacement) / denominator);
                    minSqrDistance = Mathf.Min(minSqrDistance, (previousRelative + displacement * t).sqrMagnitude);
                }
            }
            previousRelative = relative;
            hasPrevious = true;

            if (!inside && minSqrDistance <= enterDistance * enterDistance)
            {
                inside = true;
                return true;
            }
            // Leaving is tested on the current distance against ChestLeaveRadius, so a hand must
            // move out that far before another entry can count.
            if (inside && distance >= Settings.ChestLeaveRadius * BodyScale.Factor) inside = false;
            return false;
        }

        public static Vector3 UpperBodyPoint(PhysicsRig phys)
        {
            Vector3 forward = FloatingMenu.TorsoForward(phys);
            // Both offsets scale with BodyScale.Factor, and forward comes from the torso.
            return phys.m_head.position + Vector3.down * (Settings.ChestBelowHead * BodyScale.Factor)
                + forward * (Settings.ChestForwardOfHead * BodyScale.Factor);
        }

        public static Vector3 HandPosition(Hand hand)
        {
            // The palm point, else the hand transform.
            var t = hand.palmPositionTransform;
            return t != null ? t.position : hand.transform.position;
        }
    }
}
