// The start: does MelonLoader's part (load BoneMenu.dll, create its mod, call its hooks) and the
// game's part (load the stand-in level, run frames), and no more.
using System;
using System.Globalization;
using System.IO;
using System.Runtime.Loader;
using Il2CppSLZ.Marrow.StandIn;
using MelonLoader;
using UnityEngine;

namespace Example
{
    public static class Host
    {
        public const float FrameTime = 0.02f;
        public static MelonMod Mod;

        /// <summary>
        /// Loads BoneMenu.dll from the program's own folder into the load context of this assembly,
        /// so the mod is loaded beside the host's own assemblies rather than in a context of its
        /// own. It then calls OnInitializeMelon before the first level loads, because the scene
        /// hook in LoadLevel needs Mod to be set.
        /// </summary>
        public static MelonMod Start(string level = "StandIn Level")
        {
            // Pinning the invariant culture keeps number formatting and parsing the same whatever
            // culture the machine runs with.
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
            string path = Path.Combine(AppContext.BaseDirectory, "BoneMenu.dll");
            Mod = (MelonMod)MelonBase.Load(AssemblyLoadContext.GetLoadContext(typeof(Host).Assembly).LoadFromAssemblyPath(path));
            Mod.OnInitializeMelon();
            LoadLevel(level);
            return Mod;
        }

        public static void LoadLevel(string level = "StandIn Level")
        {
            GameHost.LoadLevel(level);
            // The mod hears of the level only after GameHost has loaded it, and it always gets
            // build index 0, whichever level is named.
            Mod.OnSceneWasInitialized(0, level);
        }

        public static void Frames(int count = 1)
        {
            for (int i = 0; i < count; i++)
            {
                // Each frame moves every clock forward by exactly 0.02 s, so the 300 frames in
                // Main cover 6 seconds of game time, and anything timed against Time.time resolves
                // on these fixed steps.
                Time.deltaTime = FrameTime;
                Time.fixedDeltaTime = FrameTime;
                Time.time += FrameTime;
                Time.unscaledTime += FrameTime;
                Time.frameCount++;
                // The game's frame starts before any mod hook, and the hooks then follow Unity's
                // order of fixed update, update and late update.
                GameHost.BeginFrame();
                Mod.OnFixedUpdate();
                Mod.OnUpdate();
                Mod.OnLateUpdate();
            }
        }

        public static void Main()
        {
            Start();
            Frames(300);
            Mod.OnApplicationQuit();
        }
    }
}
