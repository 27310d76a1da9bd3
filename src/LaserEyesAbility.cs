/*
 * Implements an ability that, while both triggers are held with empty hands, picks the player or
 * NPC nearest the head's gaze that is within range and has a clear line of sight, draws twin beams
 * from the eyes to it and damages it. Tick passes through menu, cooldown and scan-throttle gates,
 * then TryFindTarget scans networked players, AIBrain NPCs and Enemy_Health objects in turn,
 * falling back to a gaze raycast. Player hits go out as network damage. NPC hits are applied
 * locally or sent to the owning peer as kill requests. Every shot is broadcast through
 * LaserEyesSync, and LaserEyesBeams holds a static list of beam objects that fade and are
 * destroyed as its own Tick is called.
 */
using System;
using System.Collections.Generic;
using BoneLib;
using Il2CppInterop.Runtime;
using Il2CppPuppetMasta;
using Il2CppSLZ.Bonelab;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.AI;
using Il2CppSLZ.Marrow.PuppetMasta;
using LabFusion.Network;
using LabFusion.Player;
using LabFusion.Entities;
using LabFusion.SDK.Gamemodes;
using LabFusion.Senders;
using MelonLoader;
using UnityEngine;
using Attack = Il2CppSLZ.Marrow.Combat.Attack;
using AttackType = Il2CppSLZ.Marrow.Data.AttackType;
using TriggerRefProxy = Il2CppSLZ.Marrow.AI.TriggerRefProxy;
using RaycastHit = UnityEngine.RaycastHit;

namespace BoneMenu;

// ── Ability ─────────────────────────────────────────────────────

public class LaserEyesAbility : Ability
{
    public override string Name => "Laser eyes";
    /// <summary>
    /// Marks the ability as synced through LabFusion, which matches the damage sends and broadcasts
    /// made in Tick.
    /// </summary>
    public override SyncKind Sync => SyncKind.LabFusionSynced;

    /// <summary>
    /// Time.time before which no shot may fire, set to now plus the configured cooldown after each
    /// shot.
    /// </summary>
    private float _nextFireAt;
    /// <summary>
    /// Time.time before which no new target scan runs, so a failed search with the triggers held is
    /// retried at most every 0.12 s rather than every frame.
    /// </summary>
    private float _nextScanAt;
    /// <summary>
    /// Limits the "no target" and "not attackable" log messages to one every 2 s; unlike the other
    /// timers it is not reset on enable or disable.
    /// </summary>
    private float _nextNoTargetLogAt;

    /// <summary>
    /// Result of a target search: either Player is set, or one or more of the NPC fields (Brain,
    /// Puppet, Health, Legacy) is set, and Point is the world position the beams and damage
    /// direction aim at.
    /// </summary>
    private sealed class LaserTarget
    {
        public NetworkPlayer Player;
        public AIBrain Brain;
        public PuppetMaster Puppet;
        public SubBehaviourHealth Health;
        public Enemy_Health Legacy;
        public Vector3 Point;
    }

    public override void OnEnable(RigManager rig)
    {
        // Clearing both timers lets the first trigger pull after enabling fire at once instead of
        // waiting out an old cooldown.
        _nextFireAt = 0f;
        _nextScanAt = 0f;
        Melon<Main>.Logger.Msg("Laser eyes ready: look at a player or NPC and pull both triggers with empty hands.");
    }

    public override void OnDisable(RigManager rig)
    {
        _nextFireAt = 0f;
        _nextScanAt = 0f;
    }

    public override void Tick(RigManager rig)
    {
        // The head transform is needed both for the gaze direction and for the eye positions, so
        // nothing can proceed without it.
        if (rig == null || rig.physicsRig == null || rig.physicsRig.m_head == null) return;
        if (MenuSet.IsAnyOpen) return;
        // The cooldown is checked before the scan throttle and before any input or physics
        // queries, so the cheapest checks reject most frames.
        if (Time.time < _nextFireAt) return;
        if (Time.time < _nextScanAt) return;
        if (!BothTriggersHeld(rig) || !HandsEmpty(rig)) return;

        // A failed search pushes the next scan 0.12 s out; the player keeps holding the triggers
        // and the search simply repeats at that rate.
        if (!TryFindTarget(rig, out LaserTarget target))
        {
            _nextScanAt = Time.time + 0.12f;
            if (Time.time >= _nextNoTargetLogAt)
            {
                _nextNoTargetLogAt = Time.time + 2f;
                Melon<Main>.Logger.Msg("Laser eyes: both triggers held, but no player or NPC target was found.");
            }
            return;
        }

        // Re-checks friendly fire even though the player scan already filters on CanAttack,
        // because the gaze-raycast fallback can also produce a target.
        if (target.Player != null && !CanAttack(target.Player))
        {
            _nextScanAt = Time.time + 0.12f;
            if (Time.time >= _nextNoTargetLogAt)
            {
                _nextNoTargetLogAt = Time.time + 2f;
                Melon<Main>.Logger.Msg("Laser eyes: target is not attackable in this gamemode (friendly fire is off).");
            }
            return;
        }

        // The cooldown starts only once a valid target is confirmed, so failed searches never
        // consume it.
        _nextFireAt = Time.time + Settings.LaserEyesCooldown;
        LaserEyesBeams.EyePositions(rig.physicsRig.m_head, out Vector3 leftEye, out Vector3 rightEye);
        LaserEyesBeams.Spawn(leftEye, rightEye, target.Point);
        Vector3 origin = (leftEye + rightEye) * 0.5f;
        Vector3 direction = target.Point - origin;
        // If the aim point lies almost on the eye midpoint, normalising would be unstable, so the
        // head's forward axis is used as the hit direction instead.
        if (direction.sqrMagnitude < 0.001f) direction = rig.physicsRig.m_head.forward;
        direction.Normalize();

        if (target.Player != null)
        {
            // Player damage is not applied locally; it is sent by small id to the target's machine
            // through SendDamage.
            SendDamage(target.Player.PlayerID.SmallID, origin, direction);
            LaserEyesSync.Broadcast(target.Player.PlayerID.SmallID, target.Point);
            Melon<Main>.Logger.Msg("Laser eyes: fired at " + target.Player.Username + ".");
        }
        else
        {
            DamageNpc(target);
            // NPC shots pass 255 where a player small id would go, so receivers get a beam
            // endpoint with no player to look up.
            LaserEyesSync.Broadcast(255, target.Point);
            Melon<Main>.Logger.Msg("Laser eyes: fired at " +
                            (target.Brain != null ? target.Brain.gameObject.name : "an NPC") + ".");
        }
    }

    private static bool BothTriggersHeld(RigManager rig)
    {
        Hand l = rig.physicsRig.leftHand, r = rig.physicsRig.rightHand;
        if (l == null || r == null) return false;
        // Both hands must reach the configured threshold; a missing hand counts as not held.
        return AbilityHands.Trigger(l) >= Settings.LaserEyesTriggerThreshold && AbilityHands.Trigger(r) >= Settings.LaserEyesTriggerThreshold;
    }

    private static bool HandsEmpty(RigManager rig)
    {
        Hand l = rig.physicsRig.leftHand, r = rig.physicsRig.rightHand;
        if (l == null || r == null) return false;
        bool leftHasObject = false, rightHasObject = false;
        // A throw from HasAttachedObject is swallowed and leaves the flag false, so that hand is
        // treated as empty.
        try { leftHasObject = l.HasAttachedObject(); } catch { }
        try { rightHasObject = r.HasAttachedObject(); } catch { }
        return !leftHasObject && !rightHasObject;
    }

    /// <summary>
    /// Gets its result by running three cone scans that share bestAngle, so a later candidate
    /// replaces an earlier one only when its angle is no larger. Example: a player at 5° and an NPC
    /// at 3° leave the NPC as the target. Each scan has its own try/catch, so a failure in one
    /// still lets the others run. The raycast fallback runs only when no candidate fell within the
    /// cone.
    /// </summary>
    private static bool TryFindTarget(RigManager rig, out LaserTarget target)
    {
        target = null;
        Transform head = rig.physicsRig.m_head;
        LaserEyesBeams.EyePositions(head, out Vector3 leftEye, out Vector3 rightEye);
        Vector3 eye = (leftEye + rightEye) * 0.5f;
        Vector3 gaze = head.forward;
        if (gaze.sqrMagnitude < 0.001f) return false;
        gaze.Normalize();

        const float maxAngle = Settings.LaserEyesAimAngle;
        // Starting bestAngle at the maximum aim angle makes the cone limit and the best-so-far
        // comparison a single check.
        float bestAngle = maxAngle;
        LaserTarget best = null;

        if (NetworkInfo.HasServer)
        {
            try
            {
                foreach (NetworkPlayer player in NetworkPlayer.Players)
                {
                    if (player == null || player.PlayerID == null || !player.PlayerID.IsValid || player.PlayerID.IsMe) continue;
                    if (!player.HasRig || player.RigRefs == null || !player.RigRefs.IsValid) continue;
                    if (!CanAttack(player)) continue;
                    Transform playerHead = player.RigRefs.Head;
                    if (playerHead == null || !playerHead.gameObject.activeInHierarchy) continue;
                    // Aims at the chest, a fixed offset below the remote head, which also becomes
                    // the beam endpoint.
                    Vector3 point = playerHead.position - Vector3.up * Settings.LaserEyesChestOffset;
                    if (!TryGetAngle(point, eye, gaze, out float angle)) continue;
                    if (angle > bestAngle) continue;
                    RigManager targetRig = player.RigRefs.RigManager;
                    Transform targetRoot = targetRig != null ? targetRig.transform : playerHead;
                    // The target's own RigManager is passed as the root, so colliders on the
                    // target's body do not count as blocking the shot.
                    if (!ClearShot(eye, point, targetRoot, rig)) continue;
                    bestAngle = angle;
                    best = new LaserTarget { Player = player, Point = point };
                }
            }
            catch (Exception ex) { Melon<Main>.Logger.Warning("Laser eyes: could not scan players: " + ex.Message); }
        }

        try
        {
            AIBrain[] brains = UnityEngine.Object.FindObjectsOfType<AIBrain>();
            if (brains != null)
            {
                foreach (AIBrain brain in brains)
                {
                    if (brain == null || brain.isDead || !brain.gameObject.activeInHierarchy) continue;
                    PuppetMaster puppet = brain.puppetMaster;
                    // Prefers the brain's behaviour health and otherwise searches the puppet's
                    // behaviours; NPCs with neither health nor a puppet are skipped as
                    // undamageable.
                    SubBehaviourHealth health = brain.behaviour != null ? brain.behaviour.health : FindNpcHealth(puppet);
                    if (health == null && puppet == null) continue;

                    Transform eyeTransform = brain.behaviour != null ? brain.behaviour.eyeTran : null;
                    Vector3 point;
                    // Aim point in order of preference: the NPC's eye transform, then 0.9 m above
                    // the puppet root, then 1 m above the brain.
                    if (eyeTransform != null) point = eyeTransform.position;
                    else if (puppet != null && puppet.targetRoot != null) point = puppet.targetRoot.position + Vector3.up * 0.9f;
                    else point = brain.transform.position + Vector3.up * 1f;

                    if (!TryGetAngle(point, eye, gaze, out float angle)) continue;
                    if (angle > bestAngle) continue;
                    Transform targetRoot = puppet != null ? puppet.transform : brain.transform;
                    if (!ClearShot(eye, point, targetRoot, rig)) continue;
                    bestAngle = angle;
                    best = new LaserTarget { Brain = brain, Puppet = puppet, Health = health, Point = point };
                }
            }
        }
        catch (Exception ex) { Melon<Main>.Logger.Warning("Laser eyes: could not scan NPCs: " + ex.Message); }

        try
        {
            Enemy_Health[] legacyTargets = UnityEngine.Object.FindObjectsOfType<Enemy_Health>();
            if (legacyTargets != null)
            {
                foreach (Enemy_Health legacy in legacyTargets)
                {
                    if (legacy == null || !legacy.alive || legacy.invulnerable) continue;
                    // Legacy enemies are aimed at the body rigidbody's centre of mass, or 0.7 m
                    // above the transform when there is no body.
                    Vector3 point = legacy.rb_enemyBody != null
                        ? legacy.rb_enemyBody.worldCenterOfMass
                        : legacy.transform.position + Vector3.up * 0.7f;
                    if (!TryGetAngle(point, eye, gaze, out float angle)) continue;
                    if (angle > bestAngle) continue;
                    if (!ClearShot(eye, point, legacy.transform, rig)) continue;
                    bestAngle = angle;
                    best = new LaserTarget { Legacy = legacy, Point = point };
                }
            }
        }
        catch (Exception ex) { Melon<Main>.Logger.Warning("Laser eyes: could not scan legacy enemies: " + ex.Message); }

        if (best == null)
        {
            try
            {
                // Fallback when nothing lies in the cone: the nearest non-trigger hit along the
                // gaze, within range and on all layers, decides the target. RaycastAll returns
                // hits unordered, so the loop below tracks the smallest distance itself.
                RaycastHit[] hits = Physics.RaycastAll(eye, gaze, Settings.LaserEyesRange, ~0, QueryTriggerInteraction.Ignore);
                RaycastHit nearest = default;
                float nearestDistance = float.MaxValue;
                if (hits != null)
                {
                    foreach (RaycastHit hit in hits)
                    {
                        if (hit.collider == null || hit.distance >= nearestDistance) continue;
                        // Skips colliders belonging to the local rig so the ray does not stop on
                        // the player's own body.
                        if (rig != null && hit.collider.transform.IsChildOf(rig.transform)) continue;
                        nearest = hit;
                        nearestDistance = hit.distance;
                    }
                }
                if (nearest.collider != null)
                {
                    AIBrain brain = nearest.collider.GetComponentInParent<AIBrain>();
                    SubBehaviourHealth brainHealth = brain != null && brain.behaviour != null ? brain.behaviour.health : null;
                    // Component lookups follow the order brain, then bare PuppetMaster, then
                    // legacy Enemy_Health, taking the first living match; the hit point becomes
                    // the aim point.
                    if (brain != null && !brain.isDead && (brainHealth != null || brain.puppetMaster != null))
                        best = new LaserTarget { Brain = brain, Puppet = brain.puppetMaster, Health = brainHealth, Point = nearest.point };
                    else
                    {
                        PuppetMaster puppet = nearest.collider.GetComponentInParent<PuppetMaster>();
                        if (puppet != null && !puppet.isDead)
                            best = new LaserTarget { Puppet = puppet, Health = FindNpcHealth(puppet), Point = nearest.point };
                        else
                        {
                            Enemy_Health legacy = nearest.collider.GetComponentInParent<Enemy_Health>();
                            if (legacy != null && legacy.alive && !legacy.invulnerable)
                                best = new LaserTarget { Legacy = legacy, Point = nearest.point };
                        }
                    }
                }
            }
            catch (Exception ex) { Melon<Main>.Logger.Warning("Laser eyes: look-ray target fallback failed: " + ex.Message); }
        }

        target = best;
        return best != null;
    }

    private static bool CanAttack(NetworkPlayer player)
    {
        // Any exception from the gamemode check is treated as "cannot attack", which blocks the
        // shot.
        try { return NetworkCombatManager.CanAttack(player); }
        catch { return false; }
    }

    /// <summary>
    /// Gets the angle in degrees between the gaze and the line to the point, rejecting points
    /// closer than 0.25 m or beyond range. Example: a point 10 m ahead and 1 m to the side gives
    /// about 5.7°.
    /// </summary>
    private static bool TryGetAngle(Vector3 point, Vector3 eye, Vector3 gaze, out float angle)
    {
        angle = 0f;
        Vector3 toPoint = point - eye;
        float dist = toPoint.magnitude;
        if (dist < 0.25f || dist > Settings.LaserEyesRange) return false;
        angle = Vector3.Angle(gaze, toPoint);
        return true;
    }

    private static bool ClearShot(Vector3 eye, Vector3 point, Transform targetRoot, RigManager localRig)
    {
        Vector3 ray = point - eye;
        float distance = ray.magnitude;
        // A zero-length ray has no direction, so such a point is refused as a target.
        if (distance < 0.001f) return false;
        Vector3 dir = ray / distance;
        return !Blocked(eye, dir, distance, targetRoot, localRig);
    }

    private static bool Blocked(Vector3 eye, Vector3 direction, float distance, Transform targetRoot, RigManager localRig)
    {
        try
        {
            // The ray stops 0.05 m short of the aim point, and is never shorter than 0.05 m, so
            // the target's own surface at that point does not register as a blocker. Only the
            // first hit is examined.
            if (!Physics.Raycast(eye, direction, out RaycastHit hit,
                                 Mathf.Max(0.05f, distance - 0.05f),
                                 ~0, QueryTriggerInteraction.Ignore))
                return false;
            if (hit.collider == null) return false;
            Transform hitTransform = hit.collider.transform;
            // A first hit on the local rig, the target's hierarchy or the target's MarrowEntity
            // counts as clear; any other first hit blocks.
            if (localRig != null && hitTransform.IsChildOf(localRig.transform)) return false;
            if (targetRoot != null)
            {
                if (hitTransform.IsChildOf(targetRoot)) return false;
                try
                {
                    var hitEntity = hit.collider.GetComponentInParent<Il2CppSLZ.Marrow.Interaction.MarrowEntity>();
                    var targetEntity = targetRoot.GetComponentInParent<Il2CppSLZ.Marrow.Interaction.MarrowEntity>();
                    if (hitEntity != null && targetEntity != null && hitEntity == targetEntity) return false;
                }
                catch { }
            }
            return true;
        }
        catch { return false; }
    }

    private static void SendDamage(byte targetId, Vector3 origin, Vector3 direction)
    {
        try
        {
            // Damage is always reported against the chest body part, whatever aim point was used.
            PlayerSender.SendPlayerDamage(targetId, BuildAttack(origin, direction, Settings.LaserEyesDamage), PlayerDamageReceiver.BodyPart.CHEST);
        }
        catch (Exception ex) { Melon<Main>.Logger.Warning("Laser eyes: damage send failed: " + ex.Message); }
    }

    private static Attack BuildAttack(Vector3 origin, Vector3 direction, float damage)
    {
        // Builds a bullet-type attack with the surface normal facing back along the shot and no
        // collider or proxy attached.
        return new Attack
        {
            damage = damage,
            attackType = AttackType.Bullet,
            origin = origin,
            direction = direction,
            normal = -direction,
            backFacing = false,
            collider = null,
            proxy = null,
            OrderInPool = 0
        };
    }

    private static void DamageNpc(LaserTarget target)
    {
        if (target == null) return;
        try
        {
            // Legacy enemies are handled by TAKEDAMAGE alone and skip the ownership and puppet
            // logic below.
            if (target.Legacy != null)
            {
                target.Legacy.TAKEDAMAGE(Settings.LaserEyesDamage, true);
                return;
            }

            if (target.Brain != null && target.Brain.isDead) return;
            // Uses the stored puppet first and falls back to the brain's puppet, since raycast
            // targets may carry only one of the two.
            PuppetMaster puppet = target.Puppet != null ? target.Puppet :
                                 target.Brain != null ? target.Brain.puppetMaster : null;
            if (puppet != null && puppet.isDead) return;

            // In multiplayer only the NPC owner has authority. Ask an actual entity owner to kill its NPC.
            if (NetworkInfo.HasServer && puppet != null &&
                LabFusion.Marrow.Extenders.PuppetMasterExtender.Cache.TryGet(puppet, out NetworkEntity networkEntity) &&
                networkEntity != null && networkEntity.HasOwner && !networkEntity.IsOwner)
            {
                // When the NPC is networked and another peer owns it, nothing is applied locally;
                // the kill request goes to the owner instead.
                LaserEyesNpcSync.RequestKill(networkEntity);
                return;
            }

            // Health lookup falls back from the stored value, to the brain's behaviour, to a
            // search of the puppet's behaviours.
            SubBehaviourHealth npcHealth = target.Health;
            if (npcHealth == null && target.Brain != null && target.Brain.behaviour != null)
                npcHealth = target.Brain.behaviour.health;
            if (npcHealth == null && puppet != null)
                npcHealth = FindNpcHealth(puppet);

            if (npcHealth != null)
            {
                try
                {
                    if (target.Brain != null && target.Brain.behaviour != null &&
                        target.Brain.behaviour.health == npcHealth)
                    {
                        // When the health belongs to the brain's own behaviour, damage goes
                        // through the brain; otherwise SubBehaviourHealth.TakeDamage is called
                        // directly with an attack that carries only the damage value.
                        target.Brain.DealDamage(Settings.LaserEyesDamage);
                    }
                    else npcHealth.TakeDamage(1, new Attack { damage = Settings.LaserEyesDamage });
                }
                catch (Exception ex) { Melon<Main>.Logger.Warning("Laser eyes: NPC health hit failed: " + ex.Message); }
            }
            // Kill is then called on any puppet still alive, so a locally applied hit is lethal to
            // puppet NPCs whatever the damage amount.
            if (puppet != null && !puppet.isDead) puppet.Kill();
        }
        catch (Exception ex) { Melon<Main>.Logger.Warning("Laser eyes: NPC damage failed: " + ex.Message); }
    }

    private static SubBehaviourHealth FindNpcHealth(PuppetMaster puppet)
    {
        if (puppet == null) return null;
        try
        {
            if (puppet.behaviours == null) return null;
            // Returns the first behaviour, in list order, that is a BehaviourBaseNav or a
            // BehaviourHead with a non-null health; errors while iterating yield null.
            foreach (BehaviourBase behaviour in puppet.behaviours)
            {
                BehaviourBaseNav nav = behaviour as BehaviourBaseNav;
                if (nav != null && nav.health != null) return nav.health;
                BehaviourHead head = behaviour as BehaviourHead;
                if (head != null && head.health != null) return head.health;
            }
        }
        catch { }
        return null;
    }
}

// ── Visible beams ───────────────────────────────────────────────

internal static class LaserEyesBeams
{
    /// <summary>
    /// One shot's visuals: a root object with a wide glow line and a thin core line from each eye,
    /// plus its start time for fading.
    /// </summary>
    private sealed class Beam
    {
        public GameObject Root;
        public LineRenderer CoreLeft, CoreRight, GlowLeft, GlowRight;
        public float StartedAt;
    }

    /// <summary>
    /// Shared by every caller; entries are removed only by Tick and Clear.
    /// </summary>
    private static readonly List<Beam> Active = new List<Beam>();
    /// <summary>
    /// Created lazily on the first line and shared by every beam through sharedMaterial.
    /// </summary>
    private static Material _material;

    public static void EyePositions(Transform head, out Vector3 left, out Vector3 right)
    {
        left = Vector3.zero;
        right = Vector3.zero;
        if (head == null) return;

        Vector3 forward = head.forward;
        // Each axis falls back to its world equivalent when degenerate, so the eye positions are
        // never NaN.
        if (forward.sqrMagnitude < 0.001f) forward = Vector3.forward;
        forward.Normalize();
        Vector3 side = head.right;
        if (side.sqrMagnitude < 0.001f) side = Vector3.right;
        side.Normalize();
        Vector3 up = head.up;
        if (up.sqrMagnitude < 0.001f) up = Vector3.up;
        up.Normalize();

        // Eyes sit a configured distance ahead of the head centre and 0.015 m above it, spread by
        // the configured spacing to the left and right.
        Vector3 center = head.position + forward * Settings.LaserEyesEyeForward + up * 0.015f;
        left = center - side * Settings.LaserEyesEyeSpacing;
        right = center + side * Settings.LaserEyesEyeSpacing;
    }

    public static void Spawn(Transform head, Vector3 target)
    {
        if (head == null) return;
        EyePositions(head, out Vector3 left, out Vector3 right);
        Spawn(left, right, target);
    }

    /// <summary>
    /// Lines use world-space positions fixed at spawn, so a beam does not follow the head or the
    /// target after it appears. A failure here only logs, so the shot itself still goes ahead.
    /// </summary>
    public static void Spawn(Vector3 leftEye, Vector3 rightEye, Vector3 target)
    {
        try
        {
            GameObject root = new GameObject("AlphaClip_LaserEyes");
            Beam beam = new Beam
            {
                Root = root,
                StartedAt = Time.time,
                GlowLeft = MakeLine(root.transform, "GlowLeft", 0.055f),
                GlowRight = MakeLine(root.transform, "GlowRight", 0.055f),
                CoreLeft = MakeLine(root.transform, "CoreLeft", 0.018f),
                CoreRight = MakeLine(root.transform, "CoreRight", 0.018f)
            };
            SetPositions(beam.GlowLeft, leftEye, target);
            SetPositions(beam.GlowRight, rightEye, target);
            SetPositions(beam.CoreLeft, leftEye, target);
            SetPositions(beam.CoreRight, rightEye, target);
            Style(beam, 1f);
            Active.Add(beam);
        }
        catch (Exception ex) { Melon<Main>.Logger.Warning("Laser eyes: could not draw the beam: " + ex.Message); }
    }

    /// <summary>
    /// Iterates backwards so RemoveAt does not skip entries, and drops beams whose root was
    /// destroyed elsewhere.
    /// </summary>
    public static void Tick()
    {
        if (Active.Count == 0) return;
        float now = Time.time;
        for (int i = Active.Count - 1; i >= 0; i--)
        {
            Beam beam = Active[i];
            if (beam == null || beam.Root == null)
            {
                Active.RemoveAt(i);
                continue;
            }

            // Age is the fraction of the beam duration elapsed, and the fade is 1 minus that.
            // Example: with a duration of 0.3 s and 0.15 s elapsed, age is 0.5 and the core starts
            // at half alpha.
            float age = (now - beam.StartedAt) / Settings.LaserEyesBeamDuration;
            if (age >= 1f)
            {
                UnityEngine.Object.Destroy(beam.Root);
                Active.RemoveAt(i);
                continue;
            }
            Style(beam, 1f - age);
        }
    }

    public static void Clear()
    {
        for (int i = 0; i < Active.Count; i++)
        {
            Beam beam = Active[i];
            if (beam != null && beam.Root != null) UnityEngine.Object.Destroy(beam.Root);
        }
        Active.Clear();
    }

    private static void Style(Beam beam, float fade)
    {
        if (beam == null) return;
        // Width pulses between 0.8 and 1.0 of the base at 55 rad/s, phase-shifted by the start
        // time so overlapping beams flicker out of step.
        float pulse = 0.9f + 0.1f * Mathf.Sin(Time.time * 55f + beam.StartedAt);
        StyleLine(beam.CoreLeft, true, fade, pulse);
        StyleLine(beam.CoreRight, true, fade, pulse);
        StyleLine(beam.GlowLeft, false, fade, pulse);
        StyleLine(beam.GlowRight, false, fade, pulse);
    }

    private static void StyleLine(LineRenderer line, bool core, float fade, float pulse)
    {
        if (line == null) return;
        // Widths here override those set in MakeLine and must match them, since Style runs on
        // every tick.
        float width = core ? 0.018f : 0.055f;
        line.startWidth = width * pulse;
        line.endWidth = width * 0.42f * pulse;
        // The core runs from near-white at the eye to red at the target. The glow is red at
        // between 26% and 10% of the fade alpha.
        if (core)
        {
            line.startColor = new Color(1f, 0.96f, 0.86f, fade);
            line.endColor = new Color(1f, 0.12f, 0.02f, fade * 0.92f);
        }
        else
        {
            line.startColor = new Color(1f, 0.08f, 0.01f, fade * 0.26f);
            line.endColor = new Color(1f, 0.02f, 0f, fade * 0.1f);
        }
    }

    private static LineRenderer MakeLine(Transform parent, string name, float width)
    {
        GameObject child = new GameObject(name);
        child.transform.SetParent(parent, false);
        LineRenderer line = child.AddComponent<LineRenderer>();
        line.useWorldSpace = true;
        line.positionCount = 2;
        line.startWidth = width;
        line.endWidth = width * 0.42f;
        line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        line.receiveShadows = false;
        if (_material == null)
        {
            // Falls back to Unlit/Color when Sprites/Default is unavailable; if neither exists the
            // renderer keeps its default material.
            Shader shader = Shader.Find("Sprites/Default");
            if (shader == null) shader = Shader.Find("Unlit/Color");
            if (shader != null) _material = new Material(shader);
        }
        if (_material != null) line.sharedMaterial = _material;
        return line;
    }

    private static void SetPositions(LineRenderer line, Vector3 start, Vector3 end)
    {
        if (line == null) return;
        line.SetPosition(0, start);
        line.SetPosition(1, end);
    }
}
