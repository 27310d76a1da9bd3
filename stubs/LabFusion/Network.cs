// Stands in for LabFusion (a library plus a game's server) so BoneMenu builds and runs outside the game.
using System;
using LabFusion.Network.Serialization;
using LabFusion.Player;
using LabFusion.SDK.Modules;

namespace LabFusion.Network
{
    public static class NetworkInfo
    {
        public static bool HasServer
        {
            get
            {
                // Reading HasServer in this stub also ends any knockout that is due, a side effect
                // that LabFusion's connection check lacks.
                LocalRagdoll.Poll();
                return StandInLobby.IsOpen;
            }
        }
    }

    public enum RelayType : byte
    {
        None,
        ToServer,
        ToClients,
        ToOtherClients,
        ToTarget,
        ToTargets,
    }

    public enum NetworkChannel : byte
    {
        Reliable,
        Unreliable,
    }

    public enum ExpectedReceiverType
    {
        Both,
        ServerOnly,
        ClientsOnly,
    }

    public struct MessageRoute
    {
        public RelayType Type;
        public NetworkChannel Channel;
        public byte? Target;

        public MessageRoute(RelayType type, NetworkChannel channel)
        {
            Type = type;
            Channel = channel;
            Target = null;
        }

        public MessageRoute(byte target, NetworkChannel channel)
        {
            Type = RelayType.ToTarget;
            Channel = channel;
            Target = target;
        }
    }

    public struct ReceivedMessage
    {
        public byte[] Bytes { get; init; }
        public byte? Sender { get; init; }
        public MessageRoute Route { get; init; }
        public bool IsServerHandled { get; init; }

        public T ReadData<T>() where T : INetSerializable, new()
        {
            var data = new T();
            data.Serialize(new NetReader(Bytes));
            return data;
        }
    }

    public abstract class MessageHandler
    {
        public virtual ExpectedReceiverType ExpectedReceiver => ExpectedReceiverType.Both;

        public virtual void Handle(ReceivedMessage received)
        {
            bool server = received.IsServerHandled;
            if (ExpectedReceiver == ExpectedReceiverType.ServerOnly && !server || ExpectedReceiver == ExpectedReceiverType.ClientsOnly && server)
            {
                return;
            }
            OnHandleMessage(received);
        }

        protected virtual void OnHandleMessage(ReceivedMessage received)
        {
        }
    }

    public static class MessageRelay
    {
        public static void RelayModule<TMessage, TData>(TData data, MessageRoute route) where TMessage : ModuleMessageHandler where TData : INetSerializable
        {
            if (!NetworkInfo.HasServer)
            {
                return;
            }
            if (!ModuleMessageManager.Handlers.TryGetValue(typeof(TMessage), out var handler))
            {
                throw new InvalidOperationException(typeof(TMessage).Name + " is not a registered module message.");
            }
            // Nothing goes over a network in this stub. The message is recorded in
            // StandInLobby.Sent and is handed straight to the local handler only when its route
            // would reach this player: ToClients always does, ToServer only when hosting, and
            // ToTarget only when the target is the local ID. ToOtherClients and ToTargets never
            // loop back.
            byte[] bytes = NetWriter.Write(data);
            StandInLobby.Sent.Add(new SentMessage { Kind = "Module", Handler = typeof(TMessage), Route = route, Bytes = bytes });
            byte me = PlayerIDManager.LocalID.SmallID;
            bool toMe = route.Type switch
            {
                RelayType.ToClients => true,
                RelayType.ToServer => StandInLobby.IsHost,
                RelayType.ToTarget => route.Target == me,
                _ => false,
            };
            if (toMe)
            {
                handler.Handle(new ReceivedMessage { Bytes = bytes, Sender = me, Route = route, IsServerHandled = route.Type == RelayType.ToServer });
            }
        }
    }
}
