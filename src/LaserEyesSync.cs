/*
 * Shares laser-eye beams between players: the shooter broadcasts a target byte and the beam
 * endpoint as three floats to all other clients on the reliable channel. Each receiver looks up
 * the sending player by small ID, checks that the player's rig and head are valid, and spawns a
 * local beam from that head to the endpoint. A near-zero endpoint is replaced with a point
 * straight ahead at the configured range. Errors are logged and never rethrown.
 */
using LabFusion.Data;
using LabFusion.Entities;
using LabFusion.Network;
using LabFusion.Player;
using LabFusion.RPC;
using UnityEngine;
using MelonLoader;

namespace BoneMenu
{
    // Multiplayer relay/render path for laser eyes. The originating client sends only the beam endpoint.
    // Receiving clients draw the beam from that player's synced head anchor; they never re-raycast or damage NPCs.
    internal static class LaserEyesSync
    {
        public static void Broadcast(byte target, Vector3 targetPoint)
        {
            try
            {
                // Without a server the beam stays local and nothing is sent.
                if (!NetworkInfo.HasServer) return;
                MessageRelay.RelayModule<LaserEyesMessage, LaserEyesData>(
                    new LaserEyesData { Target = target, X = targetPoint.x, Y = targetPoint.y, Z = targetPoint.z },
                    new MessageRoute(RelayType.ToOtherClients, NetworkChannel.Reliable));
            }
            catch (System.Exception ex) { Melon<Main>.Logger.Warning("Laser eyes sync send failed: " + ex.Message); }
        }

        public static void Receive(byte sender, LaserEyesData data)
        {
            try
            {
                // A sender with no matching player or no valid rig head is ignored, so no beam is
                // drawn.
                var player = FindPlayer(sender);
                if (player == null || !player.HasRig || player.RigRefs == null || !player.RigRefs.IsValid ||
                    player.RigRefs.Head == null)
                    return;

                Transform head = player.RigRefs.Head;
                Vector3 point = new Vector3(data.X, data.Y, data.Z);
                // An endpoint within about 0.03 units of the world origin (sqrMagnitude below
                // 0.001) counts as no endpoint; for example (0.01, 0.01, 0.01) has sqrMagnitude
                // 0.0003, so the beam runs along head.forward for Settings.LaserEyesRange instead.
                if (point.sqrMagnitude < 0.001f) point = head.position + head.forward * Settings.LaserEyesRange;
                LaserEyesBeams.Spawn(head, point);
            }
            catch (System.Exception ex) { Melon<Main>.Logger.Warning("Laser eyes sync receive failed: " + ex.Message); }
        }

        /// <summary>
        /// Linear scan that returns the first player whose SmallID matches; any exception during
        /// the scan is swallowed and the method returns null.
        /// </summary>
        private static NetworkPlayer FindPlayer(byte sender)
        {
            try
            {
                foreach (var player in NetworkPlayer.Players)
                {
                    if (player == null || player.PlayerID == null || player.PlayerID.SmallID != sender) continue;
                    return player;
                }
            }
            catch { }
            return null;
        }
    }
}
