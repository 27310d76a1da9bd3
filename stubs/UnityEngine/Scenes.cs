// Stands in for Unity's engine scenes, time, application and settings so BoneMenu builds and runs outside the game.
using System;
using System.Collections.Generic;
using System.IO;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        private readonly int _handle;
        internal Scene(int handle) { _handle = handle; }
        public int handle => _handle;
        public string name => SceneManager.Names.TryGetValue(_handle, out string n) ? n : null;
        public bool isLoaded => SceneManager.Names.ContainsKey(_handle);
        public bool IsValid() => SceneManager.Names.ContainsKey(_handle);
        public static bool operator ==(Scene a, Scene b) => a._handle == b._handle;
        public static bool operator !=(Scene a, Scene b) => a._handle != b._handle;
        public override bool Equals(object o) => o is Scene s && s._handle == _handle;
        public override int GetHashCode() => _handle;
    }

    public static class SceneManager
    {
        internal const int DdolHandle = -1;
        internal static readonly Dictionary<int, string> Names = new Dictionary<int, string> { { DdolHandle, "DontDestroyOnLoad" }, { 1, "Init" } };
        internal static int ActiveHandle = 1;
        private static int _next = 2;

        public static int sceneCount => Names.Count - 1;
        public static Scene GetActiveScene() => new Scene(ActiveHandle);

        public static Scene GetSceneAt(int index)
        {
            int i = 0;
            foreach (int h in Names.Keys)
                if (h != DdolHandle && i++ == index) return new Scene(h);
            throw new ArgumentException("Invalid scene index " + index);
        }

        // Host use: unloads every scene but DontDestroyOnLoad and makes a new active scene.
        public static void LoadScene(string name)
        {
            // This happens at once here and leaves an empty scene under the given name. Unity's
            // LoadScene finishes in the next frame and loads the scene's contents.
            foreach (Object o in new List<Object>(Object.All()))
                if (o is GameObject go && !go._destroyed && go.transform.parent == null && go._sceneHandle != DdolHandle) Object.Destroy(go);
            Names.Clear();
            Names[DdolHandle] = "DontDestroyOnLoad";
            ActiveHandle = _next++;
            Names[ActiveHandle] = name;
        }
    }
}

namespace UnityEngine
{
    public static class Time
    {
        /// <summary>
        /// time, deltaTime, frameCount and unscaledTime are read-only in Unity and advanced by the
        /// engine each frame; here only the host moves them.
        /// </summary>
        public static float time { get; set; }
        public static float deltaTime { get; set; } = 1f / 60f;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static int frameCount { get; set; }
        public static float unscaledTime { get; set; }
    }

    public enum RuntimePlatform { OSXEditor = 0, OSXPlayer = 1, WindowsPlayer = 2, WindowsEditor = 7, Android = 11, LinuxPlayer = 13, LinuxEditor = 16 }

    public static class Application
    {
        public static RuntimePlatform platform { get; set; } = RuntimePlatform.LinuxPlayer;
        /// <summary>
        /// Unity points this at a per-platform user data folder; here it is UserData under the
        /// working directory.
        /// </summary>
        public static string persistentDataPath => Path.Combine(Directory.GetCurrentDirectory(), "UserData");
    }

    public enum BatteryStatus { Unknown, Charging, Discharging, NotCharging, Full }

    public static class SystemInfo
    {
        public static float batteryLevel { get; set; } = -1f;
        public static BatteryStatus batteryStatus { get; set; } = BatteryStatus.Unknown;
    }

    public enum FogMode { Linear = 1, Exponential, ExponentialSquared }

    public static class RenderSettings
    {
        public static bool fog { get; set; }
        public static Color fogColor { get; set; } = new Color(0.5f, 0.5f, 0.5f, 1f);
        public static FogMode fogMode { get; set; } = FogMode.ExponentialSquared;
        public static float fogDensity { get; set; } = 0.01f;
        public static float fogStartDistance { get; set; }
        public static float fogEndDistance { get; set; } = 300f;
    }

    public static class Resources
    {
        private static readonly Dictionary<string, Object> Builtin = new Dictionary<string, Object>();

        public static Il2CppReferenceArray<Object> FindObjectsOfTypeAll(Il2CppSystem.Type type)
        {
            Shader.Find("");
            var list = new List<Object>();
            foreach (Object o in Object.All())
                if (type.SystemType.IsInstanceOfType(o)) list.Add(o);
            return list.ToArray();
        }

        public static Object GetBuiltinResource(Il2CppSystem.Type type, string path)
        {
            if (!Builtin.TryGetValue(path, out Object o) || !o)
            {
                o = type.SystemType == typeof(Font) && (path == "LegacyRuntime.ttf" || path == "Arial.ttf") ? Font.Make(path) : null;
                if (o != null) Builtin[path] = o;
            }
            return o;
        }
    }

    public enum HumanBodyBones
    {
        Hips, LeftUpperLeg, RightUpperLeg, LeftLowerLeg, RightLowerLeg, LeftFoot, RightFoot, Spine, Chest, Neck, Head,
        LeftShoulder, RightShoulder, LeftUpperArm, RightUpperArm, LeftLowerArm, RightLowerArm, LeftHand, RightHand,
        LeftToes, RightToes, LeftEye, RightEye, Jaw,
        LeftThumbProximal, LeftThumbIntermediate, LeftThumbDistal, LeftIndexProximal, LeftIndexIntermediate, LeftIndexDistal,
        LeftMiddleProximal, LeftMiddleIntermediate, LeftMiddleDistal, LeftRingProximal, LeftRingIntermediate, LeftRingDistal,
        LeftLittleProximal, LeftLittleIntermediate, LeftLittleDistal,
        RightThumbProximal, RightThumbIntermediate, RightThumbDistal, RightIndexProximal, RightIndexIntermediate, RightIndexDistal,
        RightMiddleProximal, RightMiddleIntermediate, RightMiddleDistal, RightRingProximal, RightRingIntermediate, RightRingDistal,
        RightLittleProximal, RightLittleIntermediate, RightLittleDistal,
        UpperChest, LastBone
    }

    public class Animator : Behaviour
    {
        private readonly Dictionary<HumanBodyBones, Transform> _bones = new Dictionary<HumanBodyBones, Transform>();

        // Host use: maps a humanoid bone to a transform (null removes it).
        public void SetBoneTransform(HumanBodyBones bone, Transform t)
        {
            if (t == null) _bones.Remove(bone);
            else _bones[bone] = t;
        }

        public Transform GetBoneTransform(HumanBodyBones bone) => _bones.TryGetValue(bone, out Transform t) && t != null ? t : null;
    }

    public class AudioClip : Object
    {
        private float[] _data = new float[0];
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            return new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, _data = new float[Math.Max(0, lengthSamples * channels)] };
        }

        public bool SetData(float[] data, int offsetSamples)
        {
            int start = offsetSamples * channels;
            if (data == null || start < 0 || start > _data.Length) return false;
            Array.Copy(data, 0, _data, start, Math.Min(data.Length, _data.Length - start));
            return true;
        }
    }

    public class AudioSource : Behaviour
    {
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public float dopplerLevel { get; set; } = 1f;
        public bool isPlaying { get; private set; }
        /// <summary>
        /// No sound plays and nothing ends playback here, while in Unity isPlaying turns false once
        /// a non-looping clip finishes.
        /// </summary>
        public void Play() => isPlaying = clip != null;
        /// <summary>
        /// Empty here; Unity plays the clip once at volumeScale without changing clip.
        /// </summary>
        public void PlayOneShot(AudioClip c, float volumeScale) { }
    }

    public enum CameraClearFlags { Skybox = 1, SolidColor = 2, Depth = 3, Nothing = 4 }
    public enum StereoTargetEyeMask { None, Left, Right, Both }

    public class Camera : Behaviour
    {
        public float depth { get; set; }
        public int cullingMask { get; set; } = -1;
        public float farClipPlane { get; set; } = 1000f;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(0.19f, 0.3f, 0.47f, 0f);
        public StereoTargetEyeMask stereoTargetEye { get; set; } = StereoTargetEyeMask.Both;

        public static Camera[] allCameras
        {
            get
            {
                var list = new List<Camera>();
                foreach (Camera c in FindObjectsOfType<Camera>())
                    if (c.isActiveAndEnabled) list.Add(c);
                return list.ToArray();
            }
        }

        public static Camera main
        {
            get
            {
                Camera[] all = allCameras;
                foreach (Camera c in all)
                    if (c.gameObject.tag == "MainCamera") return c;
                // Falls back to the first active camera when none is tagged MainCamera; Unity's
                // Camera.main gives null in that case.
                return all.Length > 0 ? all[0] : null;
            }
        }
    }
}
