/*
 * Puts a holographic spawn gun on the player's left thigh and a floating catalog panel in front of
 * the head. The panel opens while SpawnGunButton.HoldActive is set or while a hand grips the gun.
 * A ray from the pointer hand presses panel buttons to browse categories, pages and a text search.
 * In the world, the trigger previews and then spawns the selected barcode, or in despawn mode
 * deletes a spawned prop. Tick runs all of this each frame in a fixed order, and RefreshPanel is
 * the one place that rebuilds the lists from Catalog and Prefs and repaints the panel. Every
 * created object and material is tracked so that DestroyVisuals can tear them down and
 * BuildVisuals can rebuild them.
 */
using System;
using System.Collections.Generic;
using BoneLib;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Interaction;
using Il2CppSLZ.Marrow.Pool;
using Il2CppSLZ.Marrow.Warehouse;
using LabFusion.Scene;
using MelonLoader;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace BoneMenu
{
    /// <summary>
    /// All per-instance state lives in the fields at the bottom of the class. OnEnable and
    /// OnDisable reset that state, and per-frame work goes through Tick and LateTick.
    /// </summary>
    public class ThighSpawnGunAbility : Ability
    {
        /// <summary>
        /// The browse grid has 7 rows of 2 item buttons, so one page holds 14 entries. Slot i on
        /// page p shows _visible[p * 14 + i]. For example, slot 3 on page 2 (zero-based) shows
        /// entry 31.
        /// </summary>
        private const int ItemRows = 7;
        private const int ItemColumns = 2;
        private const int ItemsPerPage = ItemRows * ItemColumns;
        /// <summary>
        /// The number of category buttons visible at once. UpdateCategorySlots slides this 7-wide
        /// window over the full category list so that the selected category stays near the middle.
        /// </summary>
        private const int CategorySlots = 7;
        /// <summary>
        /// Rows per search-result page. A query with 13 hits therefore gives three pages holding 6,
        /// 6 and 1 results.
        /// </summary>
        private const int SearchResultRows = 6;
        /// <summary>
        /// These three names are always added first by BuildCategories, so they occupy indices 0, 1
        /// and 2 of _categories. The tab buttons find them by case-insensitive name.
        /// </summary>
        private const string AllCategory = "ALL";
        private const string RecentCategory = "RECENT";
        private const string FavoritesCategory = "FAVORITES";

        /// <summary>
        /// This is the ray-hit area used by TryPanelRay, measured in panel-local units. The "Outer"
        /// frame is drawn slightly larger (0.64 × 0.46), but rays that land on that outer rim do
        /// not count as panel hits.
        /// </summary>
        private const float PanelWidth = 0.62f, PanelHeight = 0.44f;

        public override string Name { get { return "Thigh spawn gun"; } }
        public override SyncKind Sync { get { return SyncKind.LabFusionSynced; } }

        /// <summary>
        /// True when any enabled instance of this ability exists in Abilities.All. Other code can
        /// ask this without holding a reference to the instance.
        /// </summary>
        public static bool Active
        {
            get
            {
                for (int i = 0; i < Abilities.All.Count; i++)
                {
                    ThighSpawnGunAbility ability = Abilities.All[i] as ThighSpawnGunAbility;
                    if (ability != null && ability.Enabled) return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Visuals are destroyed before anything else, so enabling while objects still exist cannot
        /// leave a second gun in the scene. Failures are logged and not rethrown, which leaves the
        /// ability enabled but without visuals. Tick then retries the build because _gunRoot is
        /// still null.
        /// </summary>
        public override void OnEnable(RigManager rig)
        {
            try
            {
                DestroyVisuals();

                _selectedBarcode = null;
                _categoryIndex = 0;
                _page = 0;
                _searchTyping = false;
                _searchQuery = "";
                _searchPage = 0;
                _despawnMode = false;
                _notice = "";
                _noticeUntil = 0f;
                _panelWasOpen = false;
                _triggerWasDown = false;
                _nextAction = 0f;
                _nextMenuAction = 0f;
                _repeatButton = null;
                _repeatAt = 0f;
                _hover = null;
                _panelRayHit = false;
                _lastWorldHitValid = false;
                _heldHand = null;
                _heldLeft = false;
                _panelFromGrab = false;
                _leftGripWasDown = false;
                _rightGripWasDown = false;
                // These sentinel values are overwritten almost at once, because BuildVisuals ends
                // in BuildPanel, which calls RefreshPanel and records the current versions.
                _shownCatalogVersion = -1;
                _shownCustomVersion = -1;
                _shownRedacted = Prefs.ShowRedacted;
                _shownTheme = int.MinValue;

                // BuildVisuals needs the rig so that it can place the gun with Follow straight
                // away and remember which rig it was built for.
                BuildVisuals(rig);
                Melon<Main>.Logger.Msg("Thigh spawn gun ready: hold the LEFT upper face button (Y) to open it.");
            }
            catch (Exception ex)
            {
                Melon<Main>.Logger.Error("Thigh spawn gun could not start: " + ex);
            }
        }

        /// <summary>
        /// Hiding the panel first cancels any active preview, so turning the ability off never
        /// spawns a half-aimed item. DestroyVisuals then releases every object, clip and material.
        /// </summary>
        public override void OnDisable(RigManager rig)
        {
            try
            {
                HidePanel();
                DestroyVisuals();
                _selectedBarcode = null;
                _panelWasOpen = false;
                _triggerWasDown = false;
                _heldHand = null;
                _heldLeft = false;
                _panelFromGrab = false;
                _leftGripWasDown = false;
                _rightGripWasDown = false;
                _nextMenuAction = 0f;
                _repeatButton = null;
                _repeatAt = 0f;
                // Clears the thumbstick arming state, so the stick must return near centre before
                // it can scroll again after re-enabling.
                ResetThumbstickScroll();
                _hover = null;
                _panelRayHit = false;
                _lastWorldHitValid = false;
                Melon<Main>.Logger.Msg("Thigh spawn gun off.");
            }
            catch (Exception ex)
            {
                Melon<Main>.Logger.Warning("Thigh spawn gun cleanup failed: " + ex.Message);
            }
        }

        /// <summary>
        /// The per-frame driver. Any exception is logged and the panel is hidden, and the next
        /// frame starts again from the top.
        /// </summary>
        public override void Tick(RigManager rig)
        {
            // Without a head transform neither the gun nor the panel can be placed, so the panel
            // is hidden and nothing else runs this frame.
            if (rig == null || rig.physicsRig == null || rig.physicsRig.m_head == null)
            {
                HidePanel();
                return;
            }

            try
            {
                // The visuals are rebuilt when any root is missing or when the RigManager instance
                // differs from the one they were built for.
                if (_gunRoot == null || _panelRoot == null || _gunRig != rig)
                {
                    DestroyVisuals();
                    BuildVisuals(rig);
                }
                // Guards the case where the build above left a root null, so the update calls
                // below never touch missing objects.
                if (_gunRoot == null || _panelRoot == null) return;

                // Positioning happens before input handling, so the pointer rays this frame are
                // tested against the panel's current pose.
                Follow(rig);
                UpdateTheme();
                UpdateHologram();
                UpdateGrip(rig);

                // Holding B on the right controller (see RightTopHeld) forces the panel closed
                // even while the gun is gripped or the open button is held.
                bool rightTop = RightTopHeld();
                bool gripOpen = _panelFromGrab && _heldHand != null;
                // The hold-to-open path is blocked while a chest menu is open, so the two menus
                // never show together through this route.
                bool yHeld = SpawnGunButton.HoldActive && !MenuSet.IsAnyOpen;
                bool open = (gripOpen || yHeld) && !rightTop;
                // Closed path: the panel is hidden only on the frame it closes.
                // UpdateClosedTrigger keeps the trigger edge state current, so the panel can
                // reopen with the trigger already pressed without firing a click.
                if (!open)
                {
                    if (_panelWasOpen) HidePanel();
                    _panelWasOpen = false;
                    UpdateClosedTrigger(rig);
                    return;
                }

                // The first open frame builds fresh panel state through OpenPanel. _panelWasOpen
                // makes sure this happens only once per opening.
                if (!_panelWasOpen)
                {
                    OpenPanel(rig);
                    _panelWasOpen = true;
                    Melon<Main>.Logger.Msg("[debug] Thigh spawn gun: panel opened by " + (gripOpen ? "grab" : "Y hold") + ".");
                }

                // Refreshes only when something RefreshPanel depends on has changed since it last
                // recorded these three values, so the lists are not rebuilt every frame.
                if (_shownCatalogVersion != Catalog.Version
                    || _shownCustomVersion != Prefs.CustomCategoryVersion
                    || _shownRedacted != Prefs.ShowRedacted)
                {
                    RefreshPanel();
                }

                // Notices last two seconds (see SetNotice). After that the status line falls back
                // to the mode or selection text.
                if (!string.IsNullOrEmpty(_notice) && Time.time >= _noticeUntil)
                {
                    _notice = "";
                    UpdateStatus();
                }

                // The order matters. UpdatePointer sets _hover and _panelRayHit, UpdateTrigger
                // acts on them, and UpdateButtonLooks then highlights whatever is hovered.
                UpdatePointer(rig);
                UpdateTrigger(rig);
                UpdateThumbstickScroll();
                UpdateButtonLooks();
            }
            catch (Exception ex)
            {
                Melon<Main>.Logger.Error("Thigh spawn gun tick failed: " + ex);
                HidePanel();
            }
        }

        /// <summary>
        /// Applies the held pose once more in the late pass, so the gun matches the hand's
        /// transform as it stands at that point in the frame.
        /// </summary>
        public override void LateTick(RigManager rig)
        {
            if (_heldHand != null && _weaponRoot != null) ApplyHeldPose(_heldHand);
        }

        /// <summary>
        /// Creates the materials first, then the gun (procedural, then the imported model), then
        /// audio, preview, orb and panel, and finally places everything on the thigh.
        /// </summary>
        private void BuildVisuals(RigManager rig)
        {
            _gunRig = rig;
            // Recording the theme version here stops UpdateTheme from re-theming a gun that was
            // just built with the current theme.
            _shownTheme = Theme.Version;

            // The integer is the render queue. The gun parts use 3090 to 3101, so later queues
            // draw over earlier ones. For example, the edge lines (3100) and the preview (3101)
            // draw after the body (3090).
            _accentMaterial = NewMaterial(MenuShaders.Solid, Theme.Accent, 0);
            _gunMaterial = NewHoloMaterial(new Color(0.008f, 0.012f, 0.018f, 0.55f), 3090);
            _gunLightMaterial = NewHoloMaterial(new Color(0.055f, 0.36f, 0.41f, 0.3f), 3090);
            _tealMaterial = NewHoloMaterial(new Color(0.08f, 0.9f, 0.88f, 0.34f), 3091);
            _metalMaterial = NewHoloMaterial(new Color(0.56f, 0.94f, 1f, 0.26f), 3091);
            _glowMaterial = NewHoloMaterial(new Color(0.62f, 0.18f, 1f, 0.76f), 3094);
            _whiteMaterial = NewHoloMaterial(new Color(0.88f, 1f, 1f, 0.52f), 3092);
            _redMaterial = NewHoloMaterial(new Color(1f, 0.22f, 0.25f, 0.62f), 3093);
            _screenMaterial = NewHoloMaterial(new Color(0.18f, 1f, 1f, 0.64f), 3094);
            _holoEdgeMaterial = NewHoloMaterial(new Color(0.32f, 1f, 1f, 0.9f), 3100);
            _previewMaterial = NewHoloMaterial(new Color(0.16f, 1f, 0.92f, 0.34f), 3101);

            Color themeHolo = Theme.Accent;
            // These three materials are handed to SpawnGunModel.Load for the imported model.
            // ApplyGunTheme later re-tints them from Theme.Accent.
            _modelBodyMaterial = NewHoloMaterial(WithAlpha(themeHolo, 0.30f), 3090);
            _modelDetailMaterial = NewHoloMaterial(WithAlpha(Color.Lerp(themeHolo, Color.white, 0.42f), 0.58f), 3092);
            _modelGlowMaterial = NewHoloMaterial(WithAlpha(themeHolo, 0.86f), 3094);

            // The root scale follows BodyScale.Factor with a floor of 0.01, so a zero or negative
            // factor cannot collapse or mirror the gun. Follow repeats this every frame.
            _gunRoot = new GameObject("MelteRel_ThighSpawnGun");
            _gunRoot.transform.localScale = Vector3.one * Mathf.Max(0.01f, BodyScale.Factor);
            Transform t = _gunRoot.transform;

            // A separate weapon root lets the held pose move only the weapon, while _gunRoot stays
            // attached to the thigh. ResetWeaponPose snaps the weapon back to zero local offset.
            _weaponRoot = new GameObject("Weapon");
            _weaponRoot.transform.SetParent(t, false);
            t = _weaponRoot.transform;

            // Procedural fallback geometry in gun-local metres. The barrel runs along local −Y,
            // with the muzzle near y −0.236, and the grip sits near y +0.105. ApplyHeldPose and
            // GrabPoint rely on this layout.
            GameObject fallbackGun = new GameObject("ProceduralGunFallback");
            fallbackGun.transform.SetParent(t, false);
            t = fallbackGun.transform;

            AddGunBox(t, "Body", new Vector3(0, 0.005f, 0.062f), new Vector3(0.098f, 0.205f, 0.078f), _tealMaterial);
            AddGunBox(t, "BodyLower", new Vector3(0, -0.005f, 0.033f), new Vector3(0.108f, 0.185f, 0.026f), _tealMaterial);
            AddGunCylinder(t, "FrontCap", new Vector3(0, -0.095f, 0.062f), new Vector3(0.052f, 0.105f, 0.052f), Quaternion.Euler(0, 0, 90), _tealMaterial);
            AddGunCylinder(t, "ShellEdgeTopLeft", new Vector3(-0.045f, 0.005f, 0.097f), new Vector3(0.018f, 0.205f, 0.018f), Quaternion.identity, _tealMaterial);
            AddGunCylinder(t, "ShellEdgeTopRight", new Vector3(0.045f, 0.005f, 0.097f), new Vector3(0.018f, 0.205f, 0.018f), Quaternion.identity, _tealMaterial);
            AddGunCylinder(t, "ShellEdgeBottomLeft", new Vector3(-0.045f, 0.005f, 0.027f), new Vector3(0.018f, 0.205f, 0.018f), Quaternion.identity, _tealMaterial);
            AddGunCylinder(t, "ShellEdgeBottomRight", new Vector3(0.045f, 0.005f, 0.027f), new Vector3(0.018f, 0.205f, 0.018f), Quaternion.identity, _tealMaterial);

            AddGunCylinder(t, "RearCap", new Vector3(0, 0.1f, 0.065f), new Vector3(0.05f, 0.1f, 0.05f), Quaternion.Euler(0, 0, 90), _gunMaterial);
            AddGunBox(t, "CapsuleHousing", new Vector3(0, 0.115f, 0.065f), new Vector3(0.1f, 0.1f, 0.11f), _tealMaterial);
            AddGunCylinder(t, "CapsuleEnd", new Vector3(0, 0.16f, 0.065f), new Vector3(0.045f, 0.04f, 0.045f), Quaternion.identity, _gunLightMaterial);
            AddGunCylinder(t, "CapsuleRing", new Vector3(0, 0.13f, 0.065f), new Vector3(0.052f, 0.012f, 0.052f), Quaternion.identity, _tealMaterial);
            AddGunCylinder(t, "CatBadge", new Vector3(0.055f, 0.105f, 0.075f), new Vector3(0.028f, 0.004f, 0.028f), Quaternion.Euler(0, 0, 90), _whiteMaterial);
            AddGunBox(t, "CatEarA", new Vector3(0.058f, 0.094f, 0.092f), new Vector3(0.004f, 0.008f, 0.008f), _whiteMaterial);
            AddGunBox(t, "CatEarB", new Vector3(0.058f, 0.116f, 0.092f), new Vector3(0.004f, 0.008f, 0.008f), _whiteMaterial);
            AddGunBox(t, "CatEyeA", new Vector3(0.058f, 0.1f, 0.079f), new Vector3(0.002f, 0.005f, 0.004f), _gunMaterial);
            AddGunBox(t, "CatEyeB", new Vector3(0.058f, 0.11f, 0.079f), new Vector3(0.002f, 0.005f, 0.004f), _gunMaterial);

            AddGunBox(t, "ProjectorMount", new Vector3(0, -0.095f, 0.065f), new Vector3(0.1f, 0.055f, 0.095f), _gunMaterial);
            AddGunCylinder(t, "ProjectorBarrel", new Vector3(0, -0.155f, 0.065f), new Vector3(0.075f, 0.13f, 0.075f), Quaternion.identity, _gunMaterial);
            AddGunCylinder(t, "BarrelCollar", new Vector3(0, -0.223f, 0.065f), new Vector3(0.085f, 0.014f, 0.085f), Quaternion.identity, _tealMaterial);
            AddGunCylinder(t, "MuzzleGlow", new Vector3(0, -0.231f, 0.065f), new Vector3(0.066f, 0.008f, 0.066f), Quaternion.identity, _glowMaterial);
            AddGunCylinder(t, "MuzzleCore", new Vector3(0, -0.236f, 0.065f), new Vector3(0.044f, 0.004f, 0.044f), Quaternion.identity, _gunMaterial);
            AddGunCylinder(t, "MuzzleBeam", new Vector3(0, -0.33f, 0.065f), new Vector3(0.01f, 0.08f, 0.01f), Quaternion.identity, _glowMaterial);

            AddGunCylinder(t, "TopTube", new Vector3(0, -0.08f, 0.115f), new Vector3(0.045f, 0.1f, 0.045f), Quaternion.identity, _gunMaterial);
            AddGunCylinder(t, "TopTubeRing", new Vector3(0, -0.13f, 0.115f), new Vector3(0.052f, 0.014f, 0.052f), Quaternion.identity, _tealMaterial);
            AddGunBox(t, "TopRail", new Vector3(0, -0.005f, 0.11f), new Vector3(0.06f, 0.17f, 0.018f), _gunMaterial);
            // Six rail ribs spaced 0.028 apart. The first sits at y −0.07 and the last at −0.07 +
            // 5 × 0.028 = 0.07.
            for (int i = 0; i < 6; i++)
                AddGunBox(t, "RailRib" + (i + 1), new Vector3(0, -0.07f + i * 0.028f, 0.122f), new Vector3(0.062f, 0.01f, 0.01f), _gunLightMaterial);

            AddGunCylinder(t, "CarryHandleBar", new Vector3(0, 0.055f, 0.154f), new Vector3(0.018f, 0.065f, 0.018f), Quaternion.identity, _tealMaterial);
            AddGunCylinder(t, "CarryHandleFront", new Vector3(0, -0.01f, 0.132f), new Vector3(0.014f, 0.03f, 0.014f), Quaternion.Euler(90, 0, 0), _gunMaterial);
            AddGunCylinder(t, "CarryHandleRear", new Vector3(0, 0.12f, 0.132f), new Vector3(0.014f, 0.03f, 0.014f), Quaternion.Euler(90, 0, 0), _gunMaterial);

            AddGunCylinder(t, "FanHousing", new Vector3(-0.058f, 0.015f, 0.062f), new Vector3(0.044f, 0.006f, 0.044f), Quaternion.Euler(0, 0, 90), _gunMaterial);
            AddGunCylinder(t, "FanGlow", new Vector3(-0.062f, 0.015f, 0.062f), new Vector3(0.034f, 0.004f, 0.034f), Quaternion.Euler(0, 0, 90), _glowMaterial);
            AddGunCylinder(t, "FanHub", new Vector3(-0.065f, 0.015f, 0.062f), new Vector3(0.01f, 0.004f, 0.01f), Quaternion.Euler(0, 0, 90), _gunMaterial);
            // Four blades on one hub, turned 0°, 45°, 90° and 135° about local X, so together they
            // look like eight spokes.
            for (int i = 0; i < 4; i++)
            {
                GameObject blade = AddGunBox(t, "FanBlade" + (i + 1), new Vector3(-0.064f, 0.015f, 0.062f), new Vector3(0.003f, 0.03f, 0.008f), _gunLightMaterial);
                blade.transform.localRotation = Quaternion.Euler(i * 45f, 0, 0);
            }

            AddGunCylinder(t, "CompressorDrum", new Vector3(-0.075f, 0.065f, 0.085f), new Vector3(0.045f, 0.035f, 0.045f), Quaternion.Euler(0, 0, 90), _metalMaterial);
            AddGunCylinder(t, "CompressorRing", new Vector3(-0.095f, 0.065f, 0.085f), new Vector3(0.052f, 0.012f, 0.052f), Quaternion.Euler(0, 0, 90), _tealMaterial);
            AddGunCylinder(t, "CompressorPipeTop", new Vector3(-0.072f, 0.095f, 0.085f), new Vector3(0.012f, 0.045f, 0.012f), Quaternion.identity, _metalMaterial);
            AddGunCylinder(t, "CompressorPipeBottom", new Vector3(-0.072f, 0.04f, 0.085f), new Vector3(0.012f, 0.045f, 0.012f), Quaternion.identity, _metalMaterial);

            AddGunBox(t, "ScreenBezel", new Vector3(0.058f, 0, 0.06f), new Vector3(0.008f, 0.085f, 0.06f), _gunMaterial);
            AddGunBox(t, "Screen", new Vector3(0.063f, 0, 0.06f), new Vector3(0.003f, 0.068f, 0.045f), _screenMaterial);
            AddGunBox(t, "ScreenLineA", new Vector3(0.065f, -0.012f, 0.06f), new Vector3(0.002f, 0.006f, 0.04f), _gunMaterial);
            AddGunBox(t, "ScreenLineB", new Vector3(0.065f, 0.01f, 0.06f), new Vector3(0.002f, 0.004f, 0.032f), _gunMaterial);

            AddGunBox(t, "GammonPlate", new Vector3(-0.053f, -0.02f, 0.038f), new Vector3(0.004f, 0.075f, 0.022f), _whiteMaterial);
            AddGunBox(t, "GammonInset", new Vector3(-0.055f, -0.02f, 0.038f), new Vector3(0.002f, 0.064f, 0.014f), _tealMaterial);

            AddGunCylinder(t, "PipeTopLeft", new Vector3(-0.036f, -0.015f, 0.108f), new Vector3(0.011f, 0.16f, 0.011f), Quaternion.identity, _metalMaterial);
            AddGunCylinder(t, "PipeTopRight", new Vector3(0.036f, -0.015f, 0.108f), new Vector3(0.011f, 0.16f, 0.011f), Quaternion.identity, _metalMaterial);
            AddGunCylinder(t, "PipeElbowLeft", new Vector3(-0.036f, -0.095f, 0.09f), new Vector3(0.011f, 0.06f, 0.011f), Quaternion.Euler(90, 0, 0), _metalMaterial);
            AddGunCylinder(t, "PipeElbowRight", new Vector3(0.036f, -0.095f, 0.09f), new Vector3(0.011f, 0.06f, 0.011f), Quaternion.Euler(90, 0, 0), _metalMaterial);
            AddGunCylinder(t, "PipeCollarLeft", new Vector3(-0.036f, -0.03f, 0.108f), new Vector3(0.018f, 0.014f, 0.018f), Quaternion.identity, _metalMaterial);
            AddGunCylinder(t, "PipeCollarRight", new Vector3(0.036f, -0.03f, 0.108f), new Vector3(0.018f, 0.014f, 0.018f), Quaternion.identity, _metalMaterial);

            // The grip pieces lean back 12° about X. The chained call sets the rotation on the box
            // that AddGunBox returns.
            AddGunBox(t, "Grip", new Vector3(0, 0.105f, 0.012f), new Vector3(0.055f, 0.095f, 0.105f), _gunMaterial).transform.localRotation = Quaternion.Euler(-12, 0, 0);
            AddGunBox(t, "GripHeel", new Vector3(0, 0.12f, -0.03f), new Vector3(0.06f, 0.05f, 0.04f), _gunLightMaterial).transform.localRotation = Quaternion.Euler(-12, 0, 0);
            AddGunBox(t, "GripPanel", new Vector3(-0.03f, 0.105f, 0.012f), new Vector3(0.008f, 0.075f, 0.07f), _gunLightMaterial).transform.localRotation = Quaternion.Euler(-12, 0, 0);
            AddGunBox(t, "TriggerGuardFront", new Vector3(0, 0.062f, 0.01f), new Vector3(0.014f, 0.055f, 0.03f), _gunMaterial);
            AddGunBox(t, "TriggerGuardBottom", new Vector3(0, 0.045f, -0.012f), new Vector3(0.014f, 0.02f, 0.045f), _gunMaterial);
            AddGunBox(t, "TriggerGuardRear", new Vector3(0, 0.035f, 0.01f), new Vector3(0.014f, 0.04f, 0.03f), _gunMaterial);
            AddGunBox(t, "Trigger", new Vector3(0, 0.055f, 0.006f), new Vector3(0.01f, 0.03f, 0.008f), _redMaterial);

            AddGunCylinder(t, "CapsuleGlow", new Vector3(0, 0.155f, 0.065f), new Vector3(0.043f, 0.006f, 0.043f), Quaternion.identity, _glowMaterial);

            AddGunBox(t, "HoloEdgeBodyLeft", new Vector3(-0.049f, 0.005f, 0.101f), new Vector3(0.004f, 0.205f, 0.003f), _holoEdgeMaterial);
            AddGunBox(t, "HoloEdgeBodyRight", new Vector3(0.049f, 0.005f, 0.101f), new Vector3(0.004f, 0.205f, 0.003f), _holoEdgeMaterial);
            AddGunBox(t, "HoloEdgeBodyTop", new Vector3(0f, 0.098f, 0.101f), new Vector3(0.098f, 0.004f, 0.003f), _holoEdgeMaterial);
            AddGunBox(t, "HoloEdgeBodyMid", new Vector3(0f, 0.005f, 0.101f), new Vector3(0.098f, 0.003f, 0.003f), _holoEdgeMaterial);
            AddGunBox(t, "HoloEdgeBodyLow", new Vector3(0f, -0.088f, 0.101f), new Vector3(0.098f, 0.004f, 0.003f), _holoEdgeMaterial);
            AddGunBox(t, "HoloEdgeCapsuleTop", new Vector3(0f, 0.163f, 0.122f), new Vector3(0.1f, 0.004f, 0.003f), _holoEdgeMaterial);
            AddGunBox(t, "HoloEdgeCapsuleLow", new Vector3(0f, 0.068f, 0.122f), new Vector3(0.1f, 0.004f, 0.003f), _holoEdgeMaterial);
            AddGunBox(t, "HoloEdgeCapsuleLeft", new Vector3(-0.049f, 0.115f, 0.122f), new Vector3(0.004f, 0.095f, 0.003f), _holoEdgeMaterial);
            AddGunBox(t, "HoloEdgeCapsuleRight", new Vector3(0.049f, 0.115f, 0.122f), new Vector3(0.004f, 0.095f, 0.003f), _holoEdgeMaterial);
            AddGunCylinder(t, "HoloProjectorRingA", new Vector3(0f, -0.178f, 0.065f), new Vector3(0.08f, 0.003f, 0.08f), Quaternion.identity, _holoEdgeMaterial);
            AddGunCylinder(t, "HoloProjectorRingB", new Vector3(0f, -0.205f, 0.065f), new Vector3(0.082f, 0.003f, 0.082f), Quaternion.identity, _holoEdgeMaterial);
            AddGunCylinder(t, "HoloFanRing", new Vector3(-0.061f, 0.015f, 0.062f), new Vector3(0.046f, 0.003f, 0.046f), Quaternion.Euler(0f, 0f, 90f), _holoEdgeMaterial);

            // The first scan plate belongs to the procedural gun. BuildImportedGun may replace it
            // with one sized to the model. UpdateHologram slides whichever plate is current
            // between _scanMinY and _scanMaxY.
            _holoScan = AddGunBox(t, "HoloScan", new Vector3(0f, -0.08f, 0.062f), new Vector3(0.102f, 0.004f, 0.086f), _holoEdgeMaterial).transform;

            // BuildImportedGun must run after the fallback exists so that it can hide it.
            // BuildOrbit must run after BuildImportedGun because it places the orb from
            // _modelBounds. ApplyGunTheme must run after all holo materials exist.
            BuildImportedGun(fallbackGun);
            BuildAudio();
            BuildPreview();
            BuildOrbit();
            ApplyGunTheme();

            // Follow only positions the panel when it is active. Here it mainly places the freshly
            // built gun on the thigh.
            BuildPanel();
            Follow(rig);

            Melon<Main>.Logger.Msg("Thigh spawn gun built on the left thigh.");
        }

        /// <summary>
        /// Tries to load the imported gun model under the weapon root. On success it hides the
        /// procedural gun. On a null result or an exception it keeps the procedural gun and its
        /// scan limits.
        /// </summary>
        private void BuildImportedGun(GameObject fallbackGun)
        {
            // The default bounds roughly cover the procedural gun: y from −0.33 to 0.16 and z from
            // −0.01 to 0.18. They are set before the call because the out parameter replaces them.
            _modelBounds = new Bounds(new Vector3(0f, -0.085f, 0.085f), new Vector3(0.12f, 0.49f, 0.19f));

            Transform oldScan = _holoScan;
            GameObject modelScan = null;

            try
            {
                _modelRoot = SpawnGunModel.Load(
                    _weaponRoot.transform, _modelBodyMaterial, _modelDetailMaterial, _modelGlowMaterial, out _modelBounds);

                if (_modelRoot == null)
                {
                    // A null model means Load may have written any bounds to the out parameter, so
                    // the procedural defaults are restored before returning.
                    _modelBounds = new Bounds(new Vector3(0f, -0.085f, 0.085f), new Vector3(0.12f, 0.49f, 0.19f));
                    return;
                }

                Bounds b = _modelBounds;
                // The scan plate is sized to the model: 94% of its width and 78% of its depth,
                // each at least 0.02, placed at the bottom of the bounds. With the default bounds
                // that is 0.1128 × 0.1482.
                modelScan = AddGunBox(
                    _weaponRoot.transform, "SpawnGunHoloScan",
                    new Vector3(b.center.x, b.min.y, b.center.z),
                    new Vector3(Mathf.Max(0.02f, b.size.x * 0.94f), 0.0035f, Mathf.Max(0.02f, b.size.z * 0.78f)),
                    _holoEdgeMaterial);
                modelScan.transform.localRotation = Quaternion.identity;
                _holoScan = modelScan.transform;
                // The scan sweeps 6 mm inside the bottom and top of the bounds, so the plate never
                // sits exactly on the outer faces.
                _scanMinY = b.min.y + 0.006f;
                _scanMaxY = b.max.y - 0.006f;

                // The fallback is hidden only after the model and its scan plate both exist, so a
                // failure part-way through never leaves the gun invisible.
                if (fallbackGun != null) fallbackGun.SetActive(false);
            }
            catch (Exception ex)
            {
                // Rollback: destroys whatever was created, restores the procedural scan plate and
                // its fixed sweep range (−0.085 to 0.095), and shows the fallback again.
                Melon<Main>.Logger.Warning("Spawn gun model setup failed; keeping the procedural gun: " + ex.Message);
                if (modelScan != null) UnityEngine.Object.Destroy(modelScan);
                if (_modelRoot != null) UnityEngine.Object.Destroy(_modelRoot);
                _modelRoot = null;
                _modelBounds = new Bounds(new Vector3(0f, -0.085f, 0.085f), new Vector3(0.12f, 0.49f, 0.19f));
                _holoScan = oldScan;
                _scanMinY = -0.085f;
                _scanMaxY = 0.095f;
                if (fallbackGun != null) fallbackGun.SetActive(true);
            }
        }

        /// <summary>
        /// Builds one non-spatial source (spatialBlend 0), so the sounds play at the same level
        /// wherever the gun is. The early return prevents a second source on repeated calls.
        /// </summary>
        private void BuildAudio()
        {
            if (_audioRoot != null) return;
            try
            {
                _audioRoot = new GameObject("MelteRel_ThighSpawnGunAudio");
                _audioSource = _audioRoot.AddComponent<AudioSource>();
                _audioSource.playOnAwake = false;
                _audioSource.loop = false;
                _audioSource.spatialBlend = 0f;
                _audioSource.dopplerLevel = 0f;
                _audioSource.volume = 0.55f;

                // Arguments are length in seconds, start and end pitch in Hz, noise level, attack
                // time, decay rate and harmonic level. The click, for example, is a 60 ms sweep
                // from 1550 Hz down to 760 Hz.
                _clickClip = MakeSound("MelteRel_MenuClick", 0.06f, 1550f, 760f, 0.055f, 0.002f, 48f, 0.10f);
                _previewClip = MakeSound("MelteRel_PreviewStart", 0.23f, 430f, 1320f, 0.018f, 0.008f, 7.5f, 0.04f);
                _spawnClip = MakeSound("MelteRel_Spawn", 0.52f, 205f, 980f, 0.060f, 0.010f, 4.8f, 0.030f);
                _despawnClip = MakeSound("MelteRel_Despawn", 0.36f, 470f, 95f, 0.085f, 0.006f, 5.5f, 0.040f);

                Melon<Main>.Logger.Msg("Thigh spawn gun audio ready.");
            }
            catch (Exception ex)
            {
                Melon<Main>.Logger.Warning("Thigh spawn gun audio failed: " + ex.Message);
                // With _audioSource null, PlaySound becomes a no-op, so the rest of the gun works
                // without sound.
                _audioSource = null;
            }
        }

        /// <summary>
        /// Synthesises a mono 44.1 kHz clip: a pitch sweep with a second partial, noise, and an
        /// attack/decay envelope, clamped to [−1, 1]. Clip length is ceil(seconds × 44100) samples,
        /// with at least 1, so 0.06 s gives 2646 samples.
        /// </summary>
        private static AudioClip MakeSound(string name, float seconds, float startHz, float endHz,
            float noise, float attack, float decay, float harmonic)
        {
            int rate = 44100;
            int samples = Mathf.Max(1, Mathf.CeilToInt(seconds * rate));
            float[] data = new float[samples];
            // The noise generator is seeded from the clip name's hash rather than from time.
            System.Random random = new System.Random(name.GetHashCode());
            float phase = 0f;

            for (int i = 0; i < samples; i++)
            {
                float time = i / (float)rate;
                float progress = time / seconds;
                // Smoothstep (3p² − 2p³) eases the sweep, so the pitch changes slowly at both ends
                // and fastest in the middle.
                float eased = progress * progress * (3f - 2f * progress);
                float hz = Mathf.Lerp(startHz, endHz, eased);
                // Phase is accumulated per sample instead of computed as sin(2π·hz·t). With a
                // changing frequency, the direct form would make the waveform jump.
                phase += 2f * Mathf.PI * hz / rate;

                // The envelope is a linear ramp over the attack time multiplied by exp(−decay·t).
                // For the click, the 2 ms attack reaches full level after about 88 samples, and at
                // 0.06 s the decay leaves exp(−2.88), about 0.056.
                float envelope = Mathf.Clamp01(time / attack) * Mathf.Exp(-decay * time);
                float wave = Mathf.Sin(phase) * 0.72f + Mathf.Sin(phase * 2.01f) * harmonic;
                float grit = ((float)random.NextDouble() * 2f - 1f) * noise;
                data[i] = Mathf.Clamp((wave + grit) * envelope, -1f, 1f);
            }

            AudioClip clip = AudioClip.Create(name, samples, 1, rate, false);
            clip.SetData(data, 0);
            return clip;
        }

        /// <summary>
        /// Errors from PlayOneShot are swallowed, so a sound failure never interrupts a spawn or a
        /// menu action.
        /// </summary>
        private void PlaySound(AudioClip clip, float volume)
        {
            if (_audioSource == null || clip == null) return;
            try { _audioSource.PlayOneShot(clip, volume); }
            catch { }
        }

        private void PlayMenuClick() { PlaySound(_clickClip, 0.34f); }
        private void PlayPreviewStart() { PlaySound(_previewClip, 0.30f); }
        private void PlaySpawnSound() { PlaySound(_spawnClip, 0.48f); }
        private void PlayDespawnSound() { PlaySound(_despawnClip, 0.42f); }

        /// <summary>
        /// The preview root starts inactive. UpdatePreview activates it only once it has a pose,
        /// and HidePreview turns it off again.
        /// </summary>
        private void BuildPreview()
        {
            if (_previewRoot != null) return;
            _previewRoot = new GameObject("MelteRel_ThighSpawnGunPreview");
            _previewRoot.SetActive(false);

            GameObject meshObject = new GameObject("Mesh");
            meshObject.transform.SetParent(_previewRoot.transform, false);
            _previewMeshRoot = meshObject.transform;
            _previewFilter = meshObject.AddComponent<MeshFilter>();
            MeshRenderer renderer = meshObject.AddComponent<MeshRenderer>();
            if (_previewMaterial != null) renderer.sharedMaterial = _previewMaterial;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;

            // Takes the built-in cube mesh from a throwaway primitive as the first fallback
            // preview shape, then destroys the temporary object.
            try
            {
                GameObject template = GameObject.CreatePrimitive(PrimitiveType.Cube);
                template.SetActive(false);
                MeshFilter filter = template.GetComponent<MeshFilter>();
                _previewFallbackMesh = filter != null ? filter.sharedMesh : null;
                UnityEngine.Object.Destroy(template);
            }
            catch { }
        }

        /// <summary>
        /// Returns the crate's preview mesh asset. It returns null for a missing entry or crate, or
        /// for any exception, and ShowPreviewMesh then uses the fallback cube.
        /// </summary>
        private static Mesh PreviewMeshFor(CatalogEntry entry)
        {
            if (entry == null || entry.Crate == null) return null;
            try
            {
                MarrowAssetT<Mesh> asset = entry.Crate.PreviewMesh;
                return asset != null ? asset.Asset : null;
            }
            catch { return null; }
        }

        /// <summary>
        /// Returns the cached fallback cube if there is one. Otherwise it builds a unit cube with
        /// 24 vertices, four per face, so each face has its own flat normal. If that fails too, it
        /// takes the primitive cube's mesh.
        /// </summary>
        private Mesh EnsureFallbackMesh()
        {
            if (_previewFallbackMesh != null) return _previewFallbackMesh;
            try
            {
                Mesh mesh = new Mesh();
                mesh.name = "MelteRel_PreviewFallback";
                mesh.vertices = new Vector3[]
                {
                    new Vector3(-0.5f,-0.5f, 0.5f), new Vector3( 0.5f,-0.5f, 0.5f), new Vector3( 0.5f, 0.5f, 0.5f), new Vector3(-0.5f, 0.5f, 0.5f),
                    new Vector3( 0.5f,-0.5f,-0.5f), new Vector3(-0.5f,-0.5f,-0.5f), new Vector3(-0.5f, 0.5f,-0.5f), new Vector3( 0.5f, 0.5f,-0.5f),
                    new Vector3(-0.5f,-0.5f,-0.5f), new Vector3(-0.5f,-0.5f, 0.5f), new Vector3(-0.5f, 0.5f, 0.5f), new Vector3(-0.5f, 0.5f,-0.5f),
                    new Vector3( 0.5f,-0.5f, 0.5f), new Vector3( 0.5f,-0.5f,-0.5f), new Vector3( 0.5f, 0.5f,-0.5f), new Vector3( 0.5f, 0.5f, 0.5f),
                    new Vector3(-0.5f, 0.5f, 0.5f), new Vector3( 0.5f, 0.5f, 0.5f), new Vector3( 0.5f, 0.5f,-0.5f), new Vector3(-0.5f, 0.5f,-0.5f),
                    new Vector3(-0.5f,-0.5f,-0.5f), new Vector3( 0.5f,-0.5f,-0.5f), new Vector3( 0.5f,-0.5f, 0.5f), new Vector3(-0.5f,-0.5f, 0.5f)
                };
                mesh.normals = new Vector3[]
                {
                    Vector3.forward, Vector3.forward, Vector3.forward, Vector3.forward,
                    Vector3.back, Vector3.back, Vector3.back, Vector3.back,
                    Vector3.left, Vector3.left, Vector3.left, Vector3.left,
                    Vector3.right, Vector3.right, Vector3.right, Vector3.right,
                    Vector3.up, Vector3.up, Vector3.up, Vector3.up,
                    Vector3.down, Vector3.down, Vector3.down, Vector3.down
                };
                // Each face f uses vertices 4f to 4f+3 and two triangles, (v, v+1, v+2) and (v,
                // v+2, v+3). Six faces give 36 indices.
                int[] tri = new int[36];
                for (int f = 0; f < 6; f++)
                {
                    int v = f * 4, t = f * 6;
                    tri[t] = v; tri[t + 1] = v + 1; tri[t + 2] = v + 2;
                    tri[t + 3] = v; tri[t + 4] = v + 2; tri[t + 5] = v + 3;
                }
                mesh.triangles = tri;
                mesh.RecalculateBounds();
                _previewFallbackMesh = mesh;
            }
            catch { }

            if (_previewFallbackMesh == null)
            {
                try
                {
                    GameObject template = GameObject.CreatePrimitive(PrimitiveType.Cube);
                    template.SetActive(false);
                    MeshFilter filter = template.GetComponent<MeshFilter>();
                    _previewFallbackMesh = filter != null ? filter.sharedMesh : null;
                    UnityEngine.Object.Destroy(template);
                }
                catch { }
            }
            return _previewFallbackMesh;
        }

        /// <summary>
        /// Mounts a spinning orb in front of the gun, 28% of the way up its bounds and 4.5 cm past
        /// the front face. With the default bounds that gives y = −0.33 + 0.49 × 0.28 ≈ −0.193 and
        /// z = 0.18 + 0.045 = 0.225.
        /// </summary>
        private void BuildOrbit()
        {
            if (_weaponRoot == null) return;
            Transform t = _weaponRoot.transform;
            float front = _modelBounds.max.z;
            float mountY = Mathf.Lerp(_modelBounds.min.y, _modelBounds.max.y, 0.28f);
            Vector3 local = new Vector3(0f, mountY, front + 0.045f);

            _orbRoot = new GameObject("MelteRel_ThighSpawnGunOrb");
            _orbRoot.transform.SetParent(t, false);
            _orbRoot.transform.localPosition = local;

            AddGunSphere(_orbRoot.transform, "OrbCore", Vector3.zero, Vector3.one * 0.068f, _glowMaterial);
            AddGunSphere(_orbRoot.transform, "OrbHeart", Vector3.zero, Vector3.one * 0.038f, _whiteMaterial);

            // Twelve struts every 30° on a circle of radius 0.052. Each is turned by angle + 90°
            // so its long axis lies along the circle.
            for (int i = 0; i < 12; i++)
            {
                float angle = i * 30f;
                float r = angle * Mathf.Deg2Rad;
                GameObject strut = AddGunBox(_orbRoot.transform, "OrbCage" + i, new Vector3(Mathf.Cos(r) * 0.052f, Mathf.Sin(r) * 0.052f, 0f), new Vector3(0.009f, 0.0032f, 0.0032f), _holoEdgeMaterial);
                strut.transform.localRotation = Quaternion.Euler(0f, 0f, angle + 90f);
            }

            // A second, coarser ring (8 struts, 45° apart) is tipped 90° about X. Together with
            // the flat ring it forms a cage.
            GameObject vertical = new GameObject("OrbVerticalRing");
            vertical.transform.SetParent(_orbRoot.transform, false);
            vertical.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
            for (int i = 0; i < 8; i++)
            {
                float angle = i * 45f;
                float r = angle * Mathf.Deg2Rad;
                GameObject strut = AddGunBox(vertical.transform, "OrbCageV" + i, new Vector3(Mathf.Cos(r) * 0.052f, Mathf.Sin(r) * 0.052f, 0f), new Vector3(0.008f, 0.0032f, 0.0032f), _holoEdgeMaterial);
                strut.transform.localRotation = Quaternion.Euler(0f, 0f, angle + 90f);
            }

            // An outer halo of 24 short segments every 15° at radius 0.086, outside the cage.
            for (int i = 0; i < 24; i++)
            {
                float angle = i * 15f;
                float r = angle * Mathf.Deg2Rad;
                GameObject dot = AddGunBox(_orbRoot.transform, "OrbHalo" + i, new Vector3(Mathf.Cos(r) * 0.086f, Mathf.Sin(r) * 0.086f, 0f), new Vector3(0.009f, 0.0028f, 0.0028f), _holoEdgeMaterial);
                dot.transform.localRotation = Quaternion.Euler(0f, 0f, angle + 90f);
            }

            // The mount pieces fill the gap between the model's front face (z = front) and the orb
            // (z = front + 0.045).
            AddGunBox(t, "OrbMountBase", new Vector3(0f, mountY, front + 0.008f), new Vector3(0.044f, 0.042f, 0.012f), _metalMaterial);
            AddGunCylinder(t, "OrbMountCollar", new Vector3(0f, mountY, front + 0.019f), new Vector3(0.040f, 0.014f, 0.040f), Quaternion.Euler(90f, 0f, 0f), _gunMaterial);
            AddGunBox(t, "OrbStrutLeft", new Vector3(-0.024f, mountY, front + 0.018f), new Vector3(0.005f, 0.005f, 0.030f), _metalMaterial);
            AddGunBox(t, "OrbStrutRight", new Vector3(0.024f, mountY, front + 0.018f), new Vector3(0.005f, 0.005f, 0.030f), _metalMaterial);
        }

        /// <summary>
        /// Builds hidden key buttons for digits, three letter rows, and a bottom row of SPACE,
        /// BACK, CLEAR and DONE. UpdateSearchUi shows and activates them only while typing.
        /// </summary>
        private void BuildSearchKeyboard()
        {
            string[] rows = new string[] { "1234567890", "qwertyuiop", "asdfghjkl", "zxcvbnm" };
            float[] rowY = new float[] { 0.038f, 0.002f, -0.034f, -0.070f };

            for (int r = 0; r < rows.Length; r++)
            {
                string row = rows[r];
                // Centres each row at x = 0. A 10-key row is 10 × 0.045 + 9 × 0.004 = 0.486 wide,
                // so its first key centre is −0.243 + 0.0225 = −0.2205 and its last is +0.2205.
                float firstKeyX = -(row.Length * 0.045f + (row.Length - 1) * 0.004f) * 0.5f + 0.0225f;
                for (int c = 0; c < row.Length; c++)
                {
                    // ch is declared inside the loop, so each key's delegate captures its own
                    // character instead of the final one.
                    char ch = row[c];
                    GunButton key = AddPanelButton(ch.ToString(), firstKeyX + c * (0.045f + 0.004f), rowY[r], 0.045f, 0.032f,
                        ButtonColor(GunButtonKind.Nav), delegate { TypeSearchKey(ch.ToString()); }, GunButtonKind.Nav, true);
                    // Inactive keys are skipped by FindButton, so hidden keys cannot be hit while
                    // they overlap the browse grid.
                    key.Active = false;
                    SetButtonVisible(key, false);
                    _keyboardButtons.Add(key);
                }
            }

            // Parallel arrays for the bottom row: width, x centre, label and action share an
            // index. DONE uses the mode colour.
            float[] extraW = new float[] { 0.16f, 0.09f, 0.09f, 0.10f };
            float[] extraX = new float[] { -0.152f, -0.019f, 0.079f, 0.182f };
            string[] extraT = new string[] { "SPACE", "BACK", "CLEAR", "DONE" };
            Action[] extraA = new Action[]
            {
                delegate { TypeSearchKey(" "); },
                BackspaceSearch,
                ClearSearch,
                CloseSearchKeyboard
            };
            for (int i = 0; i < extraT.Length; i++)
            {
                GunButton key = AddPanelButton(extraT[i], extraX[i], -0.108f, extraW[i], 0.032f,
                    ButtonColor(i == 3 ? GunButtonKind.Mode : GunButtonKind.Nav), extraA[i], GunButtonKind.Nav, true);
                key.Active = false;
                SetButtonVisible(key, false);
                _keyboardButtons.Add(key);
            }
        }

        /// <summary>
        /// Toggling refreshes the panel, which swaps between keyboard, results and browse views
        /// through UpdateSearchUi. Clearing _hover stops a stale highlight on buttons that are
        /// about to hide.
        /// </summary>
        private void ToggleSearchKeyboard()
        {
            _searchTyping = !_searchTyping;
            _hover = null;
            RefreshPanel();
        }

        private void CloseSearchKeyboard()
        {
            _searchTyping = false;
            _hover = null;
            RefreshPanel();
        }

        /// <summary>
        /// Ignored unless the keyboard is open. Queries stop at 30 characters. Each key resets both
        /// page indices, because the result set changes.
        /// </summary>
        private void TypeSearchKey(string key)
        {
            if (!_searchTyping || string.IsNullOrEmpty(key)) return;
            if (_searchQuery.Length >= 30) return;
            _searchQuery += key;
            _page = 0;
            _searchPage = 0;
            _hover = null;
            RefreshPanel();
        }

        /// <summary>
        /// Removes the last character and resets paging. An empty query or a closed keyboard makes
        /// it a no-op.
        /// </summary>
        private void BackspaceSearch()
        {
            if (!_searchTyping || _searchQuery.Length == 0) return;
            _searchQuery = _searchQuery.Substring(0, _searchQuery.Length - 1);
            _page = 0;
            _searchPage = 0;
            RefreshPanel();
        }

        /// <summary>
        /// CLEAR keeps the keyboard open, unlike the bar's X button (ClearSearchFromBar), which
        /// also closes it.
        /// </summary>
        private void ClearSearch()
        {
            if (_searchQuery.Length == 0) return;
            _searchQuery = "";
            _page = 0;
            _searchPage = 0;
            RefreshPanel();
        }

        /// <summary>
        /// Searching is true while the keyboard is open, even with an empty query, and it hides the
        /// browse grid. Results are listed only after typing stops and the trimmed query is
        /// non-empty.
        /// </summary>
        private bool Searching { get { return _searchTyping || _searchQuery.Trim().Length > 0; } }
        private bool ShowingSearchResults { get { return !_searchTyping && _searchQuery.Trim().Length > 0; } }

        /// <summary>
        /// Shows or hides every search-related control from the current typing and query state.
        /// Hidden buttons are also made inactive so the pointer cannot hit them.
        /// </summary>
        private void UpdateSearchUi()
        {
            bool typing = _searchTyping;
            bool searching = Searching;
            bool results = ShowingSearchResults;

            for (int i = 0; i < _keyboardButtons.Count; i++)
            {
                GunButton key = _keyboardButtons[i];
                if (key == null) continue;
                key.Active = typing;
                SetButtonVisible(key, typing);
            }

            SetButtonVisible(_tabAll, !searching);
            SetButtonVisible(_tabRecent, !searching);
            SetButtonVisible(_tabFavorites, !searching);
            if (_tabAll != null) _tabAll.Active = !searching;
            if (_tabRecent != null) _tabRecent.Active = !searching;
            if (_tabFavorites != null) _tabFavorites.Active = !searching;

            // _browseOnly holds the grid divider lines, hidden during search so they do not draw
            // through the result rows.
            for (int i = 0; i < _browseOnly.Count; i++)
                if (_browseOnly[i] != null) _browseOnly[i].SetActive(!searching);

            for (int r = 0; r < SearchResultRows; r++)
            {
                GunButton button = _searchResultButtons[r];
                if (button == null) continue;

                // The row maps to result _searchPage × 6 + r. For example, row 2 on page 1 shows
                // result 8.
                int absolute = _searchPage * SearchResultRows + r;
                bool show = results && absolute < _searchResults.Count;
                button.Active = show;
                SetButtonVisible(button, show);
                if (_searchResultTitles[r] != null && _searchResultTitles[r].Go != null) _searchResultTitles[r].Go.SetActive(show);
                if (_searchResultMeta[r] != null && _searchResultMeta[r].Go != null) _searchResultMeta[r].Go.SetActive(show);

                if (show)
                {
                    _searchResultTitles[r].SetColor(Theme.IsVelrinex ? Theme.VelrinexText : Theme.Accent);
                    _searchResultMeta[r].SetColor(Theme.IsVelrinex
                        ? new Color(Theme.VelrinexText.r, Theme.VelrinexText.g, Theme.VelrinexText.b, 0.64f)
                        : new Color(1f, 1f, 1f, 0.62f));
                }
            }

            if (_searchCountText != null)
            {
                bool show = results;
                if (_searchCountText.Go != null) _searchCountText.Go.SetActive(show);
                if (show)
                {
                    int count = _searchResults.Count;
                    string query = _searchQuery.Trim();
                    // Builds the count label. One hit reads `1 RESULT FOR "query"`; any other
                    // count uses RESULTS.
                    _searchCountText.Text = count + (count == 1 ? " RESULT FOR \"" : " RESULTS FOR \"") + query + "\"";
                    _searchCountText.SetColor(Theme.IsVelrinex ? Theme.VelrinexText : new Color(1f, 1f, 1f, 0.68f));
                }
            }

            if (_searchClearButton != null)
            {
                // The X appears as soon as the raw query has any character, including spaces.
                bool show = _searchQuery.Length > 0;
                _searchClearButton.Active = show;
                SetButtonVisible(_searchClearButton, show);
            }

            if (_searchBar != null)
            {
                _searchBar.Active = true;
                SetButtonVisible(_searchBar, true);
                if (_searchBar.Text != null)
                {
                    string query = _searchQuery.Trim();
                    // While typing, the bar shows the untrimmed query with a caret. Otherwise it
                    // shows the trimmed query, or the placeholder when that is empty.
                    _searchBar.Text.Text = typing
                        ? "SEARCH: " + _searchQuery + "|"
                        : (query.Length == 0 ? "SEARCH ALL PALETTES..." : "SEARCH: " + query);
                }
            }
        }

        /// <summary>
        /// Fills _searchResults with catalog entries that match every space-separated word. Each
        /// word may match the title, barcode or category, case-insensitively. Redacted entries are
        /// skipped unless Prefs.ShowRedacted is set.
        /// </summary>
        private void BuildSearchResults()
        {
            _searchResults.Clear();
            string query = _searchQuery.Trim();
            if (query.Length == 0 || Catalog.Spawnables == null) return;

            // Splitting on spaces and dropping empty parts means "red  barrel" gives the two words
            // "red" and "barrel".
            string[] words = query.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < Catalog.Spawnables.Count; i++)
            {
                CatalogEntry entry = Catalog.Spawnables[i];
                if (entry == null) continue;
                if (!Prefs.ShowRedacted && entry.Redacted) continue;

                string title = entry.Title ?? "";
                string barcode = entry.Barcode ?? "";
                bool match = true;
                for (int w = 0; w < words.Length; w++)
                {
                    string word = words[w];
                    if (title.IndexOf(word, StringComparison.OrdinalIgnoreCase) >= 0) continue;
                    if (barcode.IndexOf(word, StringComparison.OrdinalIgnoreCase) >= 0) continue;
                    string category = entry.Category ?? "";
                    if (category.IndexOf(word, StringComparison.OrdinalIgnoreCase) >= 0) continue;
                    match = false;
                    break;
                }
                if (match) _searchResults.Add(entry);
            }

            // Results sort by SearchScore and then by title. The score uses the whole trimmed
            // query, not the separate words.
            _searchResults.Sort(delegate(CatalogEntry a, CatalogEntry b)
            {
                int aScore = SearchScore(a, query);
                int bScore = SearchScore(b, query);
                if (aScore != bScore) return aScore.CompareTo(bScore);
                return string.Compare(a.Title ?? "", b.Title ?? "", StringComparison.OrdinalIgnoreCase);
            });
        }

        /// <summary>
        /// Ranks an entry against the whole query, lower first: 0 exact title, 1 title starts with
        /// it, 2 title contains it, 3 category contains it, 4 barcode contains it, 5 none of these.
        /// For "crate": "Crate" scores 0, "Crate Large" 1, "Wood Crate" 2.
        /// </summary>
        private static int SearchScore(CatalogEntry entry, string query)
        {
            string title = entry.Title ?? "";
            if (string.Equals(title, query, StringComparison.OrdinalIgnoreCase)) return 0;
            if (title.StartsWith(query, StringComparison.OrdinalIgnoreCase)) return 1;
            if (title.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0) return 2;
            if ((entry.Category ?? "").IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0) return 3;
            if ((entry.Barcode ?? "").IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0) return 4;
            return 5;
        }

        /// <summary>
        /// Ceiling division with a floor of one page, so an empty result list still shows 01/01.
        /// For example, 13 results give (13 + 5) / 6 = 3 pages.
        /// </summary>
        private int SearchPageCount()
        {
            int count = _searchResults.Count;
            return Mathf.Max(1, (count + SearchResultRows - 1) / SearchResultRows);
        }

        /// <summary>
        /// The bar's X button clears the query and also closes the keyboard, returning to the
        /// browse view.
        /// </summary>
        private void ClearSearchFromBar()
        {
            _searchQuery = "";
            _searchTyping = false;
            _searchPage = 0;
            _hover = null;
            RefreshPanel();
        }

        /// <summary>
        /// Selecting a result closes the keyboard but keeps the query, so the results list stays up
        /// after the pick.
        /// </summary>
        private void PickSearchResult(int index)
        {
            if (index < 0 || index >= _searchResults.Count) return;
            _searchTyping = false;
            SelectEntry(_searchResults[index]);
        }

        /// <summary>
        /// Builds the panel once: background shapes, header, tabs, search bar, category and item
        /// slots, result rows, keyboard and footer. Handlers and text on the slots are placeholders
        /// until RefreshPanel fills them.
        /// </summary>
        private void BuildPanel()
        {
            if (_panelRoot != null) return;

            _panelMaterial = NewMaterial(MenuShaders.Blend, Theme.Accent, 3040);
            _cardMaterial = NewMaterial(MenuShaders.Blend, Theme.Panel, 3042);
            _bandMaterial = NewMaterial(MenuShaders.Blend, new Color(0.010f, 0.010f, 0.014f, 0.56f), 3043);
            _gridMaterial = NewMaterial(MenuShaders.Blend, Color.white, 3045);
            _lineMaterial = NewMaterial(MenuShaders.Blend, Color.white, 3046);
            _inkMaterial = NewMaterial(MenuShaders.Solid, new Color(0.010f, 0.012f, 0.015f, 1f), 0);
            if (_accentMaterial == null) _accentMaterial = NewMaterial(MenuShaders.Solid, Theme.Accent, 0);

            _panelRoot = new GameObject("MelteRel_ThighSpawnGunPanel");
            _panelRoot.transform.localScale = Vector3.one;
            _panelRoot.SetActive(false);

            // Negative local z is toward the viewer, because Follow turns the panel's +Z away from
            // the head. For example, the header rule at −0.004 sits just in front of the card.
            MakePanelShape("Outer", 0, 0, 0.64f, 0.46f, 0.060f, 0.012f, _panelMaterial);
            MakePanelShape("Card", 0, 0, PanelWidth, PanelHeight, 0.054f, 0.008f, _cardMaterial);
            MakePanelShape("HeaderBand", 0f, 0.174f, 0.606f, 0.058f, 0.012f, -0.001f, _bandMaterial);
            MakePanelShape("HeaderRule", 0f, 0.143f, 0.600f, 0.0028f, 0.0014f, -0.004f, _lineMaterial);

            MakePanelShape("GammonCatHead", -0.276f, 0.178f, 0.020f, 0.017f, 0.005f, -0.004f, _lineMaterial);
            GameObject gammonEarL = MakePanelShape("GammonCatEarL", -0.284f, 0.188f, 0.0065f, 0.0065f, 0.001f, -0.004f, _lineMaterial);
            GameObject gammonEarR = MakePanelShape("GammonCatEarR", -0.268f, 0.188f, 0.0065f, 0.0065f, 0.001f, -0.004f, _lineMaterial);
            gammonEarL.transform.localRotation = Quaternion.Euler(0f, 0f, 45f);
            gammonEarR.transform.localRotation = Quaternion.Euler(0f, 0f, 45f);
            MakePanelShape("GammonCatEyeL", -0.281f, 0.178f, 0.0024f, 0.0030f, 0.0008f, -0.006f, _inkMaterial);
            MakePanelShape("GammonCatEyeR", -0.270f, 0.178f, 0.0024f, 0.0030f, 0.0008f, -0.006f, _inkMaterial);

            _titleText = AddLabel("GAMMON", -0.165f, 0.184f, 0.190f, 0.016f);
            _subtitleText = AddLabel("CAPSULES", -0.165f, 0.166f, 0.190f, 0.020f);

            // tabs and search bar
            _tabAll = AddPanelButton(AllCategory, -0.202f, 0.108f, 0.180f, 0.032f, TabColor(false), ShowAll, GunButtonKind.Nav, true);
            // The FAVS tab's label differs from its category name. UpdateTabs matches on the
            // FAVORITES constant, not on this text.
            _tabRecent = AddPanelButton(RecentCategory, 0.000f, 0.108f, 0.180f, 0.032f, TabColor(false), ShowRecent, GunButtonKind.Nav, true);
            _tabFavorites = AddPanelButton("FAVS", 0.202f, 0.108f, 0.180f, 0.032f, TabColor(false), ShowFavorites, GunButtonKind.Nav, true);

            _searchBar = AddPanelButton("SEARCH ALL PALETTES...", 0f, 0.073f, 0.59f, 0.024f, SearchColor(),
                ToggleSearchKeyboard, GunButtonKind.Search, true);
            // This small red X sits inside the right end of the search bar. It stays hidden and
            // inactive until the query has text.
            _searchClearButton = AddPanelButton("X", 0.272f, 0.073f, 0.028f, 0.024f, new Color(0.34f, 0.07f, 0.08f, 0.78f),
                ClearSearchFromBar, GunButtonKind.Clear, true);
            _searchClearButton.Active = false;
            SetButtonVisible(_searchClearButton, false);
            _buttons.Remove(_searchClearButton);
            _buttons.Insert(0, _searchClearButton); // reorder raycast priority so the X button always takes priority over the search button next to it

            // A magnifier icon drawn from a ring, an inner hole in card colour, and a handle
            // rotated −45°.
            MakePanelShape("SearchLens", -0.281f, 0.073f, 0.013f, 0.013f, 0.0065f, 0.002f, _accentMaterial);
            MakePanelShape("SearchLensHole", -0.281f, 0.073f, 0.0065f, 0.0065f, 0.00325f, 0.003f, _cardMaterial);
            GameObject searchHandle = MakePanelShape("SearchHandle", -0.272f, 0.0645f, 0.010f, 0.0025f, 0.00125f, 0.003f, _accentMaterial);
            searchHandle.transform.localRotation = Quaternion.Euler(0f, 0f, -45f);

            // Everything added to _browseOnly is hidden while searching. The footer rule is left
            // out on purpose, because it separates the status line in every view.
            _browseOnly.Add(MakePanelShape("CategoryDivider", -0.128f, -0.053f, 0.0014f, 0.207f, 0.0007f, -0.002f, _gridMaterial));
            _browseOnly.Add(MakePanelShape("ItemColumnDivider", 0.090f, -0.053f, 0.0014f, 0.207f, 0.0007f, -0.002f, _gridMaterial));
            for (int i = 0; i < ItemRows; i++)
                _browseOnly.Add(MakePanelShape("GridRow" + i, 0f, 0.052f - i * 0.030f, 0.590f, 0.0012f, 0.0006f, -0.002f, _gridMaterial));
            _browseOnly.Add(MakePanelShape("GridBottom", 0f, -0.157f, 0.590f, 0.0012f, 0.0006f, -0.002f, _gridMaterial));
            MakePanelShape("FooterRule", 0f, -0.166f, 0.590f, 0.0012f, 0.0006f, -0.002f, _gridMaterial);

            // Category slots start empty with no handler. UpdateCategorySlots assigns their names,
            // colours and SelectCategory actions.
            for (int si = 0; si < CategorySlots; si++)
            {
                float y = 0.037f - si * 0.030f;
                _categorySlots[si] = AddPanelButton("", -0.215f, y, 0.158f, 0.027f, CategoryColor(false), null, GunButtonKind.Nav, true);
            }

            for (int s = 0; s < _itemButtons.Length; s++)
            {
                // Slot s sits at row s / 2 and column s % 2. The left column is centred at x
                // −0.015 and the right at 0.195, so slot 5 is row 2, right column.
                int row = s / ItemColumns;
                int col = s % ItemColumns;
                float y = 0.037f - row * 0.030f;
                float x = col == 0 ? -0.015f : 0.195f;
                GunButton b = AddPanelButton("", x, y, 0.194f, 0.027f, ItemColor(false), null, GunButtonKind.Item, true);
                int captured = s;
                // This handler uses the slot index and is only a placeholder. RefreshPanel
                // replaces it with MakeItemAction(absolute index) so pages past the first pick the
                // right entry.
                b.OnPress = delegate { PickItem(captured); };
                _itemButtons[s] = b;
            }
            // Search rows are full-width buttons with separate title and meta labels, positioned 5
            // mm above and 7 mm below the row centre.
            for (int row = 0; row < SearchResultRows; row++)
            {
                float y = 0.018f - row * 0.032f;
                GunButton button = AddPanelButton("", 0f, y, 0.590f, 0.028f, SearchResultColor(false), null, GunButtonKind.Result, true);
                int captured = row;
                button.OnPress = delegate { PickSearchResult(captured); };

                UiText title = AddLabel("", 0f, y + 0.005f, 0.55f, 0.014f);
                UiText meta = AddLabel("", 0f, y - 0.007f, 0.55f, 0.010f);
                title.SetLeftAligned();
                meta.SetLeftAligned();
                button.Active = false;
                SetButtonVisible(button, false);
                if (title.Go != null) title.Go.SetActive(false);
                if (meta.Go != null) meta.Go.SetActive(false);

                _searchResultButtons[row] = button;
                _searchResultTitles[row] = title;
                _searchResultMeta[row] = meta;
            }
            // The result count sits at y 0.048, just under the search bar, and is shown only when
            // results are listed.
            _searchCountText = AddLabel("", 0f, 0.048f, 0.59f, 0.013f);
            _searchCountText.SetLeftAligned();
            if (_searchCountText.Go != null) _searchCountText.Go.SetActive(false);

            // Keys are added after the grid buttons. They share screen space with the grid, and
            // only the Active flags decide which set FindButton can hit.
            BuildSearchKeyboard();

            // Footer controls. The two outer arrows step categories; << and >> jump 10 pages; the
            // inner arrows step one page. The final true makes them repeat while the trigger is
            // held.
            AddPanelButton("<", -0.286f, -0.197f, 0.026f, 0.030f, ButtonColor(GunButtonKind.Nav), PreviousCategory, GunButtonKind.Nav, false, true);
            AddPanelButton(">", -0.256f, -0.197f, 0.026f, 0.030f, ButtonColor(GunButtonKind.Nav), NextCategory, GunButtonKind.Nav, false, true);
            _pageText = AddLabel("01/01", -0.205f, -0.197f, 0.066f, 0.030f);
            AddPanelButton("<<", -0.155f, -0.197f, 0.030f, 0.030f, ButtonColor(GunButtonKind.Nav), PreviousPageFast, GunButtonKind.Nav, false, true);
            AddPanelButton(">>", -0.120f, -0.197f, 0.030f, 0.030f, ButtonColor(GunButtonKind.Nav), NextPageFast, GunButtonKind.Nav, false, true);
            AddPanelButton("<", -0.085f, -0.197f, 0.026f, 0.030f, ButtonColor(GunButtonKind.Nav), PreviousPage, GunButtonKind.Nav, false, true);
            AddPanelButton(">", -0.053f, -0.197f, 0.026f, 0.030f, ButtonColor(GunButtonKind.Nav), NextPage, GunButtonKind.Nav, false, true);

            // Undo is not outlined, so PaintEdge has no edge material to colour and does nothing
            // for it.
            _undoButton = AddPanelButton("UNDO", 0.225f, -0.197f, 0.155f, 0.030f,
                new Color(0.34f, 0.07f, 0.08f, 0.74f), UndoLast, GunButtonKind.Undo);
            _modeButton = AddPanelButton("SPAWN", 0.242f, 0.176f, 0.110f, 0.034f, ButtonColor(GunButtonKind.Mode), ToggleMode, GunButtonKind.Mode);
            _statusText = AddLabel("PICK AN ITEM", 0f, -0.173f, 0.59f, 0.014f);

            // ApplyTheme sets every colour from the current theme. RefreshPanel then fills in the
            // content and the selection colours.
            ApplyTheme();
            RefreshPanel();
        }

        /// <summary>
        /// Every label goes into _labels so ApplyTheme can recolour it. All labels sit 14 mm in
        /// front of the card at queue 3065.
        /// </summary>
        private UiText AddLabel(string text, float x, float y, float w, float h)
        {
            UiText label = UiText.Create(_panelRoot.transform, text, x, y, w, h, -0.014f, 3065, Color.white);
            if (label != null) _labels.Add(label);
            return label;
        }

        /// <summary>
        /// Creates an optional outline (4 mm larger, fully transparent until PaintEdge colours it),
        /// a box with its own material, and a label. The button is appended to _buttons. That
        /// list's order is the hit-test priority in FindButton.
        /// </summary>
        private GunButton AddPanelButton(string text, float x, float y, float w, float h,
            Color color, Action onPress, GunButtonKind kind = GunButtonKind.Nav, bool outlined = false, bool repeat = false)
        {
            Material mat = NewMaterial(MenuShaders.Blend, color, 3055);
            Material edgeMat = null;
            GameObject outline = null;
            if (outlined)
            {
                edgeMat = NewMaterial(MenuShaders.Blend, new Color(1f, 1f, 1f, 0f), 3054);
                outline = MakePanelShape("GunButtonOutline", x, y, w + 0.004f, h + 0.004f, 0.014f, 0.001f, edgeMat);
            }
            GameObject box = MakePanelShape("GunButton", x, y, w, h, 0.012f, 0f, mat);
            UiText label = AddLabel(text, x, y, w, h);

            GunButton button = new GunButton
            {
                X = x,
                Y = y,
                W = w,
                H = h,
                Mat = mat,
                EdgeMat = edgeMat,
                Text = label,
                Box = box,
                Outline = outline,
                Base = color,
                Shown = color,
                OnPress = onPress,
                Kind = kind,
                Active = true,
                Repeat = repeat
            };
            _buttons.Add(button);
            return button;
        }

        /// <summary>
        /// Adds one flat rounded rectangle as a child of the panel at (x, y, z). Shadows are turned
        /// off because the panel is a UI surface.
        /// </summary>
        private GameObject MakePanelShape(string name, float x, float y, float w, float h,
            float radius, float z, Material material)
        {
            GameObject shape = new GameObject(name);
            shape.transform.SetParent(_panelRoot.transform, false);
            shape.transform.localPosition = new Vector3(x, y, z);
            MeshFilter filter = shape.AddComponent<MeshFilter>();
            filter.sharedMesh = RoundedRect.Get(w, h, radius);
            MeshRenderer renderer = shape.AddComponent<MeshRenderer>();
            if (material != null) renderer.sharedMaterial = material;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            return shape;
        }

        /// <summary>
        /// Each gun part is a primitive with its collider removed, so the gun's parts do not
        /// collide with the world. The collider is disabled first because Destroy only takes effect
        /// at the end of the frame.
        /// </summary>
        private static GameObject AddGunBox(Transform parent, string name, Vector3 position, Vector3 scale, Material material)
        {
            GameObject gun = GameObject.CreatePrimitive(PrimitiveType.Cube);
            gun.name = "MelteRel_ThighSpawnGun_" + name;
            gun.transform.SetParent(parent, false);
            gun.transform.localPosition = position;
            gun.transform.localScale = scale;
            Collider col = gun.GetComponent<Collider>();
            if (col != null)
            {
                col.enabled = false;
                UnityEngine.Object.Destroy(col);
            }
            Renderer renderer = gun.GetComponent<Renderer>();
            if (renderer != null && material != null) renderer.sharedMaterial = material;
            return gun;
        }

        private static GameObject AddGunSphere(Transform parent, string name, Vector3 position, Vector3 scale, Material material)
        {
            GameObject gun = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            gun.name = "MelteRel_ThighSpawnGun_" + name;
            gun.transform.SetParent(parent, false);
            gun.transform.localPosition = position;
            gun.transform.localScale = scale;
            Collider col = gun.GetComponent<Collider>();
            if (col != null)
            {
                col.enabled = false;
                UnityEngine.Object.Destroy(col);
            }
            Renderer renderer = gun.GetComponent<Renderer>();
            if (renderer != null && material != null) renderer.sharedMaterial = material;
            return gun;
        }

        private static GameObject AddGunCylinder(Transform parent, string name, Vector3 position, Vector3 scale, Quaternion rotation, Material material)
        {
            GameObject gun = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            gun.name = "MelteRel_ThighSpawnGun_" + name;
            gun.transform.SetParent(parent, false);
            gun.transform.localPosition = position;
            gun.transform.localRotation = rotation;
            gun.transform.localScale = scale;
            Collider col = gun.GetComponent<Collider>();
            if (col != null)
            {
                col.enabled = false;
                UnityEngine.Object.Destroy(col);
            }
            Renderer renderer = gun.GetComponent<Renderer>();
            if (renderer != null && material != null) renderer.sharedMaterial = material;
            return gun;
        }

        /// <summary>
        /// Every material is recorded so DestroyVisuals can destroy it, since destroying a
        /// GameObject does not destroy the materials it used.
        /// </summary>
        private Material NewMaterial(Shader shader, Color color, int queue)
        {
            Material mat = MenuShaders.Make(shader, color, queue);
            if (mat != null) _materials.Add(mat);
            return mat;
        }

        /// <summary>
        /// Holo materials are also kept with their base colour, which UpdateHologram pulses every
        /// frame.
        /// </summary>
        private Material NewHoloMaterial(Color color, int queue)
        {
            Material mat = NewMaterial(MenuShaders.Blend, color, queue);
            if (mat != null) _holoMaterials.Add(new HoloMaterial { Mat = mat, Base = color });
            return mat;
        }

        /// <summary>
        /// Re-themes only when Theme.Version has changed. An open panel is refreshed so the
        /// selection colours computed in RefreshPanel pick up the new accent.
        /// </summary>
        private void UpdateTheme()
        {
            if (_shownTheme == Theme.Version) return;
            ApplyTheme();
            if (_panelRoot != null && _panelRoot.activeSelf) RefreshPanel();
        }

        /// <summary>
        /// Recolours panel surfaces, labels and every button for the current theme. The Velrinex
        /// theme swaps to a near-white card and dark text.
        /// </summary>
        private void ApplyTheme()
        {
            // Recording the version first means UpdateTheme will not call this again until the
            // theme changes once more.
            _shownTheme = Theme.Version;
            ApplyGunTheme();

            Color outer = Color.Lerp(Color.white, Theme.Accent, 0.14f);
            outer.a = 0.38f;
            Color card = Color.Lerp(new Color(0.006f, 0.007f, 0.010f, 1f), Theme.Accent, 0.035f);
            card.a = 0.72f;
            if (Theme.IsVelrinex) card = new Color(1f, 1f, 1f, 0.82f);

            Color grid = Theme.IsVelrinex ? Color.Lerp(Theme.VelrinexText, Color.white, 0.20f) : Color.white;
            grid.a = Theme.IsVelrinex ? 0.16f : 0.19f;
            Color ink = Theme.IsVelrinex ? Theme.VelrinexText : Color.white;
            ink.a = Theme.IsVelrinex ? 0.80f : 0.92f;
            Color band = Theme.IsVelrinex ? new Color(0f, 0f, 0f, 0.08f) : new Color(0.006f, 0.008f, 0.010f, 0.50f);

            if (_panelMaterial != null) MenuShaders.SetColor(_panelMaterial, outer);
            if (_cardMaterial != null) MenuShaders.SetColor(_cardMaterial, card);
            if (_gridMaterial != null) MenuShaders.SetColor(_gridMaterial, grid);
            if (_lineMaterial != null) MenuShaders.SetColor(_lineMaterial, ink);
            if (_bandMaterial != null) MenuShaders.SetColor(_bandMaterial, band);
            if (_accentMaterial != null) MenuShaders.SetColor(_accentMaterial, Theme.Accent);

            Color label = Theme.IsVelrinex ? Theme.VelrinexText : Color.white;
            for (int i = 0; i < _labels.Count; i++)
                if (_labels[i] != null) _labels[i].SetColor(label);

            // Every edge is reset to transparent. RefreshPanel and PaintTab later give the
            // selected slots and tabs their visible edges.
            Color noEdge = new Color(1f, 1f, 1f, 0f);
            for (int i = 0; i < _buttons.Count; i++)
            {
                GunButton b = _buttons[i];
                if (b == null) continue;
                b.Base = ButtonColor(b.Kind);
                Paint(b, b.Base);
                b.EdgeBase = noEdge;
                PaintEdge(b, noEdge);
            }
            // Placed after the label loop so the undo text stays white on its dark red box in the
            // Velrinex theme.
            if (_undoButton != null && _undoButton.Text != null) _undoButton.Text.SetColor(Color.white);
        }

        /// <summary>
        /// Re-tints the holo materials from Theme.Accent. The gun body, white, red and
        /// preview-adjacent materials not listed here keep their built colours.
        /// </summary>
        private void ApplyGunTheme()
        {
            Color holo = Theme.Accent;

            SetHoloBase(_tealMaterial, WithAlpha(holo, 0.42f));
            SetHoloBase(_holoEdgeMaterial, WithAlpha(Color.Lerp(holo, Color.white, 0.28f), 0.95f));
            SetHoloBase(_screenMaterial, WithAlpha(Color.Lerp(holo, Color.white, 0.15f), 0.72f));
            SetHoloBase(_glowMaterial, WithAlpha(holo, 0.82f));
            SetHoloBase(_gunLightMaterial, WithAlpha(Color.Lerp(new Color(0.02f, 0.12f, 0.16f, 1f), holo, 0.55f), 0.32f));
            SetHoloBase(_metalMaterial, WithAlpha(Color.Lerp(holo, Color.white, 0.76f), 0.32f));
            SetHoloBase(_previewMaterial, WithAlpha(holo, 0.38f));

            SetHoloBase(_modelBodyMaterial, WithAlpha(holo, 0.28f));
            SetHoloBase(_modelDetailMaterial, WithAlpha(Color.Lerp(holo, Color.white, 0.42f), 0.62f));
            SetHoloBase(_modelGlowMaterial, WithAlpha(holo, 0.86f));
        }

        /// <summary>
        /// Writes both the material colour and the stored base. If only the material changed, the
        /// next UpdateHologram would restore the old colour from the base.
        /// </summary>
        private void SetHoloBase(Material material, Color color)
        {
            if (material == null) return;
            MenuShaders.SetColor(material, color);
            for (int i = 0; i < _holoMaterials.Count; i++)
            {
                if (_holoMaterials[i] != null && _holoMaterials[i].Mat == material)
                {
                    _holoMaterials[i].Base = color;
                    break;
                }
            }
        }

        private static Color WithAlpha(Color color, float alpha)
        {
            color.a = alpha;
            return color;
        }

        /// <summary>
        /// Kinds with their own palettes return first. Everything else is a nav colour: a dark tile
        /// mixed 24% toward the accent at alpha 0.64, or a light grey mixed 18% at alpha 0.86 in
        /// the Velrinex theme.
        /// </summary>
        private static Color ButtonColor(GunButtonKind kind)
        {
            Color accent = Theme.Accent;
            if (kind == GunButtonKind.Item) return ItemColor(false);
            if (kind == GunButtonKind.Mode)
            {
                Color mode = accent; mode.a = 0.82f; return mode;
            }
            if (kind == GunButtonKind.Undo) return new Color(0.34f, 0.07f, 0.08f, 0.74f);
            if (kind == GunButtonKind.Search) return SearchColor();
            if (kind == GunButtonKind.Result) return SearchResultColor(false);
            if (kind == GunButtonKind.Clear) return new Color(0.34f, 0.07f, 0.08f, 0.78f);
            if (Theme.IsVelrinex)
            {
                Color navVelrinex = Color.Lerp(new Color(0.94f, 0.94f, 0.94f, 1f), accent, 0.18f);
                navVelrinex.a = 0.86f;
                return navVelrinex;
            }
            Color nav = Color.Lerp(new Color(0.010f, 0.011f, 0.014f, 1f), accent, 0.24f);
            nav.a = 0.64f;
            return nav;
        }

        /// <summary>
        /// Selected rows take more accent and more opacity: 26% mix at alpha 0.62, against 7% at
        /// alpha 0.24 when not selected.
        /// </summary>
        private static Color SearchResultColor(bool selected)
        {
            Color accent = Theme.Accent;
            if (Theme.IsVelrinex)
            {
                Color c = selected ? accent : new Color(0.94f, 0.94f, 0.94f, 1f);
                c.a = selected ? 0.72f : 0.28f;
                return c;
            }
            Color color = Color.Lerp(new Color(0.012f, 0.016f, 0.020f, 1f), accent, selected ? 0.26f : 0.07f);
            color.a = selected ? 0.62f : 0.24f;
            return color;
        }

        private static Color ItemColor(bool selected)
        {
            Color accent = Theme.Accent;
            if (Theme.IsVelrinex)
            {
                Color tile = selected ? accent : new Color(0.94f, 0.94f, 0.94f, 1f);
                tile.a = selected ? 0.88f : 0.70f;
                return tile;
            }
            Color color = Color.Lerp(new Color(0.009f, 0.010f, 0.014f, 1f), accent, selected ? 0.38f : 0.04f);
            color.a = selected ? 0.80f : 0.30f;
            return color;
        }

        private static Color CategoryColor(bool selected)
        {
            Color accent = Theme.Accent;
            if (Theme.IsVelrinex)
            {
                Color tile = selected ? accent : new Color(1f, 1f, 1f, 1f);
                tile.a = selected ? 0.88f : 0.45f;
                return tile;
            }
            Color color = Color.Lerp(new Color(0.010f, 0.011f, 0.014f, 1f), accent, selected ? 0.38f : 0.03f);
            color.a = selected ? 0.78f : 0.18f;
            return color;
        }

        private static Color SearchColor()
        {
            Color color = Color.Lerp(new Color(0.020f, 0.050f, 0.070f, 1f), Theme.Accent, 0.22f);
            color.a = 0.74f;
            return color;
        }

        private static Color TabColor(bool selected)
        {
            Color accent = Theme.Accent;
            if (Theme.IsVelrinex)
            {
                Color tab = selected ? accent : new Color(1f, 1f, 1f, 1f);
                tab.a = selected ? 0.82f : 0.50f;
                return tab;
            }
            Color color = Color.Lerp(new Color(0.008f, 0.009f, 0.012f, 1f), accent, selected ? 0.48f : 0.05f);
            color.a = selected ? 0.80f : 0.36f;
            return color;
        }

        /// <summary>
        /// Unselected edges are either fully transparent or, when faint, drawn at 16% alpha. Result
        /// rows and tabs pass faint = true so their outlines stay visible.
        /// </summary>
        private static Color EdgeColor(bool selected, bool faint)
        {
            if (selected)
            {
                Color accent = Theme.IsVelrinex ? Theme.Accent : Color.Lerp(Color.white, Theme.Accent, 0.2f);
                accent.a = 0.90f;
                return accent;
            }
            Color color = Theme.IsVelrinex ? Theme.VelrinexText : Color.white;
            color.a = faint ? 0.16f : 0f;
            return color;
        }

        /// <summary>
        /// The colour for slots with nothing in them, so empty grid cells stay faintly visible.
        /// </summary>
        private static Color EmptyColor()
        {
            if (Theme.IsVelrinex) return new Color(1f, 1f, 1f, 0.20f);
            return new Color(0.008f, 0.009f, 0.012f, 0.22f);
        }

        /// <summary>
        /// Spins the orb about its local Y at 48° per second, one full turn every 7.5 seconds.
        /// </summary>
        private void UpdateOrbit()
        {
            float t = Time.time;
            if (_orbRoot != null)
                _orbRoot.transform.localRotation = Quaternion.Euler(0f, t * 48f, 0f);
        }

        /// <summary>
        /// Animates every holo material from its stored base. A slow pulse scales alpha between
        /// 0.88 and 1.0. For 85 ms of every 7.3 s, a flicker drops it to 0.62 and then 0.84. The
        /// scan plate also sweeps up and down.
        /// </summary>
        private void UpdateHologram()
        {
            UpdateOrbit();
            if (_holoMaterials.Count == 0) return;

            float t = Time.time;
            float pulse = 0.94f + 0.06f * Mathf.Sin(t * 3.7f);
            float flickerCycle = Mathf.Repeat(t + 0.6f, 7.3f);
            // Flicker timeline within each 7.3 s cycle: 0 to 0.045 s gives ×0.62, 0.045 to 0.085 s
            // gives ×0.84, and the rest gives ×1.
            float flicker = flickerCycle < 0.045f ? 0.62f : flickerCycle < 0.085f ? 0.84f : 1f;
            for (int i = 0; i < _holoMaterials.Count; i++)
            {
                HoloMaterial item = _holoMaterials[i];
                if (item == null || item.Mat == null) continue;
                Color c = item.Base;
                c.a = Mathf.Clamp01(c.a * pulse * flicker);
                MenuShaders.SetColor(item.Mat, c);
            }

            if (_holoScan != null)
            {
                // PingPong over 0 to 1 at 0.22 per second, so the scan takes about 4.5 s to cross
                // and 9.1 s for a full round trip.
                float y = Mathf.PingPong(t * 0.22f, 1f);
                Vector3 lp = _holoScan.localPosition;
                lp.y = Mathf.Lerp(_scanMinY, _scanMaxY, y);
                _holoScan.localPosition = lp;
            }
        }

        /// <summary>
        /// Grip handling with two thresholds. A grab needs the grip to cross
        /// ThighSpawnGunGripThreshold on this frame while the hand is free and in range. Holding
        /// continues while the grip stays at or above ThighSpawnGunGripReleaseThreshold.
        /// </summary>
        private void UpdateGrip(RigManager rig)
        {
            Il2CppSLZ.Marrow.PhysicsRig physicsRig = rig != null ? rig.physicsRig : null;
            if (physicsRig == null) return;

            float leftGrip = AbilityHands.Grip(true);
            float rightGrip = AbilityHands.Grip(false);
            bool leftGripDown = leftGrip >= Settings.ThighSpawnGunGripThreshold;
            bool rightGripDown = rightGrip >= Settings.ThighSpawnGunGripThreshold;

            bool leftSqueeze = leftGrip >= Settings.ThighSpawnGunGripReleaseThreshold;
            bool rightSqueeze = rightGrip >= Settings.ThighSpawnGunGripReleaseThreshold;

            // While held, letting go past the release threshold, or losing the hand, releases the
            // gun. Otherwise the hand pose is applied again.
            if (_heldHand != null)
            {
                bool fingerStillHolding = _heldLeft ? leftSqueeze : rightSqueeze;
                bool stillAttached = CanStillHold(_heldHand);
                if (!fingerStillHolding || !stillAttached)
                {
                    Melon<Main>.Logger.Msg("Thigh spawn gun: released immediately after grip was let go"
                        + (stillAttached ? "." : " because the hand was lost.")
                        + " Grip forces L=" + leftGrip.ToString("F2") + " R=" + rightGrip.ToString("F2") + ".");
                    ReleaseGun();
                }
                else ApplyHeldPose(_heldHand);
            }
            else if (leftGripDown && !_leftGripWasDown && CanGrab(physicsRig.leftHand))
            {
                GrabGun(physicsRig.leftHand, true);
            }
            else if (rightGripDown && !_rightGripWasDown && CanGrab(physicsRig.rightHand))
            {
                GrabGun(physicsRig.rightHand, false);
            }

            // The previous-frame grip states let a grab fire only on the frame the grip crosses
            // the threshold. A hand that is already clenched cannot grab.
            _leftGripWasDown = leftGripDown;
            _rightGripWasDown = rightGripDown;
        }

        /// <summary>
        /// Refuses a hand that is holding an object, a tablet or a backpack. Otherwise it checks
        /// the palm's distance to the gun's grip point against the grab range scaled by body size.
        /// </summary>
        private bool CanGrab(Hand hand)
        {
            if (hand == null || _weaponRoot == null) return false;
            if (HandObject(hand) != null) return false;
            if (TabletMenu.IsHoldingHand(hand)) return false;
            if (BackpackHeldBy(hand)) return false;
            Vector3 palm;
            if (!TryHandPosition(hand, out palm)) return false;
            float reach = Settings.ThighSpawnGunGrabRange * Mathf.Max(0.01f, BodyScale.Factor);
            return Vector3.Distance(palm, GrabPoint()) <= reach;
        }

        /// <summary>
        /// The only loss condition checked is a null hand.
        /// </summary>
        private static bool CanStillHold(Hand hand)
        {
            return hand != null;
        }

        /// <summary>
        /// Reads the object the hand is attached to. Any access failure counts as holding nothing.
        /// </summary>
        private static GameObject HandObject(Hand hand)
        {
            try { return hand != null ? hand.m_CurrentAttachedGO : null; }
            catch { return null; }
        }

        private static bool TryHandPosition(Hand hand, out Vector3 position)
        {
            position = Vector3.zero;
            if (hand == null) return false;
            try { position = ChestTrigger.HandPosition(hand); return true; }
            catch { return false; }
        }

        /// <summary>
        /// Asks each enabled backpack holster ability whether it is held by this hand, so the gun
        /// is not grabbed away from a hand holding the backpack.
        /// </summary>
        private static bool BackpackHeldBy(Hand hand)
        {
            for (int i = 0; i < Abilities.All.Count; i++)
            {
                BackpackHolsterAbility backpack = Abilities.All[i] as BackpackHolsterAbility;
                if (backpack != null && backpack.Enabled && backpack.IsHeldBy(hand)) return true;
            }
            return false;
        }

        /// <summary>
        /// Returns the world position of local (0, 0.105, 0.012), which is the procedural Grip
        /// box's centre. ApplyHeldPose uses the same offset.
        /// </summary>
        private Vector3 GrabPoint()
        {
            Transform t = _weaponRoot != null ? _weaponRoot.transform : (_gunRoot != null ? _gunRoot.transform : null);
            if (t == null) return Vector3.zero;
            return t.TransformPoint(new Vector3(0f, 0.105f, 0.012f));
        }

        /// <summary>
        /// Grabbing sets _panelFromGrab, which opens the panel on the next Tick. Any open chest
        /// menu is closed so the two menus do not overlap.
        /// </summary>
        private void GrabGun(Hand hand, bool left)
        {
            _heldHand = hand;
            _heldLeft = left;
            _panelFromGrab = true;
            ApplyHeldPose(hand);
            if (_panelFromGrab && MenuSet.IsAnyOpen && MenuSet.Current != null)
            {
                MenuSet.Current.Close();
                Melon<Main>.Logger.Msg("Thigh spawn gun: closed the chest menu on grab.");
            }
            Melon<Main>.Logger.Msg("Thigh spawn gun: gripped with the " + (left ? "left" : "right") + " hand.");
        }

        /// <summary>
        /// The weapon snaps back to its thigh pose. The panel is hidden only when the grab had
        /// opened it.
        /// </summary>
        private void ReleaseGun()
        {
            bool hadPanel = _panelFromGrab;
            _heldHand = null;
            _heldLeft = false;
            _panelFromGrab = false;
            ResetWeaponPose();
            if (hadPanel) HidePanel();
            Melon<Main>.Logger.Msg("Thigh spawn gun: released; returned to the thigh.");
        }

        /// <summary>
        /// Puts the weapon in the palm. The −90° turn about X maps the model's local −Y (its
        /// barrel) onto palm forward, and local +Y onto palm-backward. The grip offset is then
        /// subtracted so the grip point lands on the palm, nudged 1 cm forward and HeldGunDrop
        /// down.
        /// </summary>
        private void ApplyHeldPose(Hand hand)
        {
            if (_weaponRoot == null || hand == null) return;

            Transform palm = AbilityHands.Palm(hand);
            if (palm == null) return;

            Vector3 forward = palm.forward;
            // Fallbacks keep LookRotation valid. A near-zero forward becomes the palm's up and
            // then world forward. An up that is near-zero or almost parallel to forward (|dot| >
            // 0.99) becomes world up.
            if (forward.sqrMagnitude < 0.0001f) forward = palm.up;
            if (forward.sqrMagnitude < 0.0001f) forward = Vector3.forward;
            forward.Normalize();

            Vector3 up = palm.up;
            if (up.sqrMagnitude < 0.0001f || Mathf.Abs(Vector3.Dot(forward, up.normalized)) > 0.99f) up = Vector3.up;
            up.Normalize();

            float scale = Mathf.Max(0.01f, BodyScale.Factor);
            Vector3 localGrip = new Vector3(0f, 0.105f, 0.012f);
            Quaternion rotation = Quaternion.LookRotation(forward, up) * Quaternion.Euler(-90f, 0f, 0f);

            _weaponRoot.transform.position = palm.position
                - rotation * (localGrip * scale)
                + forward * (0.010f * scale)
                - up * (HeldGunDrop * scale);
            _weaponRoot.transform.rotation = rotation;
        }

        /// <summary>
        /// Zero local offset and rotation put the weapon back at _gunRoot, which Follow keeps on
        /// the thigh.
        /// </summary>
        private void ResetWeaponPose()
        {
            if (_weaponRoot == null) return;
            _weaponRoot.transform.localPosition = Vector3.zero;
            _weaponRoot.transform.localRotation = Quaternion.identity;
        }

        /// <summary>
        /// Places the gun root on the left thigh, facing the torso's horizontal forward. When the
        /// panel is open, it also places the panel in front of and below the head, facing away from
        /// the head.
        /// </summary>
        private void Follow(RigManager rig)
        {
            if (rig == null || rig.physicsRig == null || rig.physicsRig.m_head == null) return;
            Il2CppSLZ.Marrow.PhysicsRig physicsRig = rig.physicsRig;

            Vector3 forward = FloatingMenu.TorsoForward(physicsRig);
            forward.y = 0f;
            if (forward.sqrMagnitude < 0.0001f) forward = Vector3.forward;
            forward.Normalize();

            // Crossing world up with forward gives the body's right. The thigh point is then
            // shifted toward −right, to the left side.
            Vector3 right = Vector3.Cross(Vector3.up, forward);
            if (right.sqrMagnitude < 0.0001f) right = Vector3.right;
            right.Normalize();

            float scale = Mathf.Max(0.01f, BodyScale.Factor);
            // Head-relative fallback: the head position moved down by the below-head offset, left
            // by the side offset and forward by the forward offset, each scaled by body size.
            Vector3 thigh = physicsRig.m_head.position - Vector3.up * (Settings.ThighSpawnGunBelowHead * scale) - right * (Settings.ThighSpawnGunSideOffset * scale) + forward * (Settings.ThighSpawnGunForwardOffset * scale);

            try
            {
                Animator animator = rig.avatar != null ? rig.avatar.animator : null;
                Transform leftUpperLeg = animator != null ? animator.GetBoneTransform(HumanBodyBones.LeftUpperLeg) : null;
                Transform leftLowerLeg = animator != null ? animator.GetBoneTransform(HumanBodyBones.LeftLowerLeg) : null;
                // When the avatar has both left-leg bones, the point 42% of the way from the upper
                // to the lower leg replaces the head estimate. The side and forward offsets are
                // still applied.
                if (leftUpperLeg != null && leftLowerLeg != null)
                    thigh = Vector3.Lerp(leftUpperLeg.position, leftLowerLeg.position, 0.42f) - right * (Settings.ThighSpawnGunSideOffset * scale) + forward * (Settings.ThighSpawnGunForwardOffset * scale);
            }
            catch { }

            // Scale is reapplied every frame, so a change in BodyScale.Factor resizes the gun
            // without a rebuild.
            _gunRoot.transform.localScale = Vector3.one * scale;
            _gunRoot.transform.position = thigh;
            _gunRoot.transform.rotation = Quaternion.LookRotation(forward, Vector3.up);

            if (_weaponRoot != null)
            {
                if (_heldHand != null) ApplyHeldPose(_heldHand);
                else ResetWeaponPose();
            }

            if (_panelRoot != null && _panelRoot.activeSelf)
            {
                // lookDirection points from the head to the panel, so the panel's +Z faces away
                // from the viewer. This is why content with negative local z draws toward the
                // player.
                Vector3 panelPosition = physicsRig.m_head.position + forward * (Settings.ThighSpawnGunHeldPanelDistance * scale) - Vector3.up * (Settings.ThighSpawnGunHeldPanelBelowHead * scale);
                Vector3 lookDirection = panelPosition - physicsRig.m_head.position;
                if (lookDirection.sqrMagnitude < 0.0001f) lookDirection = forward;

                // The user's menu scale is clamped to 0.75 to 1.15, then multiplied by the base
                // panel scale and the body scale.
                float userScale = Mathf.Clamp(Prefs.MenuScaleFactor, 0.75f, 1.15f);
                _panelRoot.transform.position = panelPosition;
                _panelRoot.transform.rotation = Quaternion.LookRotation(lookDirection.normalized, Vector3.up);
                _panelRoot.transform.localScale = Vector3.one * (Settings.ThighSpawnGunPanelScale * scale * userScale);
            }
        }

        /// <summary>
        /// Prepares a freshly opened panel: clears hover and notice, refreshes content, and places
        /// it. A trigger that is already held is recorded as the previous state, so it does not
        /// count as a press. The 0.1 s delays block actions on the opening frame.
        /// </summary>
        private void OpenPanel(RigManager rig)
        {
            if (_panelRoot == null) return;
            _panelRoot.SetActive(true);
            _hover = null;
            _panelRayHit = false;
            _notice = "";
            _noticeUntil = 0f;
            RefreshPanel();
            Follow(rig);
            _triggerWasDown = CurrentTriggerHeld();
            _nextAction = Time.time + 0.10f;
            _nextMenuAction = Time.time + 0.10f;
            _repeatButton = null;
            _repeatAt = 0f;
            ResetThumbstickScroll();
            _stickArmed = Mathf.Abs(AbilityInput.Thumbstick(ThumbstickUsesLeft()).x) < 0.55f * 0.55f;
        }

        /// <summary>
        /// Hiding always cancels a preview without spawning and closes the keyboard. It also clears
        /// hover, repeat and stick state so nothing carries over to the next opening.
        /// </summary>
        private void HidePanel()
        {
            CancelPreview();
            _searchTyping = false;
            if (_panelRoot != null && _panelRoot.activeSelf) _panelRoot.SetActive(false);
            _hover = null;
            _panelRayHit = false;
            _repeatButton = null;
            _repeatAt = 0f;
            ResetThumbstickScroll();
            HidePointer();
        }

        /// <summary>
        /// Rebuilds all panel content from Catalog and Prefs. Order matters: the categories must
        /// exist before the visible items are chosen by the current category, and the counts must
        /// exist before the pages are clamped. It ends by repainting the status, the search UI and
        /// every button.
        /// </summary>
        private void RefreshPanel()
        {
            if (_panelRoot == null) return;

            // Recording these values stops Tick from calling RefreshPanel again until one of them
            // changes.
            _shownCatalogVersion = Catalog.Version;
            _shownCustomVersion = Prefs.CustomCategoryVersion;
            _shownRedacted = Prefs.ShowRedacted;

            // Captured before BuildCategories clears the list, so the selection can be restored by
            // name afterwards.
            string previous = CurrentCategory();
            BuildCategories(previous);
            BuildVisibleItems();
            BuildSearchResults();

            int pages = PageCount();
            // Clamping keeps a page index valid when the list shrinks. For example, page 4 with
            // only 30 items (3 pages) becomes page 2.
            _page = Mathf.Clamp(_page, 0, pages - 1);
            _searchPage = Mathf.Clamp(_searchPage, 0, SearchPageCount() - 1);
            if (_categoryIndex < 0 || _categoryIndex >= _categories.Count) _categoryIndex = 0;

            // A selection whose barcode has left the catalog is dropped, so the status line and
            // spawning never use a missing entry.
            if (!string.IsNullOrEmpty(_selectedBarcode) && FindEntry(_selectedBarcode) == null)
                _selectedBarcode = null;

            UpdateCategorySlots();
            UpdateTabs();

            for (int i = 0; i < _itemButtons.Length; i++)
            {
                GunButton b = _itemButtons[i];
                if (b == null) continue;

                // Item buttons show only in the browse view. In range but searching, a button
                // keeps its text and handler but is hidden and inactive.
                int absolute = _page * ItemsPerPage + i;
                bool inRange = absolute >= 0 && absolute < _visible.Count;
                bool itemView = inRange && !Searching;
                b.Active = itemView;
                SetButtonVisible(b, itemView);
                if (inRange)
                {
                    CatalogEntry entry = _visible[absolute];
                    bool sel = IsSelected(entry.Barcode);
                    b.Text.Text = entry.Title;
                    b.Base = sel ? ItemColor(true) : ItemColor(false);
                    PaintEdge(b, EdgeColor(sel, false));
                    b.OnPress = MakeItemAction(absolute);
                }
                else
                {
                    b.Text.Text = "";
                    b.Base = EmptyColor();
                    PaintEdge(b, EdgeColor(false, false));
                    b.OnPress = null;
                }
            }

            for (int r = 0; r < SearchResultRows; r++)
            {
                GunButton b = _searchResultButtons[r];
                if (b == null) continue;

                int absolute = _searchPage * SearchResultRows + r;
                bool show = ShowingSearchResults && absolute < _searchResults.Count;
                if (show)
                {
                    CatalogEntry entry = _searchResults[absolute];
                    bool sel = IsSelected(entry.Barcode);
                    _searchResultTitles[r].Text = entry.Title;
                    // The meta line reads the category, or UNSORTED when empty, then a middle dot,
                    // then the barcode.
                    _searchResultMeta[r].Text = (string.IsNullOrEmpty(entry.Category) ? "UNSORTED" : entry.Category) + "  ·  " + entry.Barcode;
                    b.Base = SearchResultColor(sel);
                    PaintEdge(b, EdgeColor(sel, true));
                    int captured = absolute;
                    b.OnPress = delegate { PickSearchResult(captured); };
                }
                else
                {
                    _searchResultTitles[r].Text = "";
                    _searchResultMeta[r].Text = "";
                    b.Base = SearchResultColor(false);
                    PaintEdge(b, EdgeColor(false, false));
                    b.OnPress = null;
                }
            }

            if (_pageText != null)
            {
                // The page label follows the current view: result pages, "--/--" while typing, or
                // browse pages, each zero-padded to two digits.
                if (ShowingSearchResults) _pageText.Text = (_searchPage + 1).ToString("00") + "/" + SearchPageCount().ToString("00");
                else if (_searchTyping) _pageText.Text = "--/--";
                else _pageText.Text = (_page + 1).ToString("00") + "/" + pages.ToString("00");
            }
            if (_modeButton != null)
            {
                _modeButton.Text.Text = _despawnMode ? "DESPAWN" : "SPAWN";
                _modeButton.Base = _despawnMode ? new Color(0.48f, 0.11f, 0.12f, 0.82f) : ButtonColor(GunButtonKind.Mode);
            }

            UpdateStatus();
            UpdateSearchUi();
            UpdateButtonLooks();
        }

        /// <summary>
        /// The factory gives each delegate its own copy of the index, so slots assigned in a loop
        /// do not share one variable.
        /// </summary>
        private Action MakeItemAction(int index)
        {
            return delegate { PickItem(index); };
        }

        private Action MakeCategoryAction(int index)
        {
            return delegate { SelectCategory(index); };
        }


        /// <summary>
        /// Shows up to 7 categories, starting at a window that keeps the selected one centred where
        /// possible. With 20 categories: index 10 gives first = 7, index 1 gives first = 0, and
        /// index 19 gives first = clamp(16, 0, 13) = 13.
        /// </summary>
        private void UpdateCategorySlots()
        {
            int count = _categories.Count;
            int showSlots = Mathf.Min(CategorySlots, count);
            int first = count > CategorySlots ? Mathf.Clamp(_categoryIndex - (CategorySlots / 2), 0, count - CategorySlots) : 0;
            for (int si = 0; si < _categorySlots.Length; si++)
            {
                GunButton b = _categorySlots[si];
                if (b == null) continue;

                bool inRange = si < showSlots;
                bool browseView = si < showSlots && !Searching;
                b.Active = browseView;
                SetButtonVisible(b, browseView);
                if (inRange)
                {
                    int cat = first + si;
                    bool sel = cat == _categoryIndex;
                    b.Text.Text = _categories[cat];
                    b.OnPress = MakeCategoryAction(cat);
                    b.Base = CategoryColor(sel);
                    PaintEdge(b, EdgeColor(sel, false));
                }
                else
                {
                    b.Text.Text = "";
                    b.OnPress = null;
                    b.Base = EmptyColor();
                    PaintEdge(b, EdgeColor(false, false));
                }
            }
        }

        /// <summary>
        /// Highlights whichever of the three fixed tabs matches the current category. For custom or
        /// native categories, all three tabs stay unselected.
        /// </summary>
        private void UpdateTabs()
        {
            string current = CurrentCategory();
            PaintTab(_tabAll, String.Equals(current, AllCategory, StringComparison.OrdinalIgnoreCase));
            PaintTab(_tabRecent, String.Equals(current, RecentCategory, StringComparison.OrdinalIgnoreCase));
            PaintTab(_tabFavorites, String.Equals(current, FavoritesCategory, StringComparison.OrdinalIgnoreCase));
        }

        private static void PaintTab(GunButton button, bool selected)
        {
            if (button == null) return;
            button.Base = TabColor(selected);
            Paint(button, button.Base);
            PaintEdge(button, EdgeColor(selected, true));
        }

        private void ShowAll() { SelectCategoryNamed(AllCategory); }
        private void ShowRecent() { SelectCategoryNamed(RecentCategory); }
        private void ShowFavorites() { SelectCategoryNamed(FavoritesCategory); }

        /// <summary>
        /// Selects the first category matching the name, ignoring case. If none matches, nothing
        /// changes.
        /// </summary>
        private void SelectCategoryNamed(string name)
        {
            for (int i = 0; i < _categories.Count; i++)
            {
                if (String.Equals(_categories[i], name, StringComparison.OrdinalIgnoreCase))
                {
                    SelectCategory(i);
                    return;
                }
            }
        }

        /// <summary>
        /// Choosing a category clears any search, returns to page 0 and announces the category in
        /// the status line.
        /// </summary>
        private void SelectCategory(int index)
        {
            if (_categories.Count == 0) return;
            ClearSearchState();
            _categoryIndex = Mathf.Clamp(index, 0, _categories.Count - 1);
            _page = 0;
            _hover = null;
            SetNotice("CATEGORY: " + CurrentCategory());
            RefreshPanel();
        }

        /// <summary>
        /// Rebuilds the list in this order: ALL, RECENT, FAVORITES, the custom categories from
        /// Prefs, then catalog categories sorted ignoring case. Names are deduplicated ignoring
        /// case, so a catalog category named like a custom one appears once, at the custom
        /// position.
        /// </summary>
        private void BuildCategories(string previous)
        {
            _categories.Clear();
            AddCategory(AllCategory);
            AddCategory(RecentCategory);
            AddCategory(FavoritesCategory);

            List<string> custom = Prefs.CustomCategoryNames(1);
            for (int i = 0; i < custom.Count; i++) AddCategory(custom[i]);

            List<string> native = new List<string>();
            if (Catalog.Spawnables != null)
            {
                for (int i = 0; i < Catalog.Spawnables.Count; i++)
                {
                    CatalogEntry entry = Catalog.Spawnables[i];
                    if (entry == null || string.IsNullOrEmpty(entry.Category)) continue;
                    if (!ContainsName(native, entry.Category)) native.Add(entry.Category);
                }
            }
            native.Sort(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < native.Count; i++) AddCategory(native[i]);

            // The previous selection is restored by name. If it no longer exists, the index falls
            // back to 0 (ALL).
            int keep = -1;
            for (int i = 0; i < _categories.Count; i++)
            {
                if (String.Equals(_categories[i], previous, StringComparison.OrdinalIgnoreCase))
                {
                    keep = i;
                    break;
                }
            }
            _categoryIndex = keep >= 0 ? keep : 0;
        }

        private void AddCategory(string name)
        {
            if (string.IsNullOrEmpty(name)) return;
            if (ContainsName(_categories, name)) return;
            _categories.Add(name);
        }

        private static bool ContainsName(List<string> list, string name)
        {
            for (int i = 0; i < list.Count; i++)
                if (String.Equals(list[i], name, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>
        /// RECENT and FAVORITES list Prefs barcodes in stored order. ALL lists the whole catalog. A
        /// custom category lists its members, and any other name matches the entry's category.
        /// Redacted entries are skipped unless Prefs.ShowRedacted is set.
        /// </summary>
        private void BuildVisibleItems()
        {
            _visible.Clear();
            string current = CurrentCategory();

            // These two checks use ordinal ==, which works because CurrentCategory returns the
            // stored constant strings for them.
            if (current == RecentCategory)
            {
                AddBarcodeList(Prefs.RecentSpawnables);
                return;
            }
            if (current == FavoritesCategory)
            {
                AddBarcodeList(Prefs.FavoriteSpawnables);
                return;
            }
            if (Catalog.Spawnables == null) return;

            for (int i = 0; i < Catalog.Spawnables.Count; i++)
            {
                CatalogEntry entry = Catalog.Spawnables[i];
                if (entry == null) continue;
                if (!Prefs.ShowRedacted && entry.Redacted) continue;

                bool inCategory;
                // The custom-category test runs before the native name match, so a name shared by
                // both uses custom membership.
                if (current == AllCategory) inCategory = true;
                else if (Prefs.IsCustomCategory(current)) inCategory = Prefs.IsInCustomCategory(1, current, entry.Barcode);
                else inCategory = String.Equals(entry.Category ?? "", current, StringComparison.OrdinalIgnoreCase);

                if (inCategory) AddVisible(entry);
            }
        }

        /// <summary>
        /// Barcodes missing from the catalog are skipped silently, so stale recent or favourite
        /// entries do not leave empty slots.
        /// </summary>
        private void AddBarcodeList(List<string> barcodes)
        {
            if (barcodes == null) return;
            for (int i = 0; i < barcodes.Count; i++)
            {
                CatalogEntry entry = FindEntry(barcodes[i]);
                if (entry == null) continue;
                if (!Prefs.ShowRedacted && entry.Redacted) continue;
                AddVisible(entry);
            }
        }

        /// <summary>
        /// Duplicates are dropped by barcode, ignoring case. Each call scans the whole list, so the
        /// cost grows with the square of the list length.
        /// </summary>
        private void AddVisible(CatalogEntry entry)
        {
            if (entry == null) return;
            for (int i = 0; i < _visible.Count; i++)
                if (String.Equals(_visible[i].Barcode, entry.Barcode, StringComparison.OrdinalIgnoreCase)) return;
            _visible.Add(entry);
        }

        /// <summary>
        /// Returns ALL for an empty list, and otherwise the entry at the clamped index, so an
        /// out-of-range _categoryIndex still gives a valid name.
        /// </summary>
        private string CurrentCategory()
        {
            if (_categories.Count == 0) return AllCategory;
            int index = Mathf.Clamp(_categoryIndex, 0, _categories.Count - 1);
            return _categories[index];
        }

        /// <summary>
        /// Ceiling division with a floor of one page. For example, 30 items give (30 + 13) / 14 = 3
        /// pages, and 0 items give 1.
        /// </summary>
        private int PageCount()
        {
            int count = _visible.Count;
            return Mathf.Max(1, (count + ItemsPerPage - 1) / ItemsPerPage);
        }

        /// <summary>
        /// A linear scan of the catalog, ignoring case. It returns null for an empty barcode or a
        /// missing catalog.
        /// </summary>
        private static CatalogEntry FindEntry(string barcode)
        {
            if (string.IsNullOrEmpty(barcode) || Catalog.Spawnables == null) return null;
            for (int i = 0; i < Catalog.Spawnables.Count; i++)
            {
                CatalogEntry entry = Catalog.Spawnables[i];
                if (entry != null && String.Equals(entry.Barcode, barcode, StringComparison.OrdinalIgnoreCase))
                    return entry;
            }
            return null;
        }

        private bool IsSelected(string barcode)
        {
            return !string.IsNullOrEmpty(_selectedBarcode)
                && String.Equals(_selectedBarcode, barcode, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Takes an absolute index into _visible, as built by MakeItemAction, not a slot number.
        /// </summary>
        private void PickItem(int index)
        {
            if (index < 0 || index >= _visible.Count) return;
            SelectEntry(_visible[index]);
        }

        /// <summary>
        /// Selecting an entry switches back to spawn mode and records it as recent.
        /// </summary>
        private void SelectEntry(CatalogEntry entry)
        {
            if (entry == null) return;
            _selectedBarcode = entry.Barcode;
            _despawnMode = false;
            Prefs.RecordRecent(1, entry.Barcode);
            SetNotice("SELECTED: " + entry.Title);
            RefreshPanel();
            Melon<Main>.Logger.Msg("Thigh spawn gun selected: " + entry.Title + " (" + entry.Barcode + ")");
        }

        /// <summary>
        /// Advances one category with wrap-around, without touching the search state.
        /// </summary>
        private void CycleCategory()
        {
            if (_categories.Count == 0) return;
            _categoryIndex = (_categoryIndex + 1) % _categories.Count;
            _page = 0;
            SetNotice("CATEGORY: " + CurrentCategory());
            RefreshPanel();
        }

        private void PreviousCategory() { StepCategory(-1); }
        private void NextCategory() { StepCategory(1); }

        private void ClearSearchState()
        {
            _searchQuery = "";
            _searchTyping = false;
            _searchPage = 0;
        }

        /// <summary>
        /// Moves with wrap-around. Adding the count before the modulo keeps the result
        /// non-negative: from 0 with amount −1 and 10 categories, (0 − 1 + 10) % 10 = 9.
        /// </summary>
        private void StepCategory(int amount)
        {
            if (_categories.Count == 0) return;
            ClearSearchState();
            _categoryIndex = (_categoryIndex + amount + _categories.Count) % _categories.Count;
            _page = 0;
            _hover = null;
            SetNotice("CATEGORY: " + CurrentCategory());
            RefreshPanel();
        }

        private void PreviousPage() { StepPage(-1); }
        private void NextPage() { StepPage(1); }
        private void PreviousPageFast() { StepPage(-10); }
        private void NextPageFast() { StepPage(10); }
        /// <summary>
        /// Pages whichever list is showing, clamped at both ends. In a 3-page list, &gt;&gt; from
        /// page 0 lands on page 2.
        /// </summary>
        private void StepPage(int amount)
        {
            if (ShowingSearchResults)
            {
                _searchPage = Mathf.Clamp(_searchPage + amount, 0, SearchPageCount() - 1);
                RefreshPanel();
                return;
            }
            int pages = PageCount();
            _page = Mathf.Clamp(_page + amount, 0, pages - 1);
            RefreshPanel();
        }

        private void ToggleMode()
        {
            _despawnMode = !_despawnMode;
            _hover = null;
            SetNotice(_despawnMode ? "DESPAWN MODE: POINT AT A SPAWNED PROP" : "SPAWN MODE: PICK AN ITEM");
            RefreshPanel();
        }

        /// <summary>
        /// Only asks Actions to undo. The status reports the request, not its result.
        /// </summary>
        private void UndoLast()
        {
            Actions.DespawnLast();
            SetNotice("UNDO LAST REQUESTED");
        }

        /// <summary>
        /// Notices stay up for two seconds. Tick clears them once Time.time passes _noticeUntil.
        /// </summary>
        private void SetNotice(string text)
        {
            _notice = text ?? "";
            _noticeUntil = Time.time + 2f;
            UpdateStatus();
        }

        /// <summary>
        /// Status priority: a live notice, then "reading barcodes" while the catalog scans with
        /// nothing visible, then the mode or selection hint.
        /// </summary>
        private void UpdateStatus()
        {
            if (_statusText == null) return;

            if (!string.IsNullOrEmpty(_notice) && Time.time < _noticeUntil)
            {
                _statusText.Text = _notice;
                return;
            }

            if (Catalog.Scanning && _visible.Count == 0)
            {
                _statusText.Text = "READING BARCODES...";
                return;
            }

            if (_despawnMode) _statusText.Text = "POINT AT A SPAWNED PROP + TRIGGER";
            else if (string.IsNullOrEmpty(_selectedBarcode))
                _statusText.Text = Prefs.SpawnGunThumbstickScroll ? "PICK ITEM  |  STICK OR ARROWS TO SCROLL" : "PICK ITEM  |  HOLD ARROWS TO SCROLL";
            else
            {
                CatalogEntry entry = FindEntry(_selectedBarcode);
                _statusText.Text = "READY: " + (entry != null ? entry.Title : _selectedBarcode);
            }
        }

        /// <summary>
        /// Casts from the pointer hand's palm. A hit on the panel sets _hover and _panelRayHit and
        /// wins over the world. A world hit gets a dot slightly off the surface. Otherwise a 3 m
        /// line is drawn scaled by body size, with no dot.
        /// </summary>
        private void UpdatePointer(RigManager rig)
        {
            if (_panelRoot == null || !_panelRoot.activeSelf)
            {
                HidePointer();
                return;
            }

            Hand hand = PointerHand(rig);
            Transform palm = AbilityHands.Palm(hand);
            if (palm == null)
            {
                _hover = null;
                HidePointer();
                return;
            }

            Vector3 origin = palm.position;
            Vector3 direction = AimDirection(rig, hand, palm);

            EnsurePointer();
            _hover = null;
            _panelRayHit = false;

            Vector3 panelPoint;
            if (TryPanelRay(origin, direction, out panelPoint))
            {
                _panelRayHit = true;
                Vector3 local = _panelRoot.transform.InverseTransformPoint(panelPoint);
                _hover = FindButton(local.x, local.y);
                ShowPointer(origin, panelPoint, PointerAccent(0.95f), true);
                return;
            }

            RaycastHit hit;
            bool hitWorld = TryWorldRay(rig, hand, origin, direction, Settings.ThighSpawnGunRayRange * Mathf.Max(0.01f, BodyScale.Factor), false, out hit);
            _lastWorldHit = hit;
            _lastWorldHitValid = hitWorld;
            if (hitWorld)
            {
                Vector3 normal = hit.normal;
                // The dot is lifted 8 mm along the surface normal. A degenerate normal falls back
                // to facing back along the ray.
                if (normal.sqrMagnitude < 0.001f) normal = -direction;
                normal.Normalize();
                Color pointerColor = PointerColorFor(hit);
                ShowPointer(origin, hit.point + normal * 0.008f, pointerColor, true);
                return;
            }

            ShowPointer(origin, origin + direction * (3f * Mathf.Max(0.01f, BodyScale.Factor)), PointerAccent(0.75f), false);
        }

        /// <summary>
        /// The hand holding the gun always points. Otherwise Prefs.LeftHanded picks the preferred
        /// hand, with the other hand as fallback.
        /// </summary>
        private Hand PointerHand(RigManager rig)
        {
            if (_heldHand != null) return _heldHand;

            Hand primary = AbilityHands.Pick(rig, Prefs.LeftHanded);
            if (primary != null) return primary;
            return AbilityHands.Pick(rig, !Prefs.LeftHanded);
        }

        /// <summary>
        /// The aim falls back in order: palm forward, hand transform forward, head forward, world
        /// forward. The last step keeps the result non-zero before normalising.
        /// </summary>
        private static Vector3 AimDirection(RigManager rig, Hand hand, Transform palm)
        {
            Vector3 direction = palm != null ? palm.forward : Vector3.zero;
            if (direction.sqrMagnitude < 0.0001f && hand != null)
            {
                try
                {
                    if (hand.transform != null) direction = hand.transform.forward;
                }
                catch { }
            }
            if (direction.sqrMagnitude < 0.0001f && rig != null && rig.physicsRig != null && rig.physicsRig.m_head != null)
                direction = rig.physicsRig.m_head.forward;
            if (direction.sqrMagnitude < 0.0001f) direction = Vector3.forward;
            return direction.normalized;
        }

        /// <summary>
        /// Uses the rig the visuals were built for, because OpenPanel has no other rig reference at
        /// that point.
        /// </summary>
        private bool CurrentTriggerHeld()
        {
            return AbilityHands.Trigger(PointerHand(_gunRig)) >= Settings.ThighSpawnGunTriggerThreshold;
        }

        private static bool ThumbstickUsesLeft()
        {
            return Prefs.LeftHanded;
        }

        private void ResetThumbstickScroll()
        {
            _stickArmed = false;
            _stickScrolling = false;
            _nextStickScroll = 0f;
        }

        /// <summary>
        /// Steps categories with the stick's horizontal axis. After returning within 55% of the
        /// dead zone the stick is armed, and pushing past the dead zone steps once. If held, the
        /// next step comes after 0.30 s and later ones at the repeat interval. It is off while
        /// typing, while the trigger is down or during a preview.
        /// </summary>
        private void UpdateThumbstickScroll()
        {
            if (!Prefs.SpawnGunThumbstickScroll || _searchTyping || _triggerWasDown || _previewActive)
            {
                ResetThumbstickScroll();
                return;
            }

            float x = AbilityInput.Thumbstick(ThumbstickUsesLeft()).x;
            const float engage = Settings.ThighSpawnGunThumbstickDeadZone;
            float release = engage * 0.55f;

            if (Mathf.Abs(x) <= release)
            {
                _stickArmed = true;
                _stickScrolling = false;
                _nextStickScroll = 0f;
                return;
            }

            // Unarmed sticks do nothing, so a stick already pushed when the panel opens must pass
            // near centre first. Values between the release and engage levels keep the current
            // state.
            if (!_stickArmed || Mathf.Abs(x) < engage) return;
            if (Time.time < _nextStickScroll) return;

            bool continuing = _stickScrolling;
            _stickScrolling = true;
            _nextStickScroll = Time.time + (continuing ? Settings.ThighSpawnGunThumbstickRepeatInterval : 0.30f);
            PlayMenuClick();
            StepCategory(x > 0f ? 1 : -1);
        }

        /// <summary>
        /// Runs while the panel is closed. It tracks the trigger so that opening with the trigger
        /// held is not read as a press, and it clears the panel and world hit state.
        /// </summary>
        private void UpdateClosedTrigger(RigManager rig)
        {
            Hand hand = PointerHand(rig);
            _triggerWasDown = AbilityHands.Trigger(hand) >= Settings.ThighSpawnGunTriggerThreshold;
            _hover = null;
            _panelRayHit = false;
            _repeatButton = null;
            _lastWorldHitValid = false;
        }

        /// <summary>
        /// Trigger state machine. Releasing commits any preview. Holding updates the preview. A
        /// fresh press on the panel goes to UpdatePanelAction. A fresh press in the world, after
        /// the cooldown, either despawns the pointed prop or starts a spawn preview.
        /// </summary>
        private void UpdateTrigger(RigManager rig)
        {
            Hand hand = PointerHand(rig);
            bool triggerDown = AbilityHands.Trigger(hand) >= Settings.ThighSpawnGunTriggerThreshold;
            bool pressed = triggerDown && !_triggerWasDown;
            _triggerWasDown = triggerDown;

            // On release the hit is refreshed once more through UpdatePreview, so the spawn uses
            // the final aim.
            if (!triggerDown)
            {
                _repeatButton = null;
                if (_previewActive)
                {
                    UpdatePreview(rig, hand);
                    CommitPreview();
                }
                return;
            }

            if (_previewActive)
            {
                UpdatePreview(rig, hand);
                if (!pressed) return;
            }

            if (_panelRayHit)
            {
                UpdatePanelAction(pressed);
                return;
            }
            _repeatButton = null;

            // World actions need a fresh press and the cooldown, and are blocked while the
            // keyboard is open.
            if (!pressed || Time.time < _nextAction) return;
            _nextAction = Time.time + Settings.ThighSpawnGunCooldown;
            if (_searchTyping) return;

            // The action uses a fresh allocating raycast rather than the pointer's cached hit, so
            // it also sees hits past the fixed 32-slot buffer.
            RefreshWorldHitForAction(rig, hand);

            if (_despawnMode)
            {
                if (!_lastWorldHitValid)
                {
                    SetNotice("POINT AT A SPAWNED PROP");
                    return;
                }
                GameObject target = FindSpawnedTarget(_lastWorldHit);
                if (target == null)
                {
                    SetNotice("NOT A SPAWNED PROP");
                    return;
                }
                bool removed = Actions.DeletePointedObject(target);
                if (removed) PlayDespawnSound();
                SetNotice(removed ? "DESPAWN REQUESTED" : "COULD NOT DESPAWN");
            }
            else
            {
                if (string.IsNullOrEmpty(_selectedBarcode))
                {
                    SetNotice("PICK AN ITEM FIRST");
                    return;
                }

                BeginPreview(rig, hand);
            }
        }

        /// <summary>
        /// A fresh press clicks at once, subject to the menu cooldown, and arms the repeat delay.
        /// Holding on a Repeat button clicks again after the delay and then at the repeat interval.
        /// Moving onto a different repeat button restarts the delay.
        /// </summary>
        private void UpdatePanelAction(bool pressed)
        {
            // first click fires right away, then holding repeats on the repeat buttons only
            if (_hover == null || !_hover.Active || _hover.OnPress == null)
            {
                _repeatButton = null;
                return;
            }

            if (pressed)
            {
                if (Time.time < _nextMenuAction) return;
                ClickHoveredButton();
                _nextMenuAction = Time.time + Settings.ThighSpawnGunMenuCooldown;
                _repeatButton = _hover;
                _repeatAt = Time.time + Settings.ThighSpawnGunScrollRepeatDelay;
                return;
            }

            if (!_hover.Repeat)
            {
                _repeatButton = null;
                return;
            }

            if (!ReferenceEquals(_repeatButton, _hover))
            {
                _repeatButton = _hover;
                _repeatAt = Time.time + Settings.ThighSpawnGunScrollRepeatDelay;
                return;
            }

            if (Time.time >= _repeatAt)
            {
                ClickHoveredButton();
                _repeatAt = Time.time + Settings.ThighSpawnGunScrollRepeatInterval;
            }
        }

        /// <summary>
        /// Checks again that the hovered button is live, because an earlier click in the same frame
        /// may have refreshed the panel.
        /// </summary>
        private void ClickHoveredButton()
        {
            if (_hover == null || !_hover.Active || _hover.OnPress == null) return;
            PlayMenuClick();
            _hover.OnPress();
        }

        /// <summary>
        /// Freezes the selected barcode into _previewBarcode, so a selection made during the
        /// preview cannot change what is spawned. It also shows the mesh, places it, and plays the
        /// start sound.
        /// </summary>
        private void BeginPreview(RigManager rig, Hand hand)
        {
            if (_searchTyping) return;
            if (_previewRoot == null) BuildPreview();
            if (_previewRoot == null || string.IsNullOrEmpty(_selectedBarcode)) return;

            _previewBarcode = _selectedBarcode;
            _previewActive = true;
            _nextPreviewCast = 0f;
            RefreshWorldHitForAction(rig, hand);
            ShowPreviewMesh(_previewBarcode);
            UpdatePreview(rig, hand);
            PlayPreviewStart();
            CatalogEntry entry = FindEntry(_previewBarcode);
            SetNotice("PREVIEW: " + (entry != null ? entry.Title : _previewBarcode) + " - RELEASE TO SPAWN");
        }

        /// <summary>
        /// World raycasts are limited to one every 0.04 s (25 per second), or run at once if the
        /// last hit is invalid. The preview bobs 6 mm up and down, while the spawn pose is stored
        /// without the bob.
        /// </summary>
        private void UpdatePreview(RigManager rig, Hand hand)
        {
            if (!_previewActive || _previewRoot == null) return;
            if (!_lastWorldHitValid || Time.time >= _nextPreviewCast)
            {
                _nextPreviewCast = Time.time + 0.04f;
                RefreshWorldHitForAction(rig, hand);
            }

            Vector3 pos;
            Quaternion rot;
            // TrySpawnPose currently always succeeds, so the preview is always shown and moved
            // here.
            if (!TrySpawnPose(rig, hand, out pos, out rot)) return;
            _previewPosition = pos;
            _previewRotation = rot;
            _previewRoot.SetActive(true);
            _previewRoot.transform.position = pos + Vector3.up * (Mathf.Sin(Time.time * 3.6f) * 0.006f);
            _previewRoot.transform.rotation = rot;
        }

        /// <summary>
        /// Uses the crate's preview mesh when its bounds are finite and non-degenerate, and offsets
        /// it by −center so the bounds' centre sits at the spawn point. Otherwise the fallback cube
        /// is scaled to 0.22.
        /// </summary>
        private void ShowPreviewMesh(string barcode)
        {
            if (_previewFilter == null) return;
            Mesh mesh = PreviewMeshFor(FindEntry(barcode));
            bool fallbackScale = false;
            if (mesh != null)
            {
                try
                {
                    Bounds b = mesh.bounds;
                    if (b.size.sqrMagnitude <= 0.0001f || float.IsNaN(b.size.x) || float.IsInfinity(b.size.x))
                        mesh = null;
                }
                catch { mesh = null; }
            }
            if (mesh == null)
            {
                fallbackScale = true;
                mesh = EnsureFallbackMesh();
            }
            _previewFilter.sharedMesh = mesh;

            if (_previewMeshRoot == null) return;
            _previewMeshRoot.localPosition = Vector3.zero;
            _previewMeshRoot.localRotation = Quaternion.identity;
            _previewMeshRoot.localScale = Vector3.one * (fallbackScale ? 0.22f : 1f);
            if (!fallbackScale && mesh != null)
            {
                Bounds b = mesh.bounds;
                if (b.size.sqrMagnitude > 0.0001f)
                    _previewMeshRoot.localPosition = -b.center;
            }
        }

        /// <summary>
        /// The state is cleared before spawning, so a second call in the same frame finds no active
        /// preview and spawns nothing.
        /// </summary>
        private void CommitPreview()
        {
            if (!_previewActive) return;
            string barcode = _previewBarcode;
            _previewActive = false;
            _previewBarcode = null;
            HidePreview();
            if (string.IsNullOrEmpty(barcode)) return;
            SpawnAt(barcode, _previewPosition, _previewRotation);
        }

        private void CancelPreview()
        {
            _previewActive = false;
            _previewBarcode = null;
            HidePreview();
        }

        private void HidePreview()
        {
            if (_previewRoot != null && _previewRoot.activeSelf) _previewRoot.SetActive(false);
        }

        /// <summary>
        /// Refreshes _lastWorldHit from the pointer hand with the allocating ray. Without a palm,
        /// the hit is marked invalid.
        /// </summary>
        private void RefreshWorldHitForAction(RigManager rig, Hand hand)
        {
            Transform palm = AbilityHands.Palm(hand);
            if (palm == null)
            {
                _lastWorldHitValid = false;
                return;
            }
            Vector3 origin = palm.position;
            Vector3 direction = AimDirection(rig, hand, palm);
            float worldRange = Settings.ThighSpawnGunRayRange * Mathf.Max(0.01f, BodyScale.Factor);
            RaycastHit hit;
            bool hitWorld = TryWorldRay(rig, hand, origin, direction, worldRange, true, out hit);
            _lastWorldHit = hit;
            _lastWorldHitValid = hitWorld;
        }

        /// <summary>
        /// Spawns the selected item at once at the current pose, without the preview step.
        /// </summary>
        private void SpawnSelected(RigManager rig, Hand hand)
        {
            Vector3 pos;
            Quaternion rot;
            if (TrySpawnPose(rig, hand, out pos, out rot)) SpawnAt(_selectedBarcode, pos, rot);
        }

        /// <summary>
        /// On a surface hit, the spawn point is lifted along the normal, with the normal flipped
        /// toward the viewer. The object's up is the normal and its forward points back toward the
        /// player within the surface plane. Aiming down at a floor gives up = world up and a level
        /// forward facing the player. With no hit, it spawns 3 m along the aim, facing away.
        /// </summary>
        private bool TrySpawnPose(RigManager rig, Hand hand, out Vector3 position, out Quaternion rotation)
        {
            position = Vector3.zero;
            rotation = Quaternion.identity;
            Transform palm = AbilityHands.Palm(hand);
            Vector3 direction = AimDirection(rig, hand, palm);

            if (_lastWorldHitValid)
            {
                RaycastHit hit = _lastWorldHit;
                Vector3 normal = hit.normal;
                if (normal.sqrMagnitude < 0.001f) normal = -direction;
                normal.Normalize();
                if (Vector3.Dot(normal, -direction) < 0f) normal = -normal;

                float scale = Mathf.Max(0.01f, BodyScale.Factor);
                position = hit.point + normal * (Settings.ThighSpawnGunSurfaceOffset * scale);
                Vector3 projected = Vector3.ProjectOnPlane(-direction, normal);
                // When the aim is straight along the normal, the projection vanishes. World
                // forward projected onto the surface, and then world forward itself, stand in so
                // LookRotation stays valid.
                if (projected.sqrMagnitude < 0.001f) projected = Vector3.ProjectOnPlane(Vector3.forward, normal);
                if (projected.sqrMagnitude < 0.001f) projected = Vector3.forward;
                rotation = Quaternion.LookRotation(projected.normalized, normal);
            }
            else
            {
                Vector3 handPosition = palm != null ? palm.position : (_gunRoot != null ? _gunRoot.transform.position : Vector3.zero);
                position = handPosition + direction * (3f * Mathf.Max(0.01f, BodyScale.Factor));
                rotation = Quaternion.LookRotation(direction, Vector3.up);
            }
            return true;
        }

        /// <summary>
        /// Spawns through Actions, then records the barcode as recent and refreshes the panel so
        /// the RECENT list and the status update.
        /// </summary>
        private void SpawnAt(string barcode, Vector3 position, Quaternion rotation)
        {
            if (string.IsNullOrEmpty(barcode)) return;
            Actions.Spawn(barcode, position, rotation);
            PlaySpawnSound();
            Prefs.RecordRecent(1, barcode);
            CatalogEntry entry = FindEntry(barcode);
            SetNotice("SPAWNED: " + (entry != null ? entry.Title : barcode));
            RefreshPanel();
            Melon<Main>.Logger.Msg("Thigh spawn gun spawned " + barcode + " at " + position.ToString("F2") + ".");
        }

        /// <summary>
        /// In spawn mode the pointer uses the accent colour. In despawn mode it turns red over a
        /// spawned prop and orange over anything else.
        /// </summary>
        private Color PointerColorFor(RaycastHit hit)
        {
            if (!_despawnMode) return PointerAccent(0.95f);
            if (FindSpawnedTarget(hit) != null) return new Color(1f, 0.25f, 0.35f, 0.95f);
            return new Color(1f, 0.68f, 0.25f, 0.95f);
        }

        /// <summary>
        /// Hit-tests panel-local coordinates against each active button's rectangle and returns the
        /// first match in _buttons order. This is why the clear button is moved to the front of the
        /// list.
        /// </summary>
        private GunButton FindButton(float x, float y)
        {
            for (int i = 0; i < _buttons.Count; i++)
            {
                GunButton b = _buttons[i];
                if (b == null || !b.Active) continue;
                if (Mathf.Abs(x - b.X) <= b.W * 0.5f && Mathf.Abs(y - b.Y) <= b.H * 0.5f)
                    return b;
            }
            return null;
        }

        /// <summary>
        /// Intersects the ray with the panel's local z = 0 plane. It rejects rays parallel to the
        /// plane, hits behind the origin, and points outside 0.62 × 0.44. The returned point is
        /// pushed to z −0.020, in front of the labels at −0.014, so the dot is not hidden by them.
        /// </summary>
        private bool TryPanelRay(Vector3 worldOrigin, Vector3 worldDirection, out Vector3 point)
        {
            point = Vector3.zero;
            if (_panelRoot == null) return false;
            Vector3 origin = _panelRoot.transform.InverseTransformPoint(worldOrigin);
            Vector3 direction = _panelRoot.transform.InverseTransformDirection(worldDirection);
            if (Mathf.Abs(direction.z) <= 0.00001f) return false;

            float distance = (0f - origin.z) / direction.z;
            if (distance <= 0f) return false;
            Vector3 local = origin + direction * distance;
            if (Mathf.Abs(local.x) > PanelWidth * 0.5f || Mathf.Abs(local.y) > PanelHeight * 0.5f) return false;
            point = _panelRoot.transform.TransformPoint(new Vector3(local.x, local.y, -0.020f));
            return true;
        }

        /// <summary>
        /// Toggles only when the state differs, so calls repeated every frame do not re-activate
        /// objects.
        /// </summary>
        private void SetButtonVisible(GunButton button, bool visible)
        {
            if (button == null) return;
            if (button.Box != null && button.Box.activeSelf != visible) button.Box.SetActive(visible);
            if (button.Outline != null && button.Outline.activeSelf != visible) button.Outline.SetActive(visible);
            if (button.Text != null && button.Text.Go != null && button.Text.Go.activeSelf != visible) button.Text.Go.SetActive(visible);
        }

        /// <summary>
        /// The hovered active button is shown 24% toward white. All others show their base colour.
        /// </summary>
        private void UpdateButtonLooks()
        {
            for (int i = 0; i < _buttons.Count; i++)
            {
                GunButton b = _buttons[i];
                if (b == null) continue;
                Color shown = b.Active && ReferenceEquals(b, _hover) ? Color.Lerp(b.Base, Color.white, 0.24f) : b.Base;
                Paint(b, shown);
            }
        }

        /// <summary>
        /// Skips the material write when the colour is within 0.002 per channel of the last one
        /// written, which keeps per-frame repaints cheap.
        /// </summary>
        private static void Paint(GunButton button, Color color)
        {
            if (button == null || button.Mat == null) return;
            if (SameColor(color, button.Shown)) return;
            button.Shown = color;
            MenuShaders.SetColor(button.Mat, color);
        }

        private static void PaintEdge(GunButton button, Color color)
        {
            if (button == null || button.EdgeMat == null) return;
            if (SameColor(color, button.EdgeShown)) return;
            button.EdgeShown = color;
            MenuShaders.SetColor(button.EdgeMat, color);
        }

        private static bool SameColor(Color a, Color b)
        {
            return Mathf.Abs(a.r - b.r) < 0.002f && Mathf.Abs(a.g - b.g) < 0.002f
                && Mathf.Abs(a.b - b.b) < 0.002f && Mathf.Abs(a.a - b.a) < 0.002f;
        }

        /// <summary>
        /// Finds the nearest acceptable hit. It uses a 32-slot non-allocating cast, then, when
        /// allowed, an allocating cast that also sees hits past slot 32. If still nothing, it casts
        /// in each loaded scene's physics scene, the rig's scene first. _worldHits is shared across
        /// calls and overwritten on each cast.
        /// </summary>
        private bool TryWorldRay(RigManager rig, Hand hand, Vector3 origin, Vector3 direction, float range, bool allowAllocating, out RaycastHit best)
        {
            best = default(RaycastHit);
            if (direction.sqrMagnitude < 0.0001f) return false;
            direction.Normalize();

            // Starting closest at the range means every candidate must be nearer than anything
            // found so far. The allocating pass and the scene pass can only replace a hit with a
            // closer one.
            float closest = range;
            int hitCount = Physics.RaycastNonAlloc(origin, direction, _worldHits, range, ~0, QueryTriggerInteraction.Ignore);
            SelectWorldHit(rig, hand, _worldHits, hitCount, ref best, ref closest);

            if (allowAllocating)
            {
                RaycastHit[] allocatedHits = Physics.RaycastAll(origin, direction, range, ~0, QueryTriggerInteraction.Ignore);
                SelectWorldHit(rig, hand, allocatedHits, allocatedHits != null ? allocatedHits.Length : 0, ref best, ref closest);
            }

            if (best.collider == null && rig != null && rig.gameObject != null)
            {
                Scene rigScene = rig.gameObject.scene;
                TryWorldScene(rigScene, rig, hand, origin, direction, range, ref best, ref closest);

                int count = SceneManager.sceneCount;
                for (int i = 0; i < count; i++)
                {
                    Scene scene = SceneManager.GetSceneAt(i);
                    if (scene == rigScene) continue;
                    TryWorldScene(scene, rig, hand, origin, direction, range, ref best, ref closest);
                }
            }

            return best.collider != null;
        }

        /// <summary>
        /// Casts in one scene's physics scene. Invalid or unloaded scenes, and any failure to get
        /// the physics scene, are skipped.
        /// </summary>
        private void TryWorldScene(Scene scene, RigManager rig, Hand hand, Vector3 origin, Vector3 direction, float range, ref RaycastHit best, ref float closest)
        {
            if (!scene.IsValid() || !scene.isLoaded) return;

            PhysicsScene physicsScene;
            try { physicsScene = scene.GetPhysicsScene(); }
            catch { return; }
            if (!physicsScene.IsValid()) return;

            int hitCount = physicsScene.Raycast(origin, direction, _sceneHits, range, ~0, QueryTriggerInteraction.Ignore);
            SelectWorldHit(rig, hand, _sceneHits, hitCount, ref best, ref closest);
        }

        /// <summary>
        /// The count is clamped to the array length. A hit is taken only if it is nearer than the
        /// current best and is not ignored.
        /// </summary>
        private void SelectWorldHit(RigManager rig, Hand hand, RaycastHit[] hits, int count, ref RaycastHit best, ref float closest)
        {
            if (hits == null || count <= 0) return;
            if (count > hits.Length) count = hits.Length;
            for (int i = 0; i < count; i++)
            {
                RaycastHit hit = hits[i];
                if (hit.collider == null || hit.distance < 0f || hit.distance >= closest) continue;
                if (IsIgnoredHit(rig, hand, hit)) continue;
                best = hit;
                closest = hit.distance;
            }
        }

        /// <summary>
        /// Ignores hits on the player's own rig, the gun, the panel, the pointer dot and the object
        /// in the pointing hand, so the ray passes through them. A failure while checking counts
        /// the hit as usable.
        /// </summary>
        private bool IsIgnoredHit(RigManager rig, Hand hand, RaycastHit hit)
        {
            Collider col = hit.collider;
            if (col == null) return true;
            try
            {
                if (rig != null && rig.transform != null && col.transform.IsChildOf(rig.transform)) return true;
                if (_gunRoot != null && col.transform.IsChildOf(_gunRoot.transform)) return true;
                if (_panelRoot != null && col.transform.IsChildOf(_panelRoot.transform)) return true;
                if (_pointerDot != null && col.transform.IsChildOf(_pointerDot.transform)) return true;
                if (hand != null)
                {
                    GameObject handObject = hand.m_CurrentAttachedGO;
                    if (handObject != null && col.transform.IsChildOf(handObject.transform)) return true;
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// A despawn target is the nearest pooled spawn (Poolee) above the collider. In a networked
        /// level, any MarrowEntity above it also counts. Otherwise it returns null.
        /// </summary>
        private static GameObject FindSpawnedTarget(RaycastHit hit)
        {
            if (hit.collider == null) return null;
            try
            {
                Poolee poolee = hit.collider.GetComponentInParent<Poolee>();
                if (poolee != null) return poolee.gameObject;

                bool networked = false;
                try { networked = NetworkSceneManager.IsLevelNetworked; } catch { }
                if (networked)
                {
                    MarrowEntity entity = hit.collider.GetComponentInParent<MarrowEntity>();
                    if (entity != null) return entity.gameObject;
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// The accent mixed 28% toward white, with an alpha that callers set.
        /// </summary>
        private static Color PointerAccent(float alpha = 0.95f)
        {
            Color color = Color.Lerp(Theme.Accent, Color.white, 0.28f);
            color.a = alpha;
            return color;
        }

        /// <summary>
        /// Creates the line and the dot on first use. The line prefers the "Sprites/Default" shader
        /// and falls back to MenuShaders.Blend. If neither exists, no line is made and ShowPointer
        /// does nothing. The dot has its collider removed.
        /// </summary>
        private void EnsurePointer()
        {
            if (_pointerLine == null)
            {
                Shader shader = Shader.Find("Sprites/Default");
                if (shader == null) shader = MenuShaders.Blend;
                if (shader == null) return;

                _pointerLineMaterial = NewMaterial(shader, PointerAccent(0.95f), 3070);
                if (_pointerLineMaterial == null) return;

                GameObject lineObject = new GameObject("MelteRel_ThighSpawnGunPointer");
                _pointerLine = lineObject.AddComponent<LineRenderer>();
                _pointerLine.useWorldSpace = true;
                _pointerLine.positionCount = 2;
                _pointerLine.startWidth = 0.005f;
                _pointerLine.endWidth = 0.0025f;
                _pointerLine.numCapVertices = 4;
                _pointerLine.numCornerVertices = 4;
                _pointerLine.sharedMaterial = _pointerLineMaterial;
                _pointerLine.enabled = false;
                _pointerShownColor = PointerAccent(0.95f);
            }

            if (_pointerDot == null)
            {
                _pointerDot = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                _pointerDot.name = "MelteRel_ThighSpawnGunPointerDot";
                Collider collider = _pointerDot.GetComponent<Collider>();
                if (collider != null) UnityEngine.Object.Destroy(collider);

                _pointerDotMaterial = NewMaterial(MenuShaders.Solid, PointerAccent(1f), 3071);
                Renderer renderer = _pointerDot.GetComponent<Renderer>();
                if (renderer != null && _pointerDotMaterial != null) renderer.sharedMaterial = _pointerDotMaterial;
                if (renderer != null)
                {
                    renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    renderer.receiveShadows = false;
                }
                _pointerDot.transform.localScale = Vector3.one * 0.012f;
                _pointerDot.SetActive(false);
            }
        }

        /// <summary>
        /// Materials are recoloured only when the colour changes. The line fades to 35% alpha at
        /// its end. The dot follows the end point, scaled by body size with a floor of 0.5.
        /// </summary>
        private void ShowPointer(Vector3 start, Vector3 end, Color color, bool showDot)
        {
            if (_pointerLine == null) return;
            _pointerLine.enabled = true;
            _pointerLine.SetPosition(0, start);
            _pointerLine.SetPosition(1, end);
            if (!SameColor(color, _pointerShownColor))
            {
                _pointerShownColor = color;
                if (_pointerLineMaterial != null) MenuShaders.SetColor(_pointerLineMaterial, color);
                if (_pointerDotMaterial != null) MenuShaders.SetColor(_pointerDotMaterial, color);
            }
            _pointerLine.startColor = color;
            Color tail = color; tail.a *= 0.35f;
            _pointerLine.endColor = tail;

            if (_pointerDot != null)
            {
                _pointerDot.SetActive(showDot);
                if (showDot)
                {
                    _pointerDot.transform.position = end;
                    _pointerDot.transform.localScale = Vector3.one * (0.012f * Mathf.Max(0.5f, BodyScale.Factor));
                }
            }
        }

        private void HidePointer()
        {
            if (_pointerLine != null) _pointerLine.enabled = false;
            if (_pointerDot != null && _pointerDot.activeSelf) _pointerDot.SetActive(false);
        }

        /// <summary>
        /// Reads the B button on the right controller. A missing controller or any error reads as
        /// not pressed.
        /// </summary>
        private static bool RightTopHeld()
        {
            try { return Player.RightController != null && Player.RightController.GetBButton(); }
            catch { return false; }
        }

        /// <summary>
        /// Destroys every created object, clip and tracked material, then nulls each reference, so
        /// the null checks in Tick trigger a full rebuild. Child objects go with their roots, while
        /// materials are destroyed from _materials.
        /// </summary>
        private void DestroyVisuals()
        {
            CancelPreview();
            HidePointer();
            if (_panelRoot != null) UnityEngine.Object.Destroy(_panelRoot);
            if (_gunRoot != null) UnityEngine.Object.Destroy(_gunRoot);
            if (_previewRoot != null) UnityEngine.Object.Destroy(_previewRoot);
            if (_audioRoot != null) UnityEngine.Object.Destroy(_audioRoot);
            if (_pointerLine != null) UnityEngine.Object.Destroy(_pointerLine.gameObject);
            if (_pointerDot != null) UnityEngine.Object.Destroy(_pointerDot);
            if (_clickClip != null) UnityEngine.Object.Destroy(_clickClip);
            if (_previewClip != null) UnityEngine.Object.Destroy(_previewClip);
            if (_spawnClip != null) UnityEngine.Object.Destroy(_spawnClip);
            if (_despawnClip != null) UnityEngine.Object.Destroy(_despawnClip);

            _panelRoot = null;
            _gunRoot = null;
            _previewRoot = null;
            _previewMeshRoot = null;
            _previewFilter = null;
            // The fallback mesh may be the shared built-in cube, so only the reference is dropped.
            _previewFallbackMesh = null;
            _previewMaterial = null;
            _orbRoot = null;
            _modelRoot = null;
            _modelBodyMaterial = null;
            _modelDetailMaterial = null;
            _modelGlowMaterial = null;
            _scanMinY = -0.085f;
            _scanMaxY = 0.095f;
            _audioRoot = null;
            _audioSource = null;
            _clickClip = null;
            _previewClip = null;
            _spawnClip = null;
            _despawnClip = null;
            _previewActive = false;
            _previewBarcode = null;
            _weaponRoot = null;
            _gunRig = null;
            _heldHand = null;
            _heldLeft = false;
            _panelFromGrab = false;
            _leftGripWasDown = false;
            _rightGripWasDown = false;
            _panelWasOpen = false;
            _triggerWasDown = false;
            _hover = null;
            _panelRayHit = false;
            _lastWorldHitValid = false;
            _panelMaterial = null;
            _cardMaterial = null;
            _gridMaterial = null;
            _bandMaterial = null;
            _lineMaterial = null;
            _inkMaterial = null;
            _accentMaterial = null;
            _gunMaterial = null;
            _gunLightMaterial = null;
            _tealMaterial = null;
            _metalMaterial = null;
            _glowMaterial = null;
            _whiteMaterial = null;
            _redMaterial = null;
            _screenMaterial = null;
            _holoEdgeMaterial = null;
            _holoScan = null;
            _holoMaterials.Clear();
            _pointerLine = null;
            _pointerDot = null;
            _pointerLineMaterial = null;
            _pointerDotMaterial = null;
            _titleText = null;
            _subtitleText = null;
            _statusText = null;
            _pageText = null;
            _tabAll = null;
            _tabRecent = null;
            _tabFavorites = null;
            _searchBar = null;
            _searchClearButton = null;
            _searchCountText = null;
            _modeButton = null;
            _undoButton = null;
            _keyboardButtons.Clear();
            _searchTyping = false;
            _searchQuery = "";
            _searchPage = 0;
            _searchResults.Clear();
            _browseOnly.Clear();

            _buttons.Clear();
            _labels.Clear();
            for (int i = 0; i < _itemButtons.Length; i++) _itemButtons[i] = null;
            for (int i = 0; i < _categorySlots.Length; i++) _categorySlots[i] = null;
            for (int i = 0; i < SearchResultRows; i++)
            {
                _searchResultButtons[i] = null;
                _searchResultTitles[i] = null;
                _searchResultMeta[i] = null;
            }
            for (int i = 0; i < _materials.Count; i++)
                if (_materials[i] != null) UnityEngine.Object.Destroy(_materials[i]);
            _materials.Clear();
        }

        /// <summary>
        /// A panel button in panel-local units. X and Y are its centre and W and H its size, as
        /// used by FindButton. Base is the intended colour, while Shown and EdgeShown cache the
        /// last colours written, for Paint and PaintEdge.
        /// </summary>
        private sealed class GunButton
        {
            public float X, Y, W, H;
            public Action OnPress;
            public Material Mat;
            public Material EdgeMat;
            public UiText Text;
            public GameObject Box;
            public GameObject Outline;
            public Color Base, Shown, EdgeBase, EdgeShown;
            public GunButtonKind Kind;
            public bool Active = true;
            public bool Repeat;
        }

        /// <summary>
        /// Pairs a material with its un-animated colour. UpdateHologram scales only the alpha of
        /// Base each frame.
        /// </summary>
        private sealed class HoloMaterial
        {
            public Material Mat;
            public Color Base;
        }

        private enum GunButtonKind { Nav, Item, Mode, Undo, Search, Result, Clear }
        /// <summary>
        /// Every button in creation order, except the clear button at index 0. This order is the
        /// hit-test priority in FindButton, and ApplyTheme and UpdateButtonLooks walk the same
        /// list.
        /// </summary>
        private readonly List<GunButton> _buttons = new List<GunButton>();
        private readonly GunButton[] _itemButtons = new GunButton[ItemsPerPage];
        private readonly GunButton[] _categorySlots = new GunButton[CategorySlots];
        private readonly List<UiText> _labels = new List<UiText>();
        private readonly List<Material> _materials = new List<Material>();
        private readonly List<HoloMaterial> _holoMaterials = new List<HoloMaterial>();
        private readonly List<string> _categories = new List<string>();
        private readonly List<CatalogEntry> _visible = new List<CatalogEntry>();
        private readonly List<CatalogEntry> _searchResults = new List<CatalogEntry>();
        private readonly GunButton[] _searchResultButtons = new GunButton[SearchResultRows];
        private readonly UiText[] _searchResultTitles = new UiText[SearchResultRows];
        private readonly UiText[] _searchResultMeta = new UiText[SearchResultRows];
        /// <summary>
        /// Grid lines and dividers hidden while searching.
        /// </summary>
        private readonly List<GameObject> _browseOnly = new List<GameObject>();
        /// <summary>
        /// Fixed 32-slot buffers for the non-allocating world cast and the per-scene casts. Hits
        /// beyond 32 are seen only by the allocating pass.
        /// </summary>
        private readonly RaycastHit[] _worldHits = new RaycastHit[32];
        private readonly RaycastHit[] _sceneHits = new RaycastHit[32];
        /// <summary>
        /// The scan plate's vertical sweep limits in weapon-local space. These defaults fit the
        /// procedural gun, and BuildImportedGun narrows them to the model's bounds.
        /// </summary>
        private float _scanMinY = -0.085f, _scanMaxY = 0.095f;
        private readonly List<GunButton> _keyboardButtons = new List<GunButton>();
        private GunButton _searchClearButton;
        private UiText _searchCountText;
        private int _searchPage;
        private GameObject _gunRoot, _weaponRoot;
        /// <summary>
        /// How far below the palm, along its up axis, the held gun sits before body scaling. At
        /// scale 1 this is 2.5 cm.
        /// </summary>
        private const float HeldGunDrop = 0.025f;
        private GameObject _modelRoot;
        private Bounds _modelBounds;
        private Material _modelBodyMaterial, _modelDetailMaterial, _modelGlowMaterial;
        private GameObject _panelRoot, _previewRoot;
        private Transform _previewMeshRoot;
        private MeshFilter _previewFilter;
        private Mesh _previewFallbackMesh;
        private GameObject _orbRoot;
        private GameObject _audioRoot;
        private AudioSource _audioSource;
        /// <summary>
        /// The rig the visuals were built for. Tick rebuilds everything when a different rig
        /// arrives.
        /// </summary>
        private RigManager _gunRig;
        private Material _panelMaterial, _cardMaterial, _gridMaterial, _bandMaterial, _lineMaterial, _inkMaterial, _accentMaterial;
        private Material _gunMaterial, _gunLightMaterial, _tealMaterial, _metalMaterial, _glowMaterial, _whiteMaterial, _redMaterial, _screenMaterial, _holoEdgeMaterial, _previewMaterial;
        private Transform _holoScan;
        private AudioClip _clickClip, _previewClip, _spawnClip, _despawnClip;
        private GunButton _tabAll, _tabRecent, _tabFavorites, _searchBar, _modeButton, _undoButton;
        private bool _searchTyping;
        private UiText _titleText, _subtitleText, _statusText, _pageText;
        private int _categoryIndex, _page;
        /// <summary>
        /// The barcode chosen for spawning, or null. RefreshPanel drops it if the entry disappears
        /// from the catalog.
        /// </summary>
        private string _selectedBarcode;
        private bool _despawnMode;
        private string _notice = "", _searchQuery = "";
        private float _noticeUntil;
        private bool _panelWasOpen;
        /// <summary>
        /// Previous-frame trigger state for press detection, and the thumbstick arming and repeat
        /// flags used by UpdateThumbstickScroll.
        /// </summary>
        private bool _triggerWasDown, _stickArmed, _stickScrolling;
        private float _nextAction;
        private float _nextStickScroll;
        private float _nextMenuAction;
        /// <summary>
        /// The button currently being held for auto-repeat, and the time of its next repeat click.
        /// </summary>
        private GunButton _repeatButton;
        private float _repeatAt;
        /// <summary>
        /// The active button under the pointer this frame, set by UpdatePointer and read by
        /// UpdateTrigger and UpdateButtonLooks.
        /// </summary>
        private GunButton _hover;
        /// <summary>
        /// Preview state: the barcode frozen at trigger press, and the last pose computed without
        /// the bob, which CommitPreview spawns at.
        /// </summary>
        private bool _previewActive;
        private string _previewBarcode;
        private Vector3 _previewPosition;
        private Quaternion _previewRotation;
        private float _nextPreviewCast;
        /// <summary>
        /// Whether this frame's pointer ray landed on the panel. It sends the trigger to panel
        /// buttons instead of world actions.
        /// </summary>
        private bool _panelRayHit;
        private RaycastHit _lastWorldHit;
        private bool _lastWorldHitValid;
        /// <summary>
        /// Set while a hand holds the gun. It keeps the panel open through the grab path in Tick.
        /// </summary>
        private bool _panelFromGrab;
        private Hand _heldHand;
        private bool _heldLeft;
        private bool _leftGripWasDown, _rightGripWasDown;
        /// <summary>
        /// Values last seen by RefreshPanel and ApplyTheme. Tick and UpdateTheme compare them with
        /// the live values to decide when to rebuild or re-theme.
        /// </summary>
        private int _shownCatalogVersion = -1, _shownCustomVersion = -1, _shownTheme = int.MinValue;
        private bool _shownRedacted;
        private LineRenderer _pointerLine;
        private GameObject _pointerDot;
        private Material _pointerLineMaterial, _pointerDotMaterial;
        /// <summary>
        /// The last colour written to the pointer materials, so ShowPointer only writes when the
        /// colour changes.
        /// </summary>
        private Color _pointerShownColor;
    }
}
