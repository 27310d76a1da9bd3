// Stands in for LabFusion (a library plus a game's server) so BoneMenu builds and runs outside the game.
using System;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Warehouse;
using LabFusion.Data;
using LabFusion.Entities;
using LabFusion.Network;
using LabFusion.SDK.Metadata;
using UnityEngine;

namespace LabFusion.Player
{
    public class PlayerMetadata
    {
        public NetworkMetadata Metadata { get; } = new NetworkMetadata();
    }

    public class PlayerID
    {
        public PlayerID(byte smallId)
        {
            SmallID = smallId;
        }

        public byte SmallID { get; }
        public PlayerMetadata Metadata { get; } = new PlayerMetadata();
        public bool IsValid { get; internal set; } = true;
        public bool IsMe => ReferenceEquals(this, PlayerIDManager.LocalID);
    }

    public static class PlayerIDManager
    {
        public static PlayerID LocalID { get; internal set; }
    }

    public static class NetworkCombatManager
    {
        public static bool CanAttack(NetworkPlayer player)
        {
            return NetworkInfo.HasServer && StandInLobby.FriendlyFire && player != null && player.PlayerID != null && !player.PlayerID.IsMe;
        }
    }

    public static class LocalAvatar
    {
        private static Il2CppSLZ.VRMK.Avatar _avatar;
        private static string _avatarBarcode;
        private static float _baseHeight;

        public static string AvatarOverride { get; set; }
        public static float? HeightOverride { get; set; }

        public static string AvatarBarcode => Rig?.AvatarCrate?.Barcode?.ID;

        public static float AvatarHeight => Rig != null && Rig.avatar != null ? Rig.avatar.height : 0f;

        private static RigManager Rig => RigData.HasPlayer ? RigData.Refs.RigManager : null;

        public static void SwapAvatarCrate(string barcode)
        {
            if (Rig == null)
            {
                throw new InvalidOperationException("No local rig to swap the avatar of.");
            }
            Rig.SwapAvatarCrate(new Barcode(barcode), true, ok =>
            {
                if (ok)
                {
                    RefreshAvatar();
                }
            });
        }

        public static void RefreshAvatar()
        {
            var avatar = Rig != null ? Rig.avatar : null;
            if (avatar == null)
            {
                return;
            }
            if (avatar != _avatar || AvatarBarcode != _avatarBarcode)
            {
                _avatar = avatar;
                _avatarBarcode = AvatarBarcode;
                _baseHeight = avatar.height;
            }
            avatar.height = HeightOverride ?? _baseHeight;
        }
    }

    public static class LocalRagdoll
    {
        private static float? _until;

        public static bool KnockedOut
        {
            get
            {
                Poll();
                return _until.HasValue;
            }
        }

        /// <summary>
        /// The blind argument is ignored in this stub, whereas LabFusion also blinds the local
        /// player during the knockout when it is set.
        /// </summary>
        public static void Knockout(float length, bool blind)
        {
            ToggleRagdoll(true);
            _until = Time.time + length;
        }

        public static void ToggleRagdoll(bool isRagdolled)
        {
            _until = null;
            var physicsRig = RigData.HasPlayer ? RigData.Refs.RigManager.physicsRig : null;
            if (physicsRig == null)
            {
                throw new InvalidOperationException("No local rig to ragdoll.");
            }
            if (isRagdolled)
            {
                physicsRig.RagdollRig();
            }
            else
            {
                physicsRig.UnRagdollRig();
            }
        }

        /// <summary>
        /// The stub has no timer of its own. A knockout ends on the first read of KnockedOut,
        /// NetworkInfo.HasServer or RigData.Refs at or after its end time, and that read unragdolls
        /// the rig; for example, a 3 s knockout at t = 10 ends on the first such read at t ≥ 13.
        /// </summary>
        internal static void Poll()
        {
            if (_until <= Time.time)
            {
                _until = null;
                var refs = RigData.Refs;
                if (refs != null && refs.RigManager.physicsRig != null)
                {
                    refs.RigManager.physicsRig.UnRagdollRig();
                }
            }
        }
    }
}
