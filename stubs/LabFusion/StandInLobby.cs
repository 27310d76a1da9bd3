// Stands in for LabFusion (a library plus a game's server) so BoneMenu builds and runs outside the game.
using System;
using System.Collections.Generic;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Combat;
using LabFusion.Entities;
using LabFusion.Network.Serialization;
using LabFusion.Player;
using LabFusion.SDK.Modules;
using UnityEngine;

namespace LabFusion.Network
{
    public sealed class SentMessage
    {
        public string Kind;
        public Type Handler;
        public MessageRoute Route;
        public byte[] Bytes;
        public ushort EntityID;
        public string Barcode;
        public Attack Attack;
        public PlayerDamageReceiver.BodyPart Part;

        public T Read<T>() where T : INetSerializable, new() => new ReceivedMessage { Bytes = Bytes }.ReadData<T>();
    }

    public static class StandInLobby
    {
        public static readonly List<SentMessage> Sent = new List<SentMessage>();

        public static bool IsOpen { get; private set; }
        public static bool IsHost { get; set; }
        public static bool LevelNetworked { get; set; }
        public static bool FriendlyFire { get; set; } = true;
        public static float OwnershipDelay { get; set; } = 0.2f;
        public static bool RefuseOwnership { get; set; }

        public static NetworkPlayer Open(byte localSmallId = 0, string localUsername = "Local", bool isHost = true, bool levelNetworked = true)
        {
            Close();
            Sent.Clear();
            IsOpen = true;
            IsHost = isHost;
            LevelNetworked = levelNetworked;
            PlayerIDManager.LocalID = new PlayerID(localSmallId);
            var local = new NetworkPlayer(PlayerIDManager.LocalID, localUsername, null);
            NetworkPlayer.Players.Add(local);
            return local;
        }

        public static void Close()
        {
            foreach (var player in NetworkPlayer.Players)
            {
                player.PlayerID.IsValid = false;
            }
            NetworkPlayer.Players.Clear();
            foreach (var entity in new List<NetworkEntity>(NetworkEntityManager.Entities.Values))
            {
                NetworkEntityManager.Unregister(entity);
            }
            PlayerIDManager.LocalID = null;
            IsOpen = false;
        }

        public static NetworkPlayer AddRemotePlayer(byte smallId, string username, RigManager rigManager = null, Transform head = null)
        {
            RequireOpen();
            RemovePlayer(smallId);
            var player = new NetworkPlayer(new PlayerID(smallId), username, new RigRefs(rigManager, head));
            NetworkPlayer.Players.Add(player);
            return player;
        }

        public static void RemovePlayer(byte smallId)
        {
            var player = Find(smallId);
            if (player != null && !player.PlayerID.IsMe)
            {
                player.PlayerID.IsValid = false;
                NetworkPlayer.Players.Remove(player);
            }
        }

        public static NetworkPlayer Find(byte smallId)
        {
            foreach (var player in NetworkPlayer.Players)
            {
                if (player.PlayerID.SmallID == smallId)
                {
                    return player;
                }
            }
            return null;
        }

        /// <summary>
        /// Deliver imitates a message arriving from another player. It skips any network and calls
        /// the registered handler directly, returning false when that handler type was never
        /// registered. IsServerHandled is true only when this side hosts and the route is ToServer.
        /// </summary>
        public static bool Deliver<THandler>(byte senderSmallId, INetSerializable data, RelayType routeType = RelayType.ToOtherClients) where THandler : ModuleMessageHandler
        {
            RequireOpen();
            if (!ModuleMessageManager.Handlers.TryGetValue(typeof(THandler), out var handler))
            {
                return false;
            }
            var route = routeType == RelayType.ToTarget ? new MessageRoute(PlayerIDManager.LocalID.SmallID, NetworkChannel.Reliable) : new MessageRoute(routeType, NetworkChannel.Reliable);
            handler.Handle(new ReceivedMessage { Bytes = NetWriter.Write(data), Sender = senderSmallId, Route = route, IsServerHandled = IsHost && routeType == RelayType.ToServer });
            return true;
        }

        public static NetworkEntity RegisterEntity(GameObject go, byte ownerSmallId)
        {
            RequireOpen();
            var owner = Find(ownerSmallId) ?? throw new ArgumentException("No player " + ownerSmallId + " in the lobby.");
            return NetworkEntityManager.Register(go, owner.PlayerID);
        }

        public static void SetOwner(NetworkEntity entity, byte ownerSmallId) => entity.SetOwner(Find(ownerSmallId)?.PlayerID);

        internal static bool IsRemoteRig(RigManager rigManager)
        {
            foreach (var player in NetworkPlayer.Players)
            {
                if (!player.PlayerID.IsMe && player.RigRefs != null && player.RigRefs.RigManager == rigManager)
                {
                    return true;
                }
            }
            return false;
        }

        private static void RequireOpen()
        {
            if (!IsOpen)
            {
                throw new InvalidOperationException("Open the stand-in lobby first.");
            }
        }
    }
}
