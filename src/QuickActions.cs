/*
 * Runs two hold-to-trigger controller shortcuts, one that swaps to a saved avatar and one that
 * spawns a saved item in front of the player. Tick is called with the current rig, reads the bound
 * button for each enabled action through Read, and TickOne times each press from down to release.
 * How long the button was held picks between saving a new barcode, using the saved one, or doing
 * nothing. Before acting, each press is checked against other tools' buttons through ConflictFor.
 * Press state lives in static fields, and the physics queries share two fixed 32-slot buffers.
 */
using System;
using System.Collections.Generic;
using BoneLib;
using Il2CppSLZ.Marrow;
using MelonLoader;
using UnityEngine;
using RaycastHit = UnityEngine.RaycastHit;

namespace BoneMenu
{
    /// <summary>
    /// Values 0 to 5 index BindingNames and are stored as ints in Prefs; None (-1) is outside that
    /// range, so BindingName shows it as "?".
    /// </summary>
    public enum QuickBinding { None = -1, LeftStick, RightStick, LeftX, RightA, LeftY, RightB }

    public static class QuickActions
    {
        /// <summary>
        /// Must equal the number of non-None QuickBinding values, because CycleBinding wraps
        /// candidates modulo this count.
        /// </summary>
        public const int BindingCount = 6;

        public static readonly string[] BindingNames = new string[]
        {
            "LEFT STICK", "RIGHT STICK",
            "LEFT X", "RIGHT A",
            "LEFT Y", "RIGHT B"
        };

        /// <summary>
        /// Shared result buffer for every raycast and sphere cast here, capped at 32 hits. Each
        /// query overwrites it, so its results must be read before the next query runs.
        /// </summary>
        private static readonly RaycastHit[] Hits = new RaycastHit[32];
        private static readonly Collider[] Overlaps = new Collider[32];

        /// <summary>
        /// Per-action press state: whether the button was down last tick, when the press began
        /// (Time.time), and whether this press is blocked by a conflict.
        /// </summary>
        private static bool _avatarWasDown;
        private static bool _spawnWasDown;
        private static float _avatarDownAt;
        private static float _spawnDownAt;
        private static bool _avatarSuppressed;
        private static bool _spawnSuppressed;

        public static string BindingName(int index)
        {
            if (index < 0 || index >= BindingNames.Length) return "?";
            return BindingNames[index];
        }

        public static string AvatarSummary
        {
            get
            {
                string barcode = Prefs.QuickAvatarBarcode;
                if (string.IsNullOrEmpty(barcode)) return "NOT SAVED - HOLD TO SAVE CURRENT";
                return "SAVED: " + TitleFor(Catalog.Avatars, barcode);
            }
        }

        public static string SpawnSummary
        {
            get
            {
                string barcode = Prefs.QuickSpawnBarcode;
                if (string.IsNullOrEmpty(barcode)) return "NOT SAVED - HOLD TO SAVE LOOKED-AT ITEM";
                return "SAVED: " + TitleFor(Catalog.Spawnables, barcode);
            }
        }

        /// <summary>
        /// An action that is turned off reports "OFF", which is non-empty, so it still appears in
        /// the summary. With both off the result is "AVATAR: OFF  /  ITEM: OFF". Only an enabled
        /// action with no conflict contributes nothing.
        /// </summary>
        public static string ConflictSummary
        {
            get
            {
                string avatar = Prefs.QuickAvatarEnabled ? ConflictFor((QuickBinding)Prefs.QuickAvatarBinding) : "OFF";
                string spawn = Prefs.QuickSpawnEnabled ? ConflictFor((QuickBinding)Prefs.QuickSpawnBinding) : "OFF";
                if (string.IsNullOrEmpty(avatar) && string.IsNullOrEmpty(spawn)) return "NO TOOL CONFLICTS";
                if (!string.IsNullOrEmpty(avatar) && !string.IsNullOrEmpty(spawn)) return "AVATAR: " + avatar + "  /  ITEM: " + spawn;
                if (!string.IsNullOrEmpty(avatar)) return "AVATAR: " + avatar;
                return "ITEM: " + spawn;
            }
        }

        /// <summary>
        /// Called once per tick. With no rig or physics rig, all press state is cleared, so a press
        /// cannot carry over into a new rig.
        /// </summary>
        public static void Tick(RigManager rig)
        {
            if (rig == null || rig.physicsRig == null)
            {
                ResetInput();
                return;
            }

            // A disabled action has its state reset. If its button is still held when it is turned
            // back on, that counts as a fresh press with a fresh start time.
            if (Prefs.QuickAvatarEnabled) TickOne(rig, true);
            else ResetOne(true);

            if (Prefs.QuickSpawnEnabled) TickOne(rig, false);
            else ResetOne(false);
        }

        private static void ResetOne(bool avatar)
        {
            if (avatar) { _avatarWasDown = false; _avatarSuppressed = false; }
            else { _spawnWasDown = false; _spawnSuppressed = false; }
        }

        public static void ResetInput()
        {
            _avatarWasDown = false; _spawnWasDown = false;
            _avatarSuppressed = false; _spawnSuppressed = false;
        }

        public static bool CycleAvatarBinding()
        {
            return CycleBinding(true);
        }

        public static bool CycleSpawnBinding()
        {
            return CycleBinding(false);
        }

        /// <summary>
        /// Walks forward through the bindings from the current one, skipping the other action's
        /// binding and any button a tool claims, and saves the first free one. Step 6 comes back to
        /// the current binding, so it is kept if nothing else is free. Example: current LeftX (2),
        /// other RightA (3). Candidate 3 is skipped, then LeftY (4) is taken unless a conflict
        /// claims it. A current value of None (-1) starts the search at LeftStick (0).
        /// </summary>
        private static bool CycleBinding(bool avatar)
        {
            int current = avatar ? Prefs.QuickAvatarBinding : Prefs.QuickSpawnBinding;
            int other = avatar ? Prefs.QuickSpawnBinding : Prefs.QuickAvatarBinding;
            for (int step = 1; step <= BindingCount; step++)
            {
                int candidate = (current + step) % BindingCount;
                if (candidate == other) continue;
                if (!string.IsNullOrEmpty(ConflictFor((QuickBinding)candidate))) continue;
                if (avatar) Prefs.QuickAvatarBinding = candidate;
                else Prefs.QuickSpawnBinding = candidate;
                Prefs.Save();
                return true;
            }
            Melon<Main>.Logger.Warning("No free controller button for that quick action; turn off a tool that uses it first.");
            return false;
        }

        /// <summary>
        /// Stores the avatar that is active now as the quick avatar and saves prefs. It returns
        /// false and changes nothing when no barcode can be read.
        /// </summary>
        public static bool SaveAvatarNow()
        {
            string barcode = CurrentAvatarBarcode();
            if (string.IsNullOrEmpty(barcode))
            {
                Melon<Main>.Logger.Warning("Quick avatar save: no avatar is active yet.");
                return false;
            }
            Prefs.QuickAvatarBarcode = barcode;
            Prefs.Save();
            Melon<Main>.Logger.Msg("Quick avatar saved: " + barcode);
            return true;
        }

        /// <summary>
        /// Prefers an item held in either hand, then whatever the head is aimed at. See
        /// FindSpawnBarcode.
        /// </summary>
        public static bool SaveSpawnNow(RigManager rig)
        {
            string barcode = FindSpawnBarcode(rig);
            if (string.IsNullOrEmpty(barcode))
            {
                Melon<Main>.Logger.Warning("Quick item save: look at a spawned item, or hold one, then try again.");
                return false;
            }
            Prefs.QuickSpawnBarcode = barcode;
            Prefs.Save();
            Melon<Main>.Logger.Msg("Quick item saved: " + barcode);
            return true;
        }

        public static void ClearAvatar()
        {
            Prefs.QuickAvatarBarcode = "";
            Prefs.Save();
            Melon<Main>.Logger.Msg("Quick avatar cleared.");
        }

        public static void ClearSpawn()
        {
            Prefs.QuickSpawnBarcode = "";
            Prefs.Save();
            Melon<Main>.Logger.Msg("Quick item cleared.");
        }

        /// <summary>
        /// An empty string means the binding is free. Otherwise it returns the first matching
        /// tool's label, checked in the order written. RightStick and None never conflict. Ability
        /// buttons are compared after Physical maps them to actual buttons, so the result depends
        /// on the left-handed setting.
        /// </summary>
        public static string ConflictFor(QuickBinding binding)
        {
            if (binding == QuickBinding.None || binding == QuickBinding.RightStick) return "";
            if (PointDeleteTool.Enabled && (binding == QuickBinding.LeftY || binding == QuickBinding.RightB)) return "POINT DELETE";
            if (ThighSpawnGunAbility.Active && binding == QuickBinding.LeftY) return "SPAWN GUN";
            if (Enabled<JetpackAbility>() && Physical(JetpackButton.RightA) == binding) return "JETPACK";
            if (Enabled<SuperJumpAbility>() && Physical(JetpackButton.RightA) == binding) return "SUPER JUMP";
            if (Enabled<DashAbility>() && Physical(JetpackButton.RightB) == binding) return "DASH";
            if (Enabled<SuperDashAbility>() && Physical(JetpackButton.RightB) == binding) return "SUPER DASH";
            if (Enabled<BackfilpAbility>() && Physical(JetpackButton.LeftY) == binding) return "BACKFLIP";
            if (Enabled<AirBrakeAbility>() && Physical(JetpackButton.LeftX) == binding) return "AIR BRAKE";
            if (Prefs.PanicButtonEnabled && Physical(JetpackButton.RightA) == binding) return "PANIC KEY";
            if (Enabled<VrHeadsetAbility>() && (binding == QuickBinding.LeftY || binding == QuickBinding.RightB)) return "VR HEADSET B+Y";
            return "";
        }

        /// <summary>
        /// True if any registered ability of type T is enabled. There can be several instances, and
        /// a single enabled one is enough.
        /// </summary>
        private static bool Enabled<T>() where T : Ability
        {
            for (int i = 0; i < Abilities.All.Count; i++)
            {
                T ability = Abilities.All[i] as T;
                if (ability != null && ability.Enabled) return true;
            }
            return false;
        }

        /// <summary>
        /// Turns a logical right-hand-layout button into the physical QuickBinding. In left-handed
        /// mode the sides swap, so RightA becomes LeftX. Buttons not listed fall through to
        /// LeftStick.
        /// </summary>
        private static QuickBinding Physical(JetpackButton button)
        {
            if (Prefs.LeftHanded)
            {
                switch (button)
                {
                    case JetpackButton.RightA: return QuickBinding.LeftX;
                    case JetpackButton.RightB: return QuickBinding.LeftY;
                    case JetpackButton.LeftX: return QuickBinding.RightA;
                    case JetpackButton.LeftY: return QuickBinding.RightB;
                }
            }
            switch (button)
            {
                case JetpackButton.RightA: return QuickBinding.RightA;
                case JetpackButton.RightB: return QuickBinding.RightB;
                case JetpackButton.LeftX: return QuickBinding.LeftX;
                case JetpackButton.LeftY: return QuickBinding.LeftY;
            }
            return QuickBinding.LeftStick;
        }

        /// <summary>
        /// The state machine for one action. The first tick with the button down records the start
        /// time and whether a conflict blocks the press. Ticks while it is held only watch for a
        /// conflict that appears later. Release decides the outcome from how long it was held.
        /// Example with hold 0.5 s and replace 2 s: a 0.3 s tap does nothing, 0.8 s uses the saved
        /// value, and 2.5 s saves a new one.
        /// </summary>
        private static void TickOne(RigManager rig, bool avatar)
        {
            QuickBinding binding = (QuickBinding)(avatar ? Prefs.QuickAvatarBinding : Prefs.QuickSpawnBinding);
            bool pressed;
            bool released;
            // down is the held state. pressed and released are this tick's edge flags, which may
            // stay false if the edge calls throw.
            bool down = Read(binding, rig, out pressed, out released);
            bool wasDown = avatar ? _avatarWasDown : _spawnWasDown;
            float downAt = avatar ? _avatarDownAt : _spawnDownAt;
            bool suppressed = avatar ? _avatarSuppressed : _spawnSuppressed;

            // Start of a press. The level (down) is accepted as well as the edge, so a button
            // already held when tracking begins also starts a press.
            if (!wasDown)
            {
                if (!pressed && !down) return;
                downAt = Time.time;
                suppressed = false;
                string conflict = ConflictFor(binding);
                if (!string.IsNullOrEmpty(conflict))
                {
                    suppressed = true;
                    Melon<Main>.Logger.Warning("Quick " + (avatar ? "avatar" : "item") + " key blocked: " + conflict + " also uses " + BindingName(avatar ? Prefs.QuickAvatarBinding : Prefs.QuickSpawnBinding) + ".");
                }
                Melon<Main>.Logger.Msg("Quick " + (avatar ? "avatar" : "item") + " key down: " + BindingName(avatar ? Prefs.QuickAvatarBinding : Prefs.QuickSpawnBinding));
                if (avatar) { _avatarWasDown = true; _avatarDownAt = downAt; _avatarSuppressed = suppressed; }
                else { _spawnWasDown = true; _spawnDownAt = downAt; _spawnSuppressed = suppressed; }
                return;
            }

            // A tool turned on mid-hold blocks the press. Suppression can only be set during a
            // hold, never cleared, until release.
            if (!suppressed)
            {
                string lateConflict = ConflictFor(binding);
                if (!string.IsNullOrEmpty(lateConflict)) suppressed = true;
            }

            // Still held. Only the suppression flag is written back; wasDown and downAt stay as
            // they were.
            if (!released && down)
            {
                if (avatar) _avatarSuppressed = suppressed;
                else _spawnSuppressed = suppressed;
                return;
            }

            // A release or lost input lands here. Whatever the duration, the state below is reset
            // so the next press starts clean.
            float heldFor = Time.time - downAt;
            if (!suppressed)
            {
                // The replace threshold is checked first, so a long hold saves instead of using;
                // this assumes it is longer than the hold threshold.
                if (heldFor >= Settings.QuickActionReplaceSeconds)
                {
                    CloseMenuForQuickAction();
                    if (avatar) SaveAvatarNow();
                    else SaveSpawnNow(rig);
                }
                else if (heldFor >= Settings.QuickActionHoldSeconds)
                {
                    CloseMenuForQuickAction();
                    if (avatar) UseAvatar(rig);
                    else UseSpawn(rig);
                }
            }

            if (avatar) { _avatarWasDown = false; _avatarSuppressed = false; }
            else { _spawnWasDown = false; _spawnSuppressed = false; }
        }

        private static void CloseMenuForQuickAction()
        {
            // Quick actions should feel wrist-native: use held down-up as the permission,
            // apply immediately, then close the 2D menu so its panels never fight the tool/avatar state.
            try { if (MenuSet.IsAnyOpen && MenuSet.Current != null) MenuSet.Current.Close(); }
            catch { }
        }

        /// <summary>
        /// Prefers the rig's own controllers and falls back to BoneLib's player controllers when
        /// the rig has none or access throws.
        /// </summary>
        private static BaseController Controller(RigManager rig, bool left)
        {
            if (rig != null)
            {
                try
                {
                    ControllerRig cr = rig.ControllerRig;
                    if (cr != null)
                    {
                        BaseController c = left ? cr.leftController : cr.rightController;
                        if (c != null) return c;
                    }
                }
                catch { }
            }
            return left ? BoneLib.Player.LeftController : BoneLib.Player.RightController;
        }

        /// <summary>
        /// The controller API names the face buttons A and B on both hands, so LeftX reads the left
        /// A button and LeftY the left B button. A missing controller or any exception reports not
        /// held.
        /// </summary>
        private static bool Read(QuickBinding binding, RigManager rig, out bool pressed, out bool released)
        {
            pressed = false; released = false;
            BaseController left = Controller(rig, true);
            BaseController right = Controller(rig, false);
            try
            {
                switch (binding)
                {
                    case QuickBinding.LeftStick:
                        if (left == null) return false;
                        bool ld = left.GetThumbStick();
                        try { pressed = left.GetThumbStickDown(); released = left.GetThumbStickUp(); } catch { }
                        return ld;
                    case QuickBinding.RightStick:
                        if (right == null) return false;
                        bool rd = right.GetThumbStick();
                        try { pressed = right.GetThumbStickDown(); released = right.GetThumbStickUp(); } catch { }
                        return rd;
                    case QuickBinding.LeftX:
                        if (left == null) return false;
                        bool lxd = left.GetAButton();
                        try { pressed = left.GetAButtonDown(); released = left.GetAButtonUp(); } catch { }
                        return lxd;
                    case QuickBinding.RightA:
                        if (right == null) return false;
                        bool rad = right.GetAButton();
                        try { pressed = right.GetAButtonDown(); released = right.GetAButtonUp(); } catch { }
                        return rad;
                    case QuickBinding.LeftY:
                        if (left == null) return false;
                        bool lyd = left.GetBButton();
                        try { pressed = left.GetBButtonDown(); released = left.GetBButtonUp(); } catch { }
                        return lyd;
                    case QuickBinding.RightB:
                        if (right == null) return false;
                        bool rbd = right.GetBButton();
                        try { pressed = right.GetBButtonDown(); released = right.GetBButtonUp(); } catch { }
                        return rbd;
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Any failure, including no local avatar, becomes an empty string, which callers treat as
        /// "nothing to save".
        /// </summary>
        private static string CurrentAvatarBarcode()
        {
            try { return LabFusion.Player.LocalAvatar.AvatarBarcode ?? ""; }
            catch { return ""; }
        }

        /// <summary>
        /// With nothing saved yet, a medium hold saves the current avatar instead of swapping.
        /// </summary>
        private static void UseAvatar(RigManager rig)
        {
            if (string.IsNullOrEmpty(Prefs.QuickAvatarBarcode)) { SaveAvatarNow(); return; }
            Actions.SwapAvatar(Prefs.QuickAvatarBarcode);
            Melon<Main>.Logger.Msg("Quick avatar loaded: " + Prefs.QuickAvatarBarcode);
        }

        /// <summary>
        /// With nothing saved yet, a medium hold saves the looked-at item. Otherwise the item
        /// spawns only at a spot FindClearSpawnSpot accepts, and is skipped with a warning if there
        /// is none.
        /// </summary>
        private static void UseSpawn(RigManager rig)
        {
            if (string.IsNullOrEmpty(Prefs.QuickSpawnBarcode)) { SaveSpawnNow(rig); return; }
            Vector3 pos;
            Quaternion rot;
            if (!FindClearSpawnSpot(rig, Prefs.QuickSpawnBarcode, out pos, out rot))
            {
                Melon<Main>.Logger.Warning("Quick item spawn: no clear spot in front of you. Move away from walls and try again.");
                return;
            }
            Actions.Spawn(Prefs.QuickSpawnBarcode, pos, rot, null, null);
            Melon<Main>.Logger.Msg("Quick item spawned in front: " + Prefs.QuickSpawnBarcode);
        }

        /// <summary>
        /// Held items win over gaze: the right hand is checked before the left, and the first host
        /// with a barcode is used.
        /// </summary>
        private static string FindSpawnBarcode(RigManager rig)
        {
            if (rig == null || rig.physicsRig == null) return "";

            Hand[] hands = new Hand[] { rig.physicsRig.rightHand, rig.physicsRig.leftHand };
            for (int i = 0; i < hands.Length; i++)
            {
                Hand hand = hands[i];
                if (hand == null || !hand.HasAttachedObject()) continue;
                InteractableHost host = null;
                try
                {
                    HandReciever reciever = hand.AttachedReceiver;
                    if (reciever != null) host = reciever.GetComponentInParent<InteractableHost>();
                }
                catch { }
                // An empty result here moves on to the next hand and then to the gaze check.
                string barcode = Loadouts.BarcodeOf(host != null ? host.gameObject : null);
                if (!string.IsNullOrEmpty(barcode)) return barcode;
            }

            Transform head = rig.physicsRig.m_head;
            if (head == null) return "";
            // Direct ray first, then a tiny sphere cast so small parts
            // do not need pixel-perfect aim.
            string near = NearestSpawnable(head.position, head.forward, Settings.QuickSpawnRayRange, rig);
            if (!string.IsNullOrEmpty(near)) return near;
            return "";
        }

        /// <summary>
        /// A near-zero direction would make the casts meaningless, so it returns empty early. Hits
        /// are limited to the first 32 found, and triggers are ignored.
        /// </summary>
        private static string NearestSpawnable(Vector3 origin, Vector3 direction, float range, RigManager rig)
        {
            if (direction.sqrMagnitude < 0.001f) return "";
            int count = Physics.RaycastNonAlloc(origin, direction, Hits, range, ~0, QueryTriggerInteraction.Ignore);
            string direct = NearestSpawnableInHits(count, rig);
            if (!string.IsNullOrEmpty(direct)) return direct;

            // The sphere cast runs only when the direct ray's nearest hit gave no barcode.
            count = Physics.SphereCastNonAlloc(origin, 0.06f, direction, Hits, range, ~0, QueryTriggerInteraction.Ignore);
            return NearestSpawnableInHits(count, rig);
        }

        /// <summary>
        /// Picks the single closest collider that is not part of the player's rig and returns its
        /// barcode. Objects farther along the ray are not tried, so a nearer collider without a
        /// barcode gives an empty result.
        /// </summary>
        private static string NearestSpawnableInHits(int count, RigManager rig)
        {
            float best = float.MaxValue;
            RaycastHit bestHit = new RaycastHit();
            for (int i = 0; i < count; i++)
            {
                Collider col = Hits[i].collider;
                if (col == null) continue;
                if (col.transform.IsChildOf(rig.transform)) continue;
                if (Hits[i].distance >= best) continue;
                best = Hits[i].distance;
                bestHit = Hits[i];
            }
            if (best == float.MaxValue || bestHit.collider == null) return "";
            return Loadouts.BarcodeOf(bestHit.collider.gameObject);
        }

        /// <summary>
        /// Aims along the head's facing, flattened to the ground plane. When the head points
        /// straight up or down, it falls back to the rig's forward and fails only if that is
        /// vertical too.
        /// </summary>
        private static bool FindClearSpawnSpot(RigManager rig, string barcode, out Vector3 position, out Quaternion rotation)
        {
            position = Vector3.zero;
            rotation = Quaternion.identity;
            if (rig == null || rig.physicsRig == null) return false;
            Transform head = rig.physicsRig.m_head;
            if (head == null) return false;

            Vector3 forward = head.forward;
            forward.y = 0.0f;
            if (forward.sqrMagnitude < 0.001f) forward = rig.transform.forward;
            forward.y = 0.0f;
            if (forward.sqrMagnitude < 0.001f) return false;
            forward.Normalize();

            float radius = ClearanceFor(barcode);
            // Tried in order, distance first, then height, so the preferred distance and height
            // win when clear. Example with distance 1.0 and minimum 0.5: 1.0, 0.75, 1.3, 1.6 and
            // 0.55 are tried, and any under the minimum are skipped.
            float[] distanceOffsets = new float[] { 0.0f, -0.25f, 0.30f, 0.60f, -0.45f };
            float[] heightOffsets = new float[] { 0.0f, 0.20f, -0.15f };
            for (int d = 0; d < distanceOffsets.Length; d++)
            {
                float distance = Settings.QuickSpawnDistance + distanceOffsets[d];
                if (distance < Settings.QuickSpawnMinDistance) continue;
                for (int s = 0; s < heightOffsets.Length; s++)
                {
                    // Each spot sits QuickSpawnBelowHead below head height, raised 0.20 or lowered
                    // 0.15 on the later tries.
                    Vector3 candidate = head.position + (forward * distance) + (Vector3.up * (heightOffsets[s] - Settings.QuickSpawnBelowHead));
                    if (!PathClear(head.position, candidate, rig)) continue;
                    if (!SpaceClear(candidate, radius)) continue;
                    position = candidate;
                    // The item faces along the flattened forward, away from the player.
                    rotation = Quaternion.LookRotation(forward, Vector3.up);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Blocked by any non-rig collider along the segment from the head, so items are not placed
        /// behind walls. Points closer than 1 cm count as clear.
        /// </summary>
        private static bool PathClear(Vector3 from, Vector3 to, RigManager rig)
        {
            Vector3 delta = to - from;
            float len = delta.magnitude;
            if (len < 0.01f) return true;
            int count = Physics.RaycastNonAlloc(from, delta / len, Hits, len, ~0, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < count; i++)
            {
                Collider col = Hits[i].collider;
                if (col == null) continue;
                if (col.transform.IsChildOf(rig.transform)) continue;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Any collider in the sphere blocks the spot, including the player's own rig colliders,
        /// since nothing is skipped here.
        /// </summary>
        private static bool SpaceClear(Vector3 position, float radius)
        {
            int count = Physics.OverlapSphereNonAlloc(position, radius, Overlaps, ~0, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < count; i++)
            {
                if (Overlaps[i] != null) return false;
            }
            return true;
        }

        /// <summary>
        /// Radius is the preview mesh's largest half-extent, clamped between the default and the
        /// maximum clearance. Example: extents (0.1, 0.4, 0.2) give 0.4 before clamping. Without an
        /// entry or mesh, or on error, the default is used.
        /// </summary>
        private static float ClearanceFor(string barcode)
        {
            CatalogEntry entry = FindSpawnEntry(barcode);
            if (entry == null || entry.Crate == null) return Settings.QuickSpawnClearance;
            try
            {
                Mesh mesh = entry.Crate.PreviewMesh != null ? entry.Crate.PreviewMesh.Asset : null;
                if (mesh == null) return Settings.QuickSpawnClearance;
                Vector3 extents = mesh.bounds.extents;
                float max = Mathf.Max(Mathf.Abs(extents.x), Mathf.Abs(extents.y), Mathf.Abs(extents.z));
                return Mathf.Clamp(max, Settings.QuickSpawnClearance, Settings.QuickSpawnMaxClearance);
            }
            catch { return Settings.QuickSpawnClearance; }
        }

        /// <summary>
        /// Returns the first spawnable whose barcode matches, ignoring case, or null.
        /// </summary>
        private static CatalogEntry FindSpawnEntry(string barcode)
        {
            if (string.IsNullOrEmpty(barcode) || Catalog.Spawnables == null) return null;
            for (int i = 0; i < Catalog.Spawnables.Count; i++)
            {
                CatalogEntry e = Catalog.Spawnables[i];
                if (e == null || !string.Equals(e.Barcode, barcode, StringComparison.OrdinalIgnoreCase)) continue;
                return e;
            }
            return null;
        }

        /// <summary>
        /// Shows the catalog title, or the barcode when the title is empty or no entry matches; an
        /// empty barcode shows "?".
        /// </summary>
        private static string TitleFor(List<CatalogEntry> list, string barcode)
        {
            if (list != null)
            {
                for (int i = 0; i < list.Count; i++)
                {
                    CatalogEntry e = list[i];
                    if (e == null || !string.Equals(e.Barcode, barcode, StringComparison.OrdinalIgnoreCase)) continue;
                    return string.IsNullOrEmpty(e.Title) ? e.Barcode : e.Title;
                }
            }
            return string.IsNullOrEmpty(barcode) ? "?" : barcode;
        }
    }
}
