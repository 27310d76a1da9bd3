/*
 * Builds a backpack that rides behind the head when docked, follows a hand while gripped and falls
 * freely if let go away from the back; six slots on its outer face hold items. Tick runs in a
 * fixed order: rebuild if needed, handle grab and release on grip-press edges, store items let go
 * near a slot, pin or release stored items, then pick new candidate slots and repaint the rings. A
 * candidate chosen on one tick is stored on the next if no hand holds it by then. RestoreSlot puts
 * back each stored item's saved collider and rigidbody state.
 */
using System;
using MelonLoader;
using UnityEngine;
using Il2CppSLZ.Marrow;

namespace BoneMenu
{
    // Adds a backpack built from primitives that belongs to the rig. Reach behind
    // the torso and squeeze grip on the top handle; release the grip near the back
    // to dock it again. Holsterable items may be stored in six slots (three rows
    // of two) by releasing them near each storage ring.
    public class BackpackHolsterAbility : Ability
    {
        /// <summary>
        /// Slot grid size. CreateSlots and LocalSlotPoint turn 3 rows of 2 columns into six slots,
        /// numbered from negative to positive local x along each row, starting with the top row.
        /// </summary>
        private const int BackpackRows = 3;
        private const int BackpackColumnsPerRow = 2;
        /// <summary>
        /// Pack body size in pack-local units. The root is scaled by BodyScale.Factor, so the world
        /// size grows with it.
        /// </summary>
        private const float BackpackWidth = 0.3f;
        private const float BackpackHeight = 0.4f;
        private const float BackpackDepth = 0.12f;
        /// <summary>
        /// Local y of the point GrabPoint reports. It lies 0.028 below the body's top face, which
        /// sits at half of BackpackHeight (0.2).
        /// </summary>
        private const float PackHandleTopLocalY = 0.172f;
        /// <summary>
        /// Distances multiplied by BodyScale.Factor where they are used: grab reach, the held
        /// offset below and behind the palm, the two release-to-dock limits, the dock offset below
        /// the head and behind the torso, and the behind-the-chest depth.
        /// </summary>
        private const float PackGrabRadiusBase = 0.38f;
        private const float PackWornFromPalmUp = 0.24000001f;
        private const float PackWornFromPalmBackOffsetBase = 0.02f;
        private const float PackDockReleaseRadiusBase = 0.42f;
        private const float PackDockMaxDistanceBase = 0.672f;
        private const float PackDockDownFromHead = 0.44f;
        private const float PackDockBackOffsetBase = 0.15f;
        /// <summary>
        /// Slot layout in pack-local units: spacing between neighbours, and the z of the slot
        /// plane. That plane lies outside the body's half-depth of 0.06, on the face turned away
        /// from the wearer when docked.
        /// </summary>
        private const float BackpackRingSideSpacing = 0.16f;
        private const float BackpackRingVerticalSpacing = 0.13f;
        private const float BackpackFrontStorageZ = 0.095f;
        /// <summary>
        /// BackpackRingRadius is the hand-to-slot reach for candidates and is scaled by
        /// BodyScale.Factor. BackpackRingDrawRadius only sets the size of the drawn circle.
        /// </summary>
        private const float BackpackRingRadius = 0.3f;
        private const float BackpackRingDrawRadius = 0.045f;
        /// <summary>
        /// Passed to HolsterDraw.FindHand as it stands, without the body-scale factor applied here.
        /// </summary>
        private const float BackpackDrawPickRadiusBase = 0.3f;
        private const float BackpackTorsoEnterDepthBase = 0.02f;
        /// <summary>
        /// A grip axis value at or above this counts as held. Press edges are found by comparing
        /// with the previous tick.
        /// </summary>
        private const float GripHold = 0.55f;

        private GameObject _packRoot;
        private Rigidbody _packBody;
        private BoxCollider _packCollider;
        private Material _packMaterial;
        private Material _trimMaterial;
        /// <summary>
        /// Theme.Version last applied to the trim. int.MinValue makes the first comparison differ.
        /// </summary>
        private int _shownThemeVersion = int.MinValue;
        /// <summary>
        /// Rig the pack was built for. Tick rebuilds the pack when a different rig arrives.
        /// </summary>
        private RigManager _packRig;
        /// <summary>
        /// Hand carrying the detached pack, or null while the pack is docked or dropped. _heldLeft
        /// picks which grip value Tick watches for the release.
        /// </summary>
        private Hand _heldHand;
        private bool _heldLeft;
        private bool _docked;
        /// <summary>
        /// Grip states from the previous tick. They make sure only a fresh press grabs the pack,
        /// not a grip that was already closed.
        /// </summary>
        private bool _leftGripWasDown;
        private bool _rightGripWasDown;
        /// <summary>
        /// Time.time before which DebugHands stays silent.
        /// </summary>
        private float _nextDebug;
        /// <summary>
        /// Created once and reused. Building or destroying the pack clears the slots' contents but
        /// never replaces the array.
        /// </summary>
        private readonly BackpackSlot[] _slots = CreateSlots();

        /// <summary>
        /// Per-slot state: the stored item and what must be put back on release, the candidate
        /// waiting to be stored, and the ring visuals.
        /// </summary>
        private sealed class BackpackSlot
        {
            public int Index;

            /// <summary>
            /// Rigidbody pinned to the slot. HeldGo is the object the hand released, which may be a
            /// child of that body.
            /// </summary>
            public Rigidbody Held;
            public GameObject HeldGo;
            /// <summary>
            /// Arrays filled by HolsterColliders.Store and handed back unchanged to
            /// HolsterColliders.Restore.
            /// </summary>
            public Collider[] DisabledColliders;
            public Collider[] TriggeredColliders;
            /// <summary>
            /// Grips gathered at store time, any of which a reaching hand may draw from.
            /// </summary>
            public Grip[] Grips;
            /// <summary>
            /// Set on store so the grip still closed from the release cannot draw the item straight
            /// back. Cleared once both grips open.
            /// </summary>
            public bool DrawBlocked;
            /// <summary>
            /// Rigidbody flags from before storing, restored by RestoreSlot.
            /// </summary>
            public bool WasKinematic;
            public bool WasGravity;

            /// <summary>
            /// Object held near this slot at the last AssignCandidates. It is stored on the next
            /// tick if no hand holds it by then.
            /// </summary>
            public GameObject Candidate;
            public GameObject RingGo;
            public LineRenderer Ring;
            public Material RingMaterial;
            /// <summary>
            /// Last colour painted. PaintRing compares against it to skip redundant writes.
            /// </summary>
            public Color RingColor;
        }

        public override string Name => "Backpack holster";
        public override SyncKind Sync => SyncKind.LocalOnly;

        // True while the backpack is docked on the rig's back.
        public bool IsWorn => _docked && _packRoot != null;

        // World-space point of the top carry handle.
        public Vector3 WornHandleWorld => GrabPoint();

        /// <summary>
        /// Compares by reference and returns false when either side is null.
        /// </summary>
        public bool IsHeldBy(Hand hand)
        {
            return _heldHand != null && hand != null && _heldHand == hand;
        }

        /// <summary>
        /// Math.Max keeps at least one slot even if the grid constants were zero. With 3 by 2 it
        /// yields six slots, each knowing its own index.
        /// </summary>
        private static BackpackSlot[] CreateSlots()
        {
            int count = Math.Max(1, BackpackRows * BackpackColumnsPerRow);
            BackpackSlot[] slots = new BackpackSlot[count];
            for (int i = 0; i < count; i++)
                slots[i] = new BackpackSlot { Index = i };
            return slots;
        }

        /// <summary>
        /// Clears the slots before destroying the pack, so stored items get their physics and
        /// colliders back first. Then builds a fresh pack docked on the given rig.
        /// </summary>
        public override void OnEnable(RigManager rig)
        {
            ResetAllSlots();
            DestroyPack();
            BuildPack(rig);
            // Clearing the previous grip states means a grip already closed at enable time counts
            // as a new press.
            _leftGripWasDown = false;
            _rightGripWasDown = false;
            Melon<Main>.Logger.Msg
            (
                $"Backpack ready: {_slots.Length} slots. " +
                "Reach behind and squeeze grip on the top handle to take it off."
            );
        }

        /// <summary>
        /// Returns every stored item to its original physics state and removes the pack and its
        /// rings.
        /// </summary>
        public override void OnDisable(RigManager rig)
        {
            ResetAllSlots();
            DestroyPack();
            _heldHand = null;
            _heldLeft = false;
            _leftGripWasDown = false;
            _rightGripWasDown = false;
        }

        public override void Tick(RigManager rig)
        {
            // Without a head the dock pose cannot be computed, so nothing runs.
            if (rig == null || rig.physicsRig == null || rig.physicsRig.m_head == null)
                return;

            PhysicsRig phys = rig.physicsRig;
            // A missing pack, destroyed elsewhere, or a new rig triggers a full rebuild. The pack
            // stays null only when BuildPack rejects the rig.
            if (_packRoot == null || _packRig != rig)
            {
                ResetAllSlots();
                DestroyPack();
                BuildPack(rig);
                if (_packRoot == null)
                    return;
            }

            // Clamped so a zero or negative factor never collapses the pack to zero scale. The
            // same clamp recurs wherever a pose is scaled.
            float bodyScale = Mathf.Max(0.01f, BodyScale.Factor);
            _packRoot.transform.localScale = Vector3.one * bodyScale;

            // A docked pack is placed kinematically at the dock pose each tick, so it follows the
            // head.
            if (_docked)
                DockPack(phys);
            // A dropped pack that has fallen below world y of -20 is docked again rather than left
            // there.
            if (!_docked && _heldHand == null && _packRoot.transform.position.y < -20f)
                Dock(phys);

            UpdateTheme();

            Hand leftHand = phys.leftHand;
            Hand rightHand = phys.rightHand;
            // Example: with GripHold at 0.55, a grip value of 0.6 counts as down and 0.5 does not.
            bool leftGripDown = AbilityHands.Grip(true) >= GripHold;
            bool rightGripDown = AbilityHands.Grip(false) >= GripHold;

            // While the pack is carried, opening that hand's grip or the hand attaching to any
            // object ends the carry. Otherwise the pack keeps following the palm.
            if (_heldHand != null)
            {
                bool stillDown = _heldLeft ? leftGripDown : rightGripDown;
                if (!stillDown || !CanStillHold(_heldHand))
                    ReleasePack(phys, _heldHand);
                else
                    ApplyHeldPose(_heldHand);
            }
            else if (leftGripDown && !_leftGripWasDown && CanGrab(phys, leftHand))
            {
                // Only a press that began this tick can grab. If both hands press on the same
                // tick, the left hand is checked first and wins.
                DetachPack(leftHand, left: true);
            }
            else if (rightGripDown && !_rightGripWasDown && CanGrab(phys, rightHand))
            {
                DetachPack(rightHand, left: false);
            }

            // Recorded after the checks so the next tick can tell a fresh press from a held one.
            _leftGripWasDown = leftGripDown;
            _rightGripWasDown = rightGripDown;

            // Must run before AssignCandidates, which clears the candidates from the previous tick
            // that this call consumes.
            StoreReleasedCandidates(rig, leftHand, rightHand);

            // Only occupied slots need pinning or draw checks.
            for (int i = 0; i < _slots.Length; i++)
            {
                if (_slots[i].Held != null)
                    TickStored(_slots[i], leftHand, rightHand);
            }

            // Candidates picked now are stored on the next tick if the hand has let go by then.
            AssignCandidates(phys, leftHand, rightHand);
            // Rings are rebuilt when any ring object has gone missing.
            if (NeedsRings())
                BuildRings();
            UpdateRings();
            DebugHands(phys, leftHand, rightHand);
        }

        /// <summary>
        /// Re-applies the held pose from the palm transform as it stands when LateTick runs, on top
        /// of the placement Tick made.
        /// </summary>
        public override void LateTick(RigManager rig)
        {
            if (_heldHand != null && _packRoot != null)
                ApplyHeldPose(_heldHand);
        }

        /// <summary>
        /// Creates the pack hierarchy, its materials, a kinematic rigidbody and a disabled box
        /// collider, then builds the rings and docks the pack. Docking places it only if the rig
        /// has a head.
        /// </summary>
        private void BuildPack(RigManager rig)
        {
            if (rig == null || rig.transform == null)
                return;

            // Remembered so Tick can spot a rig change.
            _packRig = rig;
            _packRoot = new GameObject("AlphaClip_Backpack");
            _packRoot.transform.localScale = Vector3.one * Mathf.Max(0.01f, BodyScale.Factor);

            // The body colour is fixed. Only the trim material follows Theme.Accent, and
            // UpdateTheme re-colours it.
            _packMaterial = MenuShaders.Make
            (
                MenuShaders.Solid,
                new Color(0.055f, 0.06f, 0.075f, 1f)
            );
            _trimMaterial = MenuShaders.Make
            (
                MenuShaders.Solid,
                Theme.Accent
            );
            // Marks the accent just used as current, so UpdateTheme has nothing to do until the
            // theme version changes.
            _shownThemeVersion = Theme.Version;

            const float packWidth = BackpackWidth;
            const float packHeight = BackpackHeight;
            const float packDepth = BackpackDepth;

            Transform packParent = _packRoot.transform;
            // Visual pieces, all children of the root in its local units. Front details sit just
            // past half the depth on +z, and the handle pieces sit above the top face.
            AddPackBox(packParent, "Body", Vector3.zero, new Vector3(packWidth, packHeight, packDepth), _packMaterial);
            AddPackBox(packParent, "Flap", new Vector3(0f, packHeight * 0.28f, packDepth * 0.5f + 0.006f), new Vector3(packWidth * 0.94f, packHeight * 0.34f, 0.018f), _packMaterial);
            AddPackBox(packParent, "Trim", new Vector3(0f, -packHeight * 0.42f, packDepth * 0.5f + 0.018f), new Vector3(packWidth * 0.62f, 0.018f, 0.012f), _trimMaterial);
            AddPackBox(packParent, "RailL", new Vector3(-packWidth * 0.47f, 0f, packDepth * 0.5f + 0.012f), new Vector3(0.018f, packHeight * 0.82f, 0.012f), _trimMaterial);
            AddPackBox(packParent, "RailR", new Vector3(packWidth * 0.47f, 0f, packDepth * 0.5f + 0.012f), new Vector3(0.018f, packHeight * 0.82f, 0.012f), _trimMaterial);
            AddPackBox(packParent, "HandleBar", new Vector3(0f, packHeight * 0.5f + 0.035f, 0f), new Vector3(packWidth * 0.34f, 0.032f, 0.06f), _trimMaterial);
            AddPackBox(packParent, "HandleL", new Vector3(-packWidth * 0.17f, packHeight * 0.5f + 0.018f, 0f), new Vector3(0.018f, 0.05f, 0.06f), _trimMaterial);
            AddPackBox(packParent, "HandleR", new Vector3(packWidth * 0.17f, packHeight * 0.5f + 0.018f, 0f), new Vector3(0.018f, 0.05f, 0.06f), _trimMaterial);

            // Starts kinematic without gravity. Only Drop turns it into a free body.
            _packBody = _packRoot.AddComponent<Rigidbody>();
            _packBody.mass = 3.5f;
            _packBody.drag = 1f;
            _packBody.angularDrag = 1.5f;
            _packBody.interpolation = RigidbodyInterpolation.Interpolate;
            _packBody.collisionDetectionMode = CollisionDetectionMode.ContinuousSpeculative;
            _packBody.isKinematic = true;
            _packBody.useGravity = false;

            // A single box matching the body size stands in for the pieces, whose own colliders
            // are removed. It is enabled only while the pack is dropped.
            _packCollider = _packRoot.AddComponent<BoxCollider>();
            _packCollider.center = Vector3.zero;
            _packCollider.size = new Vector3(packWidth, packHeight, packDepth);
            _packCollider.enabled = false;

            // Rings are children of the root, so they move with the pack.
            BuildRings();
            // A new pack always starts docked.
            _docked = true;
            DockPack(rig.physicsRig);
            Melon<Main>.Logger.Msg
            (
                $"Backpack object built at {packWidth:F2} x {packHeight:F2} m."
            );
        }

        /// <summary>
        /// Makes one cube child, strips its collider and assigns the shared material.
        /// </summary>
        private static GameObject AddPackBox(Transform parent, string name, Vector3 localPosition, Vector3 localScale, Material material)
        {
            GameObject piece = GameObject.CreatePrimitive(PrimitiveType.Cube);
            piece.name = "AlphaClip_Backpack_" + name;
            piece.transform.SetParent(parent, false);
            piece.transform.localPosition = localPosition;
            piece.transform.localScale = localScale;

            Collider collider = piece.GetComponent<Collider>();
            if (collider != null)
            {
                // Disabled first because Destroy takes effect only later in the frame, so the cube
                // cannot collide in the meantime.
                collider.enabled = false;
                UnityEngine.Object.Destroy(collider);
            }

            Renderer renderer = piece.GetComponent<Renderer>();
            if (renderer != null && material != null)
                renderer.sharedMaterial = material;
            return piece;
        }

        /// <summary>
        /// Re-colours only the trim, and only when Theme.Version differs from the version last
        /// applied.
        /// </summary>
        private void UpdateTheme()
        {
            if (_trimMaterial == null || _shownThemeVersion == Theme.Version)
                return;

            _shownThemeVersion = Theme.Version;
            MenuShaders.SetColor(_trimMaterial, Theme.Accent);
        }

        /// <summary>
        /// Converts through the root transform, so its position, rotation and body-scale localScale
        /// all apply. Returns Vector3.zero when there is no pack.
        /// </summary>
        private Vector3 GrabPoint()
        {
            if (_packRoot == null)
                return Vector3.zero;

            return _packRoot.transform.TransformPoint
            (
                new Vector3(0f, PackHandleTopLocalY, 0f)
            );
        }

        /// <summary>
        /// The carry survives only while the hand has nothing attached. An exception while reading
        /// the hand is treated as still holding.
        /// </summary>
        private static bool CanStillHold(Hand hand)
        {
            if (hand == null)
                return false;

            try { return hand.m_CurrentAttachedGO == null; }
            catch { return true; }
        }

        /// <summary>
        /// All of these must hold: a pack exists, the hand is empty and not holding the tablet
        /// menu, its position can be read, and, while docked, the hand is behind the chest. The
        /// hand must then be within the grab radius of GrabPoint.
        /// </summary>
        private bool CanGrab(PhysicsRig phys, Hand hand)
        {
            if (hand == null || _packRoot == null)
                return false;
            if (HandObject(hand) != null)
                return false;
            if (TabletMenu.IsHoldingHand(hand))
                return false;
            if (!TryHandPosition(hand, out Vector3 point))
                return false;
            if (_docked && !IsBehindChest(phys, point, TorsoForward(phys)))
                return false;

            // Example: at a factor of 1 the hand must be within 0.38 m of the handle point, and at
            // 0.5 within 0.19 m. The factor is used here without the 0.01 clamp.
            return Vector3.Distance(point, GrabPoint()) <=
                   PackGrabRadiusBase * BodyScale.Factor;
        }

        /// <summary>
        /// Switches from docked to carried: the body becomes kinematic with no motion, the collider
        /// is turned off, and the pack snaps to the palm at once.
        /// </summary>
        private void DetachPack(Hand hand, bool left)
        {
            if (_packRoot == null || hand == null)
                return;

            _docked = false;
            _heldHand = hand;
            _heldLeft = left;
            if (_packBody != null)
            {
                _packBody.isKinematic = true;
                _packBody.useGravity = false;
                _packBody.velocity = Vector3.zero;
                _packBody.angularVelocity = Vector3.zero;
            }
            if (_packCollider != null)
                _packCollider.enabled = false;

            ApplyHeldPose(hand);
            Melon<Main>.Logger.Msg
            (
                $"Backpack: detached into the {(left ? "left" : "right")} hand."
            );
        }

        /// <summary>
        /// Places the pack below and slightly behind the palm, facing away from where the palm
        /// points. Only the palm's horizontal direction is used.
        /// </summary>
        private void ApplyHeldPose(Hand hand)
        {
            if (_packRoot == null || hand == null)
                return;

            // Prefers the palm transform and falls back to the hand transform. If neither can be
            // read, the pose is left unchanged.
            Transform palm = null;
            try { palm = hand.palmPositionTransform; }
            catch { }
            if (palm == null)
            {
                try { palm = hand.transform; }
                catch { return; }
            }
            if (palm == null)
                return;

            Vector3 palmForward = palm.forward;
            // Flattened so tilting the hand does not tilt the pack. A nearly vertical palm
            // direction, with squared length under 0.001 after flattening, falls back to world
            // forward.
            palmForward.y = 0f;
            if (palmForward.sqrMagnitude < 0.001f)
                palmForward = Vector3.forward;
            palmForward.Normalize();

            float bodyScale = Mathf.Max(0.01f, BodyScale.Factor);
            // Example: a palm at (0, 1.2, 0) facing +z with factor 1 gives (0, 0.96, -0.02).
            Vector3 position = palm.position -
                               Vector3.up * (PackWornFromPalmUp * bodyScale) -
                               palmForward * (PackWornFromPalmBackOffsetBase * bodyScale);
            // The pack's +z, where the slots are, points opposite the palm direction.
            Quaternion rotation = Quaternion.LookRotation(-palmForward, Vector3.up);

            _packRoot.transform.position = position;
            _packRoot.transform.rotation = rotation;
        }

        /// <summary>
        /// Ends a carry. The pack docks when it is near the dock pose, or a little farther away if
        /// the releasing hand is behind the chest; otherwise it drops with the hand's motion.
        /// </summary>
        private void ReleasePack(PhysicsRig phys, Hand hand)
        {
            if (_packRoot == null)
            {
                _heldHand = null;
                return;
            }

            _heldHand = null;
            // Only the dock position is needed here; the rotation is discarded.
            DockPose(phys, out Vector3 dockPosition, out _);
            float bodyScale = Mathf.Max(0.01f, BodyScale.Factor);
            float distance = Vector3.Distance(_packRoot.transform.position, dockPosition);
            bool nearPack = distance <= PackDockReleaseRadiusBase * bodyScale;
            bool releasedBehindChest = false;
            if (hand != null && TryHandPosition(hand, out Vector3 point))
                releasedBehindChest = IsBehindChest(phys, point, TorsoForward(phys));

            // Example at factor 1: a pack 0.5 m from the dock point misses the 0.42 m radius, but
            // still docks if the hand is behind the chest, since 0.5 is within 0.672. At 0.7 m it
            // drops.
            if (nearPack || (releasedBehindChest && distance <= PackDockMaxDistanceBase * bodyScale))
            {
                Dock(phys);
                Melon<Main>.Logger.Msg("Backpack: re-attached to your back.");
            }
            else
            {
                Drop(hand);
                Melon<Main>.Logger.Msg("Backpack: dropped.");
            }
        }

        /// <summary>
        /// Shared by the release path and by the fall recovery in Tick. Stops motion, makes the
        /// body kinematic, hides its collider and snaps the pack to the dock pose.
        /// </summary>
        private void Dock(PhysicsRig phys)
        {
            _docked = true;
            _heldHand = null;
            if (_packBody != null)
            {
                _packBody.isKinematic = true;
                _packBody.useGravity = false;
                _packBody.velocity = Vector3.zero;
                _packBody.angularVelocity = Vector3.zero;
            }
            if (_packCollider != null)
                _packCollider.enabled = false;
            DockPack(phys);
        }

        /// <summary>
        /// Makes the pack a free body with gravity and an enabled collider. It starts with the
        /// releasing hand's linear and angular velocity, or with none when those cannot be read.
        /// </summary>
        private void Drop(Hand hand)
        {
            _docked = false;
            if (_packBody != null)
            {
                _packBody.isKinematic = false;
                _packBody.useGravity = true;
                Vector3 handVelocity = Vector3.zero;
                Vector3 handAngular = Vector3.zero;
                try
                {
                    if (hand != null && hand.rb != null)
                    {
                        handVelocity = hand.rb.velocity;
                        handAngular = hand.rb.angularVelocity;
                    }
                }
                catch { }
                _packBody.velocity = handVelocity;
                _packBody.angularVelocity = handAngular;
                // Woken so the new velocity takes effect even if the body had gone to sleep.
                _packBody.WakeUp();
            }
            if (_packCollider != null)
                _packCollider.enabled = true;
        }

        /// <summary>
        /// Writes the dock pose straight to the transform. Skipped when there is no head to measure
        /// from.
        /// </summary>
        private void DockPack(PhysicsRig phys)
        {
            if (_packRoot == null || phys == null || phys.m_head == null)
                return;

            DockPose(phys, out Vector3 position, out Quaternion rotation);
            _packRoot.transform.position = position;
            _packRoot.transform.rotation = rotation;
        }

        /// <summary>
        /// The dock point hangs below the head and behind it along the torso's forward, with the
        /// pack turned to face backwards.
        /// </summary>
        private static void DockPose(PhysicsRig phys, out Vector3 position, out Quaternion rotation)
        {
            Vector3 forward = TorsoForward(phys);
            float bodyScale = Mathf.Max(0.01f, BodyScale.Factor);
            // Example: a head at (0, 1.7, 0), torso forward +z and factor 1 give (0, 1.26, -0.15).
            position = phys.m_head.position +
                       Vector3.down * (PackDockDownFromHead * bodyScale) -
                       forward * (PackDockBackOffsetBase * bodyScale);
            // Facing -forward puts the pack's +z, and so the slot rings, on the face turned away
            // from the wearer's back.
            rotation = Quaternion.LookRotation(-forward, Vector3.up);
        }

        /// <summary>
        /// Maps a slot index to its pack-local point on a grid centred on the pack face.
        /// </summary>
        private static Vector3 LocalSlotPoint(int index)
        {
            int columns = Math.Max(1, BackpackColumnsPerRow);
            // Rows are the slot count divided by the column count, rounded up: (6 + 1) / 2 = 3.
            int rows = (Math.Max(1, BackpackRows * BackpackColumnsPerRow) + columns - 1) / columns;
            int column = index % columns;
            int row = index / columns;
            // Example: index 3 is column 1, row 1, giving x = (1 - 0.5) * 0.16 = 0.08, y = (1 - 1)
            // * 0.13 = 0 and z = 0.095. Index 0 sits at (-0.08, 0.13) and index 5 at (0.08,
            // -0.13).
            float x = (column - (columns - 1) * 0.5f) * BackpackRingSideSpacing;
            float y = ((rows - 1) * 0.5f - row) * BackpackRingVerticalSpacing;
            float z = BackpackFrontStorageZ;
            return new Vector3(x, y, z);
        }

        /// <summary>
        /// World position of a slot, following the pack's current pose and scale. Returns
        /// Vector3.zero when there is no pack.
        /// </summary>
        private Vector3 SlotPoint(int index)
        {
            if (_packRoot == null)
                return Vector3.zero;

            return _packRoot.transform.TransformPoint(LocalSlotPoint(index));
        }

        /// <summary>
        /// Stored items point their forward up and their up opposite the pack's forward. Returns
        /// identity when there is no pack.
        /// </summary>
        private void SlotPose(int index, out Vector3 position, out Quaternion rotation)
        {
            if (_packRoot == null)
            {
                position = Vector3.zero;
                rotation = Quaternion.identity;
                return;
            }

            position = SlotPoint(index);
            rotation = Quaternion.LookRotation(Vector3.up, -_packRoot.transform.forward);
        }

        /// <summary>
        /// An item that was a candidate last tick and is now held by neither hand was let go near
        /// that slot, so it is stored.
        /// </summary>
        private void StoreReleasedCandidates(RigManager rig, Hand leftHand, Hand rightHand)
        {
            for (int i = 0; i < _slots.Length; i++)
            {
                BackpackSlot slot = _slots[i];
                GameObject candidate = slot.Candidate;
                if (candidate == null)
                    continue;

                // An item still in a hand stays a candidate only until AssignCandidates reassigns
                // candidates later this tick.
                if (HandHolding(leftHand, candidate) || HandHolding(rightHand, candidate))
                    continue;

                Store(slot, candidate);
            }
        }

        /// <summary>
        /// Clears the candidates of empty slots, then gives each hand's holdable item the closest
        /// free slot, left hand first.
        /// </summary>
        private void AssignCandidates(PhysicsRig phys, Hand leftHand, Hand rightHand)
        {
            for (int i = 0; i < _slots.Length; i++)
            {
                // Occupied slots are skipped; Store already cleared their candidate.
                if (_slots[i].Held == null)
                    _slots[i].Candidate = null;
            }

            GameObject leftObject = HandObject(leftHand);
            GameObject rightObject = HandObject(rightHand);
            // One object can only be in one slot — never assign the same
            // candidate to both hands.
            if (leftObject == rightObject)
                rightObject = null;

            // Slots taken this tick, index 0 for the left hand and 1 for the right, so the right
            // hand cannot pick the slot the left just took.
            int[] chosen = new[] { -1, -1 };
            // Only items with a Grip on themselves or a parent, and not already in a slot, can
            // become candidates.
            if (leftObject != null && IsHolsterable(leftObject) && !IsStored(leftObject))
            {
                int slot = FindSlot(phys, leftHand, chosen);
                if (slot >= 0)
                {
                    _slots[slot].Candidate = leftObject;
                    chosen[0] = slot;
                }
            }
            if (rightObject != null && IsHolsterable(rightObject) && !IsStored(rightObject))
            {
                int slot = FindSlot(phys, rightHand, chosen);
                if (slot >= 0)
                {
                    _slots[slot].Candidate = rightObject;
                    chosen[1] = slot;
                }
            }
        }

        /// <summary>
        /// Returns the free, unchosen slot closest to the hand within BackpackRingRadius times the
        /// factor, or -1. Example at factor 1: slots 0.2 m and 0.25 m away give the 0.2 m one. If
        /// every slot is beyond 0.3 m, only the fallback below can choose.
        /// </summary>
        private int FindSlot(PhysicsRig phys, Hand hand, int[] chosen)
        {
            if (hand == null || _packRoot == null)
                return -1;
            if (!TryHandPosition(hand, out Vector3 handPoint))
                return -1;

            float best = BackpackRingRadius * BodyScale.Factor;
            int bestSlot = -1;
            for (int i = 0; i < _slots.Length; i++)
            {
                if (_slots[i].Held != null)
                    continue;
                if (chosen[0] == i || chosen[1] == i)
                    continue;

                float distance = Vector3.Distance(handPoint, SlotPoint(i));
                if (distance < best)
                {
                    best = distance;
                    bestSlot = i;
                }
            }
            if (bestSlot >= 0)
                return bestSlot;

            // While the pack is worn and the hand reaches behind the chest,
            // fall back to the nearest free slot.
            if (!_docked || !IsBehindChest(phys, handPoint, TorsoForward(phys)))
                return -1;
            return NearestFreeSlot(handPoint, chosen);
        }

        /// <summary>
        /// Closest free, unchosen slot with no distance limit. Returns -1 only when every slot is
        /// occupied or already chosen.
        /// </summary>
        private int NearestFreeSlot(Vector3 handPoint, int[] chosen)
        {
            float best = float.MaxValue;
            int bestSlot = -1;
            for (int i = 0; i < _slots.Length; i++)
            {
                if (_slots[i].Held != null)
                    continue;
                if (chosen[0] == i || chosen[1] == i)
                    continue;

                float dist = Vector3.Distance(handPoint, SlotPoint(i));
                if (dist < best)
                {
                    best = dist;
                    bestSlot = i;
                }
            }
            return bestSlot;
        }

        /// <summary>
        /// Takes the item's rigidbody from the object or a parent, saves its physics flags, hands
        /// its colliders to HolsterColliders, gathers its grips and pins it at the slot pose.
        /// </summary>
        private void Store(BackpackSlot slot, GameObject go)
        {
            if (slot == null || slot.Held != null || go == null)
                return;

            // The candidate is consumed even if storing is then refused.
            slot.Candidate = null;
            if (IsStored(go))
                return;

            Rigidbody rb = null;
            // Items with no rigidbody on themselves or above cannot be stored, and are ignored.
            try { rb = go.GetComponent<Rigidbody>() ?? go.GetComponentInParent<Rigidbody>(); }
            catch { }
            if (rb == null)
                return;

            // The item may also be the candidate of another slot. Clearing those stops it from
            // being stored twice.
            ClearCandidates(go);
            slot.Held = rb;
            slot.HeldGo = go;
            slot.WasKinematic = rb.isKinematic;
            slot.WasGravity = rb.useGravity;
            HolsterColliders.Store
            (
                rb,
                go,
                out slot.DisabledColliders,
                out slot.TriggeredColliders
            );
            slot.Grips = HolsterDraw.Collect(go);
            // Blocks drawing until both grips open, since the hand that just released the item may
            // still be closed around it.
            slot.DrawBlocked = true;

            SlotPose(slot.Index, out Vector3 position, out Quaternion rotation);
            try
            {
                // While pinned, the body stays non-kinematic, without gravity and with no motion.
                // If any of these writes throws, the slot is rolled back.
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

            Melon<Main>.Logger.Msg($"Backpack holster: stored {go.name} in slot {slot.Index + 1}.");
        }

        /// <summary>
        /// Runs each tick for an occupied slot. Frees the slot if the item is gone or grabbed,
        /// allows a draw once the grips have opened, and otherwise pins the item at the slot pose.
        /// </summary>
        private void TickStored(BackpackSlot slot, Hand leftHand, Hand rightHand)
        {
            // The body or the object has been destroyed. The slot is cleared, restoring whatever
            // of the body still exists.
            if (slot.Held == null || slot.HeldGo == null)
            {
                RestoreSlot(slot);
                return;
            }

            // A hand that picked the item up through its own attachment takes it out of the slot.
            if (HandHolding(leftHand, slot.HeldGo) || HandHolding(rightHand, slot.HeldGo))
            {
                Melon<Main>.Logger.Msg($"Backpack holster: drew slot {slot.Index + 1}.");
                RestoreSlot(slot);
                return;
            }

            // Both grips must be open on the same tick to unblock. Opening one hand while the
            // other stays closed is not enough.
            if
            (
                slot.DrawBlocked &&
                AbilityHands.Grip(true) < GripHold &&
                AbilityHands.Grip(false) < GripHold
            )
            {
                slot.DrawBlocked = false;
            }

            if (!slot.DrawBlocked)
            {
                // Looks for a hand near one of the slot's grips. The slot is restored before
                // TrySnatch, so the item's colliders and physics flags are back when the snatch
                // runs.
                Hand drawHand = HolsterDraw.FindHand
                (
                    leftHand,
                    rightHand,
                    slot.Grips,
                    true,
                    true,
                    BackpackDrawPickRadiusBase,
                    out Grip pickedGrip
                );
                if (drawHand != null && pickedGrip != null)
                {
                    Melon<Main>.Logger.Msg
                    (
                        $"Backpack holster: drew slot {slot.Index + 1} with the " +
                        $"{(drawHand == leftHand ? "left" : "right")} hand."
                    );
                    RestoreSlot(slot);
                    HolsterDraw.TrySnatch(drawHand, pickedGrip);
                    return;
                }
            }

            // Re-pinned every tick with velocities zeroed and the body woken, so any motion picked
            // up since the last tick is discarded.
            SlotPose(slot.Index, out Vector3 position, out Quaternion rotation);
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
            catch
            {
                RestoreSlot(slot);
            }
        }

        /// <summary>
        /// Logs at most once a second, and only while a hand holds something or the pack is
        /// carried.
        /// </summary>
        private void DebugHands(PhysicsRig phys, Hand leftHand, Hand rightHand)
        {
            if (Time.time < _nextDebug || _packRoot == null)
                return;
            _nextDebug = Time.time + 1.0f;

            GameObject left = HandObject(leftHand);
            GameObject right = HandObject(rightHand);
            if (left == null && right == null && _heldHand == null)
                return;

            Vector3 forward = TorsoForward(phys);
            Vector3 chest = ChestTrigger.UpperBodyPoint(phys);
            string line = "[debug] backpack (" +
                          (_heldHand != null ? "held" : (_docked ? "worn" : "dropped")) + "):";
            line += HandDebug(phys, leftHand, left, chest, forward);
            line += HandDebug(phys, rightHand, right, chest, forward);
            line += $" nearest range {(BackpackRingRadius * BodyScale.Factor):F2} m";
            Melon<Main>.Logger.Msg(line);
        }

        private string HandDebug(PhysicsRig phys, Hand hand, GameObject held,
                                  Vector3 chest, Vector3 forward)
        {
            if (hand == null)
                return " hand unavailable;";

            if (!TryHandPosition(hand, out Vector3 point))
                return " hand position unavailable;";

            // Positive depth means the hand is behind the chest; this is the same measure
            // IsBehindChest tests.
            float depth = -Vector3.Dot(point - chest, forward);
            float nearest = NearestSlotDistance(point);
            return $" {(held != null ? held.name : "empty")} " +
                   $"behind {depth:F2} m, nearest slot {nearest:F2} m;";
        }

        /// <summary>
        /// Distance to the closest free slot. Returns float.MaxValue when all slots are full.
        /// </summary>
        private float NearestSlotDistance(Vector3 point)
        {
            float best = float.MaxValue;
            for (int i = 0; i < _slots.Length; i++)
            {
                if (_slots[i].Held != null)
                    continue;
                best = Mathf.Min(best, Vector3.Distance(point, SlotPoint(i)));
            }
            return best;
        }

        /// <summary>
        /// Falls back to world forward when the torso direction is near zero, and always returns a
        /// unit vector.
        /// </summary>
        private static Vector3 TorsoForward(PhysicsRig phys)
        {
            Vector3 forward = FloatingMenu.TorsoForward(phys);
            if (forward.sqrMagnitude < 0.001f)
                forward = Vector3.forward;
            return forward.normalized;
        }

        /// <summary>
        /// Measures how far behind the chest point the hand is along the torso direction. Example:
        /// with forward +z, the chest at z 0 and the hand at z -0.05, the depth is 0.05, which
        /// passes the 0.02 m threshold at factor 1.
        /// </summary>
        private static bool IsBehindChest(PhysicsRig phys, Vector3 handPoint, Vector3 forward)
        {
            Vector3 chest = ChestTrigger.UpperBodyPoint(phys);
            return -Vector3.Dot(handPoint - chest, forward) >=
                   BackpackTorsoEnterDepthBase * BodyScale.Factor;
        }

        /// <summary>
        /// Any exception while reading the hand position yields false and Vector3.zero.
        /// </summary>
        private static bool TryHandPosition(Hand hand, out Vector3 position)
        {
            position = Vector3.zero;
            if (hand == null)
                return false;
            try { position = ChestTrigger.HandPosition(hand); return true; }
            catch { return false; }
        }

        /// <summary>
        /// The hand counts as holding the item when its attached object is the item or either one
        /// is nested under the other, so grabbing a sub-part counts.
        /// </summary>
        private static bool HandHolding(Hand hand, GameObject item)
        {
            GameObject attached = HandObject(hand);
            if (attached == null || item == null)
                return false;

            try
            {
                return attached == item ||
                       attached.transform.IsChildOf(item.transform) ||
                       item.transform.IsChildOf(attached.transform);
            }
            catch { return false; }
        }

        /// <summary>
        /// The hand's attached object, or null when there is no hand or it cannot be read.
        /// </summary>
        private static GameObject HandObject(Hand hand)
        {
            try { return hand != null ? hand.m_CurrentAttachedGO : null; }
            catch { return null; }
        }

        private static bool IsHolsterable(GameObject go)
        {
            try { return go != null && go.GetComponentInParent<Grip>() != null; }
            catch { return false; }
        }

        /// <summary>
        /// Compares against each slot's HeldGo, not its rigidbody, so a different child of the same
        /// body does not count as stored.
        /// </summary>
        private bool IsStored(GameObject go)
        {
            if (go == null)
                return false;

            for (int i = 0; i < _slots.Length; i++)
            {
                if (_slots[i].HeldGo == go)
                    return true;
            }
            return false;
        }

        private void ClearCandidates(GameObject go)
        {
            if (go == null)
                return;

            for (int i = 0; i < _slots.Length; i++)
            {
                if (_slots[i].Candidate == go)
                    _slots[i].Candidate = null;
            }
        }

        /// <summary>
        /// True when the pack exists and any slot lacks its ring object. That triggers a rebuild of
        /// all the rings.
        /// </summary>
        private bool NeedsRings()
        {
            if (_packRoot == null)
                return false;

            for (int i = 0; i < _slots.Length; i++)
            {
                if (_slots[i].RingGo == null)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Destroys the existing rings first so a rebuild never leaves duplicates, then makes one
        /// closed 24-point circle per slot.
        /// </summary>
        private void BuildRings()
        {
            if (_packRoot == null)
                return;

            DestroyRings();
            for (int i = 0; i < _slots.Length; i++)
            {
                GameObject ringObject = new GameObject("AlphaClip_BackpackHolster_" + (i + 1));
                ringObject.transform.SetParent(_packRoot.transform, false);
                ringObject.transform.localPosition = LocalSlotPoint(i);
                ringObject.transform.localRotation = Quaternion.identity;

                LineRenderer ring = ringObject.AddComponent<LineRenderer>();
                // Uses local space, so the circle stays on the pack face as the pack moves and
                // scales with it.
                ring.useWorldSpace = false;
                ring.loop = true;
                ring.positionCount = 24;
                // The width setting is read only here, so a new width shows once the rings are
                // built again.
                ring.startWidth = Settings.BackpackHolsterRingWidth;
                ring.endWidth = Settings.BackpackHolsterRingWidth;
                ring.numCapVertices = 2;
                for (int p = 0; p < 24; p++)
                {
                    // The points lie in the ring's local x-y plane, which with identity rotation
                    // is parallel to the pack face.
                    float angle = p * Mathf.PI * 2f / 24f;
                    ring.SetPosition(p, new Vector3
                    (
                        Mathf.Cos(angle) * BackpackRingDrawRadius,
                        Mathf.Sin(angle) * BackpackRingDrawRadius,
                        0f
                    ));
                }

                // Tries a second shader if the first is absent. If neither is found, the ring gets
                // no material of its own.
                Shader shader = Shader.Find("Sprites/Default");
                if (shader == null)
                    shader = Shader.Find("Unlit/Color");
                if (shader != null)
                {
                    _slots[i].RingMaterial = new Material(shader);
                    ring.sharedMaterial = _slots[i].RingMaterial;
                }

                _slots[i].RingGo = ringObject;
                _slots[i].Ring = ring;
                // Transparent black differs from any painted colour, which always has alpha 0.85,
                // so the first PaintRing always applies.
                _slots[i].RingColor = new Color(0f, 0f, 0f, 0f);
                PaintRing(_slots[i]);
            }
        }

        /// <summary>
        /// Keeps the rings at their grid points and refreshes their colours, so theme and
        /// slot-state changes show.
        /// </summary>
        private void UpdateRings()
        {
            if (_packRoot == null)
                return;

            for (int i = 0; i < _slots.Length; i++)
            {
                BackpackSlot slot = _slots[i];
                if (slot.RingGo == null)
                    continue;

                slot.RingGo.transform.localPosition = LocalSlotPoint(i);
                slot.RingGo.transform.localRotation = Quaternion.identity;
                PaintRing(slot);
            }
        }

        /// <summary>
        /// Occupied slots are drawn lightest, candidate slots slightly lighter and empty slots in
        /// the plain accent, all at 0.85 alpha.
        /// </summary>
        private static void PaintRing(BackpackSlot slot)
        {
            if (slot == null || slot.Ring == null)
                return;

            Color color;
            if (slot.Held != null)
                color = Color.Lerp(Theme.Accent, Color.white, 0.35f);
            else if (slot.Candidate != null)
                color = Color.Lerp(Theme.Accent, Color.white, 0.18f);
            else
                color = Theme.Accent;

            color.a = 0.85f;
            // Unchanged colours are not written again.
            if (color == slot.RingColor)
                return;
            slot.RingColor = color;
            slot.Ring.startColor = color;
            slot.Ring.endColor = color;
        }

        private void ResetAllSlots()
        {
            for (int i = 0; i < _slots.Length; i++)
                ResetSlot(_slots[i]);
        }

        private static void ResetSlot(BackpackSlot slot)
        {
            slot.Candidate = null;
            RestoreSlot(slot);
        }

        /// <summary>
        /// Gives the colliders back and restores the rigidbody flags saved at store time, then
        /// empties every stored-item field. On an empty slot it only clears fields.
        /// </summary>
        private static void RestoreSlot(BackpackSlot slot)
        {
            slot.Candidate = null;
            if (slot.Held != null)
            {
                HolsterColliders.Restore
                (
                    slot.DisabledColliders,
                    slot.TriggeredColliders
                );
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
        /// Destroys the rings, the pack root with its child pieces, and both pack materials, which
        /// destroying the root does not remove. It does not restore stored items, so callers reset
        /// the slots first.
        /// </summary>
        private void DestroyPack()
        {
            DestroyRings();
            if (_packRoot != null)
                UnityEngine.Object.Destroy(_packRoot);
            if (_packMaterial != null)
                UnityEngine.Object.Destroy(_packMaterial);
            if (_trimMaterial != null)
                UnityEngine.Object.Destroy(_trimMaterial);

            _packRoot = null;
            _packBody = null;
            _packCollider = null;
            _packMaterial = null;
            _trimMaterial = null;
            _packRig = null;
            _heldHand = null;
            _heldLeft = false;
            _docked = false;
        }

        private void DestroyRings()
        {
            for (int i = 0; i < _slots.Length; i++)
                DestroyRing(_slots[i]);
        }

        /// <summary>
        /// Removes the ring object and the material made for it.
        /// </summary>
        private static void DestroyRing(BackpackSlot slot)
        {
            if (slot.RingGo != null)
                UnityEngine.Object.Destroy(slot.RingGo);
            if (slot.RingMaterial != null)
                UnityEngine.Object.Destroy(slot.RingMaterial);

            slot.RingGo = null;
            slot.Ring = null;
            slot.RingMaterial = null;
        }
    }
}
