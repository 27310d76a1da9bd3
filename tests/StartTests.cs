using System.Linq;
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
                Game.Start();
                Game.AssertLogged("telvania loaded");
                Assert.Equal(20, MelonLogger.Lines.Count(l => l.Contains("Ability added: ")));
                Game.AssertLogged("Ability added: Laser eyes (LabFusionSynced)");
                Game.AssertLogged("player body found");
                Game.AssertLogged("Barcodes read: 6 avatars, 8 spawnables.");
            });
        }
    }
}
