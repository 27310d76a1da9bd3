/*
 * Implements four rig abilities, each driven through OnEnable, Tick or FixedTick, and OnDisable.
 * Wrist holsters park a released item at a wrist and let either hand draw it again. Auto holster
 * puts a dropped item back into the body inventory slot it came from. Telekinesis pulls nearby
 * dynamic rigidbodies toward a marker in front of a palm, and super jump adds upward velocity on a
 * button press. Auto holster and telekinesis declare LabFusionSynced, and telekinesis takes
 * network ownership of an entity before pushing it. Each ability keeps its state in its own
 * instance, except the telekinesis radius, which is static and shared.
 */
using System;
using System.Collections.Generic;
using LabFusion.Data;
using LabFusion.Entities;
using LabFusion.Extensions;
using LabFusion.Scene;
using MelonLoader;
using UnityEngine;
using Il2CppSLZ.Marrow;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow.Interaction;

namespace BoneMenu
{
    /// <summary>
    /// Draw from holsters mounted on the wrists.
    /// </summary>
    public class WristHolstersAbility : Ability
    {
        /// <summary>
        /// Each wrist has its own slot record holding the stored item, its saved physics state and
        /// its ring visual; Left only changes the ring name suffix, the side flags passed to
        /// HolsterDraw and the log text.
        /// </summary>
        private readonly WristSlot _left = new WristSlot { Left = true };
        private readonly WristSlot _right = new WristSlot();
        /// <summary>
        /// These are the wrist transforms the rings were built on; Tick compares the live physics
        /// rig hands against them to notice when the rig's hands have changed.
        /// </summary>
        private Transform _leftWrist;
        private Transform _rightWrist;

        public override string Name => "Wrist holsters";
        public override SyncKind Sync => SyncKind.LocalOnly;

        /// <summary>
        /// Any stored item is released and the rings are rebuilt from scratch, so enabling twice
        /// does not leave duplicate ring objects on the wrists.
        /// </summary>
        public override void OnEnable(RigManager rig)
        {
            ResetSlot(_left);
            ResetSlot(_right);
            DestroyRings();
            BuildRings(rig);
            Melon<Main>.Logger.Msg("Wrist holsters ready: bring a weapon to a wrist and release it.");
        }

        /// <summary>
        /// Restoring before destroying the rings gives stored items back their saved kinematic and
        /// gravity flags and colliders, so they fall back into normal physics.
        /// </summary>
        public override void OnDisable(RigManager rig)
        {
            ResetSlot(_left);
            ResetSlot(_right);
            DestroyRings();
        }

        public override void Tick(RigManager rig)
        {
            if (rig == null || rig.physicsRig == null) return;

            Transform leftWrist = rig.physicsRig.m_handLf;
            Transform rightWrist = rig.physicsRig.m_handRt;
            if (leftWrist == null || rightWrist == null) return;
            // If the rig swapped its hand transforms or a ring object was destroyed elsewhere,
            // both slots are emptied and both rings rebuilt, so a stored item never keeps
            // following a stale wrist.
            if (leftWrist != _leftWrist || rightWrist != _rightWrist ||
                _left.RingGo == null || _right.RingGo == null)
            {
                ResetSlot(_left);
                ResetSlot(_right);
                DestroyRings();
                BuildRings(rig);
            }

            PaintRing(_left);
            PaintRing(_right);
            Hand leftHand = rig.physicsRig.leftHand;
            Hand rightHand = rig.physicsRig.rightHand;
            // A wrist takes items brought to it by the other hand.
            TickSlot(_left, rightHand, _right, leftHand, rightHand, leftWrist);
            // The right wrist mirrors this and takes items from the left hand; both hands are
            // always passed so either one can draw.
            TickSlot(_right, leftHand, _left, leftHand, rightHand, rightWrist);
        }

        /// <summary>
        /// Runs as a small state machine. An occupied slot is handed to TickStored. While the
        /// storing hand holds a holsterable item within range of the wrist point, that item becomes
        /// the candidate. On the first tick the hand holds nothing while a candidate is set, the
        /// candidate is stored. Releasing an item near the wrist therefore holsters it, while
        /// moving it away first clears the candidate.
        /// </summary>
        private void TickSlot(
            WristSlot slot, Hand storingHand, WristSlot other,
            Hand leftHand, Hand rightHand, Transform wrist)
        {
            if (slot.Held != null)
            {
                TickStored(slot, leftHand, rightHand, wrist);
                return;
            }

            GameObject attached = HandObject(storingHand);
            if (attached == null)
            {
                if (slot.Candidate != null) Store(slot, other, wrist);
                return;
            }
            // The item already on the other wrist is refused, as is anything without a Grip on
            // itself or a parent; either case also drops an earlier candidate.
            if (attached == other.HeldGo || !IsHolsterable(attached))
            {
                slot.Candidate = null;
                return;
            }

            Vector3 holsterPoint = WristPoint(wrist);
            // The hand's position is measured rather than the item's, so a long item counts as
            // soon as the hand holding it reaches the wrist; the item position is only a fallback
            // when the hand is null.
            if (Vector3.Distance(storingHand != null ? storingHand.transform.position : attached.transform.position, holsterPoint) <= Settings.WristHolsterRange)
                slot.Candidate = attached;
            else if (slot.Candidate == attached)
                slot.Candidate = null;
        }

        /// <summary>
        /// The candidate is consumed first, so a store that fails is not retried on the next tick.
        /// The rigidbody may sit on a parent of the grabbed object; with none found, nothing is
        /// stored.
        /// </summary>
        private void Store(WristSlot slot, WristSlot other, Transform wrist)
        {
            GameObject go = slot.Candidate;
            slot.Candidate = null;
            if (go == null || go == other.HeldGo) return;

            Rigidbody rb = null;
            try { rb = go.GetComponent<Rigidbody>() ?? go.GetComponentInParent<Rigidbody>(); }
            catch { }
            if (rb == null) return;

            slot.Held = rb;
            slot.HeldGo = go;
            // The original kinematic and gravity flags are saved before anything changes them, so
            // that RestoreSlot can put them back when the item is drawn or released.
            slot.WasKinematic = rb.isKinematic;
            slot.WasGravity = rb.useGravity;
            HolsterColliders.Store(rb, go, out slot.DisabledColliders, out slot.TriggeredColliders);
            slot.Grips = HolsterDraw.Collect(go);
            // Drawing stays blocked until both grip readings fall below HolsterDraw.GripThreshold,
            // as checked in TickStored, so a grip that is still closed cannot pull the item
            // straight back out.
            slot.DrawBlocked = true;
            WristPose(wrist, out Vector3 position, out Quaternion rotation);
            try
            {
                // The body is kept non-kinematic with gravity off and zero velocity, then
                // teleported to the wrist pose; if any assignment throws, RestoreSlot undoes the
                // whole store.
                rb.isKinematic = false;
                rb.useGravity = false;
                rb.velocity = Vector3.zero;
                rb.angularVelocity = Vector3.zero;
                rb.position = position;
                rb.rotation = rotation;
            }
            catch
            {
                RestoreSlot(slot);
                return;
            }
            Melon<Main>.Logger.Msg("Wrist holster: stored " + go.name + " on the " +
                                   (slot.Left ? "left" : "right") + " wrist.");
        }

        /// <summary>
        /// The checks run in order. Lost references release the slot. A hand already holding the
        /// item, grabbed by normal means, counts as a draw. Next the draw block is lifted once both
        /// grips are open. Then a proximity draw through HolsterDraw is tried. Only if none of
        /// these apply is the item pinned to the wrist again.
        /// </summary>
        private void TickStored(WristSlot slot, Hand leftHand, Hand rightHand, Transform wrist)
        {
            if (slot.Held == null || slot.HeldGo == null) { RestoreSlot(slot); return; }
            if (HandHolding(leftHand, slot.HeldGo) || HandHolding(rightHand, slot.HeldGo))
            {
                Melon<Main>.Logger.Msg("Wrist holster: weapon drawn.");
                RestoreSlot(slot);
                return;
            }
            if (slot.DrawBlocked && AbilityHands.Grip(true) < HolsterDraw.GripThreshold && AbilityHands.Grip(false) < HolsterDraw.GripThreshold)
                slot.DrawBlocked = false;

            if (!slot.DrawBlocked)
            {
                Hand drawHand = HolsterDraw.FindHand(
                    leftHand, rightHand, slot.Grips, !slot.Left, slot.Left, Settings.WristHolsterRange, out Grip grip);
                if (drawHand != null && grip != null)
                {
                    Melon<Main>.Logger.Msg("Wrist holster: drew with the " +
                                           (drawHand == leftHand ? "left" : "right") + " hand.");
                    // Restoring first returns the item's colliders and physics flags before
                    // TrySnatch puts it in the hand.
                    RestoreSlot(slot);
                    HolsterDraw.TrySnatch(drawHand, grip);
                    return;
                }
            }

            // The body is not parented to the wrist, so it is re-posed every tick; WakeUp stops
            // the physics engine from letting it sleep while the wrist moves.
            WristPose(wrist, out Vector3 position, out Quaternion rotation);
            try
            {
                slot.Held.isKinematic = false;
                slot.Held.useGravity = false;
                slot.Held.velocity = Vector3.zero;
                slot.Held.angularVelocity = Vector3.zero;
                slot.Held.position = position;
                slot.Held.rotation = rotation;
                slot.Held.WakeUp();
            }
            catch { RestoreSlot(slot); }
        }

        /// <summary>
        /// Grabbing any child grip counts, because the test accepts the item itself, a descendant
        /// of it or an ancestor of it; a thrown exception counts as not holding.
        /// </summary>
        private static bool HandHolding(Hand hand, GameObject item)
        {
            GameObject attached = HandObject(hand);
            if (attached == null || item == null) return false;
            try
            {
                return attached == item ||
                       attached.transform.IsChildOf(item.transform) ||
                       item.transform.IsChildOf(attached.transform);
            }
            catch { return false; }
        }

        /// <summary>
        /// Returns null for a null hand and for any failed read of the attached object.
        /// </summary>
        private static GameObject HandObject(Hand hand)
        {
            try { return hand != null ? hand.m_CurrentAttachedGO : null; } catch { return null; }
        }

        private static bool IsHolsterable(GameObject go)
        {
            try { return go != null && go.GetComponentInParent<Grip>() != null; }
            catch { return false; }
        }

        private static Vector3 WristPoint(Transform wrist)
        {
            WristPose(wrist, out Vector3 position, out Quaternion _);
            return position;
        }

        /// <summary>
        /// The holster point is offset along the wrist's up axis and backward against its forward
        /// axis, and it faces backward. Near-zero axes fall back to world axes before normalising.
        /// Example: wrist at the origin with forward (0,0,1) and up (0,1,0) gives (0, UpOffset,
        /// -BackOffset) and a 180 degree turn about Y.
        /// </summary>
        private static void WristPose(Transform wrist, out Vector3 position, out Quaternion rotation)
        {
            Vector3 forward = wrist != null ? wrist.forward : Vector3.forward;
            Vector3 up = wrist != null ? wrist.up : Vector3.up;
            if (forward.sqrMagnitude < 0.001f) forward = Vector3.forward;
            if (up.sqrMagnitude < 0.001f) up = Vector3.up;
            forward.Normalize();
            up.Normalize();
            position = wrist.position + up * Settings.WristHolsterUpOffset - forward * Settings.WristHolsterBackOffset;
            rotation = Quaternion.LookRotation(-forward, up);
        }

        /// <summary>
        /// The wrist references are recorded even when null, so the mismatch check in Tick compares
        /// against exactly what was built.
        /// </summary>
        private void BuildRings(RigManager rig)
        {
            if (rig == null || rig.physicsRig == null) return;
            _leftWrist = rig.physicsRig.m_handLf;
            _rightWrist = rig.physicsRig.m_handRt;
            if (_leftWrist != null) _left.RingGo = MakeRing(_left, _leftWrist);
            if (_rightWrist != null) _right.RingGo = MakeRing(_right, _rightWrist);
        }

        private static GameObject MakeRing(WristSlot slot, Transform wrist)
        {
            GameObject go = new GameObject("AlphaClip_WristHolster_" + (slot.Left ? "L" : "R"));
            go.transform.SetParent(wrist, false);
            // This local offset equals the point WristPose computes, so the ring sits where stored
            // items are placed.
            go.transform.localPosition = new Vector3(0.0f, Settings.WristHolsterUpOffset, -Settings.WristHolsterBackOffset);

            LineRenderer ring = go.AddComponent<LineRenderer>();
            ring.useWorldSpace = false;
            ring.loop = true;
            // The 24 points are spaced 15 degrees apart on a circle in the local XY plane, so
            // point 6 lands at (0, radius, 0); loop closes the last point back to the first.
            ring.positionCount = 24;
            ring.startWidth = Settings.WristHolsterRingWidth;
            ring.endWidth = Settings.WristHolsterRingWidth;
            ring.numCapVertices = 2;
            for (int i = 0; i < 24; i++)
            {
                float angle = i * Mathf.PI * 2.0f / 24;
                ring.SetPosition(i, new Vector3(Mathf.Cos(angle) * Settings.WristHolsterRingRadius, Mathf.Sin(angle) * Settings.WristHolsterRingRadius, 0.0f));
            }

            // If neither shader is found, the ring keeps its default material and RingMaterial
            // stays null, leaving DestroyRing nothing extra to destroy.
            Shader shader = Shader.Find("Sprites/Default");
            if (shader == null) shader = Shader.Find("Unlit/Color");
            if (shader != null)
            {
                slot.RingMaterial = new Material(shader);
                ring.sharedMaterial = slot.RingMaterial;
            }
            slot.Ring = ring;
            // Transparent black never equals a painted colour, whose alpha is 0.85, so the
            // following PaintRing always writes the first real colour.
            slot.RingColor = new Color(0f, 0f, 0f, 0f);
            PaintRing(slot);
            return go;
        }

        /// <summary>
        /// The ring shows the accent colour while empty and 35 percent toward white while holding,
        /// both at alpha 0.85; colours are written only when they change.
        /// </summary>
        private static void PaintRing(WristSlot slot)
        {
            if (slot == null || slot.Ring == null) return;
            Color color = slot.Held != null
                ? Color.Lerp(Theme.Accent, Color.white, 0.35f)
                : Theme.Accent;
            color.a = 0.85f;
            if (color == slot.RingColor) return;
            slot.RingColor = color;
            slot.Ring.startColor = color;
            slot.Ring.endColor = color;
        }

        private void ResetSlot(WristSlot slot)
        {
            slot.Candidate = null;
            RestoreSlot(slot);
        }

        /// <summary>
        /// Colliders and saved physics flags are restored only when an item is held, but every item
        /// field is cleared either way, so any exit path can call this on an empty slot.
        /// </summary>
        private void RestoreSlot(WristSlot slot)
        {
            slot.Candidate = null;
            if (slot.Held != null)
            {
                HolsterColliders.Restore(slot.DisabledColliders, slot.TriggeredColliders);
                try
                {
                    slot.Held.isKinematic = slot.WasKinematic;
                    slot.Held.useGravity = slot.WasGravity;
                }
                catch { }
            }
            slot.Held = null;
            slot.HeldGo = null;
            slot.DisabledColliders = null;
            slot.TriggeredColliders = null;
            slot.Grips = null;
            slot.DrawBlocked = false;
        }

        /// <summary>
        /// Clearing the wrist references means that if BuildRings later returns early, the next
        /// Tick sees a mismatch and tries again.
        /// </summary>
        private void DestroyRings()
        {
            DestroyRing(_left);
            DestroyRing(_right);
            _leftWrist = null;
            _rightWrist = null;
        }

        private static void DestroyRing(WristSlot slot)
        {
            if (slot.RingGo != null) UnityEngine.Object.Destroy(slot.RingGo);
            if (slot.RingMaterial != null) UnityEngine.Object.Destroy(slot.RingMaterial);
            slot.RingGo = null;
            slot.Ring = null;
            slot.RingMaterial = null;
        }

        /// <summary>
        /// Store fills Held and HeldGo together; Held may belong to a parent of HeldGo.
        /// </summary>
        private sealed class WristSlot
        {
            public bool Left;
            public Rigidbody Held;
            public GameObject HeldGo;
            public Collider[] DisabledColliders;
            public Collider[] TriggeredColliders;
            public Grip[] Grips;
            public bool DrawBlocked;
            public bool WasKinematic;
            public bool WasGravity;
            public GameObject Candidate;
            public GameObject RingGo;
            public LineRenderer Ring;
            public Material RingMaterial;
            public Color RingColor;
        }
    }

    /// <summary>
    /// Remembers which rig inventory slot each item last sat in, follows the item while a hand
    /// holds it, and once it leaves both hands tries to insert it back into that slot, giving up
    /// after a deadline.
    /// </summary>
    public class AutoHolsterAbility : Ability
    {
        /// <summary>
        /// Maps each item ever seen in an active rig slot to that slot. Entries are overwritten but
        /// never removed until OnEnable clears the map.
        /// </summary>
        private readonly Dictionary<InteractableHost, InventorySlotReceiver> _sourceSlots =
            new Dictionary<InteractableHost, InventorySlotReceiver>();
        private InteractableHost _leftItem;
        private InteractableHost _rightItem;
        private InventorySlotReceiver _leftSlot;
        private InventorySlotReceiver _rightSlot;
        /// <summary>
        /// Each hand has its own tracked item and slot, the earliest time of the next insert
        /// attempt, and the time after which tracking is abandoned.
        /// </summary>
        private float _leftRetryAt;
        private float _rightRetryAt;
        private float _leftExpiresAt;
        private float _rightExpiresAt;

        public override string Name => "Auto Holster";
        public override SyncKind Sync => SyncKind.LabFusionSynced;

        public override void OnEnable(RigManager rig)
        {
            _sourceSlots.Clear();
            _leftItem = null;
            _rightItem = null;
            _leftSlot = null;
            _rightSlot = null;
            _leftRetryAt = _rightRetryAt = 0f;
            _leftExpiresAt = _rightExpiresAt = 0f;
        }

        public override void Tick(RigManager rig)
        {
            if (rig == null || rig.physicsRig == null || !RigData.HasPlayer) return;
            RigRefs refs = RigData.Refs;
            if (refs == null || !refs.IsValid || refs.RigSlots == null) return;

            Hand left = rig.physicsRig.leftHand;
            Hand right = rig.physicsRig.rightHand;
            // The slot map is refreshed before tracking, so an item that was in a slot on an
            // earlier tick is still known after a hand pulls it out.
            RememberHolsteredItems(refs);

            InteractableHost leftHeld = HeldHost(left);
            InteractableHost rightHeld = HeldHost(right);
            TrackOrigin(leftHeld, ref _leftItem, ref _leftSlot, ref _leftExpiresAt);
            TrackOrigin(rightHeld, ref _rightItem, ref _rightSlot, ref _rightExpiresAt);

            ReturnWhenDropped(
                leftHeld, rightHeld, refs, ref _leftItem, ref _leftSlot, ref _leftRetryAt, ref _leftExpiresAt);
            ReturnWhenDropped(
                leftHeld, rightHeld, refs, ref _rightItem, ref _rightSlot, ref _rightRetryAt, ref _rightExpiresAt);
        }

        private void RememberHolsteredItems(RigRefs refs)
        {
            foreach (InventorySlotReceiver slot in refs.RigSlots)
            {
                // Inactive or disabled slots are skipped, so their contents are not remembered as
                // sources.
                if (slot == null || !slot.isActiveAndEnabled) continue;
                InteractableHost host = slot.GetHost() != null
                    ? slot.GetHost().TryCast<InteractableHost>() : null;
                if (host != null) _sourceSlots[host] = slot;
            }
        }

        /// <summary>
        /// Holding an item from a known slot restarts tracking and moves the deadline to 30 s after
        /// the latest tick it was held. If it is released at t = 100, the return is abandoned once
        /// Time.time reaches 130. Holding an unknown item leaves the previous tracking as it was.
        /// </summary>
        private void TrackOrigin(
            InteractableHost held, ref InteractableHost tracked,
            ref InventorySlotReceiver slot, ref float expiresAt)
        {
            if (held == null) return;
            if (!_sourceSlots.TryGetValue(held, out InventorySlotReceiver source) || source == null) return;
            tracked = held;
            slot = source;
            expiresAt = Time.time + 30f;
        }

        /// <summary>
        /// Waits while the item is in either hand, so passing it between hands keeps it tracked.
        /// Tracking stops if the item is already in any rig slot. After the deadline it warns and
        /// stops. Otherwise it tries to insert at most every 0.2 s, and only into the original slot
        /// while that slot is empty.
        /// </summary>
        private void ReturnWhenDropped(
            InteractableHost leftHeld, InteractableHost rightHeld, RigRefs refs,
            ref InteractableHost tracked, ref InventorySlotReceiver slot,
            ref float retryAt, ref float expiresAt)
        {
            if (tracked == null || slot == null) return;
            if (tracked == leftHeld || tracked == rightHeld) return;

            foreach (InventorySlotReceiver rigSlot in refs.RigSlots)
            {
                InteractableHost host = rigSlot != null && rigSlot.GetHost() != null
                    ? rigSlot.GetHost().TryCast<InteractableHost>() : null;
                if (host == tracked)
                {
                    tracked = null;
                    slot = null;
                    return;
                }
            }
            if (Time.time >= expiresAt)
            {
                Melon<Main>.Logger.Warning(
                    "Auto Holster: item could not be returned to its original slot.");
                tracked = null;
                slot = null;
                return;
            }
            if (Time.time < retryAt) return;
            retryAt = Time.time + 0.2f;
            try
            {
                if (slot.GetHost() == null && slot.InsertInSlot(tracked))
                {
                    Melon<Main>.Logger.Msg("Auto Holster: returned released item to its source slot.");
                    tracked = null;
                    slot = null;
                }
            }
            catch (Exception e)
            {
                Melon<Main>.Logger.Warning("Auto Holster could not return item: " + e.Message);
            }
        }

        /// <summary>
        /// The item is found by walking up from the hand's attached receiver to the nearest
        /// InteractableHost.
        /// </summary>
        private static InteractableHost HeldHost(Hand hand)
        {
            if (hand == null || !hand.HasAttachedObject()) return null;
            HandReciever receiver = hand.AttachedReceiver;
            return receiver != null ? receiver.GetComponentInParent<InteractableHost>() : null;
        }
    }

    /// <summary>
    /// Telekinesis. A sphere marks the pull center; nearby dynamic items are
    /// pulled toward it while a trigger is held. LabFusion ownership is taken
    /// before forces are applied.
    /// </summary>
    public class TelekinesisAbility : Ability
    {
        /// <summary>
        /// The radius is static, so it is shared across instances and survives disable and enable.
        /// </summary>
        private static float _radius = 0.45f;

        public static float Radius => _radius;

        /// <summary>
        /// Only the sign of direction is used. From 0.45, +1 gives 0.55; from 0.85, +1 gives 0.95,
        /// which clamps to 0.9; a direction of 0 changes nothing.
        /// </summary>
        public static void ChangeRadius(int direction)
        {
            _radius = Mathf.Clamp(_radius + RadiusStep * Math.Sign(direction), MinRadius, MaxRadius);
        }

        private const float MinRadius = 0.25f;
        private const float MaxRadius = 0.9f;
        private const float RadiusStep = 0.1f;
        /// <summary>
        /// This reused buffer holds 128 colliders for the non-allocating overlap query; hits beyond
        /// 128 are not returned.
        /// </summary>
        private readonly Il2CppReferenceArray<Collider> _overlaps = new Il2CppReferenceArray<Collider>(128);
        private readonly HashSet<Rigidbody> _seen = new HashSet<Rigidbody>();
        private GameObject _ball;
        private Renderer _ballRenderer;
        private Vector3 _pullCenter;
        private bool _pulling;
        /// <summary>
        /// Maps a rigidbody's instance id to the time before which another ownership request for it
        /// is skipped.
        /// </summary>
        private readonly Dictionary<int, float> _ownershipRetry = new Dictionary<int, float>();

        public override string Name => "Telekinesis";
        public override SyncKind Sync => SyncKind.LabFusionSynced;

        public override void OnEnable(RigManager rig)
        {
            _pulling = false;
            _ownershipRetry.Clear();
            EnsureBall();
            UpdateBallScale();
            Melon<Main>.Logger.Msg("Telekinesis enabled. Pull radius: " +
                                   _radius.ToString("F2") + " m.");
        }

        public override void OnDisable(RigManager rig)
        {
            _pulling = false;
            _ownershipRetry.Clear();
            if (_ball != null) UnityEngine.Object.Destroy(_ball);
            _ball = null;
            _ballRenderer = null;
        }

        private void EnsureBall()
        {
            if (_ball != null) return;
            _ball = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            _ball.name = "AlphaClip_TelekinesisBall";
            // The primitive's collider is destroyed, so the marker does not collide with the items
            // it pulls.
            Collider col = _ball.GetComponent<Collider>();
            if (col != null) UnityEngine.Object.Destroy(col);
            _ballRenderer = _ball.GetComponent<Renderer>();
            if (_ballRenderer == null) return;
            Shader sh = Shader.Find("Unlit/Color");
            if (sh == null) sh = Shader.Find("Sprites/Default");
            if (sh != null) _ballRenderer.material.shader = sh;
            _ballRenderer.material.color = new Color(0.72f, 0.32f, 1.0f, 1.0f);
        }

        public override void Tick(RigManager rig)
        {
            if (rig == null || rig.physicsRig == null) return;
            if (_ball == null) OnEnable(rig);

            Hand leftHand = rig.physicsRig.leftHand;
            Hand rightHand = rig.physicsRig.rightHand;
            bool left = AbilityHands.Trigger(leftHand) > 0.6f;
            bool right = AbilityHands.Trigger(rightHand) > 0.6f;
            // Either hand's trigger above 0.6 starts pulling, and the left hand wins when both are
            // pressed. With neither pressed, the preferred hand still places the ball so the
            // marker stays visible.
            Transform palm = AbilityHands.Palm(left ? leftHand : right ? rightHand : AbilityHands.Preferred(rig));
            if (palm == null) return;

            // The pull centre sits 0.18 m along the palm's forward axis and 0.025 m above it.
            // FixedTick reuses this value, so pulling follows the hand at frame rate.
            _pullCenter = palm.position + palm.forward * 0.18f + Vector3.up * 0.025f;
            if (_ball != null)
            {
                _ball.SetActive(true);
                _ball.transform.position = _pullCenter;
                _ball.transform.rotation = palm.rotation;
                UpdateBallScale();
            }
            _pulling = left || right;
        }

        public override void FixedTick(RigManager rig)
        {
            if (!_pulling || _ball == null || rig == null || rig.physicsRig == null) return;

            // All layers are queried and triggers are ignored. Each buffer entry is nulled after
            // it is read, so the shared array holds no stale references.
            int count = Physics.OverlapSphereNonAlloc(
                _pullCenter, _radius, _overlaps, ~0, QueryTriggerInteraction.Ignore);
            _seen.Clear();
            bool networked = false;
            try { networked = NetworkSceneManager.IsLevelNetworked; } catch { }
            for (int i = 0; i < count; i++)
            {
                Collider hit = _overlaps[i];
                _overlaps[i] = null;
                if (hit == null || hit.transform.IsChildOf(rig.transform)) continue;
                Rigidbody rb = hit.attachedRigidbody;
                // Bodies that belong to the player's rig, kinematic bodies, and bodies reached
                // through a second collider are skipped, so each body gets at most one push per
                // step.
                if (rb == null || rb.isKinematic || !_seen.Add(rb)) continue;

                // In a networked level, a body with no cached network entity is never pushed. An
                // entity owned by someone else gets an ownership request at most every 0.3 s and
                // is skipped this step, so force is only applied once ownership is held.
                if (networked)
                {
                    NetworkEntity entity = null;
                    MarrowEntity marrow = rb.GetComponentInParent<MarrowEntity>();
                    if (marrow == null || !IMarrowEntityExtender.Cache.TryGet(marrow, out entity) || entity == null)
                        continue;
                    if (!entity.IsOwner)
                    {
                        int id = rb.GetInstanceID();
                        if (_ownershipRetry.TryGetValue(id, out float retryAt) && Time.time < retryAt)
                            continue;
                        NetworkEntityManager.TakeOwnership(entity);
                        _ownershipRetry[id] = Time.time + 0.30f;
                        continue;
                    }
                }

                // This acts as a damped spring toward the centre, using velocity relative to the
                // player's body so that walking does not drag items behind. An item 0.5 m away and
                // still gets 21 m/s²; at 2 m, 84 is clamped to 55. ForceMode.Acceleration ignores
                // mass, so heavy and light items move alike.
                Vector3 velocity = rb.velocity - rig.physicsRig.wholeBodyVelocity;
                Vector3 guiding = (_pullCenter - rb.worldCenterOfMass) * 42.0f - velocity * 7.0f;
                rb.AddForce(Vector3.ClampMagnitude(guiding, 55f), ForceMode.Acceleration);
            }
            // The retry map is wiped once it exceeds 256 entries to keep it bounded; wiping lets
            // pending entities be requested again immediately.
            if (_ownershipRetry.Count > 256) _ownershipRetry.Clear();
        }

        private void UpdateBallScale()
        {
            if (_ball != null) _ball.transform.localScale = Vector3.one * (_radius * 2.0f);
        }
    }

    public class SuperJumpAbility : Ability
    {
        private readonly List<Rigidbody> _body = new List<Rigidbody>();
        private bool _wasHeld;

        public override string Name => "Super jump (" + (Prefs.LeftHanded ? "X" : "A") + ")";
        public override SyncKind Sync => SyncKind.LocalOnly;

        public override void OnEnable(RigManager rig)
        {
            // The body's rigidbodies are cached once, and the button state is sampled so that a
            // button already held when enabling does not trigger a jump.
            AbilityInput.CacheBody(rig, _body);
            _wasHeld = AbilityInput.IsHeld(JetpackButton.RightA);
        }

        public override void OnDisable(RigManager rig) { _body.Clear(); }

        public override void FixedTick(RigManager rig)
        {
            bool held = AbilityInput.IsHeld(JetpackButton.RightA);
            // Only the press edge adds velocity: holding the button does nothing more until it is
            // released and pressed again.
            if (held && !_wasHeld) AbilityHands.AddVelocity(_body, Vector3.up * Settings.SuperJumpVelocity, false);
            _wasHeld = held;
        }
    }
}
