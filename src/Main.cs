/*
 * MelonLoader entry point that wires the mod's subsystems into the game loop. Both the static
 * constructor and OnInitializeMelon install an assembly-resolve handler that answers LabFusion
 * requests only with an already loaded 1.14.x assembly. Initialization loads preferences and
 * loadouts, builds the menu, registers abilities, the laser-eye sync module and the BoneLib page.
 * Each frame, catalog, status and beams update even without a player body; everything else runs
 * only once a rig is found. Scene loads reset per-scene state in several subsystems.
 */
using System;
using System.Reflection;
using BoneLib;
using Il2CppSLZ.Marrow;
using LabFusion.Data;
using LabFusion.SDK.Modules;
using MelonLoader;
using UnityEngine;

[assembly: MelonInfo(typeof(BoneMenu.Main), "BoneMenu", "1.0.0", "BoneMenu")]

namespace BoneMenu
{
    public class Main : MelonMod
    {
        /// <summary>
        /// The trigger detects chest touches; its LastTouchTime also drives the chest ball.
        /// </summary>
        private readonly ChestTrigger _trigger = new ChestTrigger();
        private MenuSet _menu;
        private readonly ChestBall _ball = new ChestBall();
        private bool _bodyLogged;
        /// <summary>
        /// Unlike _bodyLogged, this flag never resets, so the catalog scan is requested once per
        /// session.
        /// </summary>
        private bool _firstScanRequested;
        /// <summary>
        /// Time.time before which the "no body" debug line is not logged again.
        /// </summary>
        private float _nextNoBodyLog;
        /// <summary>
        /// Holds last frame's panic-button state so grips reset only when the button is first
        /// pressed.
        /// </summary>
        private bool _panicButtonWasHeld;
        /// <summary>
        /// Starts at -1 so the first SafeCatalogStatus call sees a change unless Catalog.Version is
        /// also -1.
        /// </summary>
        private int _shownCatalogVersion = -1;
        private bool _shownCatalogScanning;
        private const int SupportedFusionMajor = 1;
        private const int SupportedFusionMinor = 14;

        /// <summary>
        /// Runs before any member of Main is used, so the resolver is installed before Fusion types
        /// are resolved.
        /// </summary>
        static Main()
        {
            InstallFusionResolver();
        }

        public override void OnInitializeMelon()
        {
            // Install the exact-version guard if the static constructor has not already done so.
            InstallFusionResolver();
            // Load persisted user data, then construct the menu.
            Prefs.Load();
            Loadouts.Load();
            _menu = new MenuSet();
            LoggerInstance.Msg("telvania loaded. Touch your chest twice to open the menu.");
            Abilities.RegisterAll();
            try
            {
                // If registration fails, the warning is logged and the rest of the mod loads
                // without laser-eye sync.
                ModuleManager.RegisterModule<LaserEyesSyncModule>();
            }
            catch (Exception ex)
            {
                LoggerInstance.Warning("Could not register laser eyes sync module: " + ex.Message);
            }
            try { BoneLibPage.Create(_ball, ToggleMenuNow, SetMenuEnabled, ResetMenuFont); }
            catch (Exception ex) { LoggerInstance.Warning("Could not add the BoneLib menu page: " + ex.Message); }
        }

        public override void OnUpdate()
        {
            Catalog.Tick();
            SafeCatalogStatus();
            // Optional subsystems are wrapped, so their exceptions cannot stop the rest of the
            // frame.
            try { LaserEyesBeams.Tick(); }
            catch (Exception ex) { OptionalFailure("laser beams", ex); }
            var rig = GetLocalRig();
            if (rig == null)
            {
                // Resetting these when the body disappears means the next body is logged again and
                // a button held through a load does not count as a fresh press.
                _bodyLogged = false;
                _panicButtonWasHeld = false;
                QuickActions.ResetInput();
                SafeStatus(Prefs.MenuEnabled ? "Status: loaded, waiting for a level" : "Status: menu DISABLED", false);
                if (Time.time >= _nextNoBodyLog)
                {
                    // Limits the "no body" debug line to once every ten seconds.
                    _nextNoBodyLog = Time.time + 10f;
                    LoggerInstance.Msg("[debug] no player body yet (menu waits until you are inside a level)");
                }
                return;
            }
            if (!_bodyLogged)
            {
                _bodyLogged = true;
                LoggerInstance.Msg("[debug] player body found: chest touch is now active");
                if (!_firstScanRequested)
                {
                    _firstScanRequested = true;
                    // The first catalog scan waits until a player body exists.
                    Catalog.RequestScan();
                }
            }
            BodyScale.Update(rig, Time.deltaTime);
            try { AvatarMemory.Tick(rig); }
            catch (Exception ex) { OptionalFailure("avatar memory", ex); }
            if (Prefs.MenuEnabled)
            {
                if (_trigger.Update(rig)) _menu.Toggle(rig);
            }
            else
            {
                // While the menu is disabled, the trigger is reset every frame so no half-finished
                // double touch carries over once it is enabled again.
                _trigger.Reset();
                if (_menu.IsOpen) _menu.Close();
            }
            // The menu still ticks every frame when disabled.
            _menu.Tick(rig, Time.deltaTime);
            SpawnGunButton.Poll();
            QuickActions.Tick(rig);
            HeadsetBattery.Tick(_menu.IsOpen);
            PointDeleteTool.Tick(rig, _menu.IsOpen);
            _ball.Tick(rig, _trigger.LastTouchTime);
            Abilities.Tick(rig);
            try { ModPresenceTags.Tick(); }
            catch (Exception ex) { OptionalFailure("presence tags", ex); }
            try { Actions.TickPendingDeletes(); }
            catch (Exception ex) { OptionalFailure("pending deletes", ex); }
            bool armed = Prefs.PanicButtonEnabled && AbilityInput.IsHeld(JetpackButton.RightA);
            // Grips reset only on the frame the button goes from released to held; holding it does
            // not repeat the reset.
            if (armed && !_panicButtonWasHeld) Actions.ResetGrips(rig);
            _panicButtonWasHeld = armed;
            if (!Prefs.MenuEnabled) { SafeStatus("Status: menu DISABLED - enable it in the BoneLib menu", false); return; }
            SafeStatus(_menu.IsOpen ? "Status: menu OPEN (touch chest twice to close)" : "Status: READY - touch your chest twice", true);
        }

        public override void OnFixedUpdate()
        {
            // The rig passed here may be null when there is no player body.
            Abilities.FixedTick(GetLocalRig());
        }

        public override void OnApplicationQuit()
        {
            LaserEyesBeams.Clear();
            HeadsetBattery.Shutdown();
        }

        public override void OnLateUpdate()
        {
            var rig = GetLocalRig();
            _menu.LateTick(rig);
            Abilities.LateTick(rig);
        }

        public override void OnSceneWasInitialized(int buildIndex, string sceneName)
        {
            _menu.OnSceneChanged();
            QuickActions.ResetInput();
            PointDeleteTool.OnSceneChanged();
            Actions.ClearPendingDeletes();
            LaserEyesBeams.Clear();
            _ball.OnSceneChanged();
            ModPresenceTags.OnSceneChanged();
        }

        private void ToggleMenuNow()
        {
            if (!Prefs.MenuEnabled)
            {
                LoggerInstance.Warning("The main menu is disabled. Turn on 'Menu enabled' in the BoneLib menu first.");
                return;
            }
            var rig = GetLocalRig();
            if (rig == null) { LoggerInstance.Warning("No player body yet: cannot open the menu."); return; }
            _menu.Toggle(rig);
        }

        private void ResetMenuFont()
        {
            try
            {
                UiText.ResetFont();
                _menu.Rebuild();
                LoggerInstance.Msg("Menu font reset; menu labels rebuilt.");
            }
            catch (Exception ex)
            {
                LoggerInstance.Error("Could not reset the menu font: " + ex);
            }
        }

        private void SetMenuEnabled(bool enabled)
        {
            Prefs.MenuEnabled = enabled;
            Prefs.Save();
            _trigger.Reset();
            if (!enabled) _menu.Close();
            LoggerInstance.Msg(enabled ? "Main menu enabled; touch your chest twice to open it." : "Main menu disabled; chest touches are ignored until re-enabled.");
        }

        private void SafeCatalogStatus()
        {
            // The page text is rebuilt only when the catalog version or scanning flag changes, not
            // every frame.
            if (_shownCatalogVersion == Catalog.Version && _shownCatalogScanning == Catalog.Scanning) return;
            _shownCatalogVersion = Catalog.Version; _shownCatalogScanning = Catalog.Scanning;
            try { BoneLibPage.SetCatalog(Catalog.Scanning ? "Barcodes: reading..." : "Barcodes: " + Catalog.Avatars.Count + " avatars, " + Catalog.Spawnables.Count + " spawnables"); }
            catch { }
        }

        private static void SafeStatus(string text, bool good)
        {
            try { BoneLibPage.SetStatus(text, good); } catch { }
        }

        private static bool _optionalFailureLogged;

        private static void OptionalFailure(string area, Exception e)
        {
            // The flag is shared by all areas, so only the first optional failure in the session
            // is logged.
            if (_optionalFailureLogged) return;
            _optionalFailureLogged = true;
            Melon<Main>.Logger.Warning("Optional " + area + " update failed; the menu will keep working: " + e.Message);
        }

        // --- exact-version LabFusion host policy -------------------------------------------
        // Requests for LabFusion 1.14.x resolve to the loaded 1.14.x assembly.
        // Any other Fusion line is refused, not redirected.

        private static bool _fusionResolverInstalled;
        private static string _loggedFusionRedirect;
        private static string _loggedFusionRefusal;

        private static void InstallFusionResolver()
        {
            // The guard keeps the two install calls from adding the handler twice.
            if (_fusionResolverInstalled) return;
            _fusionResolverInstalled = true;
            AppDomain.CurrentDomain.AssemblyResolve += ResolveFusionAssembly;
        }

        private static Assembly ResolveFusionAssembly(object sender, ResolveEventArgs args)
        {
            try
            {
                var requested = new AssemblyName(args.Name);
                // Returning null for any other assembly name leaves it to other handlers or normal
                // load failure.
                if (!string.Equals(requested.Name, "LabFusion", StringComparison.OrdinalIgnoreCase)) return null;

                // Major and minor must be exactly 1 and 14; build and revision are ignored, so
                // 1.14.2 is accepted and 1.15.0 is refused.
                if (!IsSupportedFusionVersion(requested.Version))
                {
                    RefuseFusion("requested " + requested.FullName + " is not LabFusion 1.14.x");
                    return null;
                }

                // Returns the first loaded LabFusion with a supported version; a loaded LabFusion
                // with another version is logged and skipped.
                foreach (var candidate in AppDomain.CurrentDomain.GetAssemblies())
                {
                    if (candidate == null) continue;
                    AssemblyName candidateName;
                    try { candidateName = candidate.GetName(); }
                    catch { continue; }
                    if (!string.Equals(candidateName.Name, "LabFusion", StringComparison.OrdinalIgnoreCase)) continue;
                    if (!IsSupportedFusionVersion(candidateName.Version))
                    {
                        RefuseFusion("loaded " + candidateName.FullName + " is not LabFusion 1.14.x");
                        continue;
                    }

                    // Each distinct redirect target is logged only once.
                    if (_loggedFusionRedirect != candidateName.FullName)
                    {
                        _loggedFusionRedirect = candidateName.FullName;
                        try { Melon<Main>.Logger.Warning("Using loaded " + candidateName.FullName + " for " + requested.FullName + "."); }
                        catch { }
                    }
                    return candidate;
                }
            }
            catch { }
            // Any exception during resolution also ends in null.
            return null;
        }

        private static bool IsSupportedFusionVersion(Version version)
        {
            return version != null && version.Major == SupportedFusionMajor && version.Minor == SupportedFusionMinor;
        }

        private static void RefuseFusion(string detail)
        {
            // Only consecutive repeats of the same detail are suppressed, so alternating refusals
            // are each logged.
            if (_loggedFusionRefusal == detail) return;
            _loggedFusionRefusal = detail;
            try { Melon<Main>.Logger.Warning("Refusing LabFusion assembly redirect: " + detail + "."); }
            catch { }
        }

        private static RigManager GetLocalRig()
        {
            // Prefer BoneLib's player rig; fall back to Fusion's rig data when BoneLib has not bound the player yet.
            try
            {
                var boneRig = BoneLib.Player.RigManager;
                if (boneRig != null) return boneRig;
            }
            catch { }
            try
            {
                // Any exception from either source gives null, which callers treat as no player
                // body.
                return RigData.HasPlayer ? RigData.Refs.RigManager : null;
            }
            catch
            {
                return null;
            }
        }
    }
}
