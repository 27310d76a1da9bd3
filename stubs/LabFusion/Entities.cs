// Stands in for LabFusion (a library plus a game's server) so BoneMenu builds and runs outside the game.
using System;
using System.Collections.Generic;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Interaction;
using Il2CppSLZ.Marrow.PuppetMasta;
using LabFusion.Data;
using LabFusion.Entities;
using LabFusion.Network;
using LabFusion.Network.Serialization;
using LabFusion.Player;
using LabFusion.Utilities;
using UnityEngine;

namespace LabFusion.Entities
{
    public enum EntitySource
    {
        None,
        Scene,
        Player,
        Bonemenu,
    }

    public class RigRefs
    {
        private readonly bool _hasRig;

        public RigRefs(RigManager rigManager, Transform head = null)
        {
            RigManager = rigManager;
            _hasRig = rigManager is not null;
            Head = head != null ? head : rigManager != null && rigManager.physicsRig != null ? rigManager.physicsRig.m_head : null;
        }

        public RigManager RigManager { get; }
        public Transform Head { get; }
        public bool IsValid => _hasRig ? RigManager != null : Head != null;

        public InventorySlotReceiver[] RigSlots
        {
            get
            {
                var slots = new List<InventorySlotReceiver>();
                var inventory = RigManager != null ? RigManager.inventory : null;
                if (inventory != null && inventory.bodySlots != null)
                {
                    foreach (var slot in inventory.bodySlots)
                    {
                        if (slot != null && slot.inventorySlotReceiver != null)
                        {
                            slots.Add(slot.inventorySlotReceiver);
                        }
                    }
                }
                return slots.ToArray();
            }
        }
    }

    public class NetworkPlayer
    {
        public static readonly HashSet<NetworkPlayer> Players = new HashSet<NetworkPlayer>();

        private readonly RigRefs _rigRefs;

        internal NetworkPlayer(PlayerID playerId, string username, RigRefs rigRefs)
        {
            PlayerID = playerId;
            Username = username;
            _rigRefs = rigRefs;
        }

        public PlayerID PlayerID { get; }
        public string Username { get; }
        public RigRefs RigRefs => PlayerID.IsMe ? RigData.Refs : _rigRefs;
        public bool HasRig => RigRefs != null && RigRefs.IsValid;
    }

    public interface IEntityExtender
    {
        NetworkEntity NetworkEntity { get; }
    }

    public interface IMarrowEntityExtender : IEntityExtender
    {
        public static readonly FusionComponentCache<MarrowEntity, NetworkEntity> Cache = new FusionComponentCache<MarrowEntity, NetworkEntity>();
    }

    public abstract class EntityComponentExtender<TComponent> : IEntityExtender where TComponent : Component
    {
        public NetworkEntity NetworkEntity { get; private set; }
        public TComponent Component { get; private set; }

        internal void Bind(NetworkEntity entity, TComponent component)
        {
            NetworkEntity = entity;
            Component = component;
            entity.Extenders.Add(this);
        }
    }

    public sealed class NetworkEntity
    {
        internal readonly List<IEntityExtender> Extenders = new List<IEntityExtender>();
        internal MarrowEntity Marrow;
        internal float? GrantAt;
        private PlayerID _owner;

        internal NetworkEntity(ushort id, PlayerID owner)
        {
            ID = id;
            _owner = owner;
        }

        public ushort ID { get; }

        public PlayerID OwnerID
        {
            get
            {
                // In this stub, a pending grant takes effect lazily: the first read of OwnerID at
                // or after GrantAt makes the local player the owner. In LabFusion, the owner
                // changes only when the server's ownership message arrives.
                if (GrantAt <= Time.time)
                {
                    SetOwner(PlayerIDManager.LocalID);
                }
                return _owner;
            }
        }

        public bool HasOwner => OwnerID != null;
        public bool IsOwner => OwnerID != null && OwnerID.IsMe;

        public TExtender GetExtender<TExtender>() where TExtender : IEntityExtender
        {
            foreach (var extender in Extenders)
            {
                if (extender is TExtender match)
                {
                    return match;
                }
            }
            return default;
        }

        internal void SetOwner(PlayerID owner)
        {
            _owner = owner;
            GrantAt = null;
        }
    }

    public struct NetworkEntityReference : INetSerializable
    {
        public ushort ID;

        public NetworkEntityReference(NetworkEntity entity)
        {
            ID = entity != null ? entity.ID : (ushort)0;
        }

        public int? GetSize() => sizeof(ushort);

        public void Serialize(INetSerializer serializer) => serializer.SerializeValue(ref ID);

        public bool TryGetEntity(out NetworkEntity entity) => NetworkEntityManager.Entities.TryGetValue(ID, out entity);
    }

    public static class NetworkEntityManager
    {
        internal static readonly Dictionary<ushort, NetworkEntity> Entities = new Dictionary<ushort, NetworkEntity>();
        private static ushort _lastId;

        public static void TakeOwnership(NetworkEntity entity)
        {
            if (entity == null || !NetworkInfo.HasServer || entity.IsOwner)
            {
                return;
            }
            StandInLobby.Sent.Add(new SentMessage { Kind = "Ownership", Route = new MessageRoute(RelayType.ToServer, NetworkChannel.Reliable), EntityID = entity.ID });
            // The stub records the request and answers it itself after OwnershipDelay seconds, or
            // never when RefuseOwnership is set. A repeated request while one is pending keeps the
            // first grant time; for example, a request at t = 1.0 with the 0.2 delay grants
            // ownership on the first OwnerID read at t ≥ 1.2.
            if (!StandInLobby.RefuseOwnership && entity.GrantAt == null)
            {
                entity.GrantAt = Time.time + StandInLobby.OwnershipDelay;
            }
        }

        internal static NetworkEntity Register(GameObject go, PlayerID owner)
        {
            var entity = new NetworkEntity(++_lastId, owner);
            Entities[entity.ID] = entity;
            entity.Marrow = go.GetComponentInParent<MarrowEntity>() ?? go.GetComponentInChildren<MarrowEntity>(true);
            if (entity.Marrow != null)
            {
                IMarrowEntityExtender.Cache.Add(entity.Marrow, entity);
            }
            var puppet = go.GetComponentInChildren<PuppetMaster>(true) ?? go.GetComponentInParent<PuppetMaster>();
            if (puppet != null)
            {
                new LabFusion.Marrow.Extenders.PuppetMasterExtender().Bind(entity, puppet);
                LabFusion.Marrow.Extenders.PuppetMasterExtender.Cache.Add(puppet, entity);
            }
            return entity;
        }

        internal static void Unregister(NetworkEntity entity)
        {
            Entities.Remove(entity.ID);
            IMarrowEntityExtender.Cache.Remove(entity.Marrow);
            var puppet = entity.GetExtender<LabFusion.Marrow.Extenders.PuppetMasterExtender>();
            if (puppet != null)
            {
                LabFusion.Marrow.Extenders.PuppetMasterExtender.Cache.Remove(puppet.Component);
            }
        }
    }
}

namespace LabFusion.Marrow.Extenders
{
    public class PuppetMasterExtender : EntityComponentExtender<PuppetMaster>
    {
        public static readonly FusionComponentCache<PuppetMaster, NetworkEntity> Cache = new FusionComponentCache<PuppetMaster, NetworkEntity>();
    }
}

namespace LabFusion.Utilities
{
    public class FusionComponentCache<TSource, TComponent> where TSource : UnityEngine.Object
    {
        private readonly Dictionary<TSource, TComponent> _map = new Dictionary<TSource, TComponent>();

        public bool TryGet(TSource source, out TComponent component)
        {
            component = default;
            return source != null && _map.TryGetValue(source, out component);
        }

        public void Add(TSource source, TComponent component) => _map[source] = component;

        public void Remove(TSource source)
        {
            if (source is not null)
            {
                _map.Remove(source);
            }
        }
    }
}
