using UnityEngine;
using MelonLoader;
using Il2CppSLZ.Marrow;

// Finger positions for the menu's two-finger pinch-and-drag scroll.
//
// Preferred source: the distal finger bones from the avatar animator.
// Fallback: the palm reference point, and if that is missing too, the hand
// transform itself. Both fail soft.
namespace BoneMenu
{
    public static class Fingertips
    {
        // fingertip -> the joint beside it along the finger. The offset between
        // them is a direction hint only; if it comes out tiny, use the bare tip.
        private static readonly HumanBodyBones[] LeftDistal = new HumanBodyBones[] {
            HumanBodyBones.LeftThumbDistal, HumanBodyBones.LeftIndexDistal, HumanBodyBones.LeftMiddleDistal,
            HumanBodyBones.LeftRingDistal, HumanBodyBones.LeftLittleDistal };
        /// <summary>
        /// These arrays run parallel to the Distal arrays. Entry i pairs the same finger, in thumb
        /// to little order, so the lengths must match.
        /// </summary>
        private static readonly HumanBodyBones[] LeftMiddle = new HumanBodyBones[] {
            HumanBodyBones.LeftThumbIntermediate, HumanBodyBones.LeftIndexIntermediate, HumanBodyBones.LeftMiddleIntermediate,
            HumanBodyBones.LeftRingIntermediate, HumanBodyBones.LeftLittleIntermediate };
        private static readonly HumanBodyBones[] RightDistal = new HumanBodyBones[] {
            HumanBodyBones.RightThumbDistal, HumanBodyBones.RightIndexDistal, HumanBodyBones.RightMiddleDistal,
            HumanBodyBones.RightRingDistal, HumanBodyBones.RightLittleDistal };
        private static readonly HumanBodyBones[] RightMiddle = new HumanBodyBones[] {
            HumanBodyBones.RightThumbIntermediate, HumanBodyBones.RightIndexIntermediate, HumanBodyBones.RightMiddleIntermediate,
            HumanBodyBones.RightRingIntermediate, HumanBodyBones.RightLittleIntermediate };

        private static bool _loggedFallback;

        // Hand pointer: between the hand transform and the palm, else whichever
        // of them exists.
        public static bool GetHandPointer(RigManager rig, bool left, out Vector3 pos)
        {
            var phys = rig != null ? rig.physicsRig : null;
            var hand = phys != null ? (left ? phys.leftHand : phys.rightHand) : null;
            if (hand != null)
            {
                var t = hand.transform;
                var palm = hand.palmPositionTransform;
                if (t != null && palm != null) pos = Vector3.Lerp(t.position, palm.position, 0.65f); // 35% hand + 65% palm
                else if (t != null) pos = t.position;
                else pos = ChestTrigger.HandPosition(hand);
                // Returns true whenever the hand exists, even if only one of its points could be
                // read.
                return true;
            }
            pos = Vector3.zero;
            return false;
        }

        // Single index fingertip for the pinch gesture.
        public static bool GetIndexTip(RigManager rig, bool left, out Vector3 pos)
        {
            // Any exception from the animator reads falls through to the hand pointer.
            try
            {
                var animator = rig != null && rig.avatar != null ? rig.avatar.animator : null;
                if (animator != null)
                {
                    var distal = animator.GetBoneTransform(left ? HumanBodyBones.LeftIndexDistal : HumanBodyBones.RightIndexDistal);
                    var middle = animator.GetBoneTransform(left ? HumanBodyBones.LeftIndexIntermediate : HumanBodyBones.RightIndexIntermediate);
                    if (distal != null)
                    {
                        pos = distal.position;
                        if (middle != null)
                        {
                            var outward = distal.position - middle.position;
                            // Skips the nudge when the bones are under 1 mm apart (0.000001
                            // squared), where the direction would be unreliable.
                            if (outward.sqrMagnitude > 0.000001f)
                                pos += outward.normalized * 0.02f; // nudged out toward the fingertip
                        }
                        return true;
                    }
                }
            }
            catch { }
            // Reached when there is no animator, no distal index bone, or a read that threw.
            return GetHandPointer(rig, left, out pos);
        }

        // Fills buffer (from start) with up to 5 fingertips, thumb..little
        // order. Returns the count written.
        public static int Get(RigManager rig, bool left, Vector3[] buffer, int start)
        {
            // An exception in the middle of the loop goes to the fallback, which overwrites
            // buffer[start].
            try
            {
                var animator = rig != null && rig.avatar != null ? rig.avatar.animator : null;
                if (animator != null)
                {
                    var distal = left ? LeftDistal : RightDistal;
                    var middle = left ? LeftMiddle : RightMiddle;
                    int n = 0;
                    // Missing bones are skipped and the points packed together, so a slot no
                    // longer maps to a fixed finger. The loop also stops when the buffer is full.
                    for (int i = 0; i < distal.Length && start + n < buffer.Length; i++)
                    {
                        var t = animator.GetBoneTransform(distal[i]);
                        if (t == null) continue;
                        var p = t.position;
                        var m = animator.GetBoneTransform(middle[i]);
                        if (m != null)
                        {
                            var outward = t.position - m.position;
                            if (outward.sqrMagnitude > 0.000001f)
                                p += outward.normalized * 0.02f; // nudged out toward the fingertip
                        }
                        buffer[start + n] = p;
                        n++;
                    }
                    // No bones found is treated the same as having no animator.
                    if (n > 0) return n;
                }
            }
            catch { }

            // Warned once per session, not once per avatar.
            if (!_loggedFallback)
            {
                _loggedFallback = true;
                Melon<Main>.Logger.Warning("Fingertips: finger bones not found on this avatar, using the palm instead.");
            }
            var phys = rig != null ? rig.physicsRig : null;
            var hand = phys != null ? (left ? phys.leftHand : phys.rightHand) : null;
            // The fallback writes one point, or none when there is no hand or no room at start.
            if (hand == null || start >= buffer.Length) return 0;
            buffer[start] = ChestTrigger.HandPosition(hand);
            return 1;
        }
    }
}
