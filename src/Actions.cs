/*
 * Static executors for menu buttons, sharing three pieces of state: network entity IDs of Fusion
 * spawns in completion order, local spawned clones in completion order, and deletes waiting for
 * Fusion ownership. Each spawn or delete checks NetworkSceneManager.IsLevelNetworked at call time
 * and takes either the Fusion path or the local pool path. If that check throws, it is treated as
 * not networked. Completion callbacks fill the tracking lists, which DespawnLast later pops from
 * the end. Deferred point deletes are finished only by repeated calls to TickPendingDeletes.
 */
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Data;
using Il2CppSLZ.Marrow.Warehouse;
using MelonLoader;
using UnityEngine;

namespace BoneMenu {
  // The executors behind menu buttons: swap player avatar, change height, reset grips, spawn/despawn catalog items.
  public static class Actions {
    /// <summary>
    /// Expires is the Time.time after which the delete is dropped. NextRequest is the earliest time
    /// to ask for ownership again.
    /// </summary>
    private sealed class PendingNetworkDelete {
      public LabFusion.Entities.NetworkEntity Entity;
      public float Expires;
      public float NextRequest;
    }

    public static void SwapAvatar(string barcode) {
      if (string.IsNullOrEmpty(barcode)) {
        Melon<Main>.Logger.Warning("Avatar button has no barcode.");
        return;
      }
      try {
        // Failures are only logged; the caller gets no result.
        LabFusion.Player.LocalAvatar.SwapAvatarCrate(barcode);
      } catch (Exception e) {
        Melon<Main>.Logger.Error("Avatar swap failed: " + e);
      }
    }

    public static void ChangeHeight(float delta) {
      try {
        // An existing override is the starting point, so repeated presses accumulate. Example:
        // with no override, height 1.76 and delta 0.1, the target is 1.86, clamped to the Settings
        // size range. RefreshAvatar then applies it.
        float current = LabFusion.Player.LocalAvatar.HeightOverride ?? LabFusion.Player.LocalAvatar.AvatarHeight;
        float target = Mathf.Clamp(current + delta, Settings.SizeMin, Settings.SizeMax);
        LabFusion.Player.LocalAvatar.HeightOverride = target;
        LabFusion.Player.LocalAvatar.RefreshAvatar();
        Melon<Main>.Logger.Msg("Height override set to " + target.ToString("F2") + " m (was " + current.ToString("F2") + ")");
      } catch (Exception e) {
        Melon<Main>.Logger.Error("Changing the height failed: " + e);
      }
    }

    public static void ResetHeight() {
      try {
        // Clearing the override to null lets the avatar's own height apply after the refresh.
        LabFusion.Player.LocalAvatar.HeightOverride = null;
        LabFusion.Player.LocalAvatar.RefreshAvatar();
        Melon<Main>.Logger.Msg("Height override removed.");
      } catch (Exception e) {
        Melon<Main>.Logger.Error("Resetting the height failed: " + e);
      }
    }

    public static void ResetGrips(RigManager rig) {
      try {
        if (rig == null || rig.physicsRig == null) {
          Melon<Main>.Logger.Warning("Grip reset failed: player hands are not available.");
          return;
        }
        Hand left = rig.physicsRig.leftHand;
        Hand right = rig.physicsRig.rightHand;
        // Each hand is handled separately: a missing hand is skipped while the other is still
        // released.
        if (left != null) {
          left.DetachObject();
          left.DetachIgnoreBodyJoints();
        }
        if (right != null) {
          right.DetachObject();
          right.DetachIgnoreBodyJoints();
        }
        Melon<Main>.Logger.Msg("Grip reset: released both player hands and cleared ignored body joints.");
      } catch (Exception e) {
        Melon<Main>.Logger.Error("Resetting grips failed: " + e);
      }
    }

    // Current avatar height as text, marked when an override is set; "? m" on failure.
    public static string HeightText() {
      try {
        float current = LabFusion.Player.LocalAvatar.AvatarHeight;
        // This shows AvatarHeight, not the override value, to two decimals, for example "1.76 m".
        return current.ToString("F2") + " m" + (LabFusion.Player.LocalAvatar.HeightOverride.HasValue ? "  (changed)" : "");
      } catch { return "? m"; }
    }

    /// <summary>
    /// The IDs are appended by OnSpawned and popped by DespawnLast. They are also removed whenever
    /// a Fusion despawn by this class succeeds in being requested.
    /// </summary>
    private static readonly List<ushort> _spawnedIds = new List<ushort>();
    private static readonly Dictionary<ushort, PendingNetworkDelete> _pendingNetworkDeletes = new Dictionary<ushort, PendingNetworkDelete>();
    /// <summary>
    /// These are filled by SpawnLocal's completion callback. Destroyed entries stay in the list
    /// until DespawnLast skips past them.
    /// </summary>
    private static readonly List<GameObject> _localSpawned = new List<GameObject>();

    public static void Spawn(
        string barcode,
        Vector3 position,
        Quaternion rotation,
        Vector3? launchVelocity = null,
        Action<GameObject> onComplete = null) {
      try {
        // Skip barcodes the game's asset warehouse does not have.
        if (AssetWarehouse.Instance != null &&
            !AssetWarehouse.Instance.HasCrate(new Il2CppSLZ.Marrow.Warehouse.Barcode(barcode))) {
          Melon<Main>.Logger.Warning("Game does not have spawnable: " + barcode);
          // Each early exit hands null to onComplete so the caller can stop waiting.
          if (onComplete != null) onComplete(null);
          return;
        }

        // Only Fusion-networked levels go through Fusion's network spawner;
        // otherwise the item is spawned locally.
        bool networked = false;
        try {
          networked = LabFusion.Scene.NetworkSceneManager.IsLevelNetworked;
        } catch (Exception e) {
          Melon<Main>.Logger.Warning("Could not read Fusion scene state; spawning locally: " + e.Message);
        }

        var spawnable = LabFusion.Marrow.Pool.LocalAssetSpawner.CreateSpawnable(barcode);
        if (spawnable == null) {
          Melon<Main>.Logger.Warning("Could not create spawnable: " + barcode);
          if (onComplete != null) onComplete(null);
          return;
        }

        if (!networked) {
          SpawnLocal(spawnable, barcode, position, rotation, launchVelocity, onComplete);
          return;
        }

        // The request is asynchronous. The object, its launch velocity and onComplete all arrive
        // later through OnSpawned.
        LabFusion.RPC.NetworkAssetSpawner.Spawn(
          new LabFusion.RPC.NetworkAssetSpawner.SpawnRequestInfo {
            Spawnable = spawnable,
            Position = position,
            Rotation = rotation,
            SpawnEffect = true,
            SpawnSource = LabFusion.Entities.EntitySource.Bonemenu,
            SpawnCallback = (LabFusion.RPC.NetworkAssetSpawner.SpawnCallbackInfo info) => {
              OnSpawned(info,launchVelocity,onComplete);
            }
          });
        Melon<Main>.Logger.Msg("Fusion spawn requested: " + barcode);
      } catch (Exception e) {
        Melon<Main>.Logger.Error("Spawn failed: " + e);
        if (onComplete != null) {
          // The callback gets its own try so that an exception thrown by it is logged as a warning
          // instead of escaping Spawn.
          try { onComplete(null); } catch (Exception callbackError) {
            Melon<Main>.Logger.Warning("Spawn failure callback failed: " + callbackError.Message);
          }
        }
      }
    }

    // Hands a just spawned item to the chosen hand of the player, if that hand is free.
    public static bool PutInHand(GameObject go, RigManager rig, bool left) {
      // The return value is true only after Snatch has been called. Every refusal or exception
      // returns false and leaves the item where it spawned.
      if (go == null || rig == null || rig.physicsRig == null) return false;
      Hand hand = left ? rig.physicsRig.leftHand : rig.physicsRig.rightHand;
      if (hand == null) {
        Melon<Main>.Logger.Warning("Spawn in hand: that hand is not available.");
        return false;
      }
      try {
        if (hand.HasAttachedObject()) {
          Melon<Main>.Logger.Warning("Spawn in hand: your hand is already holding something.");
          return false;
        }
        // Snatch needs a Grip on the prop; whether one is reachable directly or only on
        // a descendant differs per catalog item.
        Grip grip = go.GetComponentInParent<Grip>();
        // The child search passes true so inactive descendants are found as well.
        if (grip == null) grip = go.GetComponentInChildren<Grip>(true);
        if (grip == null) {
          Melon<Main>.Logger.Warning("Spawn in hand: this item has no Grip, so it was left by your palm.");
          return false;
        }
        grip.Snatch(hand, false);
        Melon<Main>.Logger.Msg("Spawned item handed to your " + (left ? "left" : "right") + " hand.");
        return true;
      } catch (Exception e) {
        Melon<Main>.Logger.Error("Spawn in hand failed: " + e);
        return false;
      }
    }

    private static void OnSpawned(
        LabFusion.RPC.NetworkAssetSpawner.SpawnCallbackInfo info,
        Vector3? launchVelocity,
        Action<GameObject> onComplete) {
      // The ID is recorded and the launch velocity applied only when Fusion supplies an entity.
      // onComplete still receives info.Spawned either way.
      if (info.Entity != null) {
        _spawnedIds.Add(info.Entity.ID);
        Melon<Main>.Logger.Msg("Fusion spawn completed (entity " + info.Entity.ID + ").");
        if (launchVelocity.HasValue) ApplyLaunchVelocity(info.Spawned, launchVelocity.Value);
      } else {
        Melon<Main>.Logger.Warning("Fusion spawn callback returned no network entity.");
      }
      if (onComplete != null) onComplete(info.Spawned);
    }

    private static void SpawnLocal(
        Spawnable spawnable,
        string barcode,
        Vector3 position,
        Quaternion rotation,
        Vector3? launchVelocity,
        Action<GameObject> onComplete) {
      // Plain single-player levels are not Fusion networked, so spawn through the local
      // pool and remember the clone for later despawning.
      LabFusion.Marrow.Pool.LocalAssetSpawner.Register(spawnable);
      // The clone is recorded only when the pool returns an object. onComplete gets null
      // otherwise.
      Action<Il2CppSLZ.Marrow.Pool.Poolee> done = (poolee) => {
        GameObject go = poolee != null ? poolee.gameObject : null;
        if (go != null) {
          _localSpawned.Add(go);
          if (launchVelocity.HasValue) ApplyLaunchVelocity(go, launchVelocity.Value);
          Melon<Main>.Logger.Msg("Single-player spawn completed: " + barcode);
        } else {
          Melon<Main>.Logger.Warning("Single-player spawn returned no object: " + barcode);
        }
        if (onComplete != null) onComplete(go);
      };
      LabFusion.Marrow.Pool.LocalAssetSpawner.Spawn(spawnable, position, rotation, done);
      Melon<Main>.Logger.Msg("Single-player spawn requested: " + barcode);
    }

    /// <summary>
    /// Every non-kinematic body in the hierarchy gets the same velocity. WakeUp makes sleeping
    /// bodies start moving right away.
    /// </summary>
    private static void ApplyLaunchVelocity(GameObject go, Vector3 velocity) {
      if (go == null) return;
      Rigidbody[] rigidbodies = go.GetComponentsInChildren<Rigidbody>();
      foreach (Rigidbody rigidbody in rigidbodies) {
        if (rigidbody == null || rigidbody.isKinematic) continue;
        rigidbody.velocity = velocity;
        rigidbody.WakeUp();
      }
    }

    /// <summary>
    /// A networked object that maps to no Fusion entity is skipped silently. Unlike the point
    /// delete, this path despawns without an effect and never requests ownership.
    /// </summary>
    public static void DespawnSpawnedObject(GameObject go) {
      if (go == null) return;
      bool networked = false;
      try {
        networked = LabFusion.Scene.NetworkSceneManager.IsLevelNetworked;
      } catch {}
      try {
        if (networked) {
          var marrow = go.GetComponentInParent<Il2CppSLZ.Marrow.Interaction.MarrowEntity>();
          LabFusion.Entities.NetworkEntity entity;
          if (marrow != null &&
              LabFusion.Entities.IMarrowEntityExtender.Cache.TryGet(marrow,out entity) &&
              entity != null) {
            LabFusion.RPC.NetworkAssetSpawner.Despawn(
              new LabFusion.RPC.NetworkAssetSpawner.DespawnRequestInfo {
                EntityID = entity.ID,
                DespawnEffect = false
              });
            _spawnedIds.Remove(entity.ID);
          }
        } else {
          _localSpawned.Remove(go);
          // Only the object itself is checked for a Poolee. Objects without one are destroyed
          // outright.
          var poolee = go.GetComponent<Il2CppSLZ.Marrow.Pool.Poolee>();
          if (poolee != null) Il2CppSLZ.Marrow.Pool.AssetSpawner.Despawn(poolee);
          else UnityEngine.Object.Destroy(go);
        }
      } catch (Exception e) {
        Melon<Main>.Logger.Error("Spawned object despawn failed: " + e);
      }
    }

    // Removes the prop a player is pointing at. Local clones go through the game's pooled
    // despawn path; for Fusion-networked clones ownership is requested first when needed
    // and the despawn is retried from TickPendingDeletes.
    public static bool DeletePointedObject(GameObject go) {
      if (go == null) return false;
      bool networked = false;
      try { networked = LabFusion.Scene.NetworkSceneManager.IsLevelNetworked; } catch {}
      try {
        if (networked) {
          var marrow = go.GetComponentInParent<Il2CppSLZ.Marrow.Interaction.MarrowEntity>();
          LabFusion.Entities.NetworkEntity entity;
          if (marrow == null ||
              !LabFusion.Entities.IMarrowEntityExtender.Cache.TryGet(marrow,out entity) ||
              entity == null) {
            Melon<Main>.Logger.Warning("Point delete skipped: the target is not a Fusion-synced entity.");
            return false;
          }
          // When not the owner, the method returns true to mean the delete is queued, not done.
          // Ownership is requested now, retried every 0.3 s and given up after 5 s. Re-targeting
          // the same entity replaces its queue entry.
          if (!entity.IsOwner) {
            LabFusion.Entities.NetworkEntityManager.TakeOwnership(entity);
            _pendingNetworkDeletes[entity.ID] = new PendingNetworkDelete {
              Entity = entity,
              Expires = Time.time + 5f,
              NextRequest = Time.time + 0.3f
            };
            return true;
          }
          LabFusion.RPC.NetworkAssetSpawner.Despawn(
            new LabFusion.RPC.NetworkAssetSpawner.DespawnRequestInfo {
              EntityID = entity.ID,
              DespawnEffect = true
            });
          // An entity despawned directly must not also be retried by TickPendingDeletes or popped
          // again by DespawnLast.
          _pendingNetworkDeletes.Remove(entity.ID);
          _spawnedIds.Remove(entity.ID);
          Melon<Main>.Logger.Msg("Point delete requested for Fusion entity " + entity.ID + ".");
          return true;
        }
        // The Poolee may sit on a parent of the hit collider. Targets without one are refused.
        var poolee = go.GetComponentInParent<Il2CppSLZ.Marrow.Pool.Poolee>();
        if (poolee == null) {
          Melon<Main>.Logger.Warning("Point delete skipped: aim at a spawned prop.");
          return false;
        }
        Il2CppSLZ.Marrow.Pool.AssetSpawner.Despawn(poolee);
        // The pooled clone leaves the list so that DespawnLast does not despawn it again.
        _localSpawned.Remove(poolee.gameObject);
        Melon<Main>.Logger.Msg("Point delete removed a local spawned prop.");
        return true;
      } catch (Exception e) {
        Melon<Main>.Logger.Error("Point delete failed: " + e);
        return false;
      }
    }

    public static void TickPendingDeletes() {
      if (_pendingNetworkDeletes.Count == 0) return;
      // Finished keys are gathered and removed after the loop because the dictionary cannot change
      // during enumeration. Example: queued at t=100, ownership is re-asked at t≥100.3, and the
      // entry is dropped at t≥105 if ownership never came.
      List<ushort> completed = new List<ushort>();
      foreach (KeyValuePair<ushort,PendingNetworkDelete> pair in _pendingNetworkDeletes) {
        PendingNetworkDelete pending = pair.Value;
        if (pending == null || pending.Entity == null || Time.time >= pending.Expires) {
          completed.Add(pair.Key);
          continue;
        }
        if (!pending.Entity.IsOwner) {
          if (Time.time >= pending.NextRequest) {
            try { LabFusion.Entities.NetworkEntityManager.TakeOwnership(pending.Entity); }
            catch (Exception e) { Melon<Main>.Logger.Warning("Fusion ownership request for point delete failed: " + e.Message); }
            pending.NextRequest = Time.time + 0.3f;
          }
          continue;
        }
        try {
          LabFusion.RPC.NetworkAssetSpawner.Despawn(
            new LabFusion.RPC.NetworkAssetSpawner.DespawnRequestInfo {
              EntityID = pair.Key,
              DespawnEffect = true
            });
          _spawnedIds.Remove(pair.Key);
          completed.Add(pair.Key);
        } catch (Exception e) {
          Melon<Main>.Logger.Warning("Pending Fusion prop deletion failed: " + e.Message);
          // A failed despawn is dropped instead of retried.
          completed.Add(pair.Key);
        }
      }
      foreach (ushort id in completed) _pendingNetworkDeletes.Remove(id);
    }

    /// <summary>
    /// This only forgets queued deletes; ownership already requested is not given back.
    /// </summary>
    public static void ClearPendingDeletes() { _pendingNetworkDeletes.Clear(); }

    /// <summary>
    /// Only the list matching the current mode is used, so clones from the other mode stay
    /// untouched.
    /// </summary>
    public static void DespawnLast() {
      bool networked = false;
      try {
        networked = LabFusion.Scene.NetworkSceneManager.IsLevelNetworked;
      } catch {}
      if (!networked) {
        while (_localSpawned.Count > 0) {
          GameObject go = _localSpawned[_localSpawned.Count - 1];
          _localSpawned.RemoveAt(_localSpawned.Count - 1);
          // Destroyed entries are discarded and the loop moves to the next older one. At most one
          // live object is despawned per call. Example: with [A, B, destroyed], B is despawned.
          if (go == null) continue;
          try {
            var poolee = go.GetComponent<Il2CppSLZ.Marrow.Pool.Poolee>();
            if (poolee != null) Il2CppSLZ.Marrow.Pool.AssetSpawner.Despawn(poolee);
            else UnityEngine.Object.Destroy(go);
          } catch (Exception e) {
            Melon<Main>.Logger.Error("Local despawn failed: " + e);
          }
          return;
        }
        Melon<Main>.Logger.Msg("Nothing to despawn.");
        return;
      }
      if (_spawnedIds.Count == 0) {
        Melon<Main>.Logger.Msg("Nothing to despawn.");
        return;
      }
      ushort id = _spawnedIds[_spawnedIds.Count - 1];
      // The ID is popped before the request, so a failed despawn is not retried by the next call.
      _spawnedIds.RemoveAt(_spawnedIds.Count - 1);
      try {
        LabFusion.RPC.NetworkAssetSpawner.Despawn(
          new LabFusion.RPC.NetworkAssetSpawner.DespawnRequestInfo {
            EntityID = id,
            DespawnEffect = true
          });
      } catch (Exception e) {
        Melon<Main>.Logger.Error("Despawn failed: " + e);
      }
    }
  }
}
