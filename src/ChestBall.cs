using MelonLoader;
using UnityEngine;
using UnityEngine.Rendering;
using Il2CppSLZ.Marrow;

// A ball in the middle of the player's chest that shows the menu is on.
//
// It is two spheres sharing one centre: a small bright core and a larger
// dim halo. The core pulses gently and flashes when the menu toggles. The
// halo is only built when a blending shader is available.
//
// It turns off when the Prefs switch is off.
namespace BoneMenu
{
    public class ChestBall
    {
        public bool Enabled = true;

        private static readonly Color FlashCore = new Color(0.75f, 0.95f, 1f, 1f);

        private GameObject _root;
        private GameObject _halo;
        private Material _coreMat;
        private Material _haloMat;

        /// <summary>
        /// The old ball survives the load (DontDestroyOnLoad), so it is destroyed here. Build makes
        /// new objects on the next tick.
        /// </summary>
        public void OnSceneChanged()
        {
            // Drop the old objects; they are rebuilt on the next tick.
            if (_root != null) Object.Destroy(_root);
            _root = null;
            _halo = null;
            _coreMat = null;
            _haloMat = null;
        }

        public void Tick(RigManager rig, float lastTouchTime)
        {
            // Either switch off hides the ball without destroying it.
            if (!Enabled || !Prefs.MenuEnabled)
            {
                if (_root != null) _root.SetActive(false);
                return;
            }
            if (rig == null) return;
            var phys = rig.physicsRig;
            if (phys == null || phys.m_head == null) return;

            if (_root == null) Build();
            // A failed Build clears Enabled, so later ticks stop at the first check.
            if (_root == null) return;
            if (!_root.activeSelf) _root.SetActive(true);

            _root.transform.position = ChestTrigger.UpperBodyPoint(phys);

            // Gentle always-on pulse, brighter flash on a toggle.
            float sinceTouch = Time.time - lastTouchTime;
            // A flash lasts 0.35 s after the last touch. The -100 start value means no flash at
            // load.
            bool flashing = sinceTouch >= 0f && sinceTouch < 0.35f;
            // Example at factor 1: the sphere is 0.09 across and varies between 0.081 and 0.099.
            // During a flash it reaches about 0.18.
            float pulse = Settings.ChestBallSize * BodyScale.Factor * (1f + 0.1f * Mathf.Sin(Time.time * 4f));
            if (flashing) pulse *= 1.8f;
            _root.transform.localScale = Vector3.one * pulse;

            Color core = flashing ? FlashCore : Theme.ChestBallCore;
            Color halo = Theme.ChestBallHalo;
            if (flashing)
            {
                halo = Color.Lerp(halo, Color.white, 0.45f);
                // The flash alpha is fixed and does not depend on the theme halo alpha.
                halo.a = 0.42f;
            }

            if (_coreMat != null) MenuShaders.SetColor(_coreMat, core);
            if (_haloMat != null) MenuShaders.SetColor(_haloMat, halo);
            // The halo is a child, so its 2 or 2.6 multiplies the root scale of the pulse.
            if (_halo != null) _halo.transform.localScale = Vector3.one * (flashing ? 2.6f : 2f);
        }

        private void Build()
        {
            try
            {
                var coreShader = MenuShaders.Solid;
                var haloShader = MenuShaders.Blend;
                if (coreShader == null)
                {
                    Melon<Main>.Logger.Warning("Chest ball: no usable shader found, ball not shown.");
                    // Without a solid shader the ball turns itself off and stays off until Enabled
                    // is set again.
                    Enabled = false;
                    return;
                }

                _root = new GameObject("BoneMenuChestBall");
                // Kept across scene loads, so it is not destroyed when a level changes.
                Object.DontDestroyOnLoad(_root);

                var core = MakeSphere("Core", _root.transform, 1f);
                _coreMat = MenuShaders.Make(coreShader, Theme.ChestBallCore, 3005);
                core.GetComponent<Renderer>().material = _coreMat;

                if (haloShader != null)
                {
                    _halo = MakeSphere("Halo", _root.transform, 2f);
                    _haloMat = MenuShaders.Make(haloShader, Theme.ChestBallHalo, 3004);
                    _halo.GetComponent<Renderer>().material = _haloMat;
                }

                Melon<Main>.Logger.Msg("[debug] chest ball created");
            }
            catch (System.Exception e)
            {
                Melon<Main>.Logger.Error("Building the chest ball failed: " + e);
                _root = null;
                Enabled = false;
            }
        }

        private static GameObject MakeSphere(string name, Transform parent, float scale)
        {
            var go = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            go.name = name;
            var col = go.GetComponent<Collider>();
            // The collider is removed so the ball never pushes against hands or props.
            if (col != null) Object.Destroy(col);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = Vector3.zero;
            go.transform.localScale = Vector3.one * scale;
            var r = go.GetComponent<Renderer>();
            r.shadowCastingMode = ShadowCastingMode.Off;
            r.receiveShadows = false;
            return go;
        }
    }
}
