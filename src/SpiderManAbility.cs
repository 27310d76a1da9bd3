/*
 * Lets a trigger pulled on an empty hand shoot a rope at a surface, draw it, and then pull the
 * player's body toward where it landed. TryHook runs a fallback chain of aims and casts, each
 * skipping the player's own colliders, and fills the shared Web state with the anchor. Tick
 * handles input edges, menu suppression, aim retries and release, and grows the drawn rope until
 * it counts as landed. FixedTick acts only after Landed is set and adds velocity to the cached
 * rigidbodies. Release ends a swing but keeps the LineRenderer, which OnDisable destroys together
 * with the rope material.
 */
using System;
using System.Collections.Generic;
using MelonLoader;
using UnityEngine;
using UnityEngine.SceneManagement;
using Il2CppSLZ.Marrow;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace BoneMenu
{
    public class SpiderManAbility : Ability
    {
        /// <summary>
        /// Meters per second at which the drawn rope tip advances; a 22 m anchor is reached after
        /// 0.2 s.
        /// </summary>
        private const float LineSpeed = 110f;
        /// <summary>
        /// Limit on the body's speed along the rope direction; neither the burst nor the pull adds
        /// velocity past it.
        /// </summary>
        private const float SwingSpeedCap = 22f;
        /// <summary>
        /// Pull in m/s per second; with a 0.02 s fixed step each FixedTick adds at most 0.9 m/s.
        /// </summary>
        private const float PullAccel = 45f;
        /// <summary>
        /// Length of every cast and the radius of the overlap search.
        /// </summary>
        private const float MaxRange = 35f;
        /// <summary>
        /// Floor on a reported hook distance, so a hit at 0.005 m is recorded as 0.02 m.
        /// </summary>
        private const float MinRopeDistance = 0.02f;

        public override string Name { get { return "Spider-man"; } }

        // Each rig steers its own swinging, so nothing needs to cross the network.
        public override SyncKind Sync { get { return SyncKind.LocalOnly; } }

        /// <summary>
        /// Rigidbodies filled by AbilityInput.CacheBody; refilled whenever found empty and cleared
        /// on disable.
        /// </summary>
        private readonly List<Rigidbody> _body = new List<Rigidbody>();
        /// <summary>
        /// Reused buffer for the non-alloc and physics-scene casts; hits beyond 48 are not
        /// reported.
        /// </summary>
        private readonly RaycastHit[] _hits = new RaycastHit[48];
        /// <summary>
        /// Filled by Fingertips.Get; TryFingerAim reads entry 1 as the index fingertip.
        /// </summary>
        private readonly Vector3[] _fingertips = new Vector3[5];
        private readonly Web _web = new Web();
        /// <summary>
        /// Whether any hand was armed on the previous Tick, for spotting a fresh pull.
        /// </summary>
        private bool _triggerWasDown;
        /// <summary>
        /// Zero means no retry is scheduled; otherwise the Time.time of the next aim retry.
        /// </summary>
        private float _nextAimTry;
        /// <summary>
        /// Throttles the nothing-to-hook message to once per second.
        /// </summary>
        private float _nextMissLog;
        /// <summary>
        /// Largest hit count any cast reported during the current TryHook, shown in the miss
        /// message.
        /// </summary>
        private int _rawHits;
        /// <summary>
        /// Theme version the rope was last colored for; -1 forces a recolor on the next draw.
        /// </summary>
        private int _ropeThemeVersion = -1;
        private Material _ropeMaterial;
        /// <summary>
        /// One throttle for both hands, so at most one busy message per second overall.
        /// </summary>
        private float _nextBusyLog;

        public override void OnEnable(RigManager rig)
        {
            AbilityInput.CacheBody(rig, _body);
            Release();
            // Taking the current trigger state as the previous one means a trigger already held at
            // enable does not shoot.
            _triggerWasDown = IsTriggerDown(rig);
            _nextAimTry = 0f;
            Melon<Main>.Logger.Msg("Spider-man ready: point an empty hand and pull the trigger.");
        }

        public override void OnDisable(RigManager rig)
        {
            Release();
            if (_web.Line != null) { UnityEngine.Object.Destroy(_web.Line.gameObject); }
            _web.Line = null;
            _body.Clear();
            _nextAimTry = 0f;
            if (_ropeMaterial != null) { UnityEngine.Object.Destroy(_ropeMaterial); }
            _ropeMaterial = null;
            _ropeThemeVersion = -1;
        }

        public override void Tick(RigManager rig)
        {
            if (rig == null || rig.physicsRig == null) { return; }
            // Recovers the body list when it was empty at enable time.
            if (_body.Count == 0) { AbilityInput.CacheBody(rig, _body); }

            Hand left = rig.physicsRig.leftHand;
            Hand right = rig.physicsRig.rightHand;
            // Only a hand holding nothing may shoot; a pulled trigger on a hand
            // that holds something is left to the game and gets logged.
            bool leftTrigger = Armed(left);
            bool rightTrigger = Armed(right);
            bool anyTrigger = leftTrigger || rightTrigger;

            if (MenuSet.IsAnyOpen)
            {
                Release();
                // The trigger is still tracked while a menu is open, so a trigger held while a
                // menu closes is not a fresh pull.
                _triggerWasDown = anyTrigger;
                _nextAimTry = 0f;
                return;
            }
            LogBusy(left, true);
            LogBusy(right, false);

            bool pressed = anyTrigger && !_triggerWasDown;
            _triggerWasDown = anyTrigger;
            // Releasing every trigger cancels any pending retry.
            if (!anyTrigger) { _nextAimTry = 0f; }

            // A fresh pull shoots; while the trigger stays held without a rope,
            // the aim is retried every 0.2 s. Retries never replace a live rope.
            if (pressed
                || (anyTrigger && !_web.Active && _nextAimTry > 0f && Time.time >= _nextAimTry))
            {
                _nextAimTry = Time.time + 0.2f;
                // When both hands are armed, the left one shoots.
                bool leftShot = leftTrigger;
                TryHook(rig, leftShot ? left : right, leftShot);
            }

            if (!_web.Active) { return; }

            // Only the shooting hand keeps the rope: letting go of its trigger, or grabbing
            // something so it is no longer armed, drops the rope.
            bool stillHeld = _web.Left ? leftTrigger : rightTrigger;
            Transform hand = AbilityHands.Palm(_web.Hand);
            if (!stillHeld || hand == null) { Release(); return; }

            // The rope start follows the palm every frame, while the anchor stays fixed.
            _web.Start = hand.position;
            // Example: 0.1 s after the shot the tip has travelled 11 m; with a 22 m anchor that
            // gives progress 0.5, so the tip is drawn halfway.
            float shotLength = (Time.time - _web.ShotAt) * LineSpeed;
            // A rope of 0.01 m or less lands at once; Landed stays set until Release.
            if (!_web.Landed && (_web.Distance <= 0.01f || shotLength >= _web.Distance))
            {
                _web.Landed = true;
                Melon<Main>.Logger.Msg("Spider-man: rope landed, pulling.");
            }
            float progress = _web.Landed
                ? 1f
                : Mathf.Clamp01(shotLength / Mathf.Max(0.01f, _web.Distance));
            Vector3 end = Vector3.Lerp(_web.Start, _web.Anchor, progress);
            Draw(_web.Start, end);
        }

        public override void FixedTick(RigManager rig)
        {
            if (!_web.Active || !_web.Landed) { return; }
            if (rig == null || rig.physicsRig == null) { return; }
            if (_body.Count == 0) { AbilityInput.CacheBody(rig, _body); }

            // The pull is aimed from the head, or from the rig root if there is no head.
            Transform head = rig.physicsRig.m_head;
            Vector3 headPosition = head != null ? head.position : rig.transform.position;
            Vector3 toward = _web.Anchor - headPosition;
            float distance = toward.magnitude;
            // Inside the stop distance no velocity is added, but the rope stays attached.
            if (distance < Settings.SpiderManStopDistance) { return; }
            Vector3 direction = toward / distance;

            // Speed already moving toward the anchor; it can be negative when moving away.
            float current = Vector3.Dot(rig.physicsRig.wholeBodyVelocity, direction);

            // The first pulled step gets a burst of up to 7 m/s toward the
            // anchor; after that the pull accelerates up to the speed cap.
            if (!_web.Boosted)
            {
                // Set even if the burst comes to zero, so the burst is tried on the first landed
                // step only.
                _web.Boosted = true;
                // Example: with a boost of 7 and 18 m/s already toward the anchor, the burst is
                // min(7, 22 - 18) = 4.
                float burst = Mathf.Min(Settings.SpiderManLaunchBoost, SwingSpeedCap - current);
                if (burst > 0f)
                {
                    AbilityHands.AddVelocity(_body, direction * burst, true);
                    // The pull below starts from the speed after the burst, so it stays under the cap.
                    current += burst;
                }
            }

            float added = 0f;
            if (current < SwingSpeedCap)
            {
                // Floored at 0.001 s so the pull never multiplies by a zero step.
                float step = Mathf.Max(Time.fixedDeltaTime, 0.001f);
                // Example: at 20 m/s and a 0.02 s step, 0.9 m/s is added; at 21.5 m/s only the 0.5
                // m/s left to the cap is added.
                added = Mathf.Min(SwingSpeedCap - current, PullAccel * step);
                AbilityHands.AddVelocity(_body, direction * added, true);
            }

            if (Time.time >= _web.NextDebug)
            {
                _web.NextDebug = Time.time + 0.5f;
                Melon<Main>.Logger.Msg("[debug] spider-man: " + distance.ToString("F1")
                    + " m to rope, " + (current + added).ToString("F1") + " m/s toward it");
            }
        }

        /// <summary>A hand that fires only when it holds nothing and its
        /// trigger is pulled.</summary>
        private static bool Armed(Hand hand)
        {
            if (hand == null) { return false; }
            bool holding = false;
            // If checking for an attached object throws, the hand counts as empty.
            try { holding = hand.HasAttachedObject(); } catch { holding = false; }
            return !holding && AbilityHands.Trigger(hand) >= Settings.SpiderManTriggerThreshold;
        }

        /// <summary>Either hand armed, for the first-frame snapshot at OnEnable.</summary>
        private static bool IsTriggerDown(RigManager rig)
        {
            if (rig == null || rig.physicsRig == null) { return false; }
            return Armed(rig.physicsRig.leftHand) || Armed(rig.physicsRig.rightHand);
        }

        /// <summary>Tells you once a second while a hand is pulled but blocked by
        /// what it holds, so a silent failure stops being silent.</summary>
        private void LogBusy(Hand hand, bool left)
        {
            if (hand == null || Time.time < _nextBusyLog) { return; }
            if (AbilityHands.Trigger(hand) < Settings.SpiderManTriggerThreshold) { return; }
            bool holding = false;
            // If the check throws, nothing is logged.
            try { holding = hand.HasAttachedObject(); } catch { return; }
            if (!holding) { return; }
            _nextBusyLog = Time.time + 1f;
            Melon<Main>.Logger.Msg("Spider-man: " + (left ? "left" : "right")
                + " hand is holding something, so the trigger is left to it.");
        }

        /// <summary>Finds a surface to hook onto: first along where the hand
        /// points, then along the head's gaze, and only as a last resort
        /// straight ahead of the rig.</summary>
        private void TryHook(RigManager rig, Hand hand, bool left)
        {
            Transform palm = AbilityHands.Palm(hand);
            if (palm == null) { return; }
            // Reset so the miss message reports only this attempt's largest hit count.
            _rawHits = 0;

            // Aims are tried in turn: palm aim, hand forward, palm-to-index line, then the BoneLib
            // head, the main camera, the physics head and the animator head, and last the rig's
            // forward; the first hit stops the chain.
            bool found = TryAim(rig, palm.position, AbilityHands.Aim(palm),
                out Vector3 point, out float distance);
            if (!found && hand.transform != null)
            {
                found = TryAim(rig, hand.transform.position, hand.transform.forward,
                    out point, out distance);
            }
            if (!found) { found = TryFingerAim(rig, hand, left, palm, out point, out distance); }
            Transform bonelibHead = null;
            // If reading the BoneLib head throws, it stays null and its gaze attempt simply
            // misses.
            try { bonelibHead = BoneLib.Player.Head; } catch { /* BoneLib not there */ }
            if (!found) { found = TryGaze(rig, bonelibHead, out point, out distance); }
            if (!found)
            {
                Camera main = null;
                try { main = Camera.main; } catch { main = null; }
                if (main != null) { found = TryGaze(rig, main.transform, out point, out distance); }
            }
            if (!found && rig.physicsRig != null)
            {
                found = TryGaze(rig, rig.physicsRig.m_head, out point, out distance);
            }
            // The avatar animator's Head bone as another gaze.
            if (!found)
            {
                try
                {
                    Animator animator = rig.avatar != null ? rig.avatar.animator : null;
                    Transform animatorHead = animator != null ? animator.GetBoneTransform(HumanBodyBones.Head) : null;
                    found = TryGaze(rig, animatorHead, out point, out distance);
                }
                catch { /* no anim rig */ }
            }
            if (!found)
            {
                Vector3 forward = rig.transform.forward;
                if (forward.sqrMagnitude > 0.001f)
                {
                    forward.Normalize();
                    Vector3 headPosition = rig.physicsRig.m_head != null
                        ? rig.physicsRig.m_head.position
                        : rig.transform.position;
                    // The cast starts 0.2 m in front of the head, or of the rig root when there is
                    // no head.
                    found = TryAim(rig, headPosition + forward * 0.2f, forward, out point, out distance);
                }
            }
            if (!found)
            {
                if (Time.time >= _nextMissLog)
                {
                    _nextMissLog = Time.time + 1f;
                    Melon<Main>.Logger.Msg("Spider-man: nothing to hook within "
                        + MaxRange.ToString("F0") + " m (raw hits " + _rawHits
                        + ", hand " + palm.position.ToString("F1")
                        + " aim " + AbilityHands.Aim(palm).ToString("F2") + ").");
                }
                return;
            }
            if (_web.Active) { Release(); }
            _web.Active = true;
            _web.Landed = false;
            _web.Boosted = false;
            _web.Left = left;
            _web.Hand = hand;
            _web.Anchor = point;
            _web.Start = palm.position;
            _web.ShotAt = Time.time;
            // The drawn length is measured from the palm, while the logged distance comes from
            // whichever aim hit.
            _web.Distance = Vector3.Distance(_web.Start, _web.Anchor);
            _web.NextDebug = 0f;
            EnsureLine();
            // The rope first appears with zero length at the palm and then grows in Tick.
            Draw(_web.Start, _web.Start);
            Melon<Main>.Logger.Msg("Spider-man: rope shot " + distance.ToString("F1")
                + " m to a surface.");
        }

        /// <summary>Casts from one point along one direction: ray first, and a
        /// fatter sphere only when the ray comes up empty.</summary>
        private bool TryAim(RigManager rig, Vector3 origin, Vector3 direction,
            out Vector3 point, out float distance)
        {
            point = Vector3.zero;
            distance = float.MaxValue;
            // A direction of almost zero length cannot be cast along and counts as a miss.
            if (direction.sqrMagnitude < 0.001f) { return false; }
            direction.Normalize();

            // A radius of 0 makes Cast use plain rays; the sphere radius comes from settings.
            if (Cast(rig, origin, direction, 0f, out point, out distance)) { return true; }
            return Cast(rig, origin, direction, Settings.SpiderManAimRadius, out point, out distance);
        }

        /// <summary>Tries each cast in turn until one finds a surface that is
        /// not part of the player: the non-alloc cast, the cast-all variants,
        /// the single-hit cast, each loaded scene's physics scene, and finally
        /// an overlap search around the origin.</summary>
        private bool Cast(RigManager rig, Vector3 origin, Vector3 direction,
            float radius, out Vector3 point, out float distance)
        {
            point = Vector3.zero;
            distance = float.MaxValue;

            // The first method that finds a non-player surface wins; later ones run only after a
            // miss.
            if (CastGlobal(rig, origin, direction, radius, ref point, ref distance)) { return true; }
            if (CastAll(rig, origin, direction, radius, ref point, ref distance)) { return true; }
            if (CastRayOut(rig, origin, direction, radius, ref point, ref distance)) { return true; }
            if (CastScenes(rig, origin, direction, radius, ref point, ref distance)) { return true; }
            return CastNearby(rig, origin, direction, ref point, ref distance);
        }

        /// <summary>The rig's own scene first, then every other loaded scene's
        /// physics scene.</summary>
        private bool CastScenes(RigManager rig, Vector3 origin, Vector3 direction,
            float radius, ref Vector3 point, ref float distance)
        {
            if (rig == null || rig.gameObject == null) { return false; }
            Scene rigScene = rig.gameObject.scene;
            if (CastScene(rigScene, rig, origin, direction, radius, ref point, ref distance)) { return true; }
            int count = SceneManager.sceneCount;
            for (int i = 0; i < count; i++)
            {
                Scene scene = SceneManager.GetSceneAt(i);
                // The rig's scene was already cast above, so the loop skips it.
                if (scene == rigScene) { continue; }
                if (CastScene(scene, rig, origin, direction, radius, ref point, ref distance)) { return true; }
            }
            return false;
        }

        private bool CastScene(Scene scene, RigManager rig, Vector3 origin, Vector3 direction,
            float radius, ref Vector3 point, ref float distance)
        {
            if (!scene.IsValid() || !scene.isLoaded) { return false; }
            PhysicsScene physics;
            try { physics = scene.GetPhysicsScene(); } catch { return false; }
            if (!physics.IsValid()) { return false; }
            // All layers are cast against (~0) and trigger colliders are ignored.
            int hitCount = radius > 0f
                ? physics.SphereCast(origin, radius, direction, _hits, MaxRange, ~0, QueryTriggerInteraction.Ignore)
                : physics.Raycast(origin, direction, _hits, MaxRange, ~0, QueryTriggerInteraction.Ignore);
            // Keeps the largest count across every cast of this TryHook.
            _rawHits = Mathf.Max(_rawHits, hitCount);
            return SelectHit(rig, _hits, hitCount, ref point, ref distance);
        }

        private bool CastGlobal(RigManager rig, Vector3 origin, Vector3 direction,
            float radius, ref Vector3 point, ref float distance)
        {
            int hitCount = radius > 0f
                ? Physics.SphereCastNonAlloc(origin, radius, direction, _hits, MaxRange, ~0, QueryTriggerInteraction.Ignore)
                : Physics.RaycastNonAlloc(origin, direction, _hits, MaxRange, ~0, QueryTriggerInteraction.Ignore);
            _rawHits = Mathf.Max(_rawHits, hitCount);
            return SelectHit(rig, _hits, hitCount, ref point, ref distance);
        }

        /// <summary>The cast-all variants: triggers ignored first, then
        /// collided with as well.</summary>
        private bool CastAll(RigManager rig, Vector3 origin, Vector3 direction,
            float radius, ref Vector3 point, ref float distance)
        {
            RaycastHit[] all = radius > 0f
                ? Physics.SphereCastAll(origin, radius, direction, MaxRange, ~0, QueryTriggerInteraction.Ignore)
                : Physics.RaycastAll(origin, direction, MaxRange, ~0, QueryTriggerInteraction.Ignore);
            if (all != null)
            {
                _rawHits = Mathf.Max(_rawHits, all.Length);
                if (SelectHit(rig, all, all.Length, ref point, ref distance)) { return true; }
            }
            // A second pass that also hits trigger colliders, reached only when the first found
            // nothing usable.
            all = radius > 0f
                ? Physics.SphereCastAll(origin, radius, direction, MaxRange, ~0, QueryTriggerInteraction.Collide)
                : Physics.RaycastAll(origin, direction, MaxRange, ~0, QueryTriggerInteraction.Collide);
            if (all == null) { return false; }
            _rawHits = Mathf.Max(_rawHits, all.Length);
            return SelectHit(rig, all, all.Length, ref point, ref distance);
        }

        /// <summary>The single-hit cast that delivers its result through an out
        /// argument.</summary>
        private bool CastRayOut(RigManager rig, Vector3 origin, Vector3 direction,
            float radius, ref Vector3 point, ref float distance)
        {
            bool hit = radius > 0f
                ? Physics.SphereCast(origin, radius, direction, out RaycastHit result, MaxRange, ~0, QueryTriggerInteraction.Ignore)
                : Physics.Raycast(origin, direction, out result, MaxRange, ~0, QueryTriggerInteraction.Ignore);
            // This cast returns only the nearest hit, so if that is part of the player, the whole
            // cast fails.
            if (!hit || result.collider == null || IsPlayerPart(rig, result.collider)) { return false; }
            distance = Mathf.Max(MinRopeDistance, result.distance);
            point = result.point;
            return true;
        }

        /// <summary>Last resort: the collider around the origin whose closest
        /// point lies nearest to the aim direction.</summary>
        private bool CastNearby(RigManager rig, Vector3 origin, Vector3 direction,
            ref Vector3 point, ref float distance)
        {
            if (rig == null) { return false; }
            if (CastNearbyWith(rig, origin, direction, QueryTriggerInteraction.Ignore,
                    ref point, ref distance)) { return true; }
            return CastNearbyWith(rig, origin, direction, QueryTriggerInteraction.Collide,
                    ref point, ref distance);
        }

        private bool CastNearbyWith(RigManager rig, Vector3 origin, Vector3 direction,
            QueryTriggerInteraction triggers, ref Vector3 point, ref float distance)
        {
            // Every collider within MaxRange of the origin is a candidate, including those off the
            // aim line.
            Collider[] nearby = Physics.OverlapSphere(origin, MaxRange, ~0, triggers);
            if (nearby == null) { return false; }
            bool found = false;
            // Only colliders within 40 degrees of the aim are accepted; best then tightens to the
            // smallest angle found.
            float best = 40f;
            for (int i = 0; i < nearby.Length; i++)
            {
                Collider col = nearby[i];
                if (col == null || IsPlayerPart(rig, col)) { continue; }
                Vector3 closest = col.ClosestPoint(origin);
                Vector3 offset = closest - origin;
                float closestDistance = offset.magnitude;
                // A collider that contains the origin reports the origin itself as its closest
                // point, at distance 0, and is skipped by the 0.1 m floor.
                if (closestDistance < 0.1f || closestDistance > MaxRange) { continue; }
                float deviation = Vector3.Angle(direction, offset);
                if (deviation > best) { continue; }
                // Example: with best at 10 degrees and the current pick at 8 m, a collider at
                // 9.995 degrees but 12 m away is skipped, while one at 9.5 degrees wins at any
                // distance.
                if (found && deviation > best - 0.01f && closestDistance >= distance) { continue; }
                point = closest;
                distance = closestDistance;
                best = deviation;
                found = true;
            }
            return found;
        }

        /// <summary>Nearest surface among the hits, player excluded.</summary>
        private bool SelectHit(RigManager rig, RaycastHit[] hits, int count,
            ref Vector3 point, ref float distance)
        {
            bool found = false;
            // Keeps the loop inside the array when the count exceeds its length.
            count = Mathf.Min(count, hits.Length);
            for (int i = 0; i < count; i++)
            {
                RaycastHit hit = hits[i];
                // Distance enters as float.MaxValue and then shrinks, so the nearest valid hit
                // wins. A sphere that starts inside a collider reports it at distance 0 with a
                // zero point, which is no surface to hook, so those hits are skipped.
                if (hit.collider == null || hit.distance <= 0f || hit.distance >= distance) { continue; }
                if (IsPlayerPart(rig, hit.collider)) { continue; }
                // Example: hits at 14 m and then 9 m both pass the check in turn, so the result
                // ends at 9 m.
                distance = Mathf.Max(MinRopeDistance, hit.distance);
                point = hit.point;
                found = true;
            }
            return found;
        }

        /// <summary>Casts along a gaze transform's forward, reporting a miss for
        /// a missing transform.</summary>
        private bool TryGaze(RigManager rig, Transform gaze,
            out Vector3 point, out float distance)
        {
            point = Vector3.zero;
            distance = float.MaxValue;
            if (gaze == null) { return false; }
            Vector3 forward = gaze.forward;
            if (forward.sqrMagnitude < 0.001f) { return false; }
            forward.Normalize();
            return TryAim(rig, gaze.position + forward * 0.2f, forward,
                out point, out distance);
        }

        /// <summary>Aims along the line from the palm to the index fingertip.</summary>
        private bool TryFingerAim(RigManager rig, Hand hand, bool left, Transform palm,
            out Vector3 point, out float distance)
        {
            point = Vector3.zero;
            distance = float.MaxValue;
            if (hand == null || palm == null) { return false; }
            // Fewer than two fingertips leaves no index fingertip to aim with.
            if (Fingertips.Get(rig, left, _fingertips, 0) < 2) { return false; }
            Vector3 aim = _fingertips[1] - palm.position;
            // A fingertip within 6 cm of the palm gives too short a line, so it is not used.
            if (aim.magnitude < 0.06f) { return false; }
            aim.Normalize();
            return TryAim(rig, palm.position, aim, out point, out distance);
        }

        /// <summary>Missing colliders and colliders under the player's rig never
        /// count as a surface, so you cannot attach to yourself.</summary>
        private bool IsPlayerPart(RigManager rig, Collider col)
        {
            if (col == null) { return true; }
            // IsChildOf also returns true for the rig transform itself.
            if (rig != null && col.transform.IsChildOf(rig.transform)) { return true; }
            return false;
        }

        private void Draw(Vector3 start, Vector3 end)
        {
            if (_web.Line == null) { return; }
            // Recoloring is skipped unless the theme version changed, so this costs little each
            // frame.
            ApplyRopeColor(_web.Line);
            _web.Line.SetPosition(0, start);
            _web.Line.SetPosition(1, end);
            _web.Line.enabled = true;
        }

        /// <summary>Recolors the rope from the theme whenever the theme version
        /// changes.</summary>
        private void ApplyRopeColor(LineRenderer line)
        {
            if (line == null || _ropeThemeVersion == Theme.Version) { return; }
            _ropeThemeVersion = Theme.Version;
            // The rope is brightest at the hand (alpha 0.95) and fades toward the anchor (alpha
            // 0.55).
            Color color = Theme.Accent;
            color.a = 0.95f;
            Color fade = Theme.AccentEnd;
            fade.a = 0.55f;
            line.startColor = color;
            line.endColor = fade;
        }

        private void EnsureLine()
        {
            if (_web.Line != null) { return; }
            // Sprites/Default first, Unlit/Color if it is missing.
            Shader shader = Shader.Find("Sprites/Default");
            if (shader == null) { shader = Shader.Find("Unlit/Color"); }
            // Made once and reused by every later swing until OnDisable destroys it.
            GameObject go = new GameObject("MelteRel_SpiderManRope");
            LineRenderer line = go.AddComponent<LineRenderer>();
            line.useWorldSpace = true;
            line.positionCount = 2;
            line.startWidth = 0.018f;
            line.endWidth = 0.009f;
            // Resetting the version makes sure the new line gets colored right away.
            _ropeThemeVersion = -1;
            ApplyRopeColor(line);
            // One shared material, destroyed when the ability is disabled.
            if (shader != null)
            {
                // The material is created once and kept across new lines until OnDisable destroys
                // it.
                if (_ropeMaterial == null) { _ropeMaterial = new Material(shader); }
                line.sharedMaterial = _ropeMaterial;
            }
            line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            line.receiveShadows = false;
            _web.Line = line;
        }

        private void Release()
        {
            // The line is only hidden, and the anchor is kept; TryHook overwrites it on the next
            // shot.
            if (_web.Line != null) { _web.Line.enabled = false; }
            _web.Active = false;
            _web.Landed = false;
            _web.Boosted = false;
            _web.Hand = null;
        }

        /// <summary>Everything one live swing carries.</summary>
        private sealed class Web
        {
            public bool Active;
            public bool Landed;
            public bool Boosted;
            public bool Left;
            public Hand Hand;
            public Vector3 Start;
            public Vector3 Anchor;
            /// <summary>
            /// Time.time of the shot, from which Tick works out how far the tip has travelled.
            /// </summary>
            public float ShotAt;
            /// <summary>
            /// Palm-to-anchor length at shot time; landing is judged against it.
            /// </summary>
            public float Distance;
            public LineRenderer Line;
            /// <summary>
            /// Time.time of the next debug line in FixedTick; zero logs on the first pulled step.
            /// </summary>
            public float NextDebug;
        }
    }
}
