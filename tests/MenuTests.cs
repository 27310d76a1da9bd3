using System.Linq;
using Il2CppSLZ.Marrow.StandIn;
using MelonLoader;
using Xunit;

namespace BoneMenu.Tests
{
    public class MenuTests
    {
        [Fact]
        public void ButtonsPressByPokeAndByTriggerOncePerCooldown()
        {
            Sandbox.Run(() =>
            {
                Game.Start();
                Game.OpenMenu();
                Game.Press("Poly Blank", after: 1);
                Assert.Equal("SLZ.BONELAB.Core.Avatar.PolyBlank", Game.Avatar);
                Game.Press("Poly Blank");
                Assert.Single(MelonLogger.Lines, l => l.Contains("avatar picked"));

                var (menu, tile) = Game.Button("Short");
                Game.TipTo(false, Game.OnButton(menu, tile, -0.1f));
                Game.Frames(1);
                GameHost.RightController.trigger = 1f;
                Game.Frames(2);
                Assert.Equal("SLZ.BONELAB.Content.Avatar.Short", Game.Avatar);
            });
        }
    }
}
