/*
 * Runs a laser pointer on each hand that deletes objects on a controller's top button. Tick, given
 * the rig and whether a menu is open, raycasts from each palm through FindTarget, draws that
 * hand's laser to the hit point, and on a fresh press deletes the held object or else the pointed
 * one, then starts a 0.3 s cooldown for that hand. Per-hand state lives in arrays indexed 0 for
 * left and 1 for right. OnSceneChanged destroys the laser objects and material so the next Tick
 * rebuilds them through EnsureLasers.
 */
using System;

using BoneLib;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Interaction;
using Il2CppSLZ.Marrow.Pool;
using LabFusion.Scene;
using MelonLoader;
using UnityEngine;

namespace BoneMenu
{
    // Point a hand at an object and press that controller's top button to delete it.
    // While the hand holds something, the held object is deleted instead.
    public static class PointDeleteTool
    {
        public static bool Enabled;

        /// <summary>
        /// Reused raycast buffer; hits past the 32nd are not reported.
        /// </summary>
        private static readonly RaycastHit[] Hits = new RaycastHit[32];
        /// <summary>
        /// Button state from the previous Tick per hand, used to fire only on the press edge.
        /// </summary>
        private static readonly bool[] TopButtonWasDown = new bool[2];
        /// <summary>
        /// Time.time before which each hand may not delete again.
        /// </summary>
        private static readonly float[] NextDeleteAt = new float[2];
        private static readonly LineRenderer[] Lasers = new LineRenderer[2];
        private static Material _laserMaterial;

        public static void Tick(RigManager rig, bool menuOpen)
        {
            // Disabling or losing the rig clears edge state and hides both lasers.
            if (!Enabled || rig == null || rig.physicsRig == null)
            {
                ResetInputs();
                SetLasersVisible(false);
                return;
            }

            EnsureLasers();
            Hand[] hands = { rig.physicsRig.leftHand, rig.physicsRig.rightHand };
            for (int i = 0; i < hands.Length; i++)
            {
                Hand hand = hands[i];
                bool down = ReadTopButton(i);

                // With a menu open or no palm, that laser is hidden and the stored state forced to
                // up.
                if (menuOpen || hand == null || hand.palmPositionTransform == null)
                {
                    TopButtonWasDown[i] = false;
                    if (Lasers[i] != null)
                        Lasers[i].enabled = false;
                    continue;
                }

                GameObject target = FindTarget(hand.palmPositionTransform, rig, out Vector3 endpoint);
                DrawLaser(i, hand.palmPositionTransform.position, endpoint);

                // Fires only on the up-to-down transition, so holding deletes once. The state is
                // stored before the cooldown check, so a press during cooldown is used up rather
                // than deferred: after a delete at 10.0, a press at 10.2 is dropped.
                bool pressed = down && !TopButtonWasDown[i];
                TopButtonWasDown[i] = down;
                if (!pressed || Time.time < NextDeleteAt[i])
                    continue;

                // A held object takes priority over the one being pointed at.
                GameObject subject = null;
                // While holding something only the held object counts; if it has no
                // InteractableHost nothing is deleted, even if the laser points at a target.
                if (hand.HasAttachedObject())
                {
                    InteractableHost heldHost = GetHeldHost(hand);
                    if (heldHost != null)
                        subject = heldHost.gameObject;
                }
                else
                {
                    subject = target;
                }

                if (subject == null)
                    continue;
                Actions.DeletePointedObject(subject);
                // The cooldown starts only after a subject was passed on for deletion.
                NextDeleteAt[i] = Time.time + 0.3f;
            }
        }

        /// <summary>
        /// Also clears input state; the next enabled Tick recreates the material and lasers.
        /// </summary>
        public static void OnSceneChanged()
        {
            ResetInputs();
            for (int i = 0; i < Lasers.Length; i++)
            {
                if (Lasers[i] != null)
                    UnityEngine.Object.Destroy(Lasers[i].gameObject);
                Lasers[i] = null;
            }
            if (_laserMaterial != null)
                UnityEngine.Object.Destroy(_laserMaterial);
            _laserMaterial = null;
        }

        /// <summary>
        /// Casts a 4-unit ray along the palm's forward axis on all layers, ignoring triggers, and
        /// keeps the nearest hit outside the rig. endpoint is that hit, or the ray's far end when
        /// none qualifies, so the laser stops at any surface even if nothing there can be deleted.
        /// </summary>
        private static GameObject FindTarget(Transform palm, RigManager rig, out Vector3 endpoint)
        {
            Vector3 origin = palm.position;
            Vector3 direction = palm.forward;
            endpoint = origin + direction * 4f;
            int count = Physics.RaycastNonAlloc(origin, direction, Hits, 4f, ~0,
                QueryTriggerInteraction.Ignore);
            float bestDistance = float.MaxValue;
            RaycastHit best = default;
            for (int i = 0; i < count; i++)
            {
                Collider candidate = Hits[i].collider;
                if (candidate == null)
                    continue;
                if (candidate.transform.IsChildOf(rig.transform))
                    continue;   // never touch our own rig
                if (Hits[i].distance >= bestDistance)
                    continue;
                bestDistance = Hits[i].distance;
                best = Hits[i];
            }
            // Still MaxValue only when there were no hits or every hit was skipped.
            if (bestDistance == float.MaxValue)
                return null;
            endpoint = best.point;

            Collider collider = best.collider;
            if (collider == null)
                return null;

            // Pooled objects can always be deleted; in a networked level any Marrow
            // entity can be deleted as well.
            Poolee poolee = collider.GetComponentInParent<Poolee>();
            if (poolee != null)
                return poolee.gameObject;

            // Any failure reading the network state counts as not networked, leaving only pooled
            // objects deletable.
            bool networked = false;
            try { networked = NetworkSceneManager.IsLevelNetworked; } catch { }
            if (networked)
            {
                MarrowEntity entity = collider.GetComponentInParent<MarrowEntity>();
                if (entity != null)
                    return entity.gameObject;
            }
            return null;
        }

        // The top button of each controller. The left one is ignored while the
        // thigh spawn ability is active.
        private static bool ReadTopButton(int handIndex)
        {
            if (handIndex == 0 && ThighSpawnGunAbility.Active)
                return false;
            // Index 0 reads the left controller and 1 the right; an exception from either reads as
            // not pressed.
            try
            {
                if (handIndex == 0)
                    return Player.LeftController != null && Player.LeftController.GetBButton();
                return Player.RightController != null && Player.RightController.GetBButton();
            }
            catch
            {
                return false;
            }
        }

        private static InteractableHost GetHeldHost(Hand hand)
        {
            if (hand == null)
                return null;
            // Finds the host by searching up from the hand's attached receiver; null at any step
            // means nothing deletable is held.
            HandReciever receiver = hand.AttachedReceiver;
            if (receiver == null)
                return null;
            return receiver.GetComponentInParent<InteractableHost>();
        }

        private static void ResetInputs()
        {
            TopButtonWasDown[0] = TopButtonWasDown[1] = false;
        }

        /// <summary>
        /// If neither shader is found, returns before creating lasers, so DrawLaser draws nothing;
        /// the next Tick tries again.
        /// </summary>
        private static void EnsureLasers()
        {
            if (_laserMaterial == null)
            {
                Shader shader = Shader.Find("Sprites/Default");
                if (shader == null)
                    shader = Shader.Find("Unlit/Color");
                if (shader == null)
                    return;
                _laserMaterial = new Material(shader);
                _laserMaterial.color = new Color(0.95f, 0.22f, 0.35f, 1f);
            }

            for (int i = 0; i < Lasers.Length; i++)
            {
                if (Lasers[i] != null)
                    continue;
                // Lasers start hidden, taper from 0.006 to 0.0025 units and fade toward the tip;
                // DrawLaser shows them.
                GameObject go = new GameObject("AlphaClip_PointDeleteLaser_" + i);
                var line = go.AddComponent<LineRenderer>();
                line.useWorldSpace = true;
                line.positionCount = 2;
                line.startWidth = 0.006f;
                line.endWidth = 0.0025f;
                line.startColor = new Color(1f, 0.25f, 0.4f, 0.95f);
                line.endColor = new Color(1f, 0.25f, 0.4f, 0.35f);
                line.material = _laserMaterial;
                line.enabled = false;
                Lasers[i] = line;
            }
        }

        private static void DrawLaser(int index, Vector3 origin, Vector3 endpoint)
        {
            LineRenderer line = Lasers[index];
            if (line == null)
                return;
            line.SetPosition(0, origin);
            line.SetPosition(1, endpoint);
            // Enabled on every draw; Tick hides it again whenever that hand is skipped.
            line.enabled = true;
        }

        private static void SetLasersVisible(bool visible)
        {
            for (int i = 0; i < Lasers.Length; i++)
            {
                if (Lasers[i] != null)
                    Lasers[i].enabled = visible;
            }
        }
    }
}
