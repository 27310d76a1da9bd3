using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.StandIn;
using LabFusion.Entities;
using LabFusion.Network;
using LabFusion.Player;
using LabFusion.SDK.Modules;
using MelonLoader;
using UnityEngine;
using Xunit;

namespace BoneMenu.Tests
{
    public class FusionTests
    {
        private const string Marker = "telvania.presence";
        private const string Melon = "SLZ.BONELAB.Content.Spawnable.Watermelon";

        private static LaserEyesAbility Laser => Abilities.All.OfType<LaserEyesAbility>().Single();

        private static GameObject Named(string name) => UnityEngine.Object.FindObjectsOfType<GameObject>().FirstOrDefault(g => g.name == name);

        // Both triggers pulled for two frames, then released past the 0.85 s fire cooldown.
        private static void Fire()
        {
            GameHost.LeftController.trigger = GameHost.RightController.trigger = 1f;
            Game.Frames(2);
            GameHost.LeftController.trigger = GameHost.RightController.trigger = 0f;
            Game.Frames(45);
        }

        // The handler this start of the mod hooked into the AppDomain's AssemblyResolve, raised
        // with a request as a failed load raises it.
        private static Assembly Resolve(string name)
        {
            var all = (ResolveEventHandler)typeof(AssemblyLoadContext).GetField("AssemblyResolve", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            var mine = all.GetInvocationList().Where(d => d.Method.DeclaringType == typeof(Main)).Cast<ResolveEventHandler>();
            return Assert.Single(mine)(AppDomain.CurrentDomain, new ResolveEventArgs(name));
        }

        private static string Metadata(PlayerID id) => id.Metadata.Metadata.TryGetMetadata(Marker, out string v) ? v : null;

        [Fact]
        public void StartRegistersTheFusionModuleAndItsTwoHandlers()
        {
            Sandbox.Run(() =>
            {
                Game.Start();
                Assert.Single(ModuleManager.Modules.OfType<LaserEyesSyncModule>());
                Assert.True(ModuleMessageManager.Handlers.ContainsKey(typeof(LaserEyesMessage)));
                Assert.True(ModuleMessageManager.Handlers.ContainsKey(typeof(LaserEyesNpcKillMessage)));
            });
        }

        [Fact]
        public void FusionRequestsResolveOnlyForTheSupportedLine()
        {
            Sandbox.Run(() =>
            {
                Game.Start();
                Assembly hit = Resolve("LabFusion, Version=1.14.3.0, Culture=neutral, PublicKeyToken=null");
                Assert.Contains(hit, AppDomain.CurrentDomain.GetAssemblies());
                Assert.Equal("LabFusion, Version=1.14.0.0, Culture=neutral, PublicKeyToken=null", hit.FullName);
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
                GameHost.Npc.transform.position = new Vector3(-4f, 0f, 5f);
                Abilities.Toggle(Laser, Game.Rig);
                Fire();
                var damage = Assert.Single(StandInLobby.Sent, m => m.Kind == "PlayerDamage");
                Assert.Equal((byte)1, damage.Route.Target);
                Assert.Equal(10000f, damage.Attack.damage);
                var beam = Assert.Single(StandInLobby.Sent, m => m.Handler == typeof(LaserEyesMessage));
                Assert.Equal(RelayType.ToOtherClients, beam.Route.Type);
                Assert.Equal(1, beam.Read<LaserEyesData>().Target);

                StandInLobby.Deliver<LaserEyesMessage>(1, new LaserEyesData { Target = 255, X = 1f, Y = 1f, Z = 9f });
                var drawn = UnityEngine.Object.FindObjectsOfType<LineRenderer>().Where(l => l.name == "CoreLeft" && l.GetPosition(1) == new Vector3(1f, 1f, 9f));
                Assert.True(Vector3.Distance(Assert.Single(drawn).GetPosition(0), body.physicsRig.m_head.position) < 0.1f);

                body.transform.position = new Vector3(6f, 0f, 4f);
                GameHost.Npc.transform.position = new Vector3(0f, 0f, 5f);
                NetworkEntity npc = StandInLobby.RegisterEntity(GameHost.Npc.gameObject, 1);
                Fire();
                var kill = Assert.Single(StandInLobby.Sent, m => m.Handler == typeof(LaserEyesNpcKillMessage));
                Assert.Equal((byte)1, kill.Route.Target);
                Assert.Equal(npc.ID, kill.Read<LaserEyesNpcKillData>().Entity.ID);
                Assert.False(GameHost.Npc.isDead);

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
                StandInLobby.AddRemotePlayer(1, "Marked", body).PlayerID.Metadata.Metadata.TrySetMetadata(Marker, "1");
                StandInLobby.AddRemotePlayer(2, "Plain", GameHost.SpawnRig(new Vector3(-2f, 0f, 3f), 180f));
                Game.Frames(2);
                Assert.Equal("1", Metadata(PlayerIDManager.LocalID));
                GameObject label = Named("AlphaClipPresence_1");
                Assert.NotNull(label);
                Assert.True(Vector3.Distance(body.physicsRig.m_head.position + Vector3.up * 0.28f, label.transform.position) < 0.001f);
                Assert.Null(Named("AlphaClipPresence_2"));

                Game.OpenMenu();
                Game.Press("Settings");
                Game.Press("Mod tags: ON");
                Game.Select("Open / close menu now");
                Game.Frames(2);
                Assert.Null(Metadata(PlayerIDManager.LocalID));
                Assert.True(label == null);
                Assert.Null(Named("AlphaClipPresence_1"));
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
                var spawn = Assert.Single(StandInLobby.Sent, m => m.Kind == "Spawn");
                Assert.Equal(Melon, spawn.Barcode);
                Assert.NotNull(Named("Watermelon"));
                Game.Press("Delete: OFF");
                Game.Select("Open / close menu now");
                Game.Frames(2);
                foreach (var p in UnityEngine.Object.FindObjectsOfType<Il2CppSLZ.Marrow.Pool.Poolee>()) UnityEngine.Object.Destroy(p.gameObject);

                Transform palm = GameHost.RightHand.palmPositionTransform;
                GameObject prop = null;
                var spawnable = LabFusion.Marrow.Pool.LocalAssetSpawner.CreateSpawnable(Melon);
                LabFusion.Marrow.Pool.LocalAssetSpawner.Register(spawnable);
                LabFusion.Marrow.Pool.LocalAssetSpawner.Spawn(spawnable, palm.position + palm.forward * 1.5f, Quaternion.identity, p => prop = p.gameObject);
                NetworkEntity entity = StandInLobby.RegisterEntity(prop, 1);
                StandInLobby.OwnershipDelay = 0.5f;
                StandInLobby.Sent.Clear();
                GameHost.RightController.bButton = true;
                Game.Frames(1);
                GameHost.RightController.bButton = false;
                Game.Frames(40);
                var kinds = StandInLobby.Sent.Where(m => m.EntityID == entity.ID).Select(m => m.Kind).ToList();
                Assert.True(kinds.Count(k => k == "Ownership") >= 2, string.Join(",", kinds));
                Assert.Equal("Despawn", kinds.Last());
                Assert.Equal(1, kinds.Count(k => k == "Despawn"));
                Assert.True(prop == null);
            });
        }
    }
}
