/*
 * Builds the menu's battery row text, refreshing at most every 15 seconds of unscaled time and
 * only while the menu is open. Poll tries a standalone Android reading from Unity, then
 * OVRManager, then the SteamVR native API, and hands the first usable reading to Set. Set formats
 * the percentage and logs only when the reading changes. When every source fails, SetUnavailable
 * restores the placeholder and logs once until a reading succeeds again. The SteamVR bridge binds
 * its native functions once, on first use, and Shutdown drops those bindings.
 */
using System;
using System.Runtime.InteropServices;
using Il2Cpp;
using MelonLoader;
using UnityEngine;

namespace BoneMenu;

/// <summary>
/// Read-only headset battery readout for the menu.
///
/// Sources are tried in order: the standalone headset's own battery through Unity,
/// the Oculus runtime through OVRManager, then SteamVR through openvr_api.dll.
/// </summary>
public static class HeadsetBattery
{
    /// <summary>
    /// Starts below any unscaledTime, so the first time the menu is open it polls at once.
    /// </summary>
    private static float _nextPoll = -1f;
    private static string _text = "BATTERY --";
    private static string _shownSource = "";
    private static int _shownPercent = -1;
    private static bool _shownCharging;
    private static bool _loggedUnavailable;

    /// <summary>The current row text; "BATTERY --" until a usable platform source is found.</summary>
    public static string Text => _text;

    /// <summary>Poll no more often than every 15 s, and only while the menu is open.</summary>
    public static void Tick(bool menuOpen)
    {
        if (!menuOpen) return;
        if (Time.unscaledTime < _nextPoll) return;
        // The next deadline is set before polling, so a poll that throws still waits the full 15 s
        // instead of retrying every frame.
        _nextPoll = Time.unscaledTime + 15f;
        try
        {
            Poll();
        }
        catch (Exception ex)
        {
            Melon<Main>.Logger.Warning("Headset battery read failed: " + ex.Message);
            // Any exception escaping Poll leaves the row at the placeholder rather than a stale
            // percentage.
            SetUnavailable();
        }
    }

    public static void Shutdown() => OpenVrBattery.Shutdown();

    private static void Poll()
    {
        // 1. Standalone Quest: Unity reports the headset's own battery.
        if (Application.platform == RuntimePlatform.Android)
        {
            float level = SystemInfo.batteryLevel;
            // Unity reports -1 when the level is unknown, which falls through to the other
            // sources. The small margin above 1 admits a slight overshoot, which Set clamps to
            // 100.
            if (level >= 0f && level <= 1.001f)
            {
                BatteryStatus status = SystemInfo.batteryStatus;
                // Full is shown as CHG as well as Charging.
                bool charging = status == BatteryStatus.Charging || status == BatteryStatus.Full;
                Set(level, charging, "Quest");
                return;
            }
        }

        // 2. Oculus runtime.
        if (TryOculus()) return;

        // 3. SteamVR fallback.
        float svrLevel;
        bool svrCharging;
        if (OpenVrBattery.TryRead(out svrLevel, out svrCharging))
        {
            Set(svrLevel, svrCharging, "SteamVR");
            return;
        }

        SetUnavailable();
    }

    private static bool TryOculus()
    {
        try
        {
            if (!OVRManager.isHmdPresent) return false;
            float level = OVRManager.batteryLevel;
            // Same range rule as the Unity reading: a negative value means no reading, and values
            // up to 1.001 are accepted and clamped later.
            if (level < 0f || level > 1.001f) return false;
            int status = OVRManager.batteryStatus;
            // Only status values 0 to 3 are accepted, and of those 0 and 2 are treated as
            // charging. Any other value makes the Oculus source unusable, so SteamVR is tried
            // next.
            if (status < 0 || status > 3) return false;
            bool charging = status == 0 || status == 2;
            Set(level, charging, "Oculus");
            return true;
        }
        catch (Exception ex)
        {
            Melon<Main>.Logger.Msg("Oculus battery source unavailable: " + ex.Message);
            return false;
        }
    }

    private static void Set(float level, bool charging, string source)
    {
        // Worked example: a level of 0.874 gives RoundToInt(87.4) = 87 and "BATTERY 87%", or
        // "BATTERY 87% CHG" when charging. A level of 1.0005 rounds to 100, and the clamp keeps
        // every result inside 0–100.
        int percent = Mathf.Clamp(Mathf.RoundToInt(level * 100f), 0, 100);
        string text = "BATTERY " + percent + "%";
        if (charging) text += " CHG";
        _text = text;
        // A successful read re-arms the unavailable message, so losing the source again logs once
        // more.
        _loggedUnavailable = false;

        // One log line per change, never one per poll.
        if (source != _shownSource || percent != _shownPercent || charging != _shownCharging)
        {
            _shownSource = source;
            _shownPercent = percent;
            _shownCharging = charging;
            Melon<Main>.Logger.Msg("Headset battery: " + source + " " + percent + "%" + (charging ? " (charging)" : ""));
        }
    }

    private static void SetUnavailable()
    {
        _text = "BATTERY --";
        // Clearing the shown values makes the next successful Set log, even if it repeats the
        // reading shown before the loss.
        _shownSource = "";
        _shownPercent = -1;
        _shownCharging = false;
        if (_loggedUnavailable) return;
        _loggedUnavailable = true;
        Melon<Main>.Logger.Msg("Headset battery: not exposed by this headset/runtime (showing --)");
    }

    /// <summary>
    /// Minimal SteamVR bridge: resolves openvr_api.dll's VR_GetGenericInterface export and
    /// the IVRSystem function table's bool/float tracked-device property getters
    /// (slots 22-23 for IVRSystem_026, 21-22 for IVRSystem_023).
    /// </summary>
    private static class OpenVrBattery
    {
        private const int PropDeviceIsCharging = 1011;        // Prop_DeviceIsCharging_Bool
        private const int PropDeviceBatteryPercentage = 1012;  // Prop_DeviceBatteryPercentage_Float
        private const int PropDeviceProvidesBatteryStatus = 1026;
        private const uint HmdIndex = 0; // k_unTrackedDeviceIndex_Hmd

        /// <summary>
        /// Bound from the DLL export by name, while the two property getters below are called
        /// through the IVRSystem function table.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate IntPtr GetGenericInterface([MarshalAs(UnmanagedType.LPStr)] string version, ref int error);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        [return: MarshalAs(UnmanagedType.I1)]
        private delegate bool GetBoolProperty(uint deviceIndex, int property, ref int error);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate float GetFloatProperty(uint deviceIndex, int property, ref int error);

        /// <summary>
        /// GetModuleHandleW only finds a module the process has already loaded and never loads one.
        /// The SteamVR source therefore works only when openvr_api.dll is already in the process.
        /// </summary>
        [DllImport("kernel32", CharSet = CharSet.Unicode)]
        private static extern IntPtr GetModuleHandleW(string moduleName);

        [DllImport("kernel32", CharSet = CharSet.Ansi, SetLastError = true)]
        private static extern IntPtr GetProcAddress(IntPtr module, string procName);

        private const string InterfaceVersion026 = "FnTable:IVRSystem_026";
        private const string InterfaceVersion023 = "FnTable:IVRSystem_023";

        /// <summary>
        /// Makes setup one-shot: after the first EnsureReady, later calls return the cached _ready
        /// without retrying. Cleanup leaves this set, so after Shutdown or a failed setup, TryRead
        /// keeps returning false.
        /// </summary>
        private static bool _tried;
        private static bool _ready;
        private static GetGenericInterface _getInterface;
        private static GetFloatProperty _getFloat;
        private static GetBoolProperty _getBool;

        public static bool TryRead(out float level, out bool charging)
        {
            level = 0f;
            charging = false;
            if (!EnsureReady()) return false;
            try
            {
                int error = 0;
                if (_getBool != null)
                {
                    bool provides = _getBool(HmdIndex, PropDeviceProvidesBatteryStatus, ref error);
                    // Only an error-free false rules the headset out. If the property query itself
                    // reports an error, the percentage is still tried.
                    if (error == 0 && !provides) return false;
                }

                error = 0;
                float percentage = _getFloat(HmdIndex, PropDeviceBatteryPercentage, ref error);
                // The percentage is checked as a 0–1 fraction with the same tolerance above 1 as
                // the other sources.
                if (error != 0 || percentage < 0f || percentage > 1.001f) return false;

                level = percentage;
                if (_getBool != null)
                {
                    error = 0;
                    bool isCharging = _getBool(HmdIndex, PropDeviceIsCharging, ref error);
                    // A missing bool getter or an error leaves charging false while the level is
                    // still returned.
                    charging = error == 0 && isCharging;
                }
                return true;
            }
            catch (Exception ex)
            {
                Melon<Main>.Logger.Msg("SteamVR battery query failed: " + ex.Message);
                return false;
            }
        }

        public static void Shutdown() => Cleanup();

        private static bool EnsureReady()
        {
            if (_tried) return _ready;
            _tried = true;
            // The bridge relies on kernel32 exports, so any other platform skips it.
            if (Application.platform != RuntimePlatform.WindowsPlayer
                && Application.platform != RuntimePlatform.WindowsEditor) return false;
            try
            {
                IntPtr module = GetModuleHandleW("openvr_api.dll");
                if (module == IntPtr.Zero) return false;
                _getInterface = Bind<GetGenericInterface>(module, "VR_GetGenericInterface");
                if (_getInterface == null) { Cleanup(); return false; }
                int boolIndex, floatIndex;
                IntPtr system = GetSystem(out boolIndex, out floatIndex);
                // Only the float getter is required. A missing bool getter just means no provides
                // check and no charging flag.
                if (system == IntPtr.Zero) { Cleanup(); return false; }
                _getBool = BindTable<GetBoolProperty>(system, boolIndex);
                _getFloat = BindTable<GetFloatProperty>(system, floatIndex);
                if (_getFloat == null) { Cleanup(); return false; }
                _ready = true;
                return true;
            }
            catch (Exception ex)
            {
                Melon<Main>.Logger.Warning("SteamVR battery setup failed: " + ex.Message);
                Cleanup();
                return false;
            }
        }

        private static IntPtr GetSystem(out int boolIndex, out int floatIndex)
        {
            boolIndex = -1;
            floatIndex = -1;
            int error = 0;
            // The newer interface is tried first. Each version has its own slot layout, so the
            // indices returned must match the table that was found.
            IntPtr table = _getInterface(InterfaceVersion026, ref error);
            if (error == 0 && table != IntPtr.Zero)
            {
                boolIndex = 22;
                floatIndex = 23;
                return table;
            }
            // Reset so that a leftover value from the 026 query cannot reject a good 023 table.
            error = 0;
            table = _getInterface(InterfaceVersion023, ref error);
            if (error == 0 && table != IntPtr.Zero)
            {
                boolIndex = 21;
                floatIndex = 22;
                return table;
            }
            return IntPtr.Zero;
        }

        private static T Bind<T>(IntPtr module, string name) where T : class
        {
            IntPtr address = GetProcAddress(module, name);
            if (address == IntPtr.Zero) return null;
            return Marshal.GetDelegateForFunctionPointer(address, typeof(T)) as T;
        }

        private static T BindTable<T>(IntPtr table, int index) where T : class
        {
            if (table == IntPtr.Zero) return null;
            // Each slot is one pointer wide, so slot 23 in a 64-bit process is read at byte offset
            // 23 × 8 = 184.
            IntPtr address = Marshal.ReadIntPtr(table, index * IntPtr.Size);
            if (address == IntPtr.Zero) return null;
            return Marshal.GetDelegateForFunctionPointer(address, typeof(T)) as T;
        }

        /// <summary>
        /// Clears every binding together, so a partial setup never leaves a delegate behind with
        /// _ready false.
        /// </summary>
        private static void Cleanup()
        {
            _ready = false;
            _getFloat = null;
            _getBool = null;
            _getInterface = null;
        }
    }
}
