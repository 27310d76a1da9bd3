// Stands in for LabFusion (a library plus a game's server) so BoneMenu builds and runs outside the game.
using System;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Combat;
using Il2CppSLZ.Marrow.Data;
using Il2CppSLZ.Marrow.Pool;
using Il2CppSLZ.Marrow.Warehouse;
using LabFusion.Entities;
using LabFusion.Network;
using LabFusion.Player;
using UnityEngine;

namespace LabFusion.RPC
{
    public static class NetworkAssetSpawner
    {
        public struct SpawnRequestInfo
        {
            public Spawnable Spawnable;
            public Vector3 Position;
            public Quaternion Rotation;
            public bool SpawnEffect;
            public EntitySource SpawnSource;
            public Action<SpawnCallbackInfo> SpawnCallback;
        }

        public struct SpawnCallbackInfo
        {
            public NetworkEntity Entity;
            public GameObject Spawned;
        }

        public struct DespawnRequestInfo
        {
            public ushort EntityID;
            public bool DespawnEffect;
        }

        public static void Spawn(SpawnRequestInfo info)
        {
            string barcode = info.Spawnable?.crateRef?.Barcode?.ID;
            var sent = new SentMessage { Kind = "Spawn", Route = new MessageRoute(RelayType.ToServer, NetworkChannel.Reliable), Barcode = barcode };
            StandInLobby.Sent.Add(sent);
            AssetSpawner.Register(info.Spawnable);
            // The stub spawns the asset locally at once and makes the local player the entity's
            // owner. In LabFusion, the server spawns it and assigns the ID. The recorded Spawn
            // message gets its EntityID only when this callback runs.
            AssetSpawner.Spawn(info.Spawnable, info.Position, info.Rotation, spawnCallback: go =>
            {
                var entity = NetworkEntityManager.Register(go, PlayerIDManager.LocalID);
                sent.EntityID = entity.ID;
                info.SpawnCallback?.Invoke(new SpawnCallbackInfo { Entity = entity, Spawned = go });
            });
        }

        public static void Despawn(DespawnRequestInfo info)
        {
            StandInLobby.Sent.Add(new SentMessage { Kind = "Despawn", Route = new MessageRoute(RelayType.ToServer, NetworkChannel.Reliable), EntityID = info.EntityID });
            // The stub despawns locally right after recording the request, and an ID that was
            // never registered only leaves the message behind.
            if (!NetworkEntityManager.Entities.TryGetValue(info.EntityID, out var entity))
            {
                return;
            }
            NetworkEntityManager.Unregister(entity);
            var poolee = entity.Marrow != null ? entity.Marrow.GetComponentInParent<Poolee>() : null;
            if (poolee != null)
            {
                AssetSpawner.Despawn(poolee);
            }
            else if (entity.Marrow != null)
            {
                UnityEngine.Object.Destroy(entity.Marrow.gameObject);
            }
        }
    }
}

namespace LabFusion.Marrow.Pool
{
    public static class LocalAssetSpawner
    {
        public static Spawnable CreateSpawnable(string barcode) => new Spawnable { crateRef = new SpawnableCrateReference(barcode) };

        public static void Register(Spawnable spawnable) => AssetSpawner.Register(spawnable);

        public static void Spawn(Spawnable spawnable, Vector3 position, Quaternion rotation, Action<Poolee> callback)
        {
            AssetSpawner.Spawn(spawnable, position, rotation, spawnCallback: go =>
            {
                var poolee = go != null ? go.GetComponent<Poolee>() : null;
                if (poolee != null)
                {
                    callback?.Invoke(poolee);
                }
            });
        }
    }
}

namespace LabFusion.Scene
{
    public static class NetworkSceneManager
    {
        public static bool IsLevelNetworked => NetworkInfo.HasServer && StandInLobby.LevelNetworked;
    }
}

namespace LabFusion.Senders
{
    public static class PlayerSender
    {
        public static void SendPlayerDamage(byte target, Attack attack, PlayerDamageReceiver.BodyPart part)
        {
            if (NetworkInfo.HasServer)
            {
                // In this stub the damage is only recorded in StandInLobby.Sent and never reaches
                // the target player.
                StandInLobby.Sent.Add(new SentMessage { Kind = "PlayerDamage", Route = new MessageRoute(target, NetworkChannel.Reliable), Attack = attack, Part = part });
            }
        }
    }
}

namespace LabFusion.Data
{
    public static class RigData
    {
        private static RigRefs _refs;

        public static bool HasPlayer => Refs != null;

        public static RigRefs Refs
        {
            get
            {
                LocalRagdoll.Poll();
                if (_refs == null || !_refs.IsValid)
                {
                    _refs = null;
                    foreach (var rig in UnityEngine.Object.FindObjectsOfType<RigManager>())
                    {
                        if (!StandInLobby.IsRemoteRig(rig))
                        {
                            _refs = new RigRefs(rig);
                            break;
                        }
                    }
                }
                return _refs;
            }
        }
    }
}

namespace LabFusion
{
    /// <summary>
    /// Empty in this stub; LabFusion's FusionMod is its MelonLoader mod class.
    /// </summary>
    public static class FusionMod
    {
    }
}

namespace LabFusion.Extensions
{
    /// <summary>
    /// Empty in this stub; LabFusion's FusionExtensions carries its extension methods.
    /// </summary>
    public static class FusionExtensions
    {
    }
}
