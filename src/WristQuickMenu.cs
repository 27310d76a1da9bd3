using MelonLoader;
using UnityEngine;
using Il2CppSLZ.Marrow;

namespace BoneMenu
{
    /// <summary>
    /// A small panel over the chosen wrist. The other hand's fingertip pokes one of its buttons
    /// to open the avatars, spawner or abilities tab through MenuSet.OpenTab.
    /// </summary>
    public class WristQuickMenu
    {
        // Top to bottom; a button's index is the tab it opens.
        private static readonly string[] Labels = { "AVATARS", "SPAWNER", "ABILITIES" };
        private const float ButtonWidth = 0.30f;
        private const float ButtonHeight = 0.075f;
        private const float RowStep = 0.09f;

        private readonly MenuSet _owner;
        private GameObject _root;
        private readonly Material[] _buttonMats = new Material[3];
        private int _shownTheme = -1;
        private bool _shownLeft;
        /// <summary>
        /// The poking tip's panel-local Z on the previous tick. MaxValue means none, so the next
        /// tick cannot count as a push from in front.
        /// </summary>
        private float _prevZ = float.MaxValue;
        private float _nextPress;
        private float _flash;
        private int _flashButton = -1;

        public WristQuickMenu(MenuSet owner)
        {
            _owner = owner;
        }

        public void Tick(RigManager rig, float dt)
        {
            bool left = Prefs.QuickMenuLeft;
            Hand hand = AbilityHands.Pick(rig, left);
            PhysicsRig phys = rig != null ? rig.physicsRig : null;
            // Taken down while either switch is off, while the tablet is open, or without a body.
            if (!Prefs.MenuEnabled || !Prefs.QuickMenuEnabled || _owner.TabletOpen
                || hand == null || phys.m_head == null)
            {
                if (_root != null) _root.SetActive(false);
                _prevZ = float.MaxValue;
                return;
            }
            // A theme change rebuilds it in the new colours.
            if (_root != null && _shownTheme != Theme.Version) OnSceneChanged();
            if (_root == null) Build();
            if (_root == null) return;
            if (!_root.activeSelf) _root.SetActive(true);
            // Switching sides swaps the poking hand, so its last depth no longer applies.
            if (left != _shownLeft) { _shownLeft = left; _prevZ = float.MaxValue; }
            Place(phys, hand);
            HandlePress(rig, !left);
            if (_flash > 0f)
            {
                // The pressed button fades back from 55% white in about 0.17 s, like menu buttons.
                _flash = Mathf.Max(0f, _flash - dt * 6f);
                MenuShaders.SetColor(_buttonMats[_flashButton],
                    Color.Lerp(ButtonColor(), Color.white, _flash * 0.55f));
            }
        }

        /// <summary>
        /// Also runs on menu rebuilds, when the objects still exist, so they are destroyed here.
        /// </summary>
        public void OnSceneChanged()
        {
            if (_root != null) Object.Destroy(_root);
            _root = null;
            for (int i = 0; i < _buttonMats.Length; i++) _buttonMats[i] = null;
            _prevZ = float.MaxValue;
            _flash = 0f;
            _flashButton = -1;
        }

        private static Color ButtonColor() => Theme.Shade(0.6f);

        private void Build()
        {
            try
            {
                _root = new GameObject("BoneMenuWristQuickMenu");
                _shownTheme = Theme.Version;
                // Frame behind the buttons, then plates, then labels on top.
                Color frame = Theme.Shade(0.32f);
                frame.a = 0.76f;
                FloatingMenu.MakeShape(_root.transform, "Frame", 0f, 0f, ButtonWidth + 0.04f,
                    RowStep * 2f + ButtonHeight + 0.04f, 0.04f, 0.006f, MenuShaders.Make(MenuShaders.Blend, frame, 3000));
                for (int i = 0; i < Labels.Length; i++)
                {
                    float y = RowY(i);
                    _buttonMats[i] = MenuShaders.Make(MenuShaders.Solid, ButtonColor(), 3004);
                    FloatingMenu.MakeShape(_root.transform, "Button_" + Labels[i], 0f, y, ButtonWidth, ButtonHeight,
                        0.012f, 0f, _buttonMats[i]);
                    UiText.Create(_root.transform, Labels[i], 0f, y, ButtonWidth, ButtonHeight, -0.012f,
                        3010, Color.white);
                }
                Melon<Main>.Logger.Msg("[debug] wrist quick menu built");
            }
            catch (System.Exception e)
            {
                Melon<Main>.Logger.Error("Building the wrist quick menu failed: " + e);
                OnSceneChanged();
            }
        }

        private static float RowY(int i) => RowStep - i * RowStep;

        private void Place(PhysicsRig phys, Hand hand)
        {
            // Same size rule as the wrist-mode panel: 0.42 at body factor 1 and UI size 100%.
            float body = Mathf.Clamp(BodyScale.Factor, 0.7f, 1.25f);
            _root.transform.localScale = Vector3.one * (Settings.WristMenuScale * Prefs.MenuScaleFactor * body);
            // 7 cm above the hand at body scale 1, facing the head; that keeps it below the
            // wrist-mode panel, which sits 16 cm up and 18 cm out.
            Vector3 pos = ChestTrigger.HandPosition(hand) + Vector3.up * (0.07f * body);
            Vector3 away = pos - phys.m_head.position;
            if (away.sqrMagnitude < 0.0001f) away = phys.m_head.forward;
            _root.transform.position = pos;
            _root.transform.rotation = Quaternion.LookRotation(away.normalized, Vector3.up);
        }

        // Same poke rule as the menus: from in front of a plate to no deeper than PressDepth.
        private void HandlePress(RigManager rig, bool pokeLeft)
        {
            Vector3 tip;
            if (!Fingertips.GetIndexTip(rig, pokeLeft, out tip)) { _prevZ = float.MaxValue; return; }
            Vector3 lo = _root.transform.InverseTransformPoint(tip);
            bool crossed = _prevZ < 0f && lo.z >= 0f && lo.z <= Settings.PressDepth;
            _prevZ = lo.z;
            if (!crossed || Time.time < _nextPress || Mathf.Abs(lo.x) > ButtonWidth * 0.5f) return;
            for (int i = 0; i < Labels.Length; i++)
            {
                if (Mathf.Abs(lo.y - RowY(i)) > ButtonHeight * 0.5f) continue;
                _nextPress = Time.time + Settings.ButtonCooldown;
                _flash = 1f;
                _flashButton = i;
                Melon<Main>.Logger.Msg("[debug] wrist quick menu: " + Labels[i]);
                _owner.OpenTab(i);
                return;
            }
        }
    }
}
