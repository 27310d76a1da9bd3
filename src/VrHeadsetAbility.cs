/*
 * Shows a 360-degree panorama around the player when the B and Y buttons are pressed together, and
 * returns to the normal view on the next press. Tick watches for a fresh press of that button pair
 * and calls Enter or Exit. Enter builds an inside-out sphere textured with the panorama on a spare
 * layer, narrows the player camera to that layer and turns scene fog off. LateTick keeps the
 * overlay at the eye and re-applies the camera and fog settings every 0.75 seconds. Exit, and
 * OnEnable, write the saved camera and fog values back only if the active scene is still the one
 * recorded at Enter. PrepareNextScene picks the next scene and calls its texture loaders ahead of
 * time, and every material made for an overlay is tracked so CleanupOverlay can destroy it.
 */
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime;
using MelonLoader;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.Rendering;
using Il2CppSLZ.Marrow;

namespace BoneMenu
{
    public class VrHeadsetAbility : Ability
    {
        /// <summary>
        /// Values double as indexes into OverlaySceneNames, so they must stay 0..3 in the same
        /// order as that array.
        /// </summary>
        private enum OverlayScene
        {
            Moon = 0,
            GrassyField = 1,
            Desert = 2,
            HotCoco = 3
        }

        /// <summary>
        /// Used for log text, indexed by the enum value; its length also sets how many scenes
        /// PickScene draws from, so a new scene needs an entry here and in the enum.
        /// </summary>
        private static readonly string[] OverlaySceneNames = new string[]
        {
            "moon",
            "grassy field",
            "desert",
            "hot coco"
        };

        private GameObject _overlayRoot;
        private bool _active;
        private bool _chordWasHeld;
        /// <summary>
        /// Materials created for the current overlay; they are not children of _overlayRoot, so
        /// CleanupOverlay destroys them separately.
        /// </summary>
        private readonly List<UnityEngine.Object> _owned = new List<UnityEngine.Object>();
        private readonly System.Random _random = new System.Random();
        /// <summary>
        /// Starts at -1 so the very first pick can never match it and is never redrawn.
        /// </summary>
        private OverlayScene _lastScene = (OverlayScene)(-1);
        /// <summary>
        /// Filled by PrepareNextScene and used once by the next Enter; _hasPreparedScene says
        /// whether it is valid.
        /// </summary>
        private OverlayScene _preparedScene;
        private bool _hasPreparedScene;
        /// <summary>
        /// Time.time after which LateTick re-applies the overlay camera and fog settings.
        /// </summary>
        private float _nextOverlayApply;
        private int _overlayLayer;
        /// <summary>
        /// Static, so the layer found by the first scan is reused by every instance and is never
        /// rescanned.
        /// </summary>
        private static int _cachedOverlayLayer = -1;
        /// <summary>
        /// Handle of the scene that was active at Enter; Exit and OnEnable compare it with the
        /// current scene to decide between restoring and discarding.
        /// </summary>
        private int _savedSceneHandle;
        private bool _haveSavedScene;
        /// <summary>
        /// Camera values captured by SaveCameraAndSetOverlay before they are overwritten; valid
        /// only while _haveSavedCamera is true.
        /// </summary>
        private Camera _savedCamera;
        private int _savedCullingMask;
        private float _savedFarClip;
        private CameraClearFlags _savedClearFlags;
        private Color _savedBackgroundColor;
        private bool _haveSavedCamera;
        /// <summary>
        /// Guards RestoreFog and the fog part of ApplyOverlayEnvironment; the fields below are
        /// meaningful only while it is true.
        /// </summary>
        private bool _haveSavedFog;
        private bool _savedFog;
        private Color _savedFogColor;
        private FogMode _savedFogMode;
        private float _savedFogDensity;
        private float _savedFogStart;
        private float _savedFogEnd;
        public override string Name
        {
            get { return "VR headset"; }
        }

        public override SyncKind Sync
        {
            get { return SyncKind.LocalOnly; }
        }

        /// <summary>
        /// Clears whatever a previous session left behind: saved camera and fog values are written
        /// back only if the same scene is still loaded, otherwise they are dropped because they
        /// were taken in another scene.
        /// </summary>
        public override void OnEnable(RigManager rig)
        {
            bool sameScene = _haveSavedScene && SceneManager.GetActiveScene().handle == _savedSceneHandle;
            _active = false;
            _haveSavedScene = false;
            CleanupOverlay();
            if (sameScene)
            {
                RestoreCamera();
                RestoreFog();
            }
            else
            {
                DiscardCamera();
                DiscardFog();
            }
            // Seeding the previous state with the current one means a chord already held while
            // enabling is not treated as a new press.
            _chordWasHeld = AbilityInput.TopFaceButtonsHeld();
            PrepareNextScene();
            Melon<Main>.Logger.Msg("VR headset ready: press B + Y together to show a random 360 scene, and again to return.");
        }

        public override void OnDisable(RigManager rig)
        {
            Exit();
            MoonTextures.ReleaseQuestCache();
        }

        public override void Tick(RigManager rig)
        {
            // Without a head on the physics rig nothing can be placed, so input is ignored for
            // that frame.
            if (rig == null || rig.physicsRig == null || rig.physicsRig.m_head == null) return;
            bool chordHeld = AbilityInput.TopFaceButtonsHeld();
            if (_active)
            {
                // Only the change from not held to held toggles, so keeping the buttons down does
                // not switch the overlay on and off every frame.
                if (chordHeld && !_chordWasHeld) Exit();
                _chordWasHeld = chordHeld;
                return;
            }
            if (chordHeld && !_chordWasHeld) Enter(rig);
            _chordWasHeld = chordHeld;
        }

        public override void LateTick(RigManager rig)
        {
            if (!_active || rig == null || rig.physicsRig == null) return;
            FollowHead(rig);
            // Throttles re-application to once per 0.75 seconds; FollowHead still runs every
            // frame.
            if (Time.time < _nextOverlayApply) return;
            ApplyOverlayEnvironment();
            _nextOverlayApply = Time.time + 0.75f;
        }

        private void Enter(RigManager rig)
        {
            if (_active) return;
            if (rig == null || rig.physicsRig == null || rig.physicsRig.m_head == null) return;
            try
            {
                // The layer is needed before the camera mask and the overlay objects are set up.
                _overlayLayer = FindFreeLayer();
                Camera playerCamera = FindPlayerCamera(rig);
                if (playerCamera == null) throw new Exception("no player camera");
                Melon<Main>.Logger.Msg("VR headset: using camera " + playerCamera.name + " (stereo " + playerCamera.stereoTargetEye + ").");

                // Uses the scene prepared after the last exit when there is one; clearing the flag
                // makes a later Enter pick afresh unless PrepareNextScene runs again.
                OverlayScene scene = _hasPreparedScene ? _preparedScene : PickScene();
                _hasPreparedScene = false;
                Texture2D panorama = BuildPanorama(scene);
                Material material = Track(MenuShaders.MakeTexture(panorama, 3000));
                if (material == null) throw new Exception("no usable 360 texture shader was found");

                _overlayRoot = new GameObject("MelteRel_VRHeadset_Overlay");
                _overlayRoot.transform.position = playerCamera.transform.position;
                // Only the camera's yaw is copied, so the panorama's horizon stays level whatever
                // the head's pitch or roll.
                _overlayRoot.transform.rotation = Quaternion.Euler(0f, playerCamera.transform.eulerAngles.y, 0f);

                GameObject sphere = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                sphere.name = "MelteRel_ScenePanorama";
                sphere.transform.SetParent(_overlayRoot.transform, false);
                RemoveCollider(sphere);
                sphere.layer = _overlayLayer;
                float diameter = 100f;
                // The negative X scale turns the sphere inside out so its faces render from the
                // inside where the camera sits; a diameter of 100 puts the surface 50 units away,
                // within the far clip of at least 125 set by ApplyOverlayCamera.
                sphere.transform.localScale = new Vector3(-diameter, diameter, diameter);
                Renderer sphereRenderer = sphere.GetComponent<Renderer>();
                if (sphereRenderer != null)
                {
                    sphereRenderer.sharedMaterial = material;
                    sphereRenderer.shadowCastingMode = ShadowCastingMode.Off;
                    sphereRenderer.receiveShadows = false;
                }

                if (scene == OverlayScene.Moon) AddMoonGround();
                if (scene == OverlayScene.HotCoco) AddHotCocoPoster();

                // The camera and fog are changed only after the overlay objects exist, so a throw
                // while building leaves the view untouched.
                SaveCameraAndSetOverlay(playerCamera);
                SaveAndDisableFog();
                // Recorded last, together with _active, so the saved state and the active flag
                // become valid at the same time.
                _savedSceneHandle = SceneManager.GetActiveScene().handle;
                _haveSavedScene = true;
                _active = true;
                _nextOverlayApply = Time.time + 0.75f;
                Melon<Main>.Logger.Msg("VR headset: " + OverlaySceneNames[(int)scene] + " overlay on. Press B + Y again to return.");
            }
            catch (Exception e)
            {
                // Undoes any partial work: overlay objects and tracked materials are destroyed,
                // and camera and fog are restored only if they had already been saved.
                Melon<Main>.Logger.Error("VR headset could not start: " + e);
                _active = false;
                _haveSavedScene = false;
                CleanupOverlay();
                RestoreCamera();
                RestoreFog();
            }
        }

        private void Exit()
        {
            bool wasActive = _active;
            // With no recorded scene this counts as the same scene, so any camera or fog values
            // still saved are written back rather than dropped.
            bool sameScene = !_haveSavedScene || SceneManager.GetActiveScene().handle == _savedSceneHandle;
            _active = false;
            _haveSavedScene = false;
            CleanupOverlay();
            if (sameScene)
            {
                RestoreCamera();
                RestoreFog();
            }
            else
            {
                DiscardCamera();
                DiscardFog();
            }
            if (wasActive) Melon<Main>.Logger.Msg("VR headset: overlay off.");
            // OnDisable also goes through Exit; while the ability is disabled no next scene is
            // prepared.
            if (Enabled) PrepareNextScene();
        }

        /// <summary>
        /// Keeps the overlay centred on the eye, preferring the saved camera's position over the
        /// head bone; it moves only when the gap exceeds 0.001 units (squared length 0.000001),
        /// which skips tiny jitter.
        /// </summary>
        private void FollowHead(RigManager rig)
        {
            if (_overlayRoot == null || rig.physicsRig.m_head == null) return;
            Vector3 eyePosition = rig.physicsRig.m_head.position;
            if (_savedCamera != null)
            {
                eyePosition = _savedCamera.transform.position;
            }
            if ((_overlayRoot.transform.position - eyePosition).sqrMagnitude > 0.000001f)
            {
                _overlayRoot.transform.position = eyePosition;
            }
        }

        /// <summary>
        /// Draws a scene at random but never the same one twice in a row. Example with 4 scenes and
        /// last scene 2: if the draw is 2, the new value is (2 + 1 + r) % 4 with r in 0..2, giving
        /// 3, 0 or 1, each equally likely.
        /// </summary>
        private OverlayScene PickScene()
        {
            int count = OverlaySceneNames.Length;
            int next = _random.Next(count);
            if ((int)_lastScene == next) next = (next + 1 + _random.Next(count - 1)) % count;
            // Both Enter and PrepareNextScene go through here, so a prepared scene also counts as
            // the last one.
            _lastScene = (OverlayScene)next;
            return _lastScene;
        }

        /// <summary>
        /// Picks the next scene and calls its loaders now so Enter has less to do; a failure only
        /// clears the prepared flag, and Enter then picks again.
        /// </summary>
        private void PrepareNextScene()
        {
            try
            {
                _preparedScene = PickScene();
                switch (_preparedScene)
                {
                    case OverlayScene.GrassyField:
                        MoonTextures.LoadPanorama("Panoramas.Grass.jpg", "MelteRel_GrassSky");
                        break;
                    case OverlayScene.Desert:
                        MoonTextures.LoadPanorama("Panoramas.Desert.jpg", "MelteRel_DesertSky");
                        break;
                    case OverlayScene.HotCoco:
                        MoonTextures.LoadPanorama("Panoramas.HotCoco.jpg", "MelteRel_HotCocoSky");
                        MoonTextures.LoadPoster("Panoramas.HotCocoMeme.jpg", "MelteRel_HotCocoMeme");
                        break;
                    default:
                        MoonTextures.LoadPanorama("Panoramas.Moon.jpg", "MelteRel_MoonSky");
                        MoonTextures.MoonSurface();
                        break;
                }
                // Runs the layer scan now, since it walks every renderer, so the cached result is
                // ready for Enter.
                FindFreeLayer();
                _hasPreparedScene = true;
            }
            catch (Exception e)
            {
                _hasPreparedScene = false;
                Melon<Main>.Logger.Warning("VR headset: scene preload failed: " + e.Message);
            }
        }

        /// <summary>
        /// Loads the scene's panorama and falls back to a generated texture when loading gives
        /// null; HotCoco has no generated version of its own and takes the default sky.
        /// </summary>
        private static Texture2D BuildPanorama(OverlayScene scene)
        {
            string resource;
            string textureName;
            switch (scene)
            {
                case OverlayScene.GrassyField:
                    resource = "Panoramas.Grass.jpg";
                    textureName = "MelteRel_GrassSky";
                    break;
                case OverlayScene.Desert:
                    resource = "Panoramas.Desert.jpg";
                    textureName = "MelteRel_DesertSky";
                    break;
                case OverlayScene.HotCoco:
                    resource = "Panoramas.HotCoco.jpg";
                    textureName = "MelteRel_HotCocoSky";
                    break;
                default:
                    resource = "Panoramas.Moon.jpg";
                    textureName = "MelteRel_MoonSky";
                    break;
            }
            Texture2D texture = MoonTextures.LoadPanorama(resource, textureName);
            if (texture != null) return texture;
            Melon<Main>.Logger.Warning("VR headset: using generated fallback for " + resource + ".");
            switch (scene)
            {
                case OverlayScene.GrassyField: return MoonTextures.GrassyField();
                case OverlayScene.Desert: return MoonTextures.Desert();
                default: return MoonTextures.SkyPanorama();
            }
        }

        /// <summary>
        /// Adds a tiled ground plane below the eye for the moon scene; any failure is logged and
        /// the overlay goes on without it.
        /// </summary>
        private void AddMoonGround()
        {
            try
            {
                Texture2D surface = MoonTextures.MoonSurface();
                if (surface == null) return;
                Material material = Track(MenuShaders.MakeTexture(surface, 3001));
                if (material == null) return;
                // Repeats the surface texture 12 times in each direction across the plane.
                if (material.HasProperty("_MainTex")) material.mainTextureScale = new Vector2(12f, 12f);
                GameObject ground = GameObject.CreatePrimitive(PrimitiveType.Plane);
                ground.name = "MelteRel_MoonGround";
                ground.transform.SetParent(_overlayRoot.transform, false);
                RemoveCollider(ground);
                ground.layer = _overlayLayer;
                // The root sits at eye height, so the plane is placed 1.65 units below it.
                ground.transform.localPosition = new Vector3(0f, -1.65f, 0f);
                // The built-in plane is 10 units square, so a scale of 9 makes it 90 by 90.
                ground.transform.localScale = new Vector3(9f, 1f, 9f);
                Renderer renderer = ground.GetComponent<Renderer>();
                if (renderer != null)
                {
                    renderer.sharedMaterial = material;
                    renderer.shadowCastingMode = ShadowCastingMode.Off;
                    renderer.receiveShadows = false;
                }
            }
            catch (Exception e)
            {
                Melon<Main>.Logger.Warning("VR headset: moon ground could not be added: " + e.Message);
            }
        }

        /// <summary>
        /// Adds a flat poster in front of the viewer for the HotCoco scene, sized from the settings
        /// and the texture's aspect ratio.
        /// </summary>
        private void AddHotCocoPoster()
        {
            try
            {
                Texture2D poster = MoonTextures.LoadPoster("Panoramas.HotCocoMeme.jpg", "MelteRel_HotCocoMeme");
                if (poster == null)
                {
                    Melon<Main>.Logger.Warning("VR headset: Hot Coco poster texture was not found.");
                    return;
                }
                Material material = Track(MenuShaders.MakeTexture(poster, 3002));
                if (material == null) return;

                GameObject plane = GameObject.CreatePrimitive(PrimitiveType.Quad);
                plane.name = "MelteRel_HotCocoPoster";
                plane.transform.SetParent(_overlayRoot.transform, false);
                RemoveCollider(plane);
                plane.layer = _overlayLayer;
                float height = Settings.VrHeadsetPosterHeight;
                // Keeps the image's proportions: a height of 2 with a 1024 by 512 texture gives a
                // width of 4; the Max guards against a zero-height texture.
                float width = height * poster.width / Mathf.Max(1f, poster.height);
                plane.transform.localPosition = new Vector3(0f, 0f, Settings.VrHeadsetPosterDistance);
                plane.transform.localRotation = Quaternion.identity;
                plane.transform.localScale = new Vector3(width, height, 1f);
                Renderer renderer = plane.GetComponent<Renderer>();
                if (renderer != null)
                {
                    renderer.sharedMaterial = material;
                    renderer.shadowCastingMode = ShadowCastingMode.Off;
                    renderer.receiveShadows = false;
                }
            }
            catch (Exception e)
            {
                Melon<Main>.Logger.Warning("VR headset: Hot Coco poster could not be added: " + e.Message);
            }
        }

        /// <summary>
        /// Tries three sources in order: the enabled, active stereo camera with the highest depth,
        /// then a camera under the head, then Camera.main. Each step swallows its own exceptions
        /// and falls through to the next, and null comes back only when all three fail.
        /// </summary>
        private static Camera FindPlayerCamera(RigManager rig)
        {
            Camera best = null;
            try
            {
                Camera[] cameras = Camera.allCameras;
                if (cameras != null)
                {
                    foreach (Camera c in cameras)
                    {
                        if (c == null || !c.enabled || !c.gameObject.activeInHierarchy) continue;
                        bool stereo;
                        try { stereo = c.stereoTargetEye != StereoTargetEyeMask.None; } catch { stereo = false; }
                        if (!stereo) continue;
                        if (best == null || c.depth > best.depth) best = c;
                    }
                }
            }
            catch { }
            if (best != null) return best;
            if (rig != null && rig.physicsRig != null && rig.physicsRig.m_head != null)
            {
                try
                {
                    Camera c = rig.physicsRig.m_head.GetComponentInChildren<Camera>();
                    if (c != null && c.enabled) return c;
                }
                catch { }
            }
            try
            {
                Camera c = Camera.main;
                if (c != null && c.enabled) return c;
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Marks every layer used by an existing renderer and takes the highest unused one from 31
        /// down to 8, skipping Unity's built-in layers 0 to 7. If all are used it settles on 31,
        /// and the result is cached either way.
        /// </summary>
        private static int FindFreeLayer()
        {
            if (_cachedOverlayLayer >= 0) return _cachedOverlayLayer;
            bool[] used = new bool[32];
            Renderer[] renderers = UnityEngine.Object.FindObjectsOfType<Renderer>();
            if (renderers != null)
            {
                foreach (Renderer r in renderers)
                {
                    if (r != null) used[r.gameObject.layer] = true;
                }
            }
            for (int i = 31; i >= 8; i--)
            {
                if (!used[i])
                {
                    _cachedOverlayLayer = i;
                    return i;
                }
            }
            _cachedOverlayLayer = 31;
            return 31;
        }

        private static void RemoveCollider(GameObject go)
        {
            Collider c = go.GetComponent<Collider>();
            if (c == null) return;
            // Disabled first because Destroy only takes effect later in the frame, and the
            // collider must not collide before then.
            c.enabled = false;
            UnityEngine.Object.Destroy(c);
        }

        /// <summary>
        /// Saves the camera's values before ApplyOverlayCamera overwrites them; RestoreCamera puts
        /// them back.
        /// </summary>
        private void SaveCameraAndSetOverlay(Camera camera)
        {
            if (camera == null) throw new Exception("no player camera");
            _savedCamera = camera;
            _savedCullingMask = camera.cullingMask;
            _savedFarClip = camera.farClipPlane;
            _savedClearFlags = camera.clearFlags;
            _savedBackgroundColor = camera.backgroundColor;
            _haveSavedCamera = true;
            ApplyOverlayCamera();
        }

        /// <summary>
        /// Fog is forced off again only if its original values were saved, so it can be restored
        /// later.
        /// </summary>
        private void ApplyOverlayEnvironment()
        {
            ApplyOverlayCamera();
            if (!_haveSavedFog) return;
            try
            {
                if (RenderSettings.fog) RenderSettings.fog = false;
            }
            catch { }
        }

        /// <summary>
        /// Sets the culling mask to the overlay layer alone, so only the sphere, ground and poster
        /// render, with at least 125 units of far clip and a solid black background. Each value is
        /// written only when it differs, so the repeated calls from LateTick change nothing once
        /// set.
        /// </summary>
        private void ApplyOverlayCamera()
        {
            if (!_haveSavedCamera || _savedCamera == null) return;
            try
            {
                int overlayMask = 1 << _overlayLayer;
                if (_savedCamera.cullingMask != overlayMask) _savedCamera.cullingMask = overlayMask;
                float far = Mathf.Max(_savedFarClip, 125f);
                if (!Mathf.Approximately(_savedCamera.farClipPlane, far)) _savedCamera.farClipPlane = far;
                if (_savedCamera.clearFlags != CameraClearFlags.SolidColor) _savedCamera.clearFlags = CameraClearFlags.SolidColor;
                if (_savedCamera.backgroundColor != Color.black) _savedCamera.backgroundColor = Color.black;
            }
            catch { }
        }

        /// <summary>
        /// The saved state is cleared even if writing the values back throws, so a failed restore
        /// is not tried again.
        /// </summary>
        private void RestoreCamera()
        {
            if (!_haveSavedCamera) return;
            try
            {
                if (_savedCamera != null)
                {
                    _savedCamera.cullingMask = _savedCullingMask;
                    _savedCamera.farClipPlane = _savedFarClip;
                    _savedCamera.clearFlags = _savedClearFlags;
                    _savedCamera.backgroundColor = _savedBackgroundColor;
                }
            }
            catch { }
            _savedCamera = null;
            _haveSavedCamera = false;
        }

        /// <summary>
        /// Drops the saved camera without touching it; used when the scene has changed since the
        /// values were taken.
        /// </summary>
        private void DiscardCamera()
        {
            _savedCamera = null;
            _haveSavedCamera = false;
        }

        private void SaveAndDisableFog()
        {
            try
            {
                _savedFog = RenderSettings.fog;
                _savedFogColor = RenderSettings.fogColor;
                _savedFogMode = RenderSettings.fogMode;
                _savedFogDensity = RenderSettings.fogDensity;
                _savedFogStart = RenderSettings.fogStartDistance;
                _savedFogEnd = RenderSettings.fogEndDistance;
                _haveSavedFog = true;
                RenderSettings.fog = false;
            }
            catch (Exception e)
            {
                Melon<Main>.Logger.Warning("VR headset: could not disable scene fog: " + e.Message);
            }
        }

        /// <summary>
        /// Writes every saved fog value back, then clears the flag whether or not the writes
        /// succeeded.
        /// </summary>
        private void RestoreFog()
        {
            if (!_haveSavedFog) return;
            try
            {
                RenderSettings.fog = _savedFog;
                RenderSettings.fogColor = _savedFogColor;
                RenderSettings.fogMode = _savedFogMode;
                RenderSettings.fogDensity = _savedFogDensity;
                RenderSettings.fogStartDistance = _savedFogStart;
                RenderSettings.fogEndDistance = _savedFogEnd;
            }
            catch { }
            _haveSavedFog = false;
        }

        private void DiscardFog()
        {
            _haveSavedFog = false;
        }

        /// <summary>
        /// Records non-null objects for CleanupOverlay and returns the argument unchanged, so it
        /// can wrap a creation call inline.
        /// </summary>
        private T Track<T>(T obj) where T : UnityEngine.Object
        {
            if (obj != null) _owned.Add(obj);
            return obj;
        }

        /// <summary>
        /// Destroying the root also removes the sphere, ground and poster under it; the tracked
        /// materials are destroyed one by one and the list is emptied for the next overlay.
        /// </summary>
        private void CleanupOverlay()
        {
            if (_overlayRoot != null) UnityEngine.Object.Destroy(_overlayRoot);
            _overlayRoot = null;
            for (int i = 0; i < _owned.Count; i++)
            {
                if (_owned[i] != null) UnityEngine.Object.Destroy(_owned[i]);
            }
            _owned.Clear();
        }

    }
}
