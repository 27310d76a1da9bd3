using System;
using System.Linq;
using Example;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.StandIn;
using MelonLoader;
using UnityEngine;
using Xunit;

namespace BoneMenu.Tests
{
    // Drives the mod as a player would, through the example's loader and the stand-in level.
    public static class Game
    {
        public static Main Start()
        {
            MelonLogger.ClearLines();
            var main = (Main)Host.Start();
            Host.Frames(3);
            return main;
        }

        public static void Frames(int count = 1) => Host.Frames(count);

        public static bool Logged(string text) => MelonLogger.Lines.Any(l => l.Contains(text));

        public static void AssertLogged(string text) => Assert.True(Logged(text), "log lacks: " + text);

        public static RigManager Rig => GameHost.Rig;
    }
}
