/*
 * Lets a client that does not own a networked NPC ask that NPC's owner to kill its puppet.
 * RequestKill sends the request only when a server is running and another client owns the entity,
 * routing it to the owner's small ID on the reliable channel. On receipt, the handler resolves the
 * entity reference and calls Kill only if this client owns the entity and its PuppetMaster is
 * still alive. Failures on either side are logged as warnings and not rethrown.
 */
using LabFusion.Data;
using LabFusion.Entities;
using LabFusion.Marrow.Extenders;
using LabFusion.Network;
using LabFusion.Network.Serialization;
using LabFusion.RPC;
using LabFusion.SDK.Modules;
using LabFusion.Utilities;
using Il2CppSLZ.Marrow.PuppetMasta;
using MelonLoader;

namespace BoneMenu
{
    /// <summary>Tiny relay request: "if you own this NPC entity, mark its puppet dead".</summary>
    public sealed class LaserEyesNpcKillData : INetSerializable
    {
        /// <summary>
        /// The entity reference is the only payload; Serialize passes it by ref to SerializeValue,
        /// so the one method covers both writing and reading.
        /// </summary>
        public NetworkEntityReference Entity;
        public int? GetSize() => sizeof(byte) * 2;
        public void Serialize(INetSerializer serializer) => serializer.SerializeValue(ref Entity);
    }

    public class LaserEyesNpcKillMessage : ModuleMessageHandler
    {
        /// <summary>
        /// Both lets the handler run whether the relay lands on the server or on a client.
        /// </summary>
        public override ExpectedReceiverType ExpectedReceiver => ExpectedReceiverType.Both;

        protected override void OnHandleMessage(ReceivedMessage received)
        {
            try
            {
                var data = received.ReadData<LaserEyesNpcKillData>();
                if (data == null) return;
                // Ownership is checked again here because only the owner may change the puppet's
                // state; a receiver that does not own the entity drops the request.
                if (!data.Entity.TryGetEntity(out var entity) || entity == null || !entity.IsOwner) return;
                var extender = entity.GetExtender<PuppetMasterExtender>();
                var master = extender != null ? extender.Component : null;
                // An already dead puppet is left alone, so duplicate requests for the same NPC
                // call Kill at most once.
                if (master == null || master.isDead) return;
                master.Kill();
            }
            catch (System.Exception ex) { Melon<Main>.Logger.Warning("Laser eyes: NPC kill relay failed: " + ex.Message); }
        }
    }

    internal static class LaserEyesNpcSync
    {
        public static void RequestKill(NetworkEntity entity)
        {
            try
            {
                // Nothing is sent when offline, for a null or unowned entity, or when the local
                // client already owns it.
                if (!NetworkInfo.HasServer || entity == null || !entity.HasOwner || entity.IsOwner) return;
                // The route targets only the owning player's SmallID rather than every client.
                MessageRelay.RelayModule<LaserEyesNpcKillMessage, LaserEyesNpcKillData>(
                    new LaserEyesNpcKillData { Entity = new NetworkEntityReference(entity) },
                    new MessageRoute(entity.OwnerID.SmallID, NetworkChannel.Reliable));
            }
            catch (System.Exception ex) { Melon<Main>.Logger.Warning("Laser eyes: NPC kill request failed: " + ex.Message); }
        }
    }
}
