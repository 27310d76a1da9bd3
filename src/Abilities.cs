/*
 * Three switchable abilities, each driven through the same Ability hooks: OnEnable, a repeated
 * Tick and OnDisable, all given the local RigManager. SuperStrengthAbility rewrites the avatar's
 * three strength fields through one ScaledValue per field. On disable it writes back what each
 * tracker's Original returns. FullAutoGunsAbility keeps its own list of Gun objects and a map of
 * the fire modes it has overridden. It forces held guns to automatic and puts back the recorded
 * mode when a gun leaves the hand or the ability turns off. SwordfistAbility watches grip strength
 * for a new clench and launches a catalog sword through Actions.Spawn.
 */
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow;
using MelonLoader;
using UnityEngine;

namespace BoneMenu {
  // Raises the avatar's upper, lower and grip strength while enabled. Each tick the
  // values are moved to the target again; the originals are restored on disable.
  public class SuperStrengthAbility : Ability {
    public override string Name { get { return "Super strength"; } }
    public override SyncKind Sync { get { return SyncKind.LocalOnly; } }

    private readonly ScaledValue _upper = new ScaledValue();
    private readonly ScaledValue _lower = new ScaledValue();
    private readonly ScaledValue _grip = new ScaledValue();

    /// <summary>
    /// The trackers are reset before the first Apply, so nothing recorded during an earlier enable
    /// carries over.
    /// </summary>
    public override void OnEnable(RigManager rig) {
      _upper.Forget();
      _lower.Forget();
      _grip.Forget();
      Apply(rig);
    }

    /// <summary>
    /// The fields are written back before the trackers are reset. Calling Forget first would lose
    /// whatever Original relies on. With no avatar, the write-back is skipped but the trackers are
    /// still reset.
    /// </summary>
    public override void OnDisable(RigManager rig) {
      Il2CppSLZ.VRMK.Avatar avatar = rig != null ? rig.avatar : null;
      if (avatar != null) {
        avatar._strengthUpper = _upper.Original(avatar._strengthUpper);
        avatar._strengthLower = _lower.Original(avatar._strengthLower);
        avatar._strengthGrip = _grip.Original(avatar._strengthGrip);
      }
      _upper.Forget();
      _lower.Forget();
      _grip.Forget();
    }

    public override void Tick(RigManager rig) {
      Apply(rig);
    }

    /// <summary>
    /// Apply runs on every tick, so the fields are re-scaled through Next each time. A missing rig
    /// or avatar just skips that tick.
    /// </summary>
    private void Apply(RigManager rig) {
      Il2CppSLZ.VRMK.Avatar avatar = rig != null ? rig.avatar : null;
      if (avatar == null) return;
      // All three strengths are scaled by the same multiplier of 10.
      const float multiplier = Settings.SuperStrengthMultiplier;
      avatar._strengthUpper = _upper.Next(avatar._strengthUpper, multiplier);
      avatar._strengthLower = _lower.Next(avatar._strengthLower, multiplier);
      avatar._strengthGrip = _grip.Next(avatar._strengthGrip, multiplier);
    }
  }

  // Forces every Gun the local player holds into automatic fire and restores its original
  // mode once it is let go. The gun list is rescanned every 1.5 s and held guns are
  // checked every ~120 ms.
  public class FullAutoGunsAbility : Ability {
    public override string Name { get { return "Full-auto guns"; } }
    public override SyncKind Sync { get { return SyncKind.LocalOnly; } }

    /// <summary>
    /// An entry exists only while this ability holds a gun in automatic. Its presence is how
    /// Restore and ApplyToHeldGuns tell whether the pre-override mode has already been captured.
    /// </summary>
    private readonly Dictionary<Gun, Gun.FireMode> _originalModes = new Dictionary<Gun, Gun.FireMode>();
    private readonly List<Gun> _guns = new List<Gun>();
    /// <summary>
    /// Both are Time.time deadlines. Zero makes them due on the very first Tick.
    /// </summary>
    private float _nextGunScan;
    private float _nextHoldCheck;

    /// <summary>
    /// RestoreAll runs first so that modes recorded by an earlier enable are written back before
    /// the map is emptied. The scan and apply then happen at once instead of waiting for Tick.
    /// </summary>
    public override void OnEnable(RigManager rig) {
      RestoreAll();
      _guns.Clear();
      _nextGunScan = 0f;
      _nextHoldCheck = 0f;
      RefreshGunList();
      ApplyToHeldGuns(rig);
    }

    public override void Tick(RigManager rig) {
      if (Time.time >= _nextGunScan) {
        _nextGunScan = Time.time + 1.5f;
        RefreshGunList();
      }
      // The early return only skips the hold check. The scan above has already run. Example:
      // enabled at t=10 with the deadline at 0, the first tick scans and sets the next scan to
      // t=11.5, then checks hands and sets the next check to t=10.12.
      if (Time.time < _nextHoldCheck) return;
      _nextHoldCheck = Time.time + 0.12f;
      ApplyToHeldGuns(rig);
    }

    public override void OnDisable(RigManager rig) {
      RestoreAll();
    }

    /// <summary>
    /// FindObjectsOfTypeAll also returns inactive objects. Each result is cast to Gun, and failed
    /// casts are dropped.
    /// </summary>
    private void RefreshGunList() {
      Il2CppArrayBase<UnityEngine.Object> found = Resources.FindObjectsOfTypeAll(Il2CppType.Of<Gun>());
      _guns.Clear();
      foreach (UnityEngine.Object unityObject in found) {
        Gun gun = unityObject != null ? unityObject.TryCast<Gun>() : null;
        if (gun != null) _guns.Add(gun);
      }

      // Stale keys are gathered first because a Dictionary cannot be changed while it is
      // enumerated. A destroyed or vanished gun loses its entry without any write-back.
      List<Gun> stale = new List<Gun>();
      foreach (KeyValuePair<Gun, Gun.FireMode> pair in _originalModes) {
        if (pair.Key == null || !_guns.Contains(pair.Key)) stale.Add(pair.Key);
      }
      foreach (Gun gun in stale) _originalModes.Remove(gun);
    }

    private void ApplyToHeldGuns(RigManager rig) {
      if (rig == null || rig.physicsRig == null) return;

      foreach (Gun gun in _guns) {
        if (gun == null) continue;
        if (HeldByLocalPlayer(gun, rig)) {
          // Only the first sighting records the mode. Later checks would otherwise store AUTOMATIC
          // as the "original".
          if (!_originalModes.ContainsKey(gun))
            _originalModes[gun] = gun.fireMode;
          gun.fireMode = Gun.FireMode.AUTOMATIC;
        } else {
          // Restore does nothing for guns that never had an entry, so guns that were never held
          // are left alone.
          Restore(gun);
        }
      }
    }

    private static bool HeldByLocalPlayer(Gun gun, RigManager rig) {
      try {
        InteractableHost host = gun.host;
        if (host == null || !host.IsAttached) return false;
        Hand left = rig.physicsRig.leftHand;
        Hand right = rig.physicsRig.rightHand;
        // && binds tighter than ||, so this reads as "one of the host's two hand slots is the left
        // hand, or one of them is the right hand". Any interop exception counts as not held.
        return left != null && (host.GetHand(0) == left || host.GetHand(1) == left) ||
          right != null && (host.GetHand(0) == right || host.GetHand(1) == right);
      } catch { return false; }
    }

    private void Restore(Gun gun) {
      Gun.FireMode original;
      if (gun != null && _originalModes.TryGetValue(gun, out original)) {
        try { gun.fireMode = original; } catch { }
        // The entry is removed even if the write throws, so a failing gun is not retried.
        _originalModes.Remove(gun);
      }
    }

    private void RestoreAll() {
      foreach (KeyValuePair<Gun, Gun.FireMode> pair in _originalModes) {
        try { if (pair.Key != null) pair.Key.fireMode = pair.Value; } catch { }
      }
      _originalModes.Clear();
    }
  }

  // A rising-edge clench of either hand launches a sword spawn from that palm
  // (first catalog item matching sword terms; falls back to "blade"/"knife").
  public class SwordfistAbility : Ability {
    public override string Name { get { return "Swordfist"; } }
    public override SyncKind Sync { get { return SyncKind.LabFusionSynced; } }

    /// <summary>
    /// A grip reading strictly above this counts as clenched.
    /// </summary>
    private const float Threshold = 0.72f;
    private bool _leftHeld;
    private bool _rightHeld;

    public override void OnEnable(RigManager rig) {
      // Starting from false means a clench already held when the ability is enabled fires on the
      // first tick.
      _leftHeld = false;
      _rightHeld = false;
    }

    public override void OnDisable(RigManager rig) {
      _leftHeld = false;
      _rightHeld = false;
    }

    public override void Tick(RigManager rig) {
      if (rig == null || rig.physicsRig == null) return;

      bool left = AbilityHands.Grip(true) > Threshold;
      bool right = AbilityHands.Grip(false) > Threshold;

      // Firing happens only on a rising edge. For grip readings 0.5, 0.8, 0.9, 0.6, 0.8, it fires
      // on the first 0.8 and on the last one. The flags are updated only after this, and not at
      // all on ticks that return early.
      if (left && !_leftHeld) Fire(rig.physicsRig.leftHand);
      if (right && !_rightHeld) Fire(rig.physicsRig.rightHand);

      _leftHeld = left;
      _rightHeld = right;
    }

    private static void Fire(Hand hand) {
      Transform palm = AbilityHands.Palm(hand);
      if (palm == null) return;

      CatalogEntry entry = FindSword();
      if (entry == null) {
        Melon<Main>.Logger.Warning("Swordfist: no sword spawnable found. Use Sync in the spawn menu, then try again.");
        return;
      }

      Vector3 position;
      Quaternion rotation;
      AbilityHands.Muzzle(palm, out position, out rotation);
      // Spawn gets a launch velocity of 24 times the palm's Aim vector.
      Actions.Spawn(entry.Barcode, position, rotation, AbilityHands.Aim(palm) * 24f);
    }

    /// <summary>
    /// The catalog is scanned in order. The first sword, katana or saber match wins immediately.
    /// Otherwise the first blade or knife seen is returned, or null if there is neither. Example:
    /// the order [Combat Knife, Katana] returns Katana.
    /// </summary>
    private static CatalogEntry FindSword() {
      CatalogEntry fallback = null;
      foreach (CatalogEntry entry in Catalog.Spawnables) {
        if (entry == null) continue;
        // Redacted entries are searched only when Prefs.ShowRedacted is on.
        if (!Prefs.ShowRedacted && entry.Redacted) continue;
        string haystack = (entry.Title + " " + entry.Barcode).ToLowerInvariant();
        if (haystack.Contains("sword") || haystack.Contains("katana") || haystack.Contains("saber"))
          return entry;
        if (fallback == null && (haystack.Contains("blade") || haystack.Contains("knife")))
          fallback = entry;
      }
      return fallback;
    }
  }
}
