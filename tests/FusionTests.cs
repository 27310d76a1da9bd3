/*
 * Tests the mod's LabFusion integration: the assembly-resolve version guard, laser-eyes hits and
 * beams relayed between players, presence markers in player metadata, and networked spawn, point
 * delete and undo. Each test runs inside Sandbox.Run and calls Game.Start. Most then open a
 * StandInLobby with local ID 0 and add remote players, some with rigs and some without. Input is
 * driven frame by frame through the controllers and Game.Frames. Results are read back from
 * StandInLobby.Sent, objects in the scene and logged lines. Fire, PressB and ForeignProp hold the
 * input timings and entity setup that several tests share.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.AI;
using Il2CppSLZ.Marrow.StandIn;
using LabFusion.Entities;
using LabFusion.Network;
using LabFusion.Network.Serialization;
using LabFusion.Player;
using LabFusion.SDK.Modules;
using MelonLoader;
using UnityEngine;
using Xunit;

namespace BoneMenu.Tests
{
    public class FusionTests
    {
        /// <summary>
        /// Metadata key the mod publishes for the local player and reads from others; the value "1"
        /// marks a player, and a removed key reads back as null through Metadata.
        /// </summary>
        private const string Marker = "telvania.presence";
        /// <summary>
        /// Barcode used by both the menu spawn and ForeignProp; a networked spawn must carry
        /// exactly this string as its Barcode.
        /// </summary>
        private const string Melon = "SLZ.BONELAB.Content.Spawnable.Watermelon";

        // Both triggers pulled for two frames, then released past the 0.85 s fire cooldown.
        private static void Fire()
        {
            GameHost.LeftController.trigger = GameHost.RightController.trigger = 1f;
            Game.Frames(2);
            GameHost.LeftController.trigger = GameHost.RightController.trigger = 0f;
            // The long release matters because some tests call Fire more than once, and each shot
            // must find the ability ready again.
            Game.Frames(45);
        }

        // The handler this start of the mod hooked into the AppDomain's AssemblyResolve, raised
        // with a request as a failed load raises it.
        private static Assembly Resolve(string name)
        {
            // The delegate list behind AppDomain.AssemblyResolve lives in this private static
            // field of AssemblyLoadContext, so it is read by reflection and its handlers are
            // invoked directly.
            var all = (ResolveEventHandler)typeof(AssemblyLoadContext).GetField("AssemblyResolve", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            // Only handlers declared on Main are kept, so other subscribers cannot answer.
            // Assert.Single fails if the mod registered none or registered twice.
            var mine = all.GetInvocationList().Where(d => d.Method.DeclaringType == typeof(Main)).Cast<ResolveEventHandler>();
            // The handler's return value is the result: a loaded Assembly when it redirects, or
            // null when it declines.
            return Assert.Single(mine)(AppDomain.CurrentDomain, new ResolveEventArgs(name));
        }

        /// <summary>
        /// Each drawn beam is found by its renderer named "CoreLeft", so the array length is the
        /// number of live beams.
        /// </summary>
        private static LineRenderer[] Beams() => UnityEngine.Object.FindObjectsOfType<LineRenderer>().Where(l => l.name == "CoreLeft").ToArray();

        /// <summary>
        /// Counts the sent messages of one kind for one entity; the point-delete tests use it to
        /// tally ownership requests and despawns.
        /// </summary>
        private static int Count(string kind, ushort id) => StandInLobby.Sent.Count(m => m.Kind == kind && m.EntityID == id);

        // A prop spawned on another machine: a pooled clone 1.5 m along the right palm's ray,
        // registered as that player's entity.
        private static NetworkEntity ForeignProp(byte owner, out GameObject prop)
        {
            Transform palm = GameHost.RightHand.palmPositionTransform;
            GameObject spawned = null;
            // The prop sits 1.5 m along the palm's forward ray so that the point-delete ray cast
            // by PressB hits it.
            var spawnable = LabFusion.Marrow.Pool.LocalAssetSpawner.CreateSpawnable(Melon);
            LabFusion.Marrow.Pool.LocalAssetSpawner.Register(spawnable);
            LabFusion.Marrow.Pool.LocalAssetSpawner.Spawn(spawnable, palm.position + palm.forward * 1.5f, Quaternion.identity, p => spawned = p.gameObject);
            // prop is only set if the spawner invokes its callback before Spawn returns; otherwise
            // spawned is still null here.
            prop = spawned;
            return StandInLobby.RegisterEntity(spawned, owner);
        }

        /// <summary>
        /// One frame of B starts a point delete, and the "after" frames let its ownership requests
        /// and despawn run to completion.
        /// </summary>
        private static void PressB(int after)
        {
            GameHost.RightController.bButton = true;
            Game.Frames(1);
            GameHost.RightController.bButton = false;
            Game.Frames(after);
        }

        private static string Metadata(PlayerID id) => id.Metadata.Metadata.TryGetMetadata(Marker, out string v) ? v : null;

        [Fact]
        public void FusionRequestsResolveOnlyForTheSupportedLine()
        {
            Sandbox.Run(() =>
            {
                Game.Start();
                Assembly hit = Resolve("LabFusion, Version=1.14.3.0, Culture=neutral, PublicKeyToken=null");
                Assert.Contains(hit, AppDomain.CurrentDomain.GetAssemblies());
                Assert.Equal("LabFusion, Version=1.14.0.0, Culture=neutral, PublicKeyToken=null", hit.FullName);
                // A different minor line, 1.15, is refused with null and logged.
                Assert.Null(Resolve("LabFusion, Version=1.15.0.0, Culture=neutral, PublicKeyToken=null"));
                Game.AssertLogged("Refusing LabFusion assembly redirect: requested LabFusion, Version=1.15.0.0");
            });
        }

        [Fact]
        public void LaserEyesInALobbyReachPlayersBeamsAndOwnedNpcs()
        {
            Sandbox.Run(() =>
            {
                Game.Start();
                StandInLobby.Open(0);
                RigManager body = GameHost.SpawnRig(new Vector3(0f, 0f, 4f), 180f);
                StandInLobby.AddRemotePlayer(1, "Remote", body);
                // The NPC is moved off the line of fire so that the remote player is the only
                // target.
                GameHost.Npc.transform.position = new Vector3(-4f, 0f, 5f);
                Abilities.Toggle(Game.Ability<LaserEyesAbility>(), Game.Rig);
                Fire();
                // One shot produces exactly one PlayerDamage message, routed to player 1 with
                // damage 10000.
                var damage = Assert.Single(StandInLobby.Sent, m => m.Kind == "PlayerDamage");
                Assert.Equal((byte)1, damage.Route.Target);
                Assert.Equal(10000f, damage.Attack.damage);
                var beam = Assert.Single(StandInLobby.Sent, m => m.Handler == typeof(LaserEyesMessage));
                Assert.Equal(RelayType.ToOtherClients, beam.Route.Type);
                // The beam goes to every other client and carries the hit player's ID as Target.
                Assert.Equal(1, beam.Read<LaserEyesData>().Target);

                // An incoming beam from player 1 with endpoint (1,1,9) must be drawn from that
                // sender's head to that point. Target 255 is also what NPC shots carry, as checked
                // further down.
                StandInLobby.Deliver<LaserEyesMessage>(1, new LaserEyesData { Target = 255, X = 1f, Y = 1f, Z = 9f });
                var drawn = UnityEngine.Object.FindObjectsOfType<LineRenderer>().Where(l => l.name == "CoreLeft" && l.GetPosition(1) == new Vector3(1f, 1f, 9f));
                Assert.True(Vector3.Distance(Assert.Single(drawn).GetPosition(0), body.physicsRig.m_head.position) < 0.1f);

                // The player moves out of line and the NPC moves into it, registered as owned by
                // player 1. The shot must then send a kill request to the owner instead of killing
                // locally.
                body.transform.position = new Vector3(6f, 0f, 4f);
                GameHost.Npc.transform.position = new Vector3(0f, 0f, 5f);
                NetworkEntity npc = StandInLobby.RegisterEntity(GameHost.Npc.gameObject, 1);
                Fire();
                var kill = Assert.Single(StandInLobby.Sent, m => m.Handler == typeof(LaserEyesNpcKillMessage));
                Assert.Equal((byte)1, kill.Route.Target);
                Assert.Equal(npc.ID, kill.Read<LaserEyesNpcKillData>().Entity.ID);
                Assert.False(GameHost.Npc.isDead);

                // Once the local player owns the NPC, a kill request delivered from player 1 kills
                // it here, and both the puppet master and the brain report dead.
                StandInLobby.SetOwner(npc, 0);
                StandInLobby.Deliver<LaserEyesNpcKillMessage>(1, new LaserEyesNpcKillData { Entity = new NetworkEntityReference(npc) }, RelayType.ToTarget);
                Assert.True(GameHost.Npc.puppetMaster.isDead);
                Assert.True(GameHost.Npc.isDead);
            });
        }

        [Fact]
        public void PresenceTagsMarkThisPlayerAndLabelMarkedOthersUntilModTagsOff()
        {
            Sandbox.Run(() =>
            {
                Game.Start();
                StandInLobby.Open(0);
                RigManager body = GameHost.SpawnRig(new Vector3(2f, 0f, 3f), 180f);
                // Only player 1 is marked; player 2 stays plain, which shows that labels follow
                // the marker rather than the mere presence of a player.
                StandInLobby.AddRemotePlayer(1, "Marked", body).PlayerID.Metadata.Metadata.TrySetMetadata(Marker, "1");
                StandInLobby.AddRemotePlayer(2, "Plain", GameHost.SpawnRig(new Vector3(-2f, 0f, 3f), 180f));
                // Two frames let the presence update publish the local marker and build labels.
                Game.Frames(2);
                Assert.Equal("1", Metadata(PlayerIDManager.LocalID));
                GameObject label = Game.Find("AlphaClipPresence_1");
                Assert.NotNull(label);
                // The label sits 0.28 m above the marked player's head, within 1 mm.
                Assert.True(Vector3.Distance(body.physicsRig.m_head.position + Vector3.up * 0.28f, label.transform.position) < 0.001f);
                Assert.Null(Game.Find("AlphaClipPresence_2"));

                Game.OpenMenu();
                Game.Press("Settings");
                // The button text shows the current state, so pressing "Mod tags: ON" turns tags
                // off.
                Game.Press("Mod tags: ON");
                Game.Select("Open / close menu now");
                Game.Frames(2);
                Assert.Null(Metadata(PlayerIDManager.LocalID));
                // Unity's overloaded == reports a destroyed object as null, so the reference held
                // from before counts as gone.
                Assert.True(label == null);
                Assert.Null(Game.Find("AlphaClipPresence_1"));
            });
        }

        [Fact]
        public void NetworkedSpawnsGoThroughFusionAndForeignDespawnsTakeOwnershipFirst()
        {
            Sandbox.Run(() =>
            {
                Game.Start();
                StandInLobby.Open(0);
                StandInLobby.AddRemotePlayer(1, "Remote", GameHost.SpawnRig(new Vector3(3f, 0f, 0f), 0f));
                Game.OpenMenu();
                Game.Press("SPAWN");
                Game.Press("Watermelon");
                // In a lobby a menu spawn goes out as one Spawn message and still appears locally.
                var spawn = Assert.Single(StandInLobby.Sent, m => m.Kind == "Spawn");
                Assert.Equal(Melon, spawn.Barcode);
                Assert.NotNull(Game.Find("Watermelon"));
                // "Delete: OFF" shows the tool is off; pressing it enables point delete.
                Game.Press("Delete: OFF");
                Game.Select("Open / close menu now");
                Game.Frames(2);
                // The menu-spawned melon is removed so that only the foreign prop lies on the palm
                // ray.
                UnityEngine.Object.Destroy(Game.Find("Watermelon"));

                NetworkEntity entity = ForeignProp(1, out GameObject prop);
                // Delaying ownership grants by 0.5 s forces the tool to request again, at least
                // twice, before it can despawn.
                StandInLobby.OwnershipDelay = 0.5f;
                PressB(40);
                var kinds = StandInLobby.Sent.Where(m => m.EntityID == entity.ID).Select(m => m.Kind).ToList();
                Assert.True(kinds.Count(k => k == "Ownership") >= 2, string.Join(",", kinds));
                // The despawn must follow all ownership requests and be sent exactly once.
                Assert.Equal("Despawn", kinds.Last());
                Assert.Equal(1, kinds.Count(k => k == "Despawn"));
                Assert.True(prop == null);
            });
        }

        // --- rules, branches and error paths ------------------------------------------------

        [Theory]
        [InlineData("labfusion, Version=1.14.3.0", true, null)]
        [InlineData("LabFusion, Version=2.14.0.0", false, "requested LabFusion, Version=2.14.0.0")]
        [InlineData("LabFusion", false, "requested LabFusion is not")]
        [InlineData("BoneLib, Version=1.14.0.0", false, null)]
        public void VersionGuardPassesOnly114AndIgnoresOtherNames(string name, bool resolves, string refusal)
        {
            Sandbox.Run(() =>
            {
                Game.Start();
                Assert.Equal(resolves, Resolve(name) != null);
                if (refusal != null) Game.AssertLogged("Refusing LabFusion assembly redirect: " + refusal);
                else Assert.False(Game.Logged("Refusing LabFusion"));
            });
        }

        [Fact]
        public void VersionGuardLogsARefusalOnceUntilAnotherComes()
        {
            Sandbox.Run(() =>
            {
                Game.Start();
                // For the sequence 1.15, 1.15, 1.13, 1.15, the repeated 1.15 is logged once, 1.13
                // breaks the run, and the next 1.15 logs again. That gives two 1.15 lines and one
                // 1.13 line.
                foreach (string v in new[] { "1.15.0.0", "1.15.0.0", "1.13.0.0", "1.15.0.0" })
                    Resolve("LabFusion, Version=" + v);
                Assert.Equal(2, MelonLogger.Lines.Count(l => l.Contains("requested LabFusion, Version=1.15.0.0")));
                Assert.Single(MelonLogger.Lines, l => l.Contains("requested LabFusion, Version=1.13.0.0"));
            });
        }

        [Fact]
        public void MessagesWriteTheirDeclaredSizeAndReadBackAlike()
        {
            Sandbox.Run(() =>
            {
                var beam = new LaserEyesData { Target = 3, X = 1.5f, Y = -2f, Z = 35f };
                byte[] bytes = NetWriter.Write(beam);
                // The size each message declares must equal the bytes actually written, and
                // reading the bytes back must return the same fields.
                Assert.Equal(beam.GetSize(), bytes.Length);
                var back = new ReceivedMessage { Bytes = bytes }.ReadData<LaserEyesData>();
                Assert.Equal((3, 1.5f, -2f, 35f), (back.Target, back.X, back.Y, back.Z));
                // ID 513 is above 255, so the round trip proves the entity ID is written wider
                // than one byte.
                var kill = new LaserEyesNpcKillData { Entity = new NetworkEntityReference { ID = 513 } };
                bytes = NetWriter.Write(kill);
                Assert.Equal(kill.GetSize(), bytes.Length);
                Assert.Equal(513, new ReceivedMessage { Bytes = bytes }.ReadData<LaserEyesNpcKillData>().Entity.ID);
            });
        }

        [Fact]
        public void BeamMessagesDrawOnlyFromAKnownSendersHeadAndFade()
        {
            Sandbox.Run(() =>
            {
                Game.Start();
                StandInLobby.Open(0);
                RigManager body = GameHost.SpawnRig(new Vector3(0f, 0f, 4f), 180f);
                StandInLobby.AddRemotePlayer(1, "Remote", body);
                StandInLobby.AddRemotePlayer(2, "NoBody");
                var far = new LaserEyesData { X = 1f, Y = 1f, Z = 9f };
                // Sender 7 is no lobby player, sender 2 has no body, and the direct Handle call
                // has no sender; none of them may draw a beam.
                StandInLobby.Deliver<LaserEyesMessage>(7, far);
                StandInLobby.Deliver<LaserEyesMessage>(2, far);
                ModuleMessageManager.Handlers[typeof(LaserEyesMessage)].Handle(new ReceivedMessage { Bytes = NetWriter.Write(far) });
                Assert.Empty(Beams());

                // A zero endpoint makes the beam run 35 m along the sender's head forward.
                StandInLobby.Deliver<LaserEyesMessage>(1, new LaserEyesData());
                Transform head = body.physicsRig.m_head;
                Assert.True(Vector3.Distance(head.position + head.forward * 35f, Assert.Single(Beams()).GetPosition(1)) < 0.01f);
                // Beams fade on their own; after 15 frames none is left.
                Game.Frames(15);
                Assert.Empty(Beams());
            });
        }

        [Fact]
        public void KillRequestsActOnlyForTheCurrentOwnerOnEitherSide()
        {
            Sandbox.Run(() =>
            {
                Game.Start();
                StandInLobby.Open(0, isHost: true);
                StandInLobby.AddRemotePlayer(1, "Remote");
                NetworkEntity npc = StandInLobby.RegisterEntity(GameHost.Npc.gameObject, 1);
                // Neither request may kill: the NPC is owned by player 1, not by this host, and ID
                // 999 matches no entity.
                foreach (ushort id in new[] { npc.ID, (ushort)999 })
                    StandInLobby.Deliver<LaserEyesNpcKillMessage>(1, new LaserEyesNpcKillData { Entity = new NetworkEntityReference { ID = id } }, RelayType.ToTarget);
                Assert.False(GameHost.Npc.isDead);
                // A one-byte payload cannot be read as a kill message, so the handler logs a
                // failure instead of throwing.
                ModuleMessageManager.Handlers[typeof(LaserEyesNpcKillMessage)].Handle(new ReceivedMessage { Bytes = new byte[1], Sender = 1 });
                Game.AssertLogged("Laser eyes: NPC kill relay failed");

                StandInLobby.SetOwner(npc, 0);
                // Once this side owns the NPC, a request routed to the server kills it as well as
                // one routed to the target.
                StandInLobby.Deliver<LaserEyesNpcKillMessage>(1, new LaserEyesNpcKillData { Entity = new NetworkEntityReference(npc) }, RelayType.ToServer);
                Assert.True(GameHost.Npc.isDead);
            });
        }

        [Fact]
        public void PlayersOutsideFriendlyFireAreNeitherHitNorBeamed()
        {
            Sandbox.Run(() =>
            {
                Game.Start();
                StandInLobby.Open(0);
                // With friendly fire off the remote player is no target, and the NPC is off the
                // line, so a shot sends nothing and draws nothing.
                StandInLobby.FriendlyFire = false;
                StandInLobby.AddRemotePlayer(1, "Remote", GameHost.SpawnRig(new Vector3(0f, 0f, 3f), 180f));
                GameHost.Npc.transform.position = new Vector3(-4f, 0f, 5f);
                Abilities.Toggle(Game.Ability<LaserEyesAbility>(), Game.Rig);
                Fire();
                Assert.Empty(StandInLobby.Sent);
                Assert.Empty(Beams());
                Game.AssertLogged("Laser eyes: both triggers held, but no player or NPC target was found.");
            });
        }

        [Fact]
        public void NpcShotsKillLocallyUnlessAnotherPlayerOwnsTheNpc()
        {
            Sandbox.Run(() =>
            {
                Game.Start();
                // Outside a lobby the NPC dies locally and no message is sent.
                Abilities.Toggle(Game.Ability<LaserEyesAbility>(), Game.Rig);
                AIBrain npc = GameHost.Npc;
                Fire();
                Assert.True(npc.isDead);
                Assert.Empty(StandInLobby.Sent);

                StandInLobby.Open(0);
                // Owner 0 is the local player and 9 is not in the lobby. Either way the shot kills
                // locally and sends no kill request.
                foreach (byte owner in new byte[] { 0, 9 })
                {
                    // A fresh NPC each round keeps the previous round's death from passing the
                    // assertion.
                    UnityEngine.Object.Destroy(npc.gameObject);
                    npc = GameHost.SpawnNpc(new Vector3(0f, 0f, 5f), 180f);
                    NetworkEntity entity = StandInLobby.RegisterEntity(npc.gameObject, 0);
                    StandInLobby.SetOwner(entity, owner);
                    Fire();
                    Assert.True(npc.isDead, "owner " + owner);
                }
                Assert.DoesNotContain(StandInLobby.Sent, m => m.Handler == typeof(LaserEyesNpcKillMessage));
                var beams = StandInLobby.Sent.Where(m => m.Handler == typeof(LaserEyesMessage)).ToList();
                Assert.Equal(2, beams.Count);
                // Each of the two shots still broadcasts one beam, with Target 255 because no
                // player was hit.
                Assert.All(beams, m => Assert.Equal(255, m.Read<LaserEyesData>().Target));
            });
        }

        [Fact]
        public void LabelsFollowEachRemotePlayersMarkerBodyAndPresence()
        {
            Sandbox.Run(() =>
            {
                Game.Start();
                StandInLobby.Open(0);
                var a = StandInLobby.AddRemotePlayer(1, "A", GameHost.SpawnRig(new Vector3(2f, 0f, 3f), 180f));
                var b = StandInLobby.AddRemotePlayer(2, "B", GameHost.SpawnRig(new Vector3(-2f, 0f, 3f), 180f));
                // "Ghost" has no body, so marking it must not create a label.
                var ghost = StandInLobby.AddRemotePlayer(3, "Ghost");
                foreach (var p in new[] { a, b, ghost }) p.PlayerID.Metadata.Metadata.TrySetMetadata(Marker, "1");
                Game.Frames(1);
                Assert.NotNull(Game.Find("AlphaClipPresence_2"));
                Assert.Null(Game.Find("AlphaClipPresence_3"));
                // A destroyed label is rebuilt on the next frame as long as its player is still
                // marked.
                UnityEngine.Object.Destroy(Game.Find("AlphaClipPresence_1"));
                Game.Frames(1);
                Assert.NotNull(Game.Find("AlphaClipPresence_1"));

                // Setting the marker to "0" removes player 2's label, just as removing player 1
                // removes theirs.
                b.PlayerID.Metadata.Metadata.TrySetMetadata(Marker, "0");
                StandInLobby.RemovePlayer(1);
                Game.Frames(1);
                Assert.Null(Game.Find("AlphaClipPresence_1"));
                Assert.Null(Game.Find("AlphaClipPresence_2"));

                b.PlayerID.Metadata.Metadata.TrySetMetadata(Marker, "1");
                Game.Frames(1);
                Assert.NotNull(Game.Find("AlphaClipPresence_2"));
                // Closing the lobby clears every remaining label.
                StandInLobby.Close();
                Game.Frames(1);
                Assert.Null(Game.Find("AlphaClipPresence_2"));
            });
        }

        [Fact]
        public void LocalMarkerIsRepublishedEveryThreeSecondsAndAtOnceWhenTagsComeBack()
        {
            Sandbox.Run(() =>
            {
                Game.Start();
                StandInLobby.Open(0);
                Game.Frames(1);
                PlayerID me = PlayerIDManager.LocalID;
                // The local marker is removed by hand. It is still missing after 100 frames but
                // restored by frame 160, from the periodic republish rather than at once.
                me.Metadata.Metadata.TryRemoveMetadata(Marker);
                Game.Frames(100);
                Assert.Null(Metadata(me));
                Game.Frames(60);
                Assert.Equal("1", Metadata(me));

                // ApplyPrivacy acts at once instead of waiting for the timer, removing the marker
                // when tags are off and restoring it when they are back on.
                Prefs.ShowModTags = false;
                ModPresenceTags.ApplyPrivacy();
                Game.Frames(1);
                Assert.Null(Metadata(me));
                Prefs.ShowModTags = true;
                ModPresenceTags.ApplyPrivacy();
                Game.Frames(1);
                Assert.Equal("1", Metadata(me));
            });
        }

        [Fact]
        public void PendingDeleteRetriesForFiveSecondsThenIsDropped()
        {
            Sandbox.Run(() =>
            {
                Game.Start();
                StandInLobby.Open(0);
                StandInLobby.AddRemotePlayer(1, "Remote");
                PointDeleteTool.Enabled = true;
                NetworkEntity entity = ForeignProp(1, out GameObject prop);
                StandInLobby.RefuseOwnership = true;
                // With ownership refused, 275 frames of retries should send 15 to 17 requests; the
                // range allows for frame timing.
                PressB(275);
                int requests = Count("Ownership", entity.ID);
                Assert.InRange(requests, 15, 17);

                // Granting ownership after the tool has given up must not revive it: there are no
                // more requests, no despawn, and the prop remains.
                StandInLobby.SetOwner(entity, 0);
                Game.Frames(50);
                Assert.Equal(requests, Count("Ownership", entity.ID));
                Assert.Equal(0, Count("Despawn", entity.ID));
                Assert.True(prop != null);
            });
        }

        [Fact]
        public void PointDeleteDespawnsOwnEntitiesAtOnceAndSkipsUnsyncedProps()
        {
            Sandbox.Run(() =>
            {
                Game.Start();
                StandInLobby.Open(0);
                PointDeleteTool.Enabled = true;
                // An entity the local player already owns is despawned at once, without any
                // ownership request.
                NetworkEntity own = ForeignProp(0, out GameObject mine);
                PressB(20);
                Assert.Equal(0, Count("Ownership", own.ID));
                Assert.Equal(1, Count("Despawn", own.ID));
                Assert.True(mine == null);

                // A spawn of this menu deleted by pointing leaves Undo last to the one before it.
                GameObject older = null, newer = null;
                Transform palm = GameHost.RightHand.palmPositionTransform;
                // The older melon is 3 m above the palm, off the ray, so only the newer one is
                // hit.
                Actions.Spawn(Melon, palm.position + Vector3.up * 3f, Quaternion.identity, null, go => older = go);
                Actions.Spawn(Melon, palm.position + palm.forward * 1.5f, Quaternion.identity, null, go => newer = go);
                PressB(20);
                Assert.True(newer == null);
                // After the pointed delete, Undo last reaches the older spawn instead of the one
                // already gone.
                Actions.DespawnLast();
                Assert.True(older == null);

                // The registration does not survive closing and reopening the lobby. The prop then
                // counts as unsynced, is logged and left in place.
                ForeignProp(0, out GameObject loose);
                StandInLobby.Close();
                StandInLobby.Open(0);
                PressB(20);
                Game.AssertLogged("Point delete skipped: the target is not a Fusion-synced entity.");
                Assert.True(loose != null);
            });
        }

        [Fact]
        public void UndoLastTakesFromTheListOfTheLevelsCurrentState()
        {
            Sandbox.Run(() =>
            {
                Game.Start();
                // missing starts as a real object, so the null assertion proves the callback ran
                // with null for an unknown barcode.
                GameObject local = null, net = null, missing = new GameObject("sentinel");
                Actions.Spawn(Melon, new Vector3(1f, 1f, 2f), Quaternion.identity, null, go => local = go);
                StandInLobby.Open(0);
                Actions.Spawn("Nobody.Spawnable.Nothing", Vector3.zero, Quaternion.identity, null, go => missing = go);
                Assert.Null(missing);
                // The optional velocity is applied to the spawned body's Rigidbody.
                Actions.Spawn(Melon, new Vector3(-1f, 1f, 2f), Quaternion.identity, new Vector3(0f, 0f, 3f), go => net = go);
                Assert.Single(StandInLobby.Sent, m => m.Kind == "Spawn");
                Assert.Equal(new Vector3(0f, 0f, 3f), net.GetComponent<Rigidbody>().velocity);

                Actions.DespawnLast();
                Assert.True(net == null);
                // Lines are cleared so that the "Nothing to despawn." message can only come from
                // the next call.
                MelonLogger.ClearLines();
                // The lobby's list is now empty. The earlier local spawn is not reached while the
                // lobby is open.
                Actions.DespawnLast();
                Game.AssertLogged("Nothing to despawn.");
                Assert.True(local != null);
                StandInLobby.Close();
                // With the lobby closed, Undo last uses the local list again and removes the first
                // melon.
                Actions.DespawnLast();
                Assert.True(local == null);
            });
        }
    }
}
