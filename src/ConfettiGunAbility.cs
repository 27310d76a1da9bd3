/*
 * Watches both hands each frame for the moment trigger and grip start being held together, then
 * launches a confetti blaster from that hand. When the combo starts, Tick picks a hand. Launch
 * takes the muzzle pose and aim from that hand's palm and asks Actions.Spawn for the first
 * matching catalog entry, moving along the aim at 24 units per second. Once the object exists, its
 * Gun is fired. A single 0.2 s cooldown covers both hands, and the ability reports itself as
 * LabFusionSynced.
 */
using System;
using MelonLoader;
using UnityEngine;
using Il2CppSLZ.Marrow;

namespace BoneMenu
{
    /// <summary>
    /// Holding trigger and grip on a hand spawns the confetti blaster (or
    /// cannon) from the spawnable catalog at that hand, throws it along the
    /// hand's aim and fires it. Redacted entries are only used when they are
    /// shown in the settings; a missing entry is reported once.
    /// </summary>
    public class ConfettiGunAbility : Ability
    {
        /// <summary>
        /// Seconds between two launches, shared by both hands and restarted after every launch.
        /// </summary>
        private const float ShotCooldown = 0.2f;

        public override string Name { get { return "Confetti gun"; } }
        public override SyncKind Sync { get { return SyncKind.LabFusionSynced; } }

        /// <summary>
        /// Combo state from the previous Tick for each hand, so only the frame where a combo begins
        /// counts as a press.
        /// </summary>
        private bool _leftComboWasHeld;
        private bool _rightComboWasHeld;
        /// <summary>
        /// Set by the first missing-entry warning so later presses stay quiet; only OnEnable clears
        /// it.
        /// </summary>
        private bool _warnedMissing;
        /// <summary>
        /// Time.time before which presses are ignored; zero lets the first press after enabling
        /// fire at once.
        /// </summary>
        private float _nextShotAt;

        public override void OnEnable(RigManager rig)
        {
            _leftComboWasHeld = false;
            _rightComboWasHeld = false;
            _warnedMissing = false;
            _nextShotAt = 0f;
        }

        public override void OnDisable(RigManager rig)
        {
            // The warning flag and cooldown survive a disable; only the edge state is reset.
            _leftComboWasHeld = false;
            _rightComboWasHeld = false;
        }

        public override void Tick(RigManager rig)
        {
            if (rig == null || rig.physicsRig == null) { return; }
            bool leftHeld = ComboHeld(rig.physicsRig.leftHand, true);
            bool rightHeld = ComboHeld(rig.physicsRig.rightHand, false);
            bool leftPressed = leftHeld && !_leftComboWasHeld;
            bool rightPressed = rightHeld && !_rightComboWasHeld;
            // The previous state is stored before the cooldown check, so a press swallowed by the
            // cooldown is lost: the combo must be released and pressed again.
            _leftComboWasHeld = leftHeld;
            _rightComboWasHeld = rightHeld;
            if (Time.time < _nextShotAt) { return; }
            if (!leftPressed && !rightPressed) { return; }
            // When both hands press on the same frame, leftPressed is true and the left hand
            // launches.
            bool leftHand = leftPressed || (!rightPressed && Prefs.LeftHanded);
            Launch(leftHand ? rig.physicsRig.leftHand : rig.physicsRig.rightHand);
            _nextShotAt = Time.time + ShotCooldown;
        }

        /// <summary>Trigger and grip both held on one hand.</summary>
        private static bool ComboHeld(Hand hand, bool left)
        {
            if (hand == null) { return false; }
            // The trigger is read from the Hand and the grip by side; both must reach 0.6, so a
            // trigger at 0.9 with grip at 0.5 is not held.
            return AbilityHands.Trigger(hand) >= 0.6f && AbilityHands.Grip(left) >= 0.6f;
        }

        private void Launch(Hand hand)
        {
            Transform palm = AbilityHands.Palm(hand);
            if (palm == null) { return; }
            CatalogEntry entry = FindConfettiBlaster();
            if (entry == null)
            {
                // Stays silent while the catalog is still scanning or empty, and warns only once
                // the scan has results that lack a match.
                if (!Catalog.Scanning && Catalog.Spawnables.Count > 0 && !_warnedMissing)
                {
                    _warnedMissing = true;
                    Melon<Main>.Logger.Warning("Confetti gun: BONELAB Core Confetti Blaster barcode not found. Rescan spawnables and enable redacted barcodes if needed.");
                }
                return;
            }
            Vector3 position;
            Quaternion rotation;
            AbilityHands.Muzzle(palm, out position, out rotation);
            Vector3 aim = AbilityHands.Aim(palm);
            // The spawned object starts with the aim times 24 as its velocity, and the delegate
            // receives it, possibly null.
            Actions.Spawn(entry.Barcode, position, rotation, aim * 24f, delegate(GameObject spawned)
            {
                if (spawned == null) { return; }
                // Passing true also finds a Gun on an inactive child.
                Gun gun = spawned.GetComponentInChildren<Gun>(true);
                if (gun == null)
                {
                    Melon<Main>.Logger.Warning("Confetti gun: spawned the Confetti Blaster barcode without a Gun component.");
                    return;
                }
                // A throwing Fire becomes a warning, so the spawn callback does not throw.
                try { gun.Fire(); }
                catch (Exception ex) { Melon<Main>.Logger.Warning("Confetti Blaster could not fire: " + ex.Message); }
            });
        }

        private static CatalogEntry FindConfettiBlaster()
        {
            // Catalog order decides: the first entry that matches is returned.
            foreach (CatalogEntry entry in Catalog.Spawnables)
            {
                if (entry == null) { continue; }
                if (!Prefs.ShowRedacted && entry.Redacted) { continue; }
                // Title and barcode are joined, lowercased and stripped of spaces, so a title of
                // "Confetti Cannon" becomes "confetticannon" followed by the barcode, and matches.
                string haystack = (entry.Title + " " + entry.Barcode).ToLowerInvariant().Replace(" ", "");
                if (haystack.Contains("confetti")
                    && (haystack.Contains("blaster") || haystack.Contains("cannon")))
                {
                    return entry;
                }
            }
            return null;
        }
    }
}
