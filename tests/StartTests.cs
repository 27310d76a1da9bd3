using System.Linq;
using LabFusion.SDK.Modules;
using MelonLoader;
using Xunit;

namespace BoneMenu.Tests
{
    public class StartTests
    {
        [Fact]
        public void LoaderStartsTheModWithAbilitiesModuleAndPage()
        {
            Sandbox.Run(() =>
            {
                // Must run first: every check below reads logs, modules, message handlers or page
                // elements that exist only after startup.
                Game.Start();
                Game.AssertLogged("telvania loaded");
                // Exactly 20 log lines must contain the ability prefix, so an added, lost or
                // doubly registered ability breaks this count.
                Assert.Equal(20, MelonLogger.Lines.Count(l => l.Contains("Ability added: ")));
                Game.AssertLogged("Ability added: Laser eyes (LabFusionSynced)");
                // Assert.Single fails on zero or several instances, so the sync module must be
                // registered exactly once.
                Assert.Single(ModuleManager.Modules.OfType<LaserEyesSyncModule>());
                Assert.True(ModuleMessageManager.Handlers.ContainsKey(typeof(LaserEyesMessage)));
                Assert.True(ModuleMessageManager.Handlers.ContainsKey(typeof(LaserEyesNpcKillMessage)));
                Assert.Contains(Game.Page.Elements, e => e.ElementName == "Menu enabled");
                Game.AssertLogged("player body found");
                Game.AssertLogged("Barcodes read: 6 avatars, 8 spawnables.");
            });
        }
    }
}
