/*
 * Hand helpers find physics-rig hands and palm transforms, read trigger and grip, work out an aim
 * direction and a muzzle pose, and push velocity or acceleration onto a list of rigidbodies. The
 * jetpack caches the body on enable. On each physics step while the primary button is held, it
 * accelerates every cached body upward, and switches to a gravity-cancelling hover once the
 * whole-body upward speed reaches a cap scaled by body size.
 */
using System.Collections.Generic;
using BoneLib;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Interaction;
using MelonLoader;
using UnityEngine;

namespace BoneMenu
{
    internal static class AbilityHands
    {
        public static Hand Pick(RigManager rig, bool left)
        {
            if (rig == null || rig.physicsRig == null) return null;
            return left ? rig.physicsRig.leftHand : rig.physicsRig.rightHand;
        }

        public static Transform Palm(Hand hand)
        {
            if (hand == null) return null;
            // Falls back to the hand's own transform when no palm point is assigned.
            return hand.palmPositionTransform != null ? hand.palmPositionTransform : hand.transform;
        }

        public static Transform PalmOf(RigManager rig, bool left) => Palm(Pick(rig, left));

        public static float Trigger(Hand hand)
        {
            if (hand == null) return 0f;
            // Reads through the Hand rather than the controller; a null hand or a throw gives 0.
            try { return hand.GetIndexTriggerAxis(); } catch { return 0f; }
        }

        public static float Grip(bool left)
        {
            try
            {
                BaseController c = left ? BoneLib.Player.LeftController : BoneLib.Player.RightController;
                return c != null ? c.GetGripForce() : 0f;
            }
            catch { return 0f; }
        }

        /// <summary>
        /// Picks the left hand when the left-handed preference is set, otherwise the right.
        /// </summary>
        public static Hand Preferred(RigManager rig) => Pick(rig, Prefs.LeftHanded);

        public static Vector3 Aim(Transform palm)
        {
            Vector3 aim = palm != null ? palm.forward : Vector3.zero;
            // A squared length under 0.001 (a length under about 0.032) counts as no direction, so
            // the code uses the head's forward vector instead, or world forward if there is no
            // head.
            if (aim.sqrMagnitude < 0.001f)
                aim = BoneLib.Player.Head != null ? BoneLib.Player.Head.forward : Vector3.forward;
            return aim.normalized;
        }

        /// <summary>
        /// The palm must not be null, because its position and up vector are read directly. The
        /// muzzle sits 0.18 units along the aim.
        /// </summary>
        public static void Muzzle(Transform palm, out Vector3 position, out Quaternion rotation)
        {
            Vector3 aim = Aim(palm);
            position = palm.position + aim * 0.18f;
            rotation = Quaternion.LookRotation(aim, palm.up);
        }

        /// <summary>
        /// When skipKinematic is true, kinematic bodies are left untouched; null entries are always
        /// skipped.
        /// </summary>
        public static void AddVelocity(List<Rigidbody> body, Vector3 delta, bool skipKinematic)
        {
            foreach (Rigidbody rb in body)
                if (rb != null && (!skipKinematic || !rb.isKinematic)) rb.velocity += delta;
        }

        public static void AddAcceleration(List<Rigidbody> body, Vector3 acceleration, bool skipKinematic)
        {
            foreach (Rigidbody rb in body)
                if (rb != null && (!skipKinematic || !rb.isKinematic))
                    rb.AddForce(acceleration, ForceMode.Acceleration);
        }
    }

    /// <summary>Hold A (X when left-handed) to fly up, capped at a climb speed.</summary>
    public class JetpackAbility : Ability
    {
        private readonly List<Rigidbody> _body = new List<Rigidbody>();
        public override string Name => Prefs.LeftHanded ? "Jetpack (X)" : "Jetpack (A)";
        public override SyncKind Sync => SyncKind.LocalOnly;

        public override void OnEnable(RigManager rig)
        {
            AbilityInput.CacheBody(rig, _body);
            Melon<Main>.Logger.Msg("Jetpack: found " + _body.Count + " body parts to lift.");
        }

        public override void OnDisable(RigManager rig) => _body.Clear();

        public override void FixedTick(RigManager rig)
        {
            // IsHeld mirrors RightA, so left-handed players hold X.
            if (_body.Count == 0 || !AbilityInput.IsHeld(JetpackButton.RightA)) return;

            float vy  = rig.physicsRig.wholeBodyVelocity.y;
            float cap = Settings.JetpackMaxRiseSpeed * BodyScale.Factor;
            // For example, with gravity y at -9.81, the hover lift is 9.81, which cancels gravity
            // for zero net vertical acceleration; below the cap, the configured acceleration
            // applies instead.
            float lift = vy < cap ? Settings.JetpackAcceleration : -Physics.gravity.y;       // below cap: power; cap: hover
            AbilityHands.AddAcceleration(_body, Vector3.up * lift, false);
        }
    }
}
