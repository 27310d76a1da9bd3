/*
 * Builds and runs a floating VR panel of rounded plates, buttons and text for browsing the avatar
 * and spawnable catalogs, toggling abilities and loadouts, and changing settings. Build creates
 * every object once and gives each a visibility predicate. RefreshAll then rewrites labels,
 * colours and active states from per-tab state (query, category, sort mode, page), and
 * ApplyVisibility evaluates the predicates. Each Tick repaints when a watched version counter
 * changes, then places the panel in chest, wrist or tablet mode. It then projects fingertips and
 * trigger state into panel-local space to find a press, and eases hover and flash tints. Picking a
 * spawnable spawns it in front, in hand, or where the player aims, with aim using a chain of
 * raycast fallbacks. The root survives scene loads, so OnSceneChanged or Destroy tears it down and
 * the next open runs Build again.
 */
using System;
using System.Collections.Generic;
using BoneLib;
using Il2CppSLZ.Marrow;
using MelonLoader;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace BoneMenu
{
    public partial class FloatingMenu
    {
        /// <summary>
        /// The item and category grids are Columns by Rows, so a page holds PerPage = 16 slots; a
        /// list index is page * PerPage + slot, e.g. page 2 slot 3 is entry 35.
        /// </summary>
        private const int Columns = 4;
        private const int Rows = 4;
        private const int PerPage = Columns * Rows;
        /// <summary>
        /// Limits both the item search query and the category query: TypeKey stops appending once a
        /// query reaches 20 characters, while Backspace and ClearText still work.
        /// </summary>
        private const int MaxQueryLength = 20;
        /// <summary>
        /// Right edge used for right-aligned rows: RowHalfWidth minus RowWidth gives the left edge,
        /// so the last button ends at x = 0.375 in panel units.
        /// </summary>
        private const float RowHalfWidth = 0.375f;
        /// <summary>
        /// Gap between neighbouring buttons in a row. The same value is reused as the outer frame's
        /// z depth and as the smallest cursor-disc diameter.
        /// </summary>
        private const float RowGutter = 0.012f;
        /// <summary>
        /// Entry appended last to the category list, and only while the category query is empty;
        /// PickCategory compares the picked text against this exact string to start naming a new
        /// custom category.
        /// </summary>
        private const string NewCategoryOption = "+ NEW CATEGORY";

        // Render queues: frame layers, button shadow, button plate, then text on top.
        private const int QFrameOuter = 3000;   // outer border layer (accent color)
        private const int QFrameInner = 3001;   // inner border layer (background tone)
        private const int QFrameContent = 3002; // content body
        private const int QButtonShadow = 3003; // shared shadow under every button
        private const int QButton = 3004;       // the button tile sits over the shadow
        /// <summary>
        /// Text sits at 3010, above every plate layer; the cursor disc (3019) and ball (3020) and
        /// the aim dot (3020) draw above the text.
        /// </summary>
        private const int QText = 3010;

        /// <summary>
        /// Panel root: null until Build succeeds and null again after Destroy or OnSceneChanged.
        /// IsOpen, Follow and every Make helper work from it.
        /// </summary>
        private GameObject _root;
        /// <summary>
        /// Rig from the most recent Tick; button callbacks (abilities, grips, loadouts, quick item
        /// save) use it because OnPress takes no arguments.
        /// </summary>
        private RigManager _rig;
        private MenuButton _searchBar;
        private MenuButton _sortingButton;
        private MenuButton _categoryButton;
        private UiText _pageText;
        private UiText _clockText;
        private UiText _batteryText;
        /// <summary>
        /// Time of the next clock rewrite; Tick rewrites the clock once per second rather than
        /// every frame.
        /// </summary>
        private float _nextClockUpdate;
        private UiText _settingsTitle;
        private MenuButton _creditsButton;
        /// <summary>
        /// Settings sub-page flag; the CREDITS and HOTKEYS buttons each clear the other flag, so at
        /// most one sub-page shows at a time.
        /// </summary>
        private bool _creditsPage;
        private MenuButton _hotkeysButton;
        private bool _hotkeysPage;
        private MenuButton _avatarKeyButton;
        private MenuButton _spawnKeyButton;
        private MenuButton _avatarSaveButton;
        private MenuButton _spawnSaveButton;
        private MenuButton _avatarClearButton;
        private MenuButton _spawnClearButton;
        private MenuButton _avatarToggleButton;
        private MenuButton _spawnToggleButton;
        private UiText _avatarSavedText;
        private UiText _spawnSavedText;
        private UiText _quickConflictText;
        /// <summary>
        /// Shared by every button's shadow plate through _shadowMat; its 0.32 alpha stays under the
        /// 0.76 cap that MenuColor applies.
        /// </summary>
        private static readonly Color ButtonShadowColor = new Color(0.015f, 0.03f, 0.045f, 0.32f);
        private MenuButton _keepButton;
        private MenuButton _rescanButton;
        private MenuButton _loadoutSaveButton;
        private MenuButton _loadoutLoadButton;
        private UiText _loadoutTitle;
        /// <summary>
        /// -1 means no load is waiting; otherwise it holds the loadout slot armed by LOAD and
        /// awaiting CONFIRM. Opening, closing, changing tab and picking a slot all reset it to -1.
        /// </summary>
        private int _loadoutConfirmSlot = -1;
        /// <summary>
        /// Caps state: changes both the letter-key labels and the case of characters TypeKey
        /// appends.
        /// </summary>
        private bool _caps;
        private MenuButton _capsButton;
        private UiText _sizeText;
        private UiText _abilityHeaderText;
        private UiText _menuScaleText;
        /// <summary>
        /// Next time the height readout is polled while the tools tab shows; RefreshSizeText pulls
        /// it forward after a size change.
        /// </summary>
        private float _nextSizeRefresh;

        /// <summary>
        /// -1 for the tabbed chest panel; 0, 1 or 2 for a pinned panel locked to avatars, spawner
        /// or abilities. It picks the base scale, title, fan angle, drag support and yaw controls.
        /// </summary>
        private readonly int _fixedTab;
        /// <summary>
        /// This panel's index among its MenuSet's pinned panels; Follow multiplies it by
        /// MultiMenuAngle to fan the panels around the torso.
        /// </summary>
        private readonly int _slot;
        private readonly float _baseScale;
        /// <summary>
        /// May be null; CloseAll closes the whole set through it when present and falls back to
        /// closing only this panel.
        /// </summary>
        private readonly MenuSet _owner;

        /// <summary>
        /// Every button in build order. HandlePresses walks this order, so when two plates are
        /// crossed on the same tick the earlier-built one wins.
        /// </summary>
        private readonly List<MenuButton> _buttons = new List<MenuButton>();
        private readonly MenuButton[] _slots = new MenuButton[PerPage];
        private readonly MenuButton[] _favoriteSlots = new MenuButton[PerPage];
        private readonly MenuButton[] _categorySlots = new MenuButton[PerPage];
        /// <summary>
        /// Ability grid of 4 columns by 5 rows, 20 slots; abilities past index 19 get no button.
        /// </summary>
        private readonly MenuButton[] _abilitySlots = new MenuButton[Columns * 5];
        private readonly MenuButton[] _tabButtons = new MenuButton[3];
        /// <summary>
        /// One button per loadout slot; BuildAbilitiesTab places them in positions 0 to 3 of the
        /// loadout row, with SAVE and LOAD at positions 4 and 5.
        /// </summary>
        private readonly MenuButton[] _loadoutSlots = new MenuButton[Loadouts.SlotCount];
        /// <summary>
        /// Parallel to _letterChars: the same index gives a letter key and its lowercase character,
        /// so RefreshAll can relabel keys when caps changes.
        /// </summary>
        private readonly List<MenuButton> _letterKeys = new List<MenuButton>();
        private readonly List<char> _letterChars = new List<char>();
        /// <summary>
        /// 0 avatars, 1 spawn, 2 tools, 3 settings. Per-tab arrays hold two entries and are mostly
        /// read with Math.Min(_tab, 1), so tools and settings read the spawn entry.
        /// </summary>
        private int _tab;
        /// <summary>
        /// Static, so the sort mode is shared by every FloatingMenu instance: entry 0 for avatars,
        /// entry 1 for spawnables; 0 = A-Z, 1 = recents, 2 = favourites.
        /// </summary>
        private static readonly int[] SortMode = new int[2];
        /// <summary>
        /// Keyboard overlay flag: while set, the key grid replaces the list and the search bar
        /// shows the text being typed.
        /// </summary>
        private bool _keyboard;
        /// <summary>
        /// Category picker flag: the category grid replaces the item grid and the page buttons page
        /// through categories.
        /// </summary>
        private bool _categoryPicker;
        /// <summary>
        /// While set, keys, backspace and clear edit _categoryQuery instead of the item query.
        /// </summary>
        private bool _typingCategory;
        /// <summary>
        /// Add-items mode for a custom category: the category filter is skipped so the whole
        /// catalog shows and each star toggles membership. Filtered clears it when the current
        /// category is not custom.
        /// </summary>
        private bool _editingCustom;
        /// <summary>
        /// Set while the keyboard is naming a new custom category; KeyboardDone reads it to create
        /// the category instead of just closing the keyboard.
        /// </summary>
        private bool _creatingCategory;
        private int _categoryPage;
        /// <summary>
        /// Scanning state last drawn; Tick repaints when the catalog starts or finishes a scan so
        /// the "reading..." suffix and rescan label update.
        /// </summary>
        private bool _shownScanning;
        /// <summary>
        /// Theme version last drawn; -1 forces a repaint on first comparison.
        /// </summary>
        private int _shownTheme = -1;
        /// <summary>
        /// Set only when the Qualeza texture background was built; the Evrilio gradient bands show
        /// under skin 0 only while this is false.
        /// </summary>
        private bool _qualezaBackgroundBuilt;
        private bool _dragging;
        /// <summary>
        /// Hand index (0 left, 1 right) holding the current drag, -1 when none.
        /// </summary>
        private int _dragHand = -1;
        /// <summary>
        /// One material shared by all button shadows, created on the first MakeButton call.
        /// </summary>
        private Material _shadowMat;
        private MenuButton _layoutButton;
        private MenuButton _handedButton;
        private MenuButton _privacyButton;
        private MenuButton _redactedButton;
        private MenuButton _panicButton;
        private MenuButton _spawnStickButton;
        private MenuButton _followButton;
        private MenuButton _pointDeleteButton;
        private MenuButton _spawnModeButton;
        private MenuButton _quickMenuButton;
        private MenuButton _quickWristButton;
        private MenuButton _tabletButton;

        // Aim guide shown in AIM spawn mode.
        private LineRenderer _spawnPointerLine;
        /// <summary>
        /// The aim line and dot are scene-root objects, not children of _root, so hiding the panel
        /// does not hide them; Close and the spawn-view check hide them explicitly.
        /// </summary>
        private GameObject _spawnPointerDot;
        private Material _spawnPointerLineMat;
        private Material _spawnPointerDotMat;
        /// <summary>
        /// Next time the aim guide recasts; 0 makes the next tick recast at once.
        /// </summary>
        private float _nextSpawnPointerUpdate;
        /// <summary>
        /// Shared non-allocating hit buffer for the spawn casts; a cast that finds more than 32
        /// hits reports only the 32 written into it.
        /// </summary>
        private readonly RaycastHit[] _spawnHits = new RaycastHit[32];

        private UiText _rotationText;
        /// <summary>
        /// Extra yaw for pinned panels, kept within ±60 degrees, changed in 15-degree steps and
        /// stored per fixed tab in Prefs.
        /// </summary>
        private float _rotationOffsetDegrees;
        /// <summary>
        /// Next time the cursor positions are logged; HandlePresses advances it by 4 s each time it
        /// logs.
        /// </summary>
        private float _nextTipLog;
        /// <summary>
        /// Until this time both cursor balls use PokeColor, giving a short visual confirmation of a
        /// press.
        /// </summary>
        private float _flashUntil;
        private readonly MenuButton[] _skinButtons = new MenuButton[3];
        /// <summary>
        /// Placement rotation without the user yaw. Drag math rotates cursor offsets into this
        /// frame, so _placementOffset stays relative to the body as the player turns.
        /// </summary>
        private Quaternion _baseRotation = Quaternion.identity;

        // Frame materials kept so a theme change can repaint them in place.
        private readonly List<Material> _frameOuter = new List<Material>();
        /// <summary>
        /// Inner frame materials; RefreshAll repaints them with the theme background.
        /// </summary>
        private readonly List<Material> _frameInner = new List<Material>();
        private readonly List<Material> _frameContent = new List<Material>();
        private readonly List<Material> _themeAccents = new List<Material>();
        /// <summary>
        /// Section-header hairline materials; RefreshAll repaints them with a theme shade.
        /// </summary>
        private readonly List<Material> _sectionRules = new List<Material>();
        /// <summary>
        /// Every label and button text, so RefreshAll can switch all text colours in one pass when
        /// the skin changes.
        /// </summary>
        private readonly List<UiText> _texts = new List<UiText>();

        /// <summary>
        /// Read on every use, so a theme switch changes these without rebuilding objects.
        /// </summary>
        private static Color AccentColor => Theme.Accent;
        private static Color BgColor => Theme.Background;
        private static Color CardColor => Theme.Panel;
        private static readonly Color AvatarColor = new Color(0.12f, 0.31f, 0.52f, 1f);
        private static readonly Color SpawnColor = new Color(0.12f, 0.38f, 0.31f, 1f);
        private static readonly Color SpawnPointerColor = new Color(0.20f, 0.95f, 1.00f, 0.95f);
        private static readonly Color AbilityOn = new Color(0.10f, 0.50f, 0.43f, 1f);
        private static readonly Color AbilityOff = new Color(0.12f, 0.14f, 0.18f, 1f);
        private static readonly Color VelrinexAbilityOn = new Color(0.55f, 0.88f, 0.60f, 1f);
        private static readonly Color VelrinexAbilityOff = new Color(0.84f, 0.82f, 0.84f, 1f);
        private static readonly Color EmptyColor = new Color(0.065f, 0.075f, 0.095f, 1f);
        private static readonly Color DespawnColor = new Color(0.56f, 0.22f, 0.18f, 1f);
        private static readonly Color CloseColor = new Color(0.56f, 0.16f, 0.2f, 1f);
        /// <summary>
        /// TabOff, SearchColor, NavColor and KeyColor double as role markers: RoleOf matches a
        /// button's colour against them by RGB, and any other colour passed to MakeButton gets the
        /// Fixed role.
        /// </summary>
        private static readonly Color TabOff = new Color(0.10f, 0.19f, 0.25f, 0.58f);
        private static readonly Color SearchColor = new Color(0.045f, 0.095f, 0.13f, 0.58f);
        private static readonly Color NavColor = new Color(0.08f, 0.16f, 0.21f, 0.58f);
        private static readonly Color KeyColor = new Color(0.08f, 0.15f, 0.20f, 0.62f);
        /// <summary>
        /// Lerp from white toward the accent by 0.55 leaves 45% white; with an accent of pure blue
        /// (0, 0, 1) the hover tint is (0.45, 0.45, 1).
        /// </summary>
        private static Color HoverColor
            => Color.Lerp(Color.white, Theme.Accent, 0.55f);  // hover lifts the theme toward white
        /// <summary>
        /// Caps alpha at 0.76 so plates stay translucent: an alpha of 1 becomes 0.76, while 0.58
        /// passes unchanged.
        /// </summary>
        private static Color MenuColor(Color color)
        {
            color.a = Mathf.Min(color.a, 0.76f);
            return color;
        }

        /// <summary>
        /// A fixedTab of 0 or more makes a pinned panel locked to that tab, using MultiMenuScale
        /// and its stored yaw; a negative value makes the tabbed panel, starting on tab 0 with
        /// MenuScale. Nothing is built until the first open.
        /// </summary>
        public FloatingMenu(int fixedTab, int slot, MenuSet owner)
        {
            _fixedTab = fixedTab;
            _slot = slot;
            _owner = owner;
            _tab = fixedTab >= 0 ? fixedTab : 0;
            _baseScale = fixedTab >= 0 ? Settings.MultiMenuScale : Settings.MenuScale;
            _rotationOffsetDegrees = Prefs.PanelYaw(fixedTab);
        }

        /// <summary>
        /// False before Build, after Close, and after Destroy or a scene change, which null the
        /// root.
        /// </summary>
        public bool IsOpen => _root != null && _root.activeSelf;

        public int FixedTab => _fixedTab;

        /// <summary>
        /// Ignored for pinned panels and for values outside 0 to 2, so settings (tab 3) cannot be
        /// selected this way; asking for the current tab does nothing.
        /// </summary>
        public void ShowTab(int tab)
        {
            if (_fixedTab >= 0 || tab < 0 || tab > 2) return;
            if (_tab != tab) SetTab(tab);
        }

        /// <summary>
        /// Opens in chest mode; wrist and tablet placement come only from Open(rig, true) and
        /// OpenTablet.
        /// </summary>
        public void Toggle(RigManager rig)
        {
            if (IsOpen)
            {
                Close();
                return;
            }
            Open(rig, false);
        }

        /// <summary>
        /// When set, Follow snaps the panel above the chosen wrist instead of placing it in front
        /// of the chest.
        /// </summary>
        private bool _wristFollow;
        public bool WristFollow => _wristFollow;
        /// <summary>
        /// Clears tablet state first so tablet placement cannot win over the requested chest or
        /// wrist mode.
        /// </summary>
        public void Open(RigManager rig, bool wristFollow = false)
        {
            _wristFollow = wristFollow;
            _tabletFollow = false;
            _tabletAnchor = null;
            _tabletHand = -1;
            OpenNow(rig);
        }

        public bool TabletFollow => _tabletFollow;
        private bool _tabletFollow;
        private Transform _tabletAnchor;  // placement source when opened on the tablet
        /// <summary>
        /// -1 when not in tablet mode.
        /// </summary>
        private int _tabletHand = -1;     // which hand opened it (0=left,1=right)
        /// <summary>
        /// Tablet mode has priority in Follow; the panel is copied onto the anchor each tick, and
        /// CLOSE is hidden while it lasts.
        /// </summary>
        public void OpenTablet(RigManager rig, Transform anchor, int hand)
        {
            _wristFollow = false;
            _tabletFollow = true;
            _tabletAnchor = anchor;
            _tabletHand = hand;
            OpenNow(rig);
        }
        /// <summary>
        /// Lets a caller move the panel onto the tablet anchor outside Tick, e.g. right after the
        /// anchor has moved.
        /// </summary>
        public void SyncTabletTransform()
        {
            if (_tabletFollow) FollowTablet();
        }
        /// <summary>
        /// Builds lazily. If Build fails, _root stays null and the open is abandoned. Otherwise the
        /// overlay modes are reset, so each open starts on the item list of the current tab.
        /// </summary>
        private void OpenNow(RigManager rig)
        {
            if (_root == null) Build();
            if (_root == null) return;
            _keyboard = false;
            _typingCategory = false;
            _categoryPicker = false;
            _editingCustom = false;
            _creatingCategory = false;
            _loadoutConfirmSlot = -1;
            // Runs before activation so the first visible frame already shows current catalog and
            // theme state.
            RefreshAll();                       // pick up catalog/theme changes made while closed
            if (_batteryText != null) _batteryText.Text = HeadsetBattery.Text;
            // Zero makes the first Tick cast the aim guide at once instead of waiting for the
            // interval.
            _nextSpawnPointerUpdate = 0f;
            _root.SetActive(true);
            Melon<Main>.Logger.Msg("[debug] menu opened");
            // A dt of 1000 makes the smoothing blend 1 - exp(-FollowSpeed * 1000), which is
            // effectively 1.
            Follow(rig, 1000f);                 // lock onto the player immediately, not after a glide
        }

        /// <summary>
        /// Hides the panel but keeps every object and all filter, page and category state, so
        /// reopening skips Build. The aim guide sits outside _root and is hidden here separately.
        /// </summary>
        public void Close()
        {
            // Read before deactivating so the close is logged only when the panel really was open.
            bool wasOpen = IsOpen;
            _loadoutConfirmSlot = -1;
            _wristFollow = false;
            _tabletFollow = false;
            _tabletAnchor = null;
            _tabletHand = -1;
            SetSpawnPointerVisible(false);
            _nextSpawnPointerUpdate = 0f;
            if (_root != null) _root.SetActive(false);
            if (wasOpen) Melon<Main>.Logger.Msg("[debug] menu closed");
        }

        /// <summary>
        /// Destroys the root and aim guide and clears the lists that held their objects; the next
        /// OpenNow sees a null root and builds again.
        /// </summary>
        public void Destroy()
        {
            _loadoutConfirmSlot = -1;
            _wristFollow = false;
            _tabletFollow = false;
            _tabletAnchor = null;
            _tabletHand = -1;
            DestroySpawnPointer();
            if (_root != null) GameObject.Destroy(_root);
            _root = null;
            _buttons.Clear();
            _visuals.Clear();
            _texts.Clear();
        }

        // _root is kept across loads (DontDestroyOnLoad), so it is destroyed here; Build() runs again.
        public void OnSceneChanged()
        {
            _loadoutConfirmSlot = -1;
            DestroySpawnPointer();
            if (_root != null) GameObject.Destroy(_root);
            _root = null;
            _buttons.Clear();
            _visuals.Clear();
            _texts.Clear();
            _shownVersion = -1;
            _shownCustomVersion = -1;
            _dragging = false;
            _dragHand = -1;
            _wristFollow = false;
            _tabletFollow = false;
            _tabletAnchor = null;
            _tabletHand = -1;
            _editingCustom = false;
            _creatingCategory = false;
            _categoryPicker = false;
        }

        /// <summary>
        /// Fingertip world positions: indices 0 to 4 for the left hand and 5 to 9 for the right,
        /// filled by Fingertips.Get at offset hand * 5.
        /// </summary>
        private readonly Vector3[] _tipsWorld = new Vector3[10];

        /// <summary>
        /// Per-hand cursor data indexed 0 = left, 1 = right; the cursor is that hand's index
        /// fingertip.
        /// </summary>
        private readonly Vector3[] _cursorWorld = new Vector3[2];
        private readonly Vector3[] _cursorLocal = new Vector3[2];
        private readonly bool[] _hasCursor = new bool[2];
        private readonly bool[] _cursorHover = new bool[2];
        /// <summary>
        /// True only on the tick the trigger crosses the press threshold; holding the trigger gives
        /// one edge.
        /// </summary>
        private readonly bool[] _triggerEdge = new bool[2];
        private readonly bool[] _triggerHeld = new bool[2];
        /// <summary>
        /// Trigger state from the previous tick, the basis of the edge test.
        /// </summary>
        private readonly bool[] _triggerWasDown = new bool[2];
        /// <summary>
        /// Panel-local position of each of the 10 tips; a missing tip gets z = float.MaxValue.
        /// </summary>
        private readonly Vector3[] _local = new Vector3[10];  // per-tip local space, reused per visit
        /// <summary>
        /// Distance in panel-local units in front of a plate (negative z) within which a cursor
        /// hovers, can start a drag, or shows the disc.
        /// </summary>
        private float _reach = 0.15f;
        private readonly GameObject[] _cursorBall = new GameObject[2];
        private readonly Material[] _cursorBallMat = new Material[2];
        private readonly GameObject[] _cursorDot = new GameObject[2];
        private readonly Material[] _cursorDotMat = new Material[2];
        private static readonly Color CursorColor = new Color(0.85f, 0.95f, 1.0f, 1f);
        private static readonly Color PokeColor = new Color(0.30f, 1.0f, 0.40f, 1f);
        /// <summary>
        /// Last active and colour states written to the cursor objects, so SetActive and SetColor
        /// run only on a change.
        /// </summary>
        private readonly bool[] _ballOn = new bool[2];
        private readonly bool[] _dotOn = new bool[2];
        private readonly Color[] _ballColor = new Color[2];
        private readonly Color[] _dotColor = new Color[2];
        /// <summary>
        /// -1 forces the first placement call to write the root scale; afterwards it holds the last
        /// scale written.
        /// </summary>
        private float _appliedScale = -1f;

        /// <summary>
        /// Returns early when closed or without a rig, so a hidden panel does no work. The order is
        /// refresh, placement, aim guide, presses, then colour easing, so presses are tested
        /// against this tick's pose and layout.
        /// </summary>
        public void Tick(RigManager rig, float dt)
        {
            if (!IsOpen || rig == null) return;
            _rig = rig;
            // Each value is compared with the snapshot RefreshAll took, so a catalog rescan, theme
            // or skin change, handedness toggle, stick-scroll toggle or custom-category edit made
            // elsewhere repaints an open panel.
            if (_shownVersion != Catalog.Version || _shownScanning != Catalog.Scanning
                || _shownTheme != Theme.Version
                || _shownLeftHanded != Prefs.LeftHanded
                || _shownSpawnGunStick != Prefs.SpawnGunThumbstickScroll
                || _shownCustomVersion != Prefs.CustomCategoryVersion) RefreshAll();
            // Size readout is polled only while the tools tab is visible.
            if (_tab == 2 && _sizeText != null && Time.time >= _nextSizeRefresh)
            {
                // Polled every 0.4 s and only while the tools tab shows, since only that tab
                // displays it.
                _nextSizeRefresh = Time.time + 0.4f;
                _sizeText.Text = Actions.HeightText();
            }
            if (_clockText != null && Time.time >= _nextClockUpdate)
            {
                _nextClockUpdate = Time.time + 1f;
                // The "h:mm tt" format gives 12-hour time with a designator, e.g. 3:07 PM, in the
                // current culture.
                _clockText.Text = DateTime.Now.ToString("h:mm tt");
            }
            if (_batteryText != null) _batteryText.Text = HeadsetBattery.Text;
            Follow(rig, dt);
            UpdateSpawnPointer(rig);
            HandlePresses(rig);
            UpdateButtonLooks(dt);
        }

        /// <summary>
        /// Tablet and wrist modes take over first. Chest mode scales the root by base scale times
        /// UI size times body scale, places the panel ahead of the upper body along the torso
        /// forward (fanned by slot for pinned panels), and eases toward that pose.
        /// </summary>
        private void Follow(RigManager rig, float dt)
        {
            PhysicsRig phys = rig.physicsRig;
            if (phys == null || phys.m_head == null) return;
            if (_tabletFollow) { FollowTablet(); return; }

            if (_wristFollow) { FollowWrist(phys); return; }

            // Panel size follows the player's body scale times the user's UI size.
            float body = BodyScale.Factor;
            // E.g. base 0.5, UI size 1.1 and body factor 1.2 give a root scale of 0.66. The
            // transform is written only when the target moves by more than 1e-5.
            float target = _baseScale * Prefs.MenuScaleFactor * body;
            if (Mathf.Abs(target - _appliedScale) > 0.00001f)
            {
                _appliedScale = target;
                _root.transform.localScale = Vector3.one * target;
            }
            Vector3 forward = TorsoForward(phys);
            Vector3 dir = forward;
            float distance = Settings.MenuDistanceInFront;
            if (_fixedTab >= 0)
            {
                // Pinned panels fan around the vertical axis: slot 0 sits straight ahead and slot
                // 2 is turned by twice MultiMenuAngle.
                dir = Quaternion.AngleAxis(_slot * Settings.MultiMenuAngle, Vector3.up) * forward;
                distance = Settings.MultiMenuDistance;
            }
            Vector3 chest = ChestTrigger.UpperBodyPoint(phys);
            // Distance and height offset are both multiplied by the body factor, so a larger
            // avatar gets the panel proportionally farther and higher.
            Vector3 targetPosition = chest + dir * (distance * body) + Vector3.up * (Settings.MenuHeightOffset * body);

            _baseRotation = Quaternion.LookRotation(dir, Vector3.up);
            Quaternion targetRot = _baseRotation *
                                   Quaternion.Euler(0f, _rotationOffsetDegrees, 0f);

            // The drag offset is rotated by the placement rotation, so a panel moved to the left
            // stays to the player's left as they turn.
            Vector3 animatedPos = targetPosition + (_baseRotation * _placementOffset);
            // Exponential smoothing independent of frame rate: with FollowSpeed 10 at 90 Hz (dt
            // about 0.011) each frame covers about 10.5% of the remaining distance, and instant
            // follow sets the blend to 1.
            float blend = Prefs.MenuFollowInstant ? 1f : 1f - Mathf.Exp(-Settings.FollowSpeed * dt);
            _root.transform.position = Vector3.Lerp(_root.transform.position, animatedPos, blend);
            _root.transform.rotation = Quaternion.Slerp(_root.transform.rotation, targetRot, blend);
        }

        /// <summary>
        /// Wrist mode snaps each tick with no smoothing and writes _baseRotation, so the rest of
        /// the code sees the current frame. If the chosen hand is missing the panel stays where it
        /// was.
        /// </summary>
        private void FollowWrist(PhysicsRig phys)
        {
            // Just above and outside the chosen hand, facing away from the head.
            Hand hand = Prefs.QuickMenuLeft ? phys.leftHand : phys.rightHand;
            Transform wrist = hand != null ? hand.transform : null;
            if (wrist == null) return;
            // Body scale is held between 0.7 and 1.25 here, so a body factor of 2 sizes the wrist
            // panel as if it were 1.25.
            float body = Mathf.Clamp(BodyScale.Factor, 0.7f, 1.25f);
            float target = Settings.WristMenuScale * Prefs.MenuScaleFactor * body;
            if (Mathf.Abs(target - _appliedScale) > 0.00001f)
            {
                _appliedScale = target;
                _root.transform.localScale = Vector3.one * target;
            }
            Vector3 headPosition = phys.m_head.position;
            // Horizontal direction from head to wrist; the panel is pushed further out along it,
            // away from the body.
            Vector3 outward = wrist.position - headPosition;
            outward.y = 0f;
            // With the wrist directly below the head this direction has no length, so the torso
            // forward is used.
            if (outward.sqrMagnitude < 0.0001f) outward = TorsoForward(phys);
            outward.y = 0f;
            outward.Normalize();
            Vector3 pos = wrist.position + outward * (Settings.WristMenuDistance * body) + Vector3.up * (Settings.WristMenuLift * body);
            // Facing +Z away from the head puts the viewer on the panel's −Z side, the side
            // HandlePresses treats as the front.
            Vector3 away = pos - phys.m_head.position;
            if (away.sqrMagnitude < 0.0001f) away = -phys.m_head.forward;  // coincidence guard
            Quaternion rot = Quaternion.LookRotation(away.normalized, Vector3.up);
            _root.transform.position = pos;
            _root.transform.rotation = rot;
            _baseRotation = rot;
        }

        // Tablet mode: the panel sits on the tablet anchor, pushed slightly along its local Z.
        private void FollowTablet()
        {
            if (_root == null || _tabletAnchor == null) return;
            float body = Mathf.Max(0.01f, BodyScale.Factor);
            float userScale = Mathf.Clamp(Prefs.MenuScaleFactor, 0.75f, 1.15f);
            float target = Settings.TabletMenuScale * userScale * body;
            if (Mathf.Abs(target - _appliedScale) > 0.00001f)
            {
                _appliedScale = target;
                _root.transform.localScale = Vector3.one * target;
            }
            float pressForward = -0.034f;
            _root.transform.position = _tabletAnchor.TransformPoint(new Vector3(0f, 0f, pressForward));
            _root.transform.rotation = _tabletAnchor.rotation;
            _baseRotation = _tabletAnchor.rotation;
        }

        /// <summary>
        /// Crossing the flattened left-to-right shoulder axis with world up gives the chest
        /// forward: an axis of +X gives Cross(X, Y) = +Z. Without usable shoulders the flattened
        /// head forward is used, and world forward if that is vertical.
        /// </summary>
        public static Vector3 TorsoForward(PhysicsRig phys)
        {
            Transform left = phys.m_shoulderLf;
            Transform right = phys.m_shoulderRt;
            if (left != null && right != null)
            {
                Vector3 axis = right.position - left.position;
                axis.y = 0;
                if (axis.sqrMagnitude > 0.0001f)
                {
                    axis.Normalize();
                    return Vector3.Cross(axis, Vector3.up);
                }
            }
            Vector3 head = phys.m_head.forward; head.y = 0;
            return head.sqrMagnitude > 0.0001f ? head.normalized : Vector3.forward;
        }

        // Hover eases each button toward the hover tint; a press flashes it toward white and dips it.
        private void UpdateButtonLooks(float dt)
        {
            Color hoverColor = Theme.IsVelrinex ? Theme.VelrinexButtonHover : MenuColor(HoverColor);
            for (int i = 0; i < _buttons.Count; i++)
            {
                MenuButton b = _buttons[i];
                if (b.Mat == null) continue;
                if (!b.Hover && b.Glow <= 0f && b.Flash <= 0f) continue;
                b.Glow = Mathf.MoveTowards(b.Glow, b.Hover ? 1f : 0f, dt * 9f);
                if (b.Flash > 0f) b.Flash = Mathf.Max(0f, b.Flash - dt * 6f);
                bool velrinexTint = Theme.IsVelrinex && b.UseVelrinexTint;
                // Under the Velrinex skin, buttons without their own tint start from the skin's
                // button colour; others start from their capped Normal colour.
                Color baseColor = Theme.IsVelrinex && !velrinexTint ? Theme.VelrinexButton : MenuColor(b.Normal);
                Color hoverTint = velrinexTint ? Color.Lerp(baseColor, Color.white, 0.22f) : hoverColor;
                Color painted = Color.Lerp(baseColor, hoverTint, b.Glow);
                // A full flash blends 55% toward white, or toward cream under the Velrinex skin.
                if (b.Flash > 0f)
                    painted = Color.Lerp(painted, Theme.IsVelrinex
                        ? new Color(1f, 0.95f, 0.84f, 1f) : Color.white, b.Flash * 0.55f);
                // Inactive buttons override the eased tint, so they show a plain colour even while
                // hovered or flashing.
                if (!b.Active) painted = Theme.IsVelrinex && !velrinexTint
                    ? Theme.VelrinexButtonDisabled : MenuColor(b.Normal);
                // The material is written only when the computed colour differs from the last
                // written one by 0.002 or more in any channel.
                if (!SameRGBA(painted, b.Shown)) { MenuShaders.SetColor(b.Mat, painted); b.Shown = painted; }
                if (b.Box != null)
                {
                    // A full flash gives z = -0.004, moving the plate toward the viewer, and it
                    // returns to 0 as the flash decays; the transform is rewritten only on changes
                    // above 0.0002.
                    float dip = b.Flash * -0.004f;
                    if (Mathf.Abs(b.Dip - dip) > 0.0002f)
                    {
                        b.Dip = dip;
                        b.Box.transform.localPosition = new Vector3(b.X, b.Y, dip);
                    }
                }
            }
        }

        // Each hand's index fingertip is its cursor. A fingertip pushed through a button's plate
        // from in front presses it, and so does a trigger pull while the cursor hovers one.
        private void HandlePresses(RigManager rig)
        {
            Transform root = _root.transform;
            // Tips 0 to 4 belong to the left hand and 5 to 9 to the right. Without
            // TapWithAllFingers only each hand's index tip, its cursor, pokes.
            int leftTips = 0, rightTips = 0;
            for (int hand = 0; hand < 2; hand++)
            {
                bool left = hand == 0;
                // InverseTransformPoint includes the root's scale, so local coordinates are in
                // panel units and match the button X, Y, W and H values.
                _hasCursor[hand] = Fingertips.GetIndexTip(rig, left, out _cursorWorld[hand]);
                _cursorLocal[hand] = root.InverseTransformPoint(_cursorWorld[hand]);
                _cursorHover[hand] = false;
                int tips = _hasCursor[hand] ? 1 : 0;
                // With all fingers enabled, Fingertips.Get fills up to five tips at offset hand *
                // 5 and returns how many it wrote; otherwise only slot hand * 5 gets the index
                // tip.
                if (Settings.TapWithAllFingers) tips = Fingertips.Get(rig, left, _tipsWorld, hand * 5);
                else _tipsWorld[hand * 5] = _cursorWorld[hand];
                if (left) leftTips = tips; else rightTips = tips;
                // Edges are taken against last tick, so a trigger already held does not press.
                bool down = AbilityHands.Trigger(AbilityHands.Pick(rig, left)) >= 0.55f;
                _triggerEdge[hand] = down && !_triggerWasDown[hand];
                _triggerHeld[hand] = down;
                _triggerWasDown[hand] = down;
            }
            for (int t = 0; t < _local.Length; t++)
            {
                // A missing tip is parked far behind the panel, where it can neither press nor
                // leave a PrevZ in front of a plate.
                bool present = t % 5 < (t < 5 ? leftTips : rightTips);
                _local[t] = present ? root.InverseTransformPoint(_tipsWorld[t]) : new Vector3(0f, 0f, float.MaxValue);
            }
            if (Time.time >= _nextTipLog)
            {
                // Throttled to every 4 s.
                _nextTipLog = Time.time + 4f;
                Melon<Main>.Logger.Msg("[debug] menu cursors (panel-local): left "
                    + (_hasCursor[0] ? _cursorLocal[0].ToString("F2") : "none") + ", right "
                    + (_hasCursor[1] ? _cursorLocal[1].ToString("F2") : "none")
                    + ", poking tips " + (leftTips + rightTips));
            }
            // A pinned panel's drag takes the trigger first.
            bool dragging = UpdatePanelDrag(rig, _triggerHeld, _hasCursor, _cursorLocal);
            // Hover reaches as far as a trigger click can when trigger taps are on.
            float reach = Settings.TapWithTrigger ? TriggerReach() : _reach;
            MenuButton pressed = null, hoverLeft = null, hoverRight = null;
            for (int i = 0; i < _buttons.Count; i++)
            {
                MenuButton b = _buttons[i];
                b.Hover = false;
                for (int t = 0; t < _local.Length; t++)
                {
                    // In front of the plate (z < 0) last tick, now on or behind it but no deeper
                    // than PressDepth, inside its rectangle.
                    float z = _local[t].z;
                    // E.g. PrevZ -0.01 and now 0.002 with PressDepth 0.01 presses, while a tip
                    // already behind the plate on the last tick does not. PrevZ is updated for
                    // every button, visible or not, so a button that appears over a resting tip
                    // does not fire.
                    if (pressed == null && b.Visible && b.Active && b.PrevZ[t] < 0f && z >= 0f
                        && z <= Settings.PressDepth && Over(b, _local[t])) pressed = b;
                    b.PrevZ[t] = z;
                }
                if (!b.Visible) continue;
                for (int hand = 0; hand < 2; hand++)
                {
                    Vector3 lo = _cursorLocal[hand];
                    // Hover needs the cursor inside the rectangle and between reach in front of
                    // the plate and PressDepth behind it.
                    if (!_hasCursor[hand] || !Over(b, lo) || lo.z < -reach || lo.z > Settings.PressDepth) continue;
                    b.Hover = true;
                    // An inactive button still shows hover but cannot become a trigger target or
                    // turn the cursor to the hover colour.
                    if (!b.Active) continue;
                    _cursorHover[hand] = true;
                    // If several buttons overlap, the last one in build order becomes that hand's
                    // trigger target.
                    if (hand == 0) hoverLeft = b; else hoverRight = b;
                }
            }
            if (pressed == null && Settings.TapWithTrigger && !dragging)
            {
                // When both triggers fire on the same tick, the left hand's target wins.
                if (_triggerEdge[0] && hoverLeft != null) pressed = hoverLeft;
                else if (_triggerEdge[1] && hoverRight != null) pressed = hoverRight;
            }
            // A press inside the button's cooldown is dropped, not delayed.
            if (pressed != null && Time.time >= pressed.NextAllowedTime)
            {
                // E.g. a key with a 0.20 s cooldown poked twice 0.1 s apart registers only the
                // first poke, and the second is lost rather than queued.
                pressed.NextAllowedTime = Time.time + pressed.Cooldown;
                pressed.Flash = 1f;
                // About as long as the button's own flash (1/6 s).
                _flashUntil = Time.time + 0.15f;
            }
            else pressed = null;
            // The cursors are updated before OnPress runs, since the callback may change or close
            // the panel.
            UpdateCursors(_cursorLocal, _hasCursor, _cursorHover);
            // Last, since OnPress may rebuild or close this panel.
            if (pressed != null && pressed.OnPress != null) pressed.OnPress();
        }

        /// <summary>
        /// Edges are inclusive: a button 0.14 wide at X = 0 accepts any |x| up to 0.07.
        /// </summary>
        private static bool Over(MenuButton b, Vector3 local)
            => Mathf.Abs(local.x - b.X) <= b.W * 0.5f && Mathf.Abs(local.y - b.Y) <= b.H * 0.5f;

        /// <summary>
        /// Converts the world range into panel-local units by dividing by the root scale, floored
        /// at 0.05: a range of 0.3 at scale 0.6 gives 0.5 local.
        /// </summary>
        private float TriggerReach()
        {
            return Settings.TriggerClickRange / Mathf.Max(0.05f, _appliedScale);
        }

        // Drag-to-move: hold trigger on the strip by the header title to move the panel; the
        // placement is an offset in body-local axes, clamped to ±0.75 per axis.
        private bool UpdatePanelDrag(RigManager rig, bool[] triggerHeld, bool[] hasCursor,
            Vector3[] cursorLocal)
        {
            if (_wristFollow || _tabletFollow || _fixedTab < 0) return false;
            if (rig == null || rig.physicsRig == null || rig.physicsRig.m_head == null) return false;
            if (_dragging)
            {
                // The drag ends when the hand lets go or loses its cursor; that tick still returns
                // true so the release is not also taken as a click.
                if (_dragHand < 0 || _dragHand >= triggerHeld.Length || !triggerHeld[_dragHand]
                    || !hasCursor[_dragHand] || rig == null || rig.physicsRig == null)
                {
                    _dragging = false;
                    _dragHand = -1;
                    return true;
                }
                Vector3 bodyPoint = ChestTrigger.UpperBodyPoint(rig.physicsRig);
                // The hand's position relative to the upper-body point, rotated into the placement
                // frame, so turning the body alone does not move the panel.
                Vector3 nowLocal = Quaternion.Inverse(_baseRotation)
                    * (_cursorWorld[_dragHand] - bodyPoint);
                // E.g. a start offset of 0 and a hand moved 0.2 to the right gives x = 0.2, then
                // each axis is clamped to MultiMenuDragLimit.
                Vector3 next = _dragStartOffset + (nowLocal - _dragStartHandLocal);
                const float limit = Settings.MultiMenuDragLimit;
                next.x = Mathf.Clamp(next.x, -limit, limit);
                next.y = Mathf.Clamp(next.y, -limit, limit);
                next.z = Mathf.Clamp(next.z, -limit, limit);
                _placementOffset = next;
                return true;
            }
            // The drag target is the title strip: x from -0.10 to 0.26, y from 0.225 to 0.285, and
            // z from -_reach to 0.12.
            const float targetX = 0.08f;
            const float targetY = 0.255f;
            const float height = 0.03f;
            const float halfWidth = 0.18f;
            const float maxLocalZ = 0.12f;
            for (int hand = 0; hand < triggerHeld.Length; hand++)
            {
                if (!triggerHeld[hand] || !hasCursor[hand]) continue;
                Vector3 local = cursorLocal[hand];
                bool targeted = Mathf.Abs(local.x - targetX) <= halfWidth
                    && Mathf.Abs(local.y - targetY) <= height
                    && local.z >= -_reach && local.z <= maxLocalZ;
                if (targeted)
                {
                    _dragging = true;
                    _dragHand = hand;
                    _dragStartOffset = _placementOffset;
                    Vector3 bodyPoint = ChestTrigger.UpperBodyPoint(rig.physicsRig);
                    _dragStartHandLocal = Quaternion.Inverse(_baseRotation)
                        * (_cursorWorld[hand] - bodyPoint);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The ball follows the fingertip whenever the hand has one. The disc appears only when the
        /// tip is over the panel area and in front of it within reach, growing as the finger backs
        /// away.
        /// </summary>
        private void UpdateCursors(Vector3[] local, bool[] has, bool[] hover)
        {
            bool pokeFlash = Time.time < _flashUntil;
            for (int hand = 0; hand < 2; hand++)
            {
                if (_cursorBall[hand] == null) continue;
                bool show = has[hand];
                if (_ballOn[hand] != show)
                {
                    _cursorBall[hand].SetActive(show);
                    _ballOn[hand] = show;
                }
                // Constant physical size: the sphere lives under _root, so invert the root's scale.
                float ballScale = Settings.CursorSize / Mathf.Max(0.05f, _appliedScale);
                _cursorBall[hand].transform.localScale = Vector3.one * ballScale;
                Vector3 lo = local[hand];
                float reach = _reach;
                // The disc box is x within ±0.46, y within 0.01 ± 0.33, and z between -reach and
                // 0.12.
                bool fingertipInBox = show && Mathf.Abs(lo.x) <= 0.46f
                    && Mathf.Abs(lo.y - 0.01f) <= 0.33f
                    && lo.z > -reach && lo.z < 0.12f;
                if (_dotOn[hand] != fingertipInBox)
                {
                    _cursorDot[hand].SetActive(fingertipInBox);
                    _dotOn[hand] = fingertipInBox;
                }
                if (show)
                {
                    // Priority: the green press flash, then hover tint, then the resting cursor
                    // colour.
                    Color color = pokeFlash ? PokeColor : (hover[hand] ? HoverColor : CursorColor);
                    _cursorBall[hand].transform.position = _cursorWorld[hand];
                    if (!SameRGBA(color, _ballColor[hand]))
                    {
                        MenuShaders.SetColor(_cursorBallMat[hand], color);
                        _ballColor[hand] = color;
                    }
                    if (fingertipInBox)
                    {
                        // Undoes the current UI size and body scaling so the disc size follows the
                        // panel's base scale only.
                        float boxScale = _baseScale / Mathf.Max(0.05f, _appliedScale);
                        // The diameter grows from RowGutter at the surface to 0.04 at full reach:
                        // halfway out (lo.z = -reach/2) it is 0.012 + 0.5 * 0.028 = 0.026, times
                        // boxScale.
                        float barrel = Mathf.Lerp(RowGutter, 0.04f,
                            Mathf.Clamp01(-lo.z / reach)) * boxScale;
                        // z = -0.016 puts the disc just in front of the labels at -0.012, so it
                        // reads on top of the panel.
                        _cursorDot[hand].transform.localPosition = new Vector3(lo.x, lo.y, -0.016f);
                        _cursorDot[hand].transform.localScale = new Vector3(barrel, 0.001f, barrel);
                        if (!SameRGBA(color, _dotColor[hand]))
                        {
                            MenuShaders.SetColor(_cursorDotMat[hand], color);
                            _dotColor[hand] = color;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Builds a ball and a flat disc per hand under _root. CreatePrimitive adds a collider,
        /// which is stripped so the cursors take no part in physics.
        /// </summary>
        private void BuildCursors()
        {
            for (int hand = 0; hand < 2; hand++)
            {
                // Ball at the finger tip.
                GameObject ball = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                ball.name = "CursorBall" + hand;
                StripCollider(ball);
                ball.transform.SetParent(_root.transform, false);
                // Initial value is overwritten in UpdateCursors by the panel-relative expression.
                ball.transform.localScale = Vector3.one * (Settings.CursorSize / (_baseScale * Prefs.MenuScaleFactor));
                // Queue 3020 puts the ball above the disc (3019) and all text.
                _cursorBallMat[hand] = MenuShaders.Make(MenuShaders.Solid, CursorColor, 3020);
                Renderer ballRend = ball.GetComponent<Renderer>();
                if (_cursorBallMat[hand] != null) ballRend.material = _cursorBallMat[hand];
                ballRend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                ballRend.receiveShadows = false;
                _cursorBall[hand] = ball;

                // Flat disc on the panel surface under the tip.
                GameObject dot = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
                dot.name = "CursorDot" + hand;
                StripCollider(dot);
                dot.transform.SetParent(_root.transform, false);
                // Cylinder's height axis is +Y; tip it to lie flat on the panel.
                dot.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
                _cursorDotMat[hand] = MenuShaders.Make(MenuShaders.Solid, CursorColor, 3019);
                Renderer dotRend = dot.GetComponent<Renderer>();
                if (_cursorDotMat[hand] != null) dotRend.material = _cursorDotMat[hand];
                dotRend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                dotRend.receiveShadows = false;
                // Built hidden; UpdateCursors shows it only when the tip is over the panel.
                dot.SetActive(false);
                _cursorDot[hand] = dot;
                _ballOn[hand] = true;       // built active
                _dotOn[hand] = false;
                _ballColor[hand] = CursorColor;
                _dotColor[hand] = CursorColor;
            }
        }

        // ---------- catalog filtering ----------

        private readonly int[] _page = new int[2];
        private readonly string[] _query = { "", "" };
        /// <summary>
        /// Text typed into the category finder or new-category name, per tab.
        /// </summary>
        private readonly string[] _categoryQuery = { "", "" };
        /// <summary>
        /// Selected category per tab; empty means all categories.
        /// </summary>
        private readonly string[] _category = { "", "" };
        /// <summary>
        /// Cached result of Filtered per tab; the arrays that follow are its cache key (catalog
        /// version, query, category, sort mode, custom-category version, add-items mode).
        /// </summary>
        private readonly List<CatalogEntry>[] _filtered = new List<CatalogEntry>[2];
        /// <summary>
        /// -1 marks the cache stale; callers set it after any change the key does not capture, such
        /// as a favourite or recent list update.
        /// </summary>
        private readonly int[] _filteredVersion = { -1, -1 };
        private readonly string[] _filteredQuery = new string[2];
        private readonly string[] _filteredCategory = new string[2];
        private readonly int[] _filteredSortMode = { -1, -1 };
        /// <summary>
        /// Cached sorted category names per tab, keyed by catalog version and custom-category
        /// version.
        /// </summary>
        private readonly List<string>[] _categoryNames = new List<string>[2];
        private readonly int[] _categoryVersion = { -1, -1 };
        private readonly int[] _categoryCustomVersion = { -1, -1 };
        private readonly int[] _filteredCustomVersion = { -1, -1 };
        private readonly bool[] _filteredEditingCustom = new bool[2];
        /// <summary>
        /// Snapshots RefreshAll writes and Tick compares; -1 forces a refresh on the next
        /// comparison.
        /// </summary>
        private int _shownCustomVersion = -1;
        private int _shownVersion = -1;
        private bool _shownLeftHanded;
        private bool _shownSpawnGunStick;

        /// <summary>
        /// A stale category no longer in the list is cleared first. Entries then pass the redacted
        /// filter, the category filter, and a word test where every space-separated word must
        /// appear in the title, barcode or category, case-insensitively. Recents or favourites mode
        /// trims the result last, and it is cached until its key changes.
        /// </summary>
        private List<CatalogEntry> Filtered(int tab)
        {
            string query = _query[tab].Trim();
            List<string> knownCategories = Categories(tab);
            string category = _category[tab] ?? "";
            // E.g. a category that vanished after a rescan, or a custom one that was deleted,
            // resets to all categories instead of showing an empty list.
            if (category.Length > 0 && !ContainsIgnoreCase(knownCategories, category))
            {
                _category[tab] = category = "";
            }
            bool customCategory = Prefs.IsCustomCategory(category);
            if (!customCategory) _editingCustom = false;
            // Add-items mode forces A-Z so the whole catalog is shown for selection.
            if (_editingCustom) SortMode[tab] = 0;
            if (_filtered[tab] != null && _filteredVersion[tab] == Catalog.Version
                && _filteredQuery[tab] == query && _filteredCategory[tab] == category
                && _filteredSortMode[tab] == SortMode[tab]
                && _filteredCustomVersion[tab] == Prefs.CustomCategoryVersion
                && _filteredEditingCustom[tab] == _editingCustom) return _filtered[tab];
            List<CatalogEntry> all = tab == 0 ? Catalog.Avatars : Catalog.Spawnables;
            bool showRedacted = Prefs.ShowRedacted;
            List<CatalogEntry> filtered;
            // Fast path: the catalog's own list is returned without copying. The recents and
            // favourites branches below are then skipped, because this path needs SortMode 0.
            if (showRedacted && query.Length == 0 && category.Length == 0 && SortMode[tab] == 0)
            {
                filtered = all;
            }
            else
            {
                string[] words = query.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                filtered = new List<CatalogEntry>();
                foreach (CatalogEntry entry in all)
                {
                    if (!showRedacted && entry.Redacted) continue;
                    // In add-items mode the category filter is skipped, so items outside the
                    // custom category can be starred into it.
                    if (category.Length > 0 && !_editingCustom)
                    {
                        // Custom collections match by stored barcode; the entry's own category is untouched.
                        if (customCategory
                                ? !Prefs.IsInCustomCategory(tab, category, entry.Barcode)
                                : !string.Equals(entry.Category, category, StringComparison.OrdinalIgnoreCase))
                            continue;
                    }
                    bool match = true;
                    foreach (string word in words)
                    {
                        // E.g. the query "red gun" keeps an entry only if "red" and "gun" each
                        // appear somewhere in its title, barcode or category, not necessarily in
                        // the same field.
                        if (entry.Title.IndexOf(word, StringComparison.OrdinalIgnoreCase) < 0
                            && entry.Barcode.IndexOf(word, StringComparison.OrdinalIgnoreCase) < 0
                            && (entry.Category == null
                                || entry.Category.IndexOf(word, StringComparison.OrdinalIgnoreCase) < 0))
                        {
                            match = false;
                            break;
                        }
                    }
                    if (match) filtered.Add(entry);
                }
            }
            // Recents mode: only barcodes spawned/swapped before, most recent first.
            if (SortMode[tab] == 1)
            {
                // A negative RecentIndex means the barcode was never recorded, so it is removed
                // before sorting by ascending index.
                filtered.RemoveAll(entry => Prefs.RecentIndex(tab, entry.Barcode) < 0);
                filtered.Sort((a, b) => Prefs.RecentIndex(tab, a.Barcode)
                                            .CompareTo(Prefs.RecentIndex(tab, b.Barcode)));
            }
            else if (SortMode[tab] == 2)
            {
                filtered.RemoveAll(entry => !Prefs.IsFavorite(tab, entry.Barcode));
            }
            // The cache stores the exact list returned; for the fast path this is the catalog list
            // itself.
            _filtered[tab] = filtered;
            _filteredVersion[tab] = Catalog.Version;
            _filteredQuery[tab] = query;
            _filteredCategory[tab] = category;
            _filteredSortMode[tab] = SortMode[tab];
            _filteredCustomVersion[tab] = Prefs.CustomCategoryVersion;
            _filteredEditingCustom[tab] = _editingCustom;
            return filtered;
        }

        // Cycles A-Z / Recents / Favorites.
        private void CycleSortMode()
        {
            int tab = Math.Min(_tab, 1);
            SortMode[tab] = (SortMode[tab] + 1) % 3;
            _page[tab] = 0;
            _filteredVersion[tab] = -1;
            RefreshAll();
        }

        // One toolbar action owns both custom-list management and the ordinary catalog scan:
        // DONE exits item-selection mode, ADD ITEMS opens it, otherwise a rescan is requested.
        private void ToolbarAction()
        {
            int tab = Math.Min(_tab, 1);
            if (_editingCustom)
            {
                _editingCustom = false;
                _page[tab] = 0;
                _filteredVersion[tab] = -1;
                RefreshAll();
                return;
            }
            if (Prefs.IsCustomCategory(_category[tab]))
            {
                _editingCustom = true;
                SortMode[tab] = 0;
                _page[tab] = 0;
                _filteredVersion[tab] = -1;
                RefreshAll();
                return;
            }
            // A request during a scan is ignored; the button shows "Reading..." during that time.
            if (!Catalog.Scanning)
            {
                Catalog.RequestScan();
                RefreshAll();
            }
        }

        private static string SortLabel(int tab)
        {
            if (SortMode[tab] == 1) return "SORT: RECENTS";
            if (SortMode[tab] == 2) return "SORT: FAVS";
            return "SORT: A-Z";
        }

        /// <summary>
        /// Blank categories are listed as "Other", names are de-duplicated case-insensitively,
        /// custom category names are merged in, and the result is sorted case-insensitively.
        /// Redacted entries add names only when redacted items are shown.
        /// </summary>
        private List<string> Categories(int tab)
        {
            if (_categoryNames[tab] != null && _categoryVersion[tab] == Catalog.Version
                && _categoryCustomVersion[tab] == Prefs.CustomCategoryVersion) return _categoryNames[tab];
            HashSet<string> names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (CatalogEntry entry in tab == 0 ? Catalog.Avatars : Catalog.Spawnables)
            {
                if (!Prefs.ShowRedacted && entry.Redacted) continue;
                string category = string.IsNullOrWhiteSpace(entry.Category) ? "Other"
                    : entry.Category.Trim();
                names.Add(category);
            }
            foreach (string custom in Prefs.CustomCategoryNames(tab)) names.Add(custom);
            List<string> sorted = new List<string>(names);
            sorted.Sort(StringComparer.OrdinalIgnoreCase);
            _categoryNames[tab] = sorted;
            _categoryVersion[tab] = Catalog.Version;
            _categoryCustomVersion[tab] = Prefs.CustomCategoryVersion;
            return sorted;
        }

        private static bool ContainsIgnoreCase(List<string> values, string value)
        {
            foreach (string v in values) if (string.Equals(v, value, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>
        /// Index 0 is "All categories", then categories containing the query, then
        /// NewCategoryOption only when the query is empty. E.g. three categories and no query give
        /// five entries.
        /// </summary>
        private List<string> FilteredCategories(int tab)
        {
            string query = (_categoryQuery[tab] ?? "").Trim();
            List<string> result = new List<string> { "All categories" };
            foreach (string category in Categories(tab))
            {
                if (query.Length == 0 || category.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0)
                    result.Add(category);
            }
            if (query.Length == 0) result.Add(NewCategoryOption);
            return result;
        }

        /// <summary>
        /// Acts as a toggle, so the same button opens and closes the picker; it clears the finder
        /// text and every other overlay mode.
        /// </summary>
        private void OpenCategoryPicker()
        {
            _categoryPicker = !_categoryPicker;
            _categoryPage = 0;
            _categoryQuery[Math.Min(_tab, 1)] = "";
            _keyboard = false;
            _typingCategory = false;
            _editingCustom = false;
            _creatingCategory = false;
            RefreshAll();
        }

        /// <summary>
        /// Index 0 selects all categories by storing an empty string. E.g. category page 1, slot 2
        /// is index 18.
        /// </summary>
        private void PickCategory(int slot)
        {
            int tab = Math.Min(_tab, 1);
            List<string> categories = FilteredCategories(tab);
            int index = _categoryPage * PerPage + slot;
            if (index >= categories.Count) return;
            string picked = index == 0 ? "" : categories[index];
            if (picked == NewCategoryOption)
            {
                StartCreatingCategory(tab);
                return;
            }
            _category[tab] = picked;
            _editingCustom = false;
            // Custom categories are shown in A-Z order.
            if (Prefs.IsCustomCategory(picked)) SortMode[tab] = 0;
            _page[tab] = 0;
            _filteredVersion[tab] = -1;
            _categoryPicker = false;
            _categoryQuery[tab] = "";
            RefreshAll();
        }

        /// <summary>
        /// Switches straight from the picker to the keyboard, with the search bar showing "New
        /// category:".
        /// </summary>
        private void StartCreatingCategory(int tab)
        {
            _categoryPicker = false;
            _creatingCategory = true;
            _typingCategory = true;
            _keyboard = true;
            _categoryQuery[tab] = "";
            _categoryPage = 0;
            RefreshAll();
        }

        /// <summary>
        /// Ceiling division with a minimum of one page: 33 entries give 3 pages and 0 entries give
        /// 1.
        /// </summary>
        private int PageCount(int tab)
        {
            int count = Filtered(tab).Count;
            return Math.Max(1, (count + PerPage - 1) / PerPage);
        }

        /// <summary>
        /// Moves by delta and clamps, so the ±10 buttons stop at the ends: page index 2 of 5 pages
        /// plus 10 becomes index 4.
        /// </summary>
        private void ChangePage(int delta)
        {
            if (_categoryPicker)
            {
                int tab = Math.Min(_tab, 1);
                int pages = Math.Max(1, (FilteredCategories(tab).Count + PerPage - 1) / PerPage);
                _categoryPage = Mathf.Clamp(_categoryPage + delta, 0, pages - 1);
                RefreshAll();
                return;
            }
            _page[_tab] = Mathf.Clamp(_page[_tab] + delta, 0, PageCount(_tab) - 1);
            RefreshAll();
        }

        /// <summary>
        /// Leaving a tab drops every overlay and sub-page, so each tab opens on its main view.
        /// </summary>
        private void SetTab(int tab)
        {
            _tab = tab;
            _loadoutConfirmSlot = -1;
            _keyboard = false;
            _categoryPicker = false;
            _typingCategory = false;
            _editingCustom = false;
            _creatingCategory = false;
            _creditsPage = false;
            _hotkeysPage = false;
            RefreshAll();
        }

        /// <summary>
        /// A new query returns to the first page, since the old page number may no longer exist.
        /// </summary>
        private void SetQuery(string q)
        {
            int tab = Math.Min(_tab, 1);
            _query[tab] = q;
            _page[tab] = 0;
            RefreshAll();
        }

        /// <summary>
        /// In category typing the key goes to the category query and the category page resets;
        /// otherwise it extends the item query through SetQuery.
        /// </summary>
        private void TypeKey(string key)
        {
            int tab = Math.Min(_tab, 1);
            if (_typingCategory)
            {
                if (_categoryQuery[tab].Length < MaxQueryLength)
                {
                    _categoryQuery[tab] += key;
                }
                _categoryPage = 0;
                RefreshAll();
                return;
            }
            if (_query[tab].Length >= MaxQueryLength) return;
            SetQuery(_query[tab] + key);
        }

        private void Backspace()
        {
            int tab = Math.Min(_tab, 1);
            if (_typingCategory)
            {
                string category = _categoryQuery[tab];
                if (category.Length > 0)
                    _categoryQuery[tab] = category.Substring(0, category.Length - 1);
                _categoryPage = 0;
                RefreshAll();
                return;
            }
            string q = _query[tab];
            if (q.Length > 0) SetQuery(q.Substring(0, q.Length - 1));
        }

        /// <summary>
        /// Clears the category text while typing a category or while the picker shows; otherwise
        /// clears the item search.
        /// </summary>
        private void ClearText()
        {
            if (_typingCategory)
            {
                _categoryQuery[Math.Min(_tab, 1)] = "";
                _categoryPage = 0;
                RefreshAll();
                return;
            }
            if (_categoryPicker)
            {
                _categoryQuery[Math.Min(_tab, 1)] = "";
                _categoryPage = 0;
                RefreshAll();
                return;
            }
            SetQuery("");
        }

        /// <summary>
        /// When naming a category, an empty name returns to the picker. CreateCustomCategory
        /// returns the name to select, or null, which also returns to the picker; on success the
        /// new category opens in add-items mode.
        /// </summary>
        private void KeyboardDone()
        {
            if (_creatingCategory)
            {
                int tab = Math.Min(_tab, 1);
                string category = _categoryQuery[tab].Trim();
                string exact = category.Length > 0
                    ? Prefs.CreateCustomCategory(tab, category) : null;
                _creatingCategory = false;
                _typingCategory = false;
                _keyboard = false;
                if (exact != null)
                {
                    _category[tab] = exact;
                    _page[tab] = 0;
                    _editingCustom = true;
                    SortMode[tab] = 0;
                    _categoryPicker = false;
                }
                else
                {
                    _categoryPicker = true;
                }
                _filteredVersion[tab] = -1;
                RefreshAll();
                return;
            }
            _typingCategory = false;
            _keyboard = false;
            RefreshAll();
        }

        private void ToggleCaps()
        {
            _caps = !_caps;
            RefreshAll();
        }

        /// <summary>
        /// Reads _page[_tab] directly; the item slots exist only on tabs 0 and 1. The pick is
        /// recorded as recent first and the cache marked stale so recents order updates.
        /// </summary>
        private void PickSlot(int slot)
        {
            List<CatalogEntry> list = Filtered(_tab);
            int index = _page[_tab] * PerPage + slot;
            if (index >= list.Count) return;
            CatalogEntry pick = list[index];
            Prefs.RecordRecent(_tab, pick.Barcode);
            _filteredVersion[_tab] = -1;                 // Recents order just changed
            Melon<Main>.Logger.Msg("[debug] " + (_tab == 0 ? "avatar" : "spawn")
                            + " picked: " + pick.Title + " (" + pick.Barcode + ")");
            if (_tab == 0)
                Actions.SwapAvatar(pick.Barcode);
            else
                SpawnSelected(pick.Barcode);
        }

        /// <summary>
        /// Inside a custom category the star toggles membership in it; elsewhere it toggles the
        /// favourite flag.
        /// </summary>
        private void ToggleFavoriteSlot(int slot)
        {
            int tab = Math.Min(_tab, 1);
            List<CatalogEntry> list = Filtered(tab);
            int index = _page[tab] * PerPage + slot;
            if (index < 0 || index >= list.Count) return;
            string category = _category[tab];
            if (Prefs.IsCustomCategory(category))
                Prefs.ToggleCustomCategory(tab, category, list[index].Barcode);
            else
                Prefs.ToggleFavorite(tab, list[index].Barcode);
            _filteredVersion[tab] = -1;
            RefreshAll();
        }

        /// <summary>
        /// Prefs.SpawnMode 1 is in hand, 2 is at the aim point, and any other value spawns in
        /// front.
        /// </summary>
        private void SpawnSelected(string barcode)
        {
            Melon<Main>.Logger.Msg("[debug] spawn mode: " + SpawnModeLabel(Prefs.SpawnMode));
            if (Prefs.SpawnMode == 1) SpawnInHand(barcode);
            else if (Prefs.SpawnMode == 2) SpawnAtAim(barcode);
            else SpawnInFrontOfPlayer(barcode);
        }

        /// <summary>
        /// Tries the preferred hand, then the other one; if both hold something the item spawns in
        /// front. The item appears a palm-forward offset from the palm, and the spawn callback
        /// attaches it to the chosen hand.
        /// </summary>
        private void SpawnInHand(string barcode)
        {
            RigManager rig = Player.RigManager;
            if (rig == null || rig.physicsRig == null) { SpawnInFrontOfPlayer(barcode); return; }
            bool spawnLeft = Prefs.LeftHanded;
            Hand preferred = HandFor(rig, spawnLeft);
            if (!HandCanHold(preferred))
            {
                spawnLeft = !spawnLeft;
                preferred = HandFor(rig, spawnLeft);
            }
            if (!HandCanHold(preferred))
            {
                Melon<Main>.Logger.Msg("Spawn in hand: both hands are full; spawning in front instead.");
                SpawnInFrontOfPlayer(barcode);
                return;
            }
            Transform palm = HandPalm(preferred);
            if (palm == null) { SpawnInFrontOfPlayer(barcode); return; }
            float scale = Mathf.Max(0.01f, BodyScale.Factor);
            // The offset scales with the body factor, floored at 0.01.
            Vector3 position = palm.position + palm.forward * (Settings.SpawnInHandOffset * scale);
            Quaternion rotation = Quaternion.LookRotation(palm.forward, palm.up);
            bool useLeft = spawnLeft;
            Actions.Spawn(barcode, position, rotation, null, spawned =>
            {
                Actions.PutInHand(spawned, rig, useLeft);
            });
        }

        /// <summary>
        /// Places the item on the first surface found along the palm, hand, then head ray, lifted
        /// off it along the normal; with no surface in range it goes a fixed distance ahead of the
        /// head.
        /// </summary>
        private void SpawnAtAim(string barcode)
        {
            // Fallback chain: palm ray -> hand ray -> head/gaze ray -> in-front.
            RigManager rig = Player.RigManager;
            if (rig == null || rig.physicsRig == null) { SpawnInFrontOfPlayer(barcode); return; }
            Hand hand = HandFor(rig, Prefs.LeftHanded);
            Transform palm = HandPalm(hand);
            Transform head = rig.physicsRig.m_head;
            // Player.Head is tried when the rig has no head; any exception leaves head null.
            if (head == null) { try { head = Player.Head; } catch { } }
            float scale = Mathf.Max(0.01f, BodyScale.Factor);
            float range = Settings.SpawnRayRange * scale;
            RaycastHit hit;
            Vector3 origin;
            Vector3 direction;
            string source;
            if (TryAimSpawn(rig, hand, palm, head, range, scale, true,
                            out hit, out origin, out direction, out source))
            {
                Vector3 normal = hit.normal;
                // A zero normal is replaced by the reversed ray, and the normal is flipped if it
                // faces away from the ray's origin, so the item sits on the side the player aimed
                // from.
                if (normal.sqrMagnitude < 0.001f) normal = -direction;
                normal.Normalize();
                if (Vector3.Dot(normal, -direction) < 0f) normal = -normal;
                Vector3 pos = hit.point + normal * (Settings.SpawnSurfaceOffset * scale);
                // The item's forward is the reversed ray projected onto the surface, so it faces
                // back toward the player along the surface; world forward is tried when the ray is
                // perpendicular to the surface.
                Vector3 forward = Vector3.ProjectOnPlane(-direction, normal);
                if (forward.sqrMagnitude < 0.001f)
                    forward = Vector3.ProjectOnPlane(Vector3.forward, normal);
                if (forward.sqrMagnitude < 0.001f) forward = Vector3.forward;
                Quaternion rot = Quaternion.LookRotation(forward.normalized, normal);
                Melon<Main>.Logger.Msg("[debug] AIM spawn surface: " + hit.collider.name
                                + " at " + hit.distance.ToString("F2") + " m via " + source + ".");
                Actions.Spawn(barcode, pos, rot);
            }
            else
            {
                // No surface in range: spawn in front rather than floating in space.
                Vector3 anchor = head != null ? head.position
                    : palm != null ? palm.position : _root.transform.position;
                Vector3 dir = head != null ? head.forward : _root.transform.forward;
                if (dir.sqrMagnitude < 0.001f) dir = _root.transform.forward;
                dir.Normalize();
                Vector3 pos = anchor + dir * (Settings.SpawnRayFallbackDistance * scale);
                Melon<Main>.Logger.Msg("[debug] AIM spawn found no surface within " + range.ToString("F1") + " m; spawning in front instead.");
                Actions.Spawn(barcode, pos, Quaternion.LookRotation(dir, Vector3.up));
            }
        }

        /// <summary>
        /// Runs only in AIM mode on a spawn view, and hides the guide otherwise. It recasts at
        /// SpawnPointerUpdateInterval, or SpawnPointerMissRetryInterval after a miss, and without
        /// the allocating RaycastAll stage.
        /// </summary>
        private void UpdateSpawnPointer(RigManager rig)
        {
            if (Prefs.SpawnMode != 2 || !IsSpawnAimView() || rig == null
                || rig.physicsRig == null)
            {
                SetSpawnPointerVisible(false);
                _nextSpawnPointerUpdate = 0f;
                return;
            }
            if (Time.time < _nextSpawnPointerUpdate) return;
            _nextSpawnPointerUpdate = Time.time + Settings.SpawnPointerUpdateInterval;
            Hand hand = HandFor(rig, Prefs.LeftHanded);
            Transform palm = HandPalm(hand);
            Transform head = rig.physicsRig.m_head;
            if (head == null) { try { head = Player.Head; } catch { } }
            float scale = Mathf.Max(0.01f, BodyScale.Factor);
            RaycastHit hit;
            Vector3 origin;
            Vector3 direction;
            string source;
            if (!TryAimSpawn(rig, hand, palm, head, Settings.SpawnRayRange * scale, scale, false,
                             out hit, out origin, out direction, out source))
            {
                SetSpawnPointerVisible(false);
                _nextSpawnPointerUpdate = Time.time + Settings.SpawnPointerMissRetryInterval;
                return;
            }
            EnsureSpawnPointer();
            // If neither shader was found the guide was not created, so nothing is drawn.
            if (_spawnPointerLine == null) return;
            Vector3 normal = hit.normal;
            if (normal.sqrMagnitude < 0.001f) normal = -direction;
            normal.Normalize();
            if (Vector3.Dot(normal, -direction) < 0f) normal = -normal;
            // The line starts at the palm when there is one, otherwise at whichever origin
            // produced the hit.
            Vector3 lineOrigin = palm != null ? palm.position : origin;
            _spawnPointerLine.SetPosition(0, lineOrigin);
            // The line end (0.004) and dot (0.010) are lifted off the surface along the oriented
            // normal.
            _spawnPointerLine.SetPosition(1, hit.point + normal * 0.004f);
            _spawnPointerLine.enabled = true;
            if (_spawnPointerDot != null)
            {
                _spawnPointerDot.SetActive(true);
                _spawnPointerDot.transform.position = hit.point + normal * 0.010f;
            }
        }

        /// <summary>
        /// Pinned spawner panels count everywhere but settings; the tabbed panel only on tab 1. The
        /// keyboard and category picker hide the guide.
        /// </summary>
        private bool IsSpawnAimView()
        {
            if (_keyboard || _categoryPicker) return false;
            if (_fixedTab == 1) return _tab != 3;
            return _fixedTab < 0 && _tab == 1;        // tabbed spawn tab
        }

        /// <summary>
        /// Sprites/Default is preferred and Unlit/Color is the fallback. The line tapers from 0.006
        /// to 0.0025 wide and fades to alpha 0.35 at the far end. It is created disabled and
        /// enabled on the first hit.
        /// </summary>
        private void EnsureSpawnPointer()
        {
            if (_spawnPointerLine == null)
            {
                Shader shader = Shader.Find("Sprites/Default");
                if (shader == null) shader = Shader.Find("Unlit/Color");
                if (shader == null) return;
                _spawnPointerLineMat = new Material(shader);
                _spawnPointerLineMat.color = SpawnPointerColor;
                GameObject go = new GameObject("AlphaClip_SpawnPointer");
                _spawnPointerLine = go.AddComponent<LineRenderer>();
                _spawnPointerLine.useWorldSpace = true;
                _spawnPointerLine.positionCount = 2;
                _spawnPointerLine.startWidth = 0.006f;
                _spawnPointerLine.endWidth = 0.0025f;
                _spawnPointerLine.startColor = SpawnPointerColor;
                _spawnPointerLine.endColor = new Color(SpawnPointerColor.r, SpawnPointerColor.g,
                                                       SpawnPointerColor.b, 0.35f);
                _spawnPointerLine.sharedMaterial = _spawnPointerLineMat;
                _spawnPointerLine.numCapVertices = 4;
                _spawnPointerLine.numCornerVertices = 4;
                _spawnPointerLine.enabled = false;
            }
            if (_spawnPointerDot == null)
            {
                _spawnPointerDot = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                _spawnPointerDot.name = "AlphaClip_SpawnPointerDot";
                StripCollider(_spawnPointerDot);
                _spawnPointerDotMat = MenuShaders.Make(MenuShaders.Solid, SpawnPointerColor, 3020);
                Renderer dot = _spawnPointerDot.GetComponent<Renderer>();
                if (_spawnPointerDotMat != null) dot.sharedMaterial = _spawnPointerDotMat;
                dot.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                dot.receiveShadows = false;
                _spawnPointerDot.transform.localScale = Vector3.one * 0.014f;
                _spawnPointerDot.SetActive(false);
            }
        }

        private void SetSpawnPointerVisible(bool visible)
        {
            if (_spawnPointerLine != null) _spawnPointerLine.enabled = visible;
            if (_spawnPointerDot != null && _spawnPointerDot.activeSelf != visible)
                _spawnPointerDot.SetActive(visible);
        }

        /// <summary>
        /// Destroys the guide objects and both of its materials, then clears the references so
        /// EnsureSpawnPointer recreates them.
        /// </summary>
        private void DestroySpawnPointer()
        {
            if (_spawnPointerLine != null) GameObject.Destroy(_spawnPointerLine.gameObject);
            if (_spawnPointerDot != null) GameObject.Destroy(_spawnPointerDot);
            if (_spawnPointerLineMat != null) GameObject.Destroy(_spawnPointerLineMat);
            if (_spawnPointerDotMat != null) GameObject.Destroy(_spawnPointerDotMat);
            _spawnPointerLine = null;
            _spawnPointerDot = null;
            _spawnPointerLineMat = null;
            _spawnPointerDotMat = null;
            _nextSpawnPointerUpdate = 0f;
        }

        /// <summary>
        /// Tries palm, hand, then head rays in that order and reports which one hit as "palm",
        /// "hand" or "gaze". The object held in the hand is passed on so its own colliders cannot
        /// be the target.
        /// </summary>
        private bool TryAimSpawn(RigManager rig, Hand hand, Transform palm, Transform head,
                                 float range, float scale, bool allowAllocating,
                                 out RaycastHit hit, out Vector3 origin, out Vector3 direction,
                                 out string source)
        {
            hit = new RaycastHit();
            origin = Vector3.zero;
            direction = Vector3.zero;
            source = "";
            GameObject held = null;
            // The held object is read inside try, so a failed read leaves it null.
            try { if (hand != null) held = hand.m_CurrentAttachedGO; } catch { }
            if (palm != null && TryCastSpawn(rig, held, palm.position, palm.forward, range,
                                             scale, allowAllocating, out hit, out direction))
            {
                origin = palm.position;
                source = "palm";
                return true;
            }
            Transform handTransform = null;
            try { if (hand != null) handTransform = hand.transform; } catch { }
            if (handTransform != null && TryCastSpawn(rig, held, handTransform.position,
                    handTransform.forward, range, scale, allowAllocating, out hit, out direction))
            {
                origin = handTransform.position;
                source = "hand";
                return true;
            }
            if (head != null && TryCastSpawn(rig, held, head.position, head.forward, range,
                                             scale, allowAllocating, out hit, out direction))
            {
                origin = head.position;
                source = "gaze";
                return true;
            }
            return false;
        }

        /// <summary>
        /// The stages are: reused-buffer ray, allocating RaycastAll when allowed, single nearest
        /// ray, sphere casts with a radius scaled by body size, then per-scene physics rays. Each
        /// stage skips rig, panel and held colliders, and the first stage with a usable hit wins.
        /// </summary>
        private bool TryCastSpawn(RigManager rig, GameObject held, Vector3 origin, Vector3 direction,
                                  float range, float scale, bool allowAllocating,
                                  out RaycastHit hit, out Vector3 castDirection)
        {
            hit = new RaycastHit();
            castDirection = direction;
            // A direction shorter than about 0.03 cannot be cast, so it fails at once.
            if (direction.sqrMagnitude < 0.001f) return false;
            direction.Normalize();
            castDirection = direction;
            // Reused buffer first; trigger hits are ignored, menu and held-object colliders are skipped.
            int count = Physics.RaycastNonAlloc(origin, direction, _spawnHits, range, ~0,
                                                QueryTriggerInteraction.Ignore);
            if (SelectSpawnHit(rig, held, _spawnHits, count, ref hit)) return true;
            if (allowAllocating)
            {
                RaycastHit[] rayHits = Physics.RaycastAll(origin, direction, range, ~0,
                                                          QueryTriggerInteraction.Ignore);
                if (SelectSpawnHit(rig, held, rayHits, rayHits != null ? rayHits.Length : 0,
                                   ref hit)) return true;
            }
            RaycastHit nearestHit;
            // The single Raycast returns only the nearest collider, so an excluded one there makes
            // this stage fail.
            if (Physics.Raycast(origin, direction, out nearestHit, range, ~0,
                                QueryTriggerInteraction.Ignore) && IsSpawnHit(rig, held, nearestHit))
            {
                hit = nearestHit;
                return true;
            }
            // E.g. a SpawnAimRadius of 0.05 at body factor 0.1 would give 0.005, raised to the
            // 0.01 floor.
            float radius = Mathf.Max(0.01f, Settings.SpawnAimRadius * scale);
            count = Physics.SphereCastNonAlloc(origin, radius, direction, _spawnHits, range, ~0,
                                               QueryTriggerInteraction.Ignore);
            if (SelectSpawnHit(rig, held, _spawnHits, count, ref hit)) return true;
            RaycastHit sphereHit;
            if (Physics.SphereCast(origin, radius, direction, out sphereHit, range, ~0,
                                   QueryTriggerInteraction.Ignore)
                && IsSpawnHit(rig, held, sphereHit))
            {
                hit = sphereHit;
                return true;
            }

            // Query the rig's scene, then every other loaded scene, through their own physics scenes.
            if (rig != null && rig.gameObject != null)
            {
                var currentScene = rig.gameObject.scene;
                if (TryCastSpawnScene(currentScene, rig, held, origin, direction, range, ref hit))
                    return true;
                int sceneCount = SceneManager.sceneCount;
                for (int i = 0; i < sceneCount; i++)
                {
                    var scene = SceneManager.GetSceneAt(i);
                    if (scene == currentScene) continue;
                    if (TryCastSpawnScene(scene, rig, held, origin, direction, range, ref hit))
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Invalid or unloaded scenes fail, and so does one whose physics scene throws or is
        /// invalid.
        /// </summary>
        private bool TryCastSpawnScene(UnityEngine.SceneManagement.Scene scene, RigManager rig, GameObject held,
                                       Vector3 origin, Vector3 direction, float range,
                                       ref RaycastHit hit)
        {
            if (!scene.IsValid() || !scene.isLoaded) return false;
            PhysicsScene physics;
            try { physics = scene.GetPhysicsScene(); }
            catch { return false; }
            if (!physics.IsValid()) return false;
            int count = physics.Raycast(origin, direction, _spawnHits, range, ~0,
                                        QueryTriggerInteraction.Ignore);
            return SelectSpawnHit(rig, held, _spawnHits, count, ref hit);
        }

        private bool SelectSpawnHit(RigManager rig, GameObject held, RaycastHit[] hits, int count,
                                    ref RaycastHit best)
        {
            if (hits == null || count <= 0) return false;
            // Guards against a count larger than the array supplied.
            count = Mathf.Min(count, hits.Length);
            bool found = false;
            float nearest = float.MaxValue;
            for (int i = 0; i < count; i++)
            {
                RaycastHit candidate = hits[i];
                // Keeps the nearest hit that is not excluded. best is written only when something
                // qualifies, so on failure the caller's previous value is left as it was. A sphere
                // that starts inside a collider reports it at distance 0 with a zero point; skipped.
                if (candidate.collider == null || candidate.distance <= 0f
                    || candidate.distance >= nearest || !IsSpawnHit(rig, held, candidate)) continue;
                best = candidate;
                nearest = candidate.distance;
                found = true;
            }
            return found;
        }

        /// <summary>
        /// Rejects hits on the player rig, this panel, or the held object, including any of their
        /// children.
        /// </summary>
        private bool IsSpawnHit(RigManager rig, GameObject held, RaycastHit hit)
        {
            Collider collider = hit.collider;
            if (collider == null) return false;
            if (rig != null && collider.transform.IsChildOf(rig.transform)) return false;
            if (_root != null && collider.transform.IsChildOf(_root.transform)) return false;
            if (held != null && collider.transform.IsChildOf(held.transform)) return false;
            return true;
        }

        private static Hand HandFor(RigManager rig, bool left)
        {
            if (rig == null || rig.physicsRig == null) return null;
            return left ? rig.physicsRig.leftHand : rig.physicsRig.rightHand;
        }

        // Palm transform; fallback to the hand transform itself.
        private static Transform HandPalm(Hand hand)
        {
            if (hand == null) return null;
            try { if (hand.palmPositionTransform != null) return hand.palmPositionTransform; } catch { }
            try { return hand.transform; } catch { return null; }
        }

        /// <summary>
        /// Any exception is treated as a full hand, so spawning falls back to the other hand or to
        /// the front.
        /// </summary>
        private static bool HandCanHold(Hand hand)
        {
            if (hand == null) return false;
            try { return !hand.HasAttachedObject(); }
            catch { return false; }
        }

        private static string SpawnModeLabel(int mode)
        {
            if (mode == 1) return "Spawn: HAND";
            if (mode == 2) return "Spawn: AIM";
            return "Spawn: FRONT";
        }

        /// <summary>
        /// The new mode is saved to Prefs at once, so it persists.
        /// </summary>
        private void CycleSpawnMode()
        {
            Prefs.SpawnMode = (Prefs.SpawnMode + 1) % 3;
            Prefs.Save();
            Melon<Main>.Logger.Msg("Spawn mode: " + SpawnModeLabel(Prefs.SpawnMode));
            RefreshAll();
        }

        /// <summary>
        /// E.g. with body factor 1.5 the item appears 1.35 ahead of the head along its flattened
        /// forward and 0.3 below it, facing the same way.
        /// </summary>
        private void SpawnInFrontOfPlayer(string barcode)
        {
            RigManager rig = Player.RigManager;
            Transform head = rig != null && rig.physicsRig != null ? rig.physicsRig.m_head : null;
            Vector3 dir = head != null ? head.forward : _root.transform.forward;
            Vector3 anchor = head != null ? head.position : _root.transform.position;
            dir.y = 0f;
            if (dir.sqrMagnitude < 0.001f) dir = _root.transform.forward;
            dir.Normalize();
            Vector3 pos = anchor + dir * (0.9f * BodyScale.Factor) + Vector3.up * (-0.2f * BodyScale.Factor);
            Actions.Spawn(barcode, pos, Quaternion.LookRotation(dir, Vector3.up));
        }

        // Tab/page swaps rebuild only the button labels and visibility — the tiles are stable objects.
        private void RefreshAll()
        {
            // Taking the snapshot first keeps Tick's comparison false until one of these values
            // changes again.
            _shownVersion = Catalog.Version;
            _shownScanning = Catalog.Scanning;
            _shownLeftHanded = Prefs.LeftHanded;
            _shownSpawnGunStick = Prefs.SpawnGunThumbstickScroll;
            _shownCustomVersion = Prefs.CustomCategoryVersion;
            _shownTheme = Theme.Version;
            // Repaint every theme-colored surface from the current scheme.
            foreach (Material m in _frameOuter) MenuShaders.SetColor(m, MenuColor(Theme.Accent));
            foreach (Material m in _frameInner) MenuShaders.SetColor(m, BgColor);
            foreach (Material m in _frameContent) MenuShaders.SetColor(m, CardColor);
            foreach (Material m in _themeAccents) MenuShaders.SetColor(m, MenuColor(Theme.Accent));
            foreach (Material m in _sectionRules) MenuShaders.SetColor(m, MenuColor(Theme.Shade(0.42f)));
            foreach (MenuButton b in _buttons)
            {
                // Only the Nav, Key and Search roles follow the theme here; Tab buttons are
                // recoloured through _tabButtons below, and Fixed ones keep their colour.
                if (b.Role == ButtonRole.Nav) b.Normal = NavColor;
                else if (b.Role == ButtonRole.Key) b.Normal = KeyColor;
                else if (b.Role == ButtonRole.Search) b.Normal = SearchColor;
                else continue;                     // fixed colors stay
                Paint(b);
            }

            int tab = Math.Min(_tab, 1);
            List<CatalogEntry> filtered = Filtered(tab);
            int pages = PageCount(tab);
            // Clamped after filtering so a shrunk list cannot leave the view past its last page.
            _page[tab] = Mathf.Clamp(_page[tab], 0, pages - 1);

            for (int i = 0; i < 3; i++)
            {
                MenuButton b = _tabButtons[i];
                if (b == null) continue;
                b.Normal = i == _tab ? AccentColor : TabOff;
                Paint(b);
            }
            if (_searchBar != null && _searchBar.Text != null)
            {
                string query = _query[tab];
                // Label precedence: new-category name, category finder, item search while typing,
                // picker prompt, then the resting search label.
                if (_keyboard && _creatingCategory) _searchBar.Text.Text = "New category: " + _categoryQuery[tab] + "|";
                else if (_keyboard && _typingCategory) _searchBar.Text.Text = "Find category: " + _categoryQuery[tab] + "|";
                else if (_keyboard) _searchBar.Text.Text = "Search: " + query + "|";
                else if (_categoryPicker)
                    _searchBar.Text.Text = _categoryQuery[tab].Length == 0 ? "Find a category..."
                                                                  : "Find: " + _categoryQuery[tab];
                else _searchBar.Text.Text = query.Length == 0 ? "Search items..." : "Search: " + query;
            }
            if (_categoryButton != null && _categoryButton.Text != null)
            {
                string category = _category[tab];
                _categoryButton.Text.Text = _categoryPicker ? "BACK TO ITEMS"
                                               : string.IsNullOrEmpty(category) ? "CAT: ALL" : "CAT: " + category;
            }
            if (_sortingButton != null && _sortingButton.Text != null)
                _sortingButton.Text.Text = SortLabel(tab);
            if (_settingsTitle != null)
                _settingsTitle.Text = _creditsPage ? "CREDITS" : _hotkeysPage ? "HOTKEYS" : "SETTINGS";
            if (_creditsButton != null && _creditsButton.Text != null)
                _creditsButton.Text.Text = _creditsPage ? "SETTINGS" : "CREDITS";
            if (_hotkeysButton != null && _hotkeysButton.Text != null)
                _hotkeysButton.Text.Text = _hotkeysPage ? "SETTINGS" : "HOTKEYS";
            if (_avatarKeyButton != null && _avatarKeyButton.Text != null)
                _avatarKeyButton.Text.Text = QuickActions.BindingName(Prefs.QuickAvatarBinding);
            if (_spawnKeyButton != null && _spawnKeyButton.Text != null)
                _spawnKeyButton.Text.Text = QuickActions.BindingName(Prefs.QuickSpawnBinding);
            if (_avatarSavedText != null) _avatarSavedText.Text = QuickActions.AvatarSummary;
            if (_spawnSavedText != null) _spawnSavedText.Text = QuickActions.SpawnSummary;
            if (_avatarToggleButton != null && _avatarToggleButton.Text != null)
            {
                _avatarToggleButton.Text.Text = Prefs.QuickAvatarEnabled ? "AVATAR: ON" : "AVATAR: OFF";
                _avatarToggleButton.Normal = Prefs.QuickAvatarEnabled ? AbilityOn : AbilityOff;
                Paint(_avatarToggleButton);
            }
            if (_spawnToggleButton != null && _spawnToggleButton.Text != null)
            {
                _spawnToggleButton.Text.Text = Prefs.QuickSpawnEnabled ? "ITEM: ON" : "ITEM: OFF";
                _spawnToggleButton.Normal = Prefs.QuickSpawnEnabled ? AbilityOn : AbilityOff;
                Paint(_spawnToggleButton);
            }
            if (_quickConflictText != null) _quickConflictText.Text = QuickActions.ConflictSummary;
            if (_pageText != null)
            {
                // The suffix shows only during a scan.
                string scanning = Catalog.Scanning ? "  -  reading..." : "";
                if (_categoryPicker)
                {
                    List<string> categories = FilteredCategories(tab);
                    int categoryPages = Math.Max(1, (categories.Count + PerPage - 1) / PerPage);
                    _categoryPage = Mathf.Clamp(_categoryPage, 0, categoryPages - 1);
                    _pageText.Text = "Categories " + (_categoryPage + 1) + "/" + categoryPages
                                     + "  -  " + categories.Count + " found";
                }
                else if (_editingCustom)
                _pageText.Text = "ADD ITEMS  -  Page " + (_page[tab] + 1)
                                 + "/" + pages + "  -  " + filtered.Count + " found" + scanning;
                else _pageText.Text = "Page " + (_page[tab] + 1) + "/" + pages
                                      + "  -  " + filtered.Count + " found" + scanning;
            }

            Color tileColor = tab == 0 ? AvatarColor : SpawnColor;
            for (int slot = 0; slot < PerPage; slot++)
            {
                MenuButton b = _slots[slot];
                int index = _page[tab] * PerPage + slot;
                // E.g. page 1 with 20 results: slots 0 to 3 map to entries 16 to 19 and stay
                // active, and slots 4 to 15 turn empty and inactive.
                bool active = index < filtered.Count;
                if (b != null && active)
                {
                    b.Active = true;
                    b.Normal = tileColor;
                    if (b.Text != null) b.Text.Text = filtered[index].Title;
                }
                else if (b != null)
                {
                    b.Active = false;
                    b.Normal = EmptyColor;
                    if (b.Text != null) b.Text.Text = "";
                }
                if (b != null) Paint(b);
                MenuButton star = _favoriteSlots[slot];
                if (star != null)
                {
                    bool customCategory = Prefs.IsCustomCategory(_category[tab]);
                    // In a custom category the star shows membership; otherwise it shows the
                    // favourite flag, and it is cleared on empty slots.
                    bool favorite = active && (customCategory
                        ? Prefs.IsInCustomCategory(tab, _category[tab], filtered[index].Barcode)
                        : Prefs.IsFavorite(tab, filtered[index].Barcode));
                    star.Active = active;
                    star.Normal = favorite ? new Color(0.56f, 0.42f, 0.11f, 1f)
                                          : new Color(0.12f, 0.15f, 0.18f, 1f);
                    if (star.Text != null) star.Text.Text = active ? (favorite ? "★" : "☆") : "";
                    Paint(star);
                }
            }

            // Outside the picker this is null, which makes every category slot inactive.
            List<string> currentCategories = _categoryPicker ? FilteredCategories(tab) : null;
            for (int slot = 0; slot < PerPage; slot++)
            {
                MenuButton b = _categorySlots[slot];
                if (b == null) continue;
                int index = _categoryPage * PerPage + slot;
                bool active = currentCategories != null && index < currentCategories.Count;
                b.Active = active;
                // Index 0, "ALL CATEGORIES", keeps NavColor; real categories get the teal tile.
                b.Normal = active && index > 0 ? new Color(0.10f, 0.24f, 0.29f, 1f) : NavColor;
                if (b.Text != null)
                    b.Text.Text = active ? (index == 0 ? "ALL CATEGORIES" : currentCategories[index]) : "";
                Paint(b);
            }
            for (int i = 0; i < _swatches.Length; i++)
            {
                MenuButton swatch = _swatches[i];
                if (swatch != null && swatch.Text != null)
                    swatch.Text.Text = i == Theme.Index ? "[" + Theme.Names[i] + "]" : Theme.Names[i];
            }
            if (_layoutButton != null && _layoutButton.Text != null)
                _layoutButton.Text.Text = Prefs.ThreeMenus ? "Layout: THREE" : "Layout: ONE";
            if (_handedButton != null && _handedButton.Text != null)
                _handedButton.Text.Text = Prefs.LeftHanded ? "Hands: LEFT" : "Hands: RIGHT";
            if (_quickMenuButton != null && _quickMenuButton.Text != null)
            {
                _quickMenuButton.Text.Text = Prefs.QuickMenuEnabled ? "WRIST MENU: ON" : "WRIST MENU: OFF";
                _quickMenuButton.Normal = Prefs.QuickMenuEnabled
                    ? (Theme.IsVelrinex ? VelrinexAbilityOn : AbilityOn)
                    : (Theme.IsVelrinex ? VelrinexAbilityOff : AbilityOff);
                Paint(_quickMenuButton);
            }
            if (_quickWristButton != null && _quickWristButton.Text != null)
                _quickWristButton.Text.Text = Prefs.QuickMenuLeft ? "SIDE: LEFT" : "SIDE: RIGHT";
            if (_tabletButton != null && _tabletButton.Text != null)
            {
                _tabletButton.Text.Text = Prefs.TabletEnabled ? "TABLET: ON" : "TABLET: OFF";
                _tabletButton.Normal = Prefs.TabletEnabled
                    ? (Theme.IsVelrinex ? VelrinexAbilityOn : AbilityOn)
                    : (Theme.IsVelrinex ? VelrinexAbilityOff : AbilityOff);
                Paint(_tabletButton);
            }
            if (_privacyButton != null && _privacyButton.Text != null)
                _privacyButton.Text.Text = Prefs.ShowModTags ? "Mod tags: ON" : "Mod tags: OFF";
            if (_redactedButton != null && _redactedButton.Text != null)
                _redactedButton.Text.Text = Prefs.ShowRedacted ? "Redacted: ON" : "Redacted: OFF";
            if (_pointDeleteButton != null && _pointDeleteButton.Text != null)
                _pointDeleteButton.Text.Text = PointDeleteTool.Enabled ? "Delete: ON" : "Delete: OFF";
            if (_spawnModeButton != null && _spawnModeButton.Text != null)
            {
                _spawnModeButton.Text.Text = SpawnModeLabel(Prefs.SpawnMode);
                _spawnModeButton.Normal = Prefs.SpawnMode == 0 ? NavColor : SpawnColor;
                Paint(_spawnModeButton);
            }
            if (_panicButton != null && _panicButton.Text != null)
                _panicButton.Text.Text = Prefs.PanicButtonEnabled ? "Panic key: ON" : "Panic key: OFF";
            if (_spawnStickButton != null && _spawnStickButton.Text != null)
            {
                _spawnStickButton.Text.Text = Prefs.SpawnGunThumbstickScroll ? "Stick: ON" : "Stick: OFF";
                _spawnStickButton.Normal = Prefs.SpawnGunThumbstickScroll ? SpawnColor : NavColor;
                Paint(_spawnStickButton);
            }
            if (_followButton != null && _followButton.Text != null)
                _followButton.Text.Text = Prefs.MenuFollowInstant ? "Follow: INSTANT" : "Follow: SMOOTH";
            if (_skinButtons[0] != null && _skinButtons[0].Text != null)
                _skinButtons[0].Text.Text = Theme.SkinIndex == 0 ? "[QUALEZA]" : "QUALEZA";
            if (_skinButtons[1] != null && _skinButtons[1].Text != null)
                _skinButtons[1].Text.Text = Theme.SkinIndex == Theme.SoloDreadSkin ? "[SOLO DREAD]" : "SOLO DREAD";
            // The Velrinex button is tested through IsVelrinex and sets skin 3; the other two test
            // SkinIndex directly.
            if (_skinButtons[2] != null && _skinButtons[2].Text != null)
                _skinButtons[2].Text.Text = Theme.IsVelrinex ? "[VELRINEX]" : "VELRINEX";
            if (_rotationText != null) _rotationText.Text = _rotationOffsetDegrees.ToString("F0") + "°";
            if (_rescanButton != null && _rescanButton.Text != null)
            {
                if (_editingCustom) _rescanButton.Text.Text = "DONE";
                else if (Prefs.IsCustomCategory(_category[tab])) _rescanButton.Text.Text = "ADD ITEMS";
                else _rescanButton.Text.Text = (Catalog.Scanning || Catalog.Dirty)
                                               ? "Reading..." : "Rescan";
            }
            for (int i = 0; i < _letterKeys.Count; i++)
            {
                string c = _letterChars[i].ToString();
                if (_letterKeys[i].Text != null) _letterKeys[i].Text.Text = _caps ? c.ToUpper() : c;
            }
            if (_capsButton != null)
            {
                _capsButton.Normal = _caps ? AccentColor : NavColor;
                Paint(_capsButton);
            }
            if (_keepButton != null && _keepButton.Text != null)
                _keepButton.Text.Text = AvatarMemory.KeepOnRestart
                    ? "On restart: KEEP my avatar  (tap to change)"
                    : "On restart: back to ORIGINAL avatar  (tap to change)";

            // Text color: white normally, the skin's text color while that skin is active.
            Color textColor = Theme.IsVelrinex ? Theme.VelrinexText : Color.white;
            for (int i = 0; i < _texts.Count; i++) _texts[i].SetColor(textColor);

            if (_menuScaleText != null)
                _menuScaleText.Text = "UI SIZE: " + Mathf.RoundToInt(Prefs.MenuScaleFactor * 100f) + "%";

            // Abilities: a 4-wide grid of toggle buttons; unused slots are hidden.
            if (_abilityHeaderText != null)
            {
                int enabled = 0;
                for (int j = 0; j < Abilities.All.Count; j++) if (Abilities.All[j].Enabled) enabled++;
                _abilityHeaderText.Text = "ABILITIES  " + enabled + "/" + Abilities.All.Count + " ON";
            }
            for (int i = 0; i < _abilitySlots.Length; i++)
            {
                MenuButton b = _abilitySlots[i];
                if (b == null) continue;
                if (i < Abilities.All.Count)
                {
                    Ability ab = Abilities.All[i];
                    b.Active = true;
                    b.Normal = Theme.IsVelrinex
                        ? (ab.Enabled ? VelrinexAbilityOn : VelrinexAbilityOff)
                        : (ab.Enabled ? AbilityOn : AbilityOff);
                    if (b.Text != null) b.Text.Text = ab.Name;
                }
                else
                {
                    b.Active = false;
                    b.Normal = EmptyColor;
                    if (b.Text != null) b.Text.Text = "";
                }
                Paint(b);
            }

            // Loadouts: four slots; loading asks for an on-panel confirmation.
            for (int i = 0; i < _loadoutSlots.Length; i++)
            {
                MenuButton b = _loadoutSlots[i];
                if (b == null) continue;
                int count = Loadouts.Count(i);
                // E.g. slot index 1 holding five items shows "2:5", and an empty slot shows just
                // "2".
                if (b.Text != null) b.Text.Text = (i + 1) + (count > 0 ? ":" + count : "");
                b.Normal = i == Loadouts.SelectedSlot ? AbilityOn : NavColor;
                Paint(b);
            }
            // The slot number is range-checked, so only a real slot produces the confirm labels.
            bool confirming = _loadoutConfirmSlot >= 0 && _loadoutConfirmSlot < Loadouts.SlotCount;
            if (_loadoutTitle != null)
                _loadoutTitle.Text = confirming
                    ? "LOAD SLOT " + (_loadoutConfirmSlot + 1) + "?" : "LOADOUT";
            if (_loadoutSaveButton != null)
            {
                _loadoutSaveButton.Text.Text = confirming ? "CANCEL" : "SAVE";
                _loadoutSaveButton.Normal = NavColor;
                _loadoutSaveButton.Active = true;
            }
            if (_loadoutLoadButton != null)
            {
                _loadoutLoadButton.Text.Text = confirming ? "CONFIRM" : "LOAD";
                _loadoutLoadButton.Normal = confirming ? DespawnColor : NavColor;
                // LOAD can be pressed only while a confirm is pending or when the selected slot
                // holds items.
                _loadoutLoadButton.Active = confirming || Loadouts.Count(Loadouts.SelectedSlot) > 0;
            }

            // Final pass for buttons whose Normal was set above without a Paint call.
            for (int i = 0; i < _buttons.Count; i++) Paint(_buttons[i]);

            // Visibility runs last so the predicates read the flags as they are after this
            // refresh.
            ApplyVisibility();
        }

        /// <summary>
        /// Shows the new height at once and resumes polling 0.15 s later instead of 0.4 s.
        /// </summary>
        private void RefreshSizeText()
        {
            if (_sizeText != null) _sizeText.Text = Actions.HeightText();
            _nextSizeRefresh = Time.time + 0.15f;
        }

        /// <summary>
        /// Out-of-range indices are ignored, so a press on an unused slot does nothing.
        /// </summary>
        private void PickAbility(int index)
        {
            if (index < 0 || index >= Abilities.All.Count) return;
            Abilities.Toggle(Abilities.All[index], _rig);
            RefreshAll();
        }

        private readonly List<Visual> _visuals = new List<Visual>();

        /// <summary>
        /// A null predicate means always shown. GameObjects are toggled only on change. Hidden
        /// buttons lose hover and, through Visible, cannot be poked.
        /// </summary>
        private void ApplyVisibility()
        {
            for (int i = 0; i < _visuals.Count; i++)
            {
                Visual v = _visuals[i];
                if (v.Go == null) continue;
                bool show = v.Show == null || v.Show();
                if (v.Go.activeSelf != show) v.Go.SetActive(show);
            }
            for (int i = 0; i < _buttons.Count; i++)
            {
                MenuButton b = _buttons[i];
                b.Visible = b.Show == null || b.Show();
                if (!b.Visible) b.Hover = false;
            }
        }

        // ---------- construction ----------

        private void Build()
        {
            try
            {
                _root = new GameObject("BoneMenuRoot");
                GameObject.DontDestroyOnLoad(_root);
                _root.transform.localScale = Vector3.one * (_baseScale * Prefs.MenuScaleFactor);
                // -1 forces the first placement call to write the real scale.
                _appliedScale = -1f;

                // The predicates below read live fields each time ApplyVisibility runs, so one
                // built layout serves every tab and overlay.
                Func<bool> isSettings = () => _tab == 3 && !_keyboard;
                Func<bool> show = () => _tab < 2 || _keyboard;
                Func<bool> listView = () => !_keyboard && !_categoryPicker && _tab < 2;
                Func<bool> categoryView = () => !_keyboard && _categoryPicker && _tab < 2;
                Func<bool> keyView = () => _keyboard;
                Func<bool> spawnTab = () => !_keyboard && _tab == 1;
                Func<bool> toolsView = () => _tab == 2 && !_keyboard;

                // Frame: outer and inner border layers, skin backgrounds, then the content card.
                _frameOuter.Clear(); _frameInner.Clear(); _frameContent.Clear(); _themeAccents.Clear(); _sectionRules.Clear();
                // The outer border is 0.88 by 0.74 and the inner one 0.02 smaller each way,
                // leaving a 0.01 rim of the accent shade around the background.
                MakeRounded("FrameOuter", 0f, 0.010f, 0.88f, 0.74f, 0.06f, MenuColor(Theme.Shade(0.32f)), RowGutter, QFrameOuter, _frameOuter);
                MakeRounded("FrameInner", 0f, 0.010f, 0.86f, 0.72f, 0.05f, BgColor, 0.010f, QFrameInner, _frameInner);
                BuildVelrinexBackground();
                BuildQualezaBackground();
                MakeEvrilioGradient();
                MakeOrangeCreamGradient();
                MakeBubbleGumGradient();
                MakeLightYellowGradient();
                MakeRounded("ContentCard", 0f, -0.015f, 0.82f, 0.66f, 0.025f, CardColor, 0.006f, QFrameContent, _frameContent);
                // Accent tick and rule beside the header.
                MakeBox("HeaderAccent", -0.416f, 0.255f, 0.006f, 0.036f, 0.003f, Theme.Accent, 0.003f, QFrameContent, out Material headerAccent);
                _themeAccents.Add(headerAccent);
                MakeBox("HeaderRule", 0f, 0.224f, 0.78f, 0.003f, 0.003f, Theme.Shade(0.28f), 0.003f, QFrameContent, out Material headerRule);
                _themeAccents.Add(headerRule);

                // Header: title, clock, battery, then the tabs and close button.
                Func<bool> chestPanel = () => _fixedTab < 0 && _tab != 3;
                MakeLabelOnly("ALPHA CLIP", -0.300f, 0.255f, 0.17f, 0.050f, null);
                _clockText = MakeLabelOnly(DateTime.Now.ToString("h:mm tt"), 0f, 0.301f, 0.24f, 0.027f, null);
                _clockText.Go.name = "MenuClock";
                _batteryText = MakeLabelOnly(HeadsetBattery.Text, 0.232f, 0.301f, 0.16f, 0.027f, null);
                _batteryText.Go.name = "MenuBattery";

                // These widths sum to 0.525, plus three 0.012 gutters gives 0.561, so the left
                // edge is 0.375 - 0.561 = -0.186 and the first tab centres at -0.1135.
                float[] headerWidth = { 0.145f, 0.145f, 0.145f, 0.090f };
                float headerLeft = RowHalfWidth - RowWidth(headerWidth);
                // The tab buttons show only on the tabbed panel outside settings, and pass -1 for
                // the default cooldown.
                _tabButtons[0] = MakeButton("AVATARS", RowCenter(headerLeft, headerWidth, 0), 0.255f, headerWidth[0], 0.05f, TabOff, () => SetTab(0), chestPanel, -1f);
                _tabButtons[1] = MakeButton("SPAWN", RowCenter(headerLeft, headerWidth, 1), 0.255f, headerWidth[1], 0.05f, TabOff, () => SetTab(1), chestPanel, -1f);
                _tabButtons[2] = MakeButton("TOOLS", RowCenter(headerLeft, headerWidth, 2), 0.255f, headerWidth[2], 0.05f, TabOff, () => SetTab(2), chestPanel, -1f);
                // CLOSE is hidden in tablet mode.
                MakeButton("CLOSE", RowCenter(headerLeft, headerWidth, 3), 0.255f, headerWidth[3], 0.05f, CloseColor, () => CloseAll(),
                    () => !_tabletFollow, -1f);

                // Fixed panels show their own title; settings has its own title.
                string pinnedTitle = _fixedTab == 0 ? "AVATARS" : _fixedTab == 1 ? "SPAWNER"
                                 : _fixedTab == 2 ? "ABILITIES" : "";
                if (_fixedTab >= 0) MakeLabelOnly(pinnedTitle, 0.08f, 0.255f, 0.36f, 0.06f, () => _tab != 3);
                _settingsTitle = MakeLabelOnly("SETTINGS", 0.08f, 0.255f, 0.36f, 0.06f, () => _tab == 3);

                MakeLabelOnly("Hold trigger on title to move", -0.06f, -0.32f, 0.56f, 0.032f, () => _fixedTab >= 0 && _tab != 3);

                // Search / sort / category / sync row.
                _searchBar = MakeButton("Search...", -0.210f, 0.19f, 0.33f, 0.055f, SearchColor, () =>
                {
                    if (_creatingCategory) return;
                    if (_tab < 2)
                    {
                        _typingCategory = _categoryPicker;
                        _keyboard = true;
                        RefreshAll();
                    }
                }, show);
                _sortingButton = MakeButton("SORT: A-Z", 0.033f, 0.19f, 0.132f, 0.055f, NavColor, () => CycleSortMode(), () => _tab < 2 && !_keyboard && !_categoryPicker);
                _categoryButton = MakeButton("CATEGORIES", 0.19f, 0.19f, 0.156f, 0.055f, NavColor, () => OpenCategoryPicker(), () => _tab < 2 && !_keyboard);
                _rescanButton = MakeButton("SYNC", 0.327f, 0.19f, 0.096f, 0.055f, NavColor, () => ToolbarAction(), () => _tab < 2 && !_keyboard && !_categoryPicker);
                // Page controls apply to item pages and the category selector.
                MakeButton("-10", -0.340f, 0.125f, 0.070f, 0.050f, NavColor, () => ChangePage(-10), () => listView() || categoryView());
                MakeButton("<", -0.263f, 0.125f, 0.060f, 0.050f, NavColor, () => ChangePage(-1), () => listView() || categoryView());
                _pageText = MakeLabelOnly("Page 1/1", 0f, 0.125f, 0.400f, 0.05f, () => listView() || categoryView());
                MakeButton(">", 0.263f, 0.125f, 0.060f, 0.050f, NavColor, () => ChangePage(1), () => listView() || categoryView());
                MakeButton("+10", 0.340f, 0.125f, 0.070f, 0.050f, NavColor, () => ChangePage(10), () => listView() || categoryView());

                // 4x4 tile grid with a favorite star beside each tile.
                for (int row = 0; row < Rows; row++)
                {
                    for (int column = 0; column < Columns; column++)
                    {
                        // slot is declared inside the loop, so each lambda captures its own value
                        // rather than the last one.
                        int slot = row * Columns + column;
                        float ox = -0.285f + column * 0.19f;
                        float oy = 0.048f - row * 0.079f;
                        _slots[slot] = MakeButton("", ox - 0.019f, oy, 0.140f, 0.066f,
                            AvatarColor, () => PickSlot(slot), listView);
                        _favoriteSlots[slot] = MakeButton("☆", ox + 0.073f, oy, 0.032f, 0.066f,
                            NavColor, () => ToggleFavoriteSlot(slot), listView, 0.12f);
                    }
                }
                for (int row = 0; row < Rows; row++)
                {
                    for (int column = 0; column < Columns; column++)
                    {
                        int slot = row * Columns + column;
                        float ox = -0.285f + column * 0.19f;
                        float oy = 0.048f - row * 0.079f;
                        // Same grid positions as the item tiles but 0.178 wide, since category
                        // slots have no star.
                        _categorySlots[slot] = MakeButton("", ox, oy, 0.178f, 0.066f,
                            NavColor, () => PickCategory(slot), categoryView);
                    }
                }

                // Bottom action row.
                _keepButton = MakeButton("On restart", -0.0635f, -0.270f, 0.623f, 0.055f,
                    NavColor, () =>
                    {
                        AvatarMemory.KeepOnRestart = !AvatarMemory.KeepOnRestart;
                        RefreshAll();
                    }, () => !_keyboard && _tab == 0);

                float[] actionWidth = { 0.235f, 0.174f, 0.190f, 0.115f };
                float actionLeft = RowHalfWidth - RowWidth(actionWidth);
                _pointDeleteButton = MakeButton("Delete: OFF", RowCenter(actionLeft, actionWidth, 0), -0.270f,
                    actionWidth[0], 0.055f, DespawnColor, () =>
                    {
                        PointDeleteTool.Enabled = !PointDeleteTool.Enabled;
                        RefreshAll();
                    }, spawnTab);
                _spawnModeButton = MakeButton("Spawn: FRONT", RowCenter(actionLeft, actionWidth, 1), -0.270f,
                    actionWidth[1], 0.055f, NavColor, CycleSpawnMode, spawnTab);
                MakeButton("Undo last", RowCenter(actionLeft, actionWidth, 2), -0.270f, actionWidth[2], 0.055f, DespawnColor, () => Actions.DespawnLast(), spawnTab);
                MakeButton("Settings", RowCenter(actionLeft, actionWidth, 3), -0.270f, actionWidth[3], 0.055f,
                    NavColor, OpenSettings, () => !_keyboard && _tab != 3);

                BuildAbilitiesTab(toolsView);

                BuildSettingsTab(isSettings);

                // On-pad keyboard.
                BuildKeyboard(keyView);

                BuildCursors();

                RefreshAll();

                // Built hidden; OpenNow activates the root after refreshing.
                _root.SetActive(false);
            }
            catch (Exception e)
            {
                Melon<Main>.Logger.Error("Building the menu failed: " + e);
                // A failed build leaves _root null, so IsOpen stays false and OpenNow returns.
                _root = null;
            }
        }

        /// <summary>
        /// Drag offset in the placement rotation's frame; Follow adds it in chest mode.
        /// </summary>
        private UnityEngine.Vector3 _placementOffset = UnityEngine.Vector3.zero;
        private UnityEngine.Vector3 _dragStartHandLocal;
        private UnityEngine.Vector3 _dragStartOffset;

        /// <summary>
        /// Tab to return to when settings is left with Back.
        /// </summary>
        private int _returnTab;

        /// <summary>
        /// One swatch per theme name, indexed like Theme.Names.
        /// </summary>
        private readonly MenuButton[] _swatches = new MenuButton[Theme.Names.Length];

        private void CloseAll()
        {
            if (_owner != null) _owner.Close();
            else Close();
        }

        /// <summary>
        /// Remembers the tab to return to; opening settings from settings returns to tab 0.
        /// </summary>
        private void OpenSettings()
        {
            _returnTab = _tab == 3 ? 0 : _tab;
            _tab = 3;
            _creditsPage = false;
            _hotkeysPage = false;
            _keyboard = false;
            RefreshAll();
        }

        /// <summary>
        /// Only pinned panels accept yaw. The new value is clamped to ±60 and saved, so 60 plus 15
        /// stays 60.
        /// </summary>
        private void AdjustPanelYaw(float degrees)
        {
            if (_fixedTab < 0) return;
            _rotationOffsetDegrees = Mathf.Clamp(_rotationOffsetDegrees + degrees, -60f, 60f);
            Prefs.SetPanelYaw(_fixedTab, _rotationOffsetDegrees);
            if (_rotationText != null) _rotationText.Text = _rotationOffsetDegrees.ToString("F0") + "°";
        }

        private void ResetPanelYaw()
        {
            if (_fixedTab < 0) return;
            _rotationOffsetDegrees = 0f;
            Prefs.SetPanelYaw(_fixedTab, 0f);
            if (_rotationText != null) _rotationText.Text = "0°";
        }

        /// <summary>
        /// The main settings page, the credits page and the hotkeys page all live on tab 3, told
        /// apart by the two sub-page flags in their predicates.
        /// </summary>
        private void BuildSettingsTab(Func<bool> show)
        {
            Func<bool> settingsOnly = () => show() && !_creditsPage && !_hotkeysPage;
            Func<bool> creditsOnly = () => show() && _creditsPage;
            Func<bool> hotkeysOnly = () => show() && _hotkeysPage;
            float[] scaleWidth = { 0.070f, 0.340f, 0.070f };
            // Centred rows start at minus half their width: here 0.48 plus two gutters is 0.504,
            // so the left edge is -0.252.
            float scaleLeft = -RowWidth(scaleWidth) * 0.5f;
            MakeButton("-", RowCenter(scaleLeft, scaleWidth, 0), 0.185f, scaleWidth[0], 0.05f, NavColor,
                () => { Prefs.ChangeMenuScale(-0.05f); RefreshAll(); }, settingsOnly);
            _menuScaleText = MakeLabelOnly("UI SIZE: " + Mathf.RoundToInt(Prefs.MenuScaleFactor * 100f) + "%",
                RowCenter(scaleLeft, scaleWidth, 1), 0.185f, scaleWidth[1], 0.05f, settingsOnly);
            MakeButton("+", RowCenter(scaleLeft, scaleWidth, 2), 0.185f, scaleWidth[2], 0.05f, NavColor,
                () => { Prefs.ChangeMenuScale(0.05f); RefreshAll(); }, settingsOnly);
            _spawnStickButton = MakeButton("Stick: OFF", 0.315f, 0.185f, 0.120f, 0.05f, NavColor, () =>
            {
                Prefs.SpawnGunThumbstickScroll = !Prefs.SpawnGunThumbstickScroll;
                Prefs.Save();
                BoneLibPage.SyncSpawnGunStickScroll(Prefs.SpawnGunThumbstickScroll);
                RefreshAll();
            }, settingsOnly);
            MakeLabelOnly("MENU COLOR", -0.269f, 0.142f, 0.2f, 0.028f, settingsOnly);
            // Ceiling of names over 5: twelve theme names give three rows, the last holding two
            // swatches.
            int colorRows = (Theme.Names.Length + 5 - 1) / 5;
            for (int r = 0; r < colorRows; r++)
            {
                for (int c = 0; c < 5; c++)
                {
                    int index = r * 5 + c;
                    if (index >= Theme.Names.Length) break;
                    float ox = -0.30f + c * 0.15f;
                    float oy = 0.103f - r * 0.043f;
                    // index is declared per iteration, so each swatch sets its own theme.
                    _swatches[index] = MakeButton(Theme.Names[index], ox, oy, 0.142f, 0.040f,
                        Theme.Colors[index], () => Theme.Set(index), settingsOnly);
                }
            }
            float[] skinWidth = { 0.060f, 0.200f, 0.200f, 0.200f };
            float skinLeft = -RowWidth(skinWidth) * 0.5f;
            MakeLabelOnly("SKINS", RowCenter(skinLeft, skinWidth, 0), -0.040f, skinWidth[0], 0.048f, settingsOnly);
            _skinButtons[0] = MakeButton("QUALEZA", RowCenter(skinLeft, skinWidth, 1), -0.040f, skinWidth[1], 0.048f, new Color(0.60f, 0.30f, 0.65f), () => Theme.SetSkin(0), settingsOnly);
            _skinButtons[1] = MakeButton("SOLO DREAD", RowCenter(skinLeft, skinWidth, 2), -0.040f, skinWidth[2], 0.048f, new Color(0.16f, 0.06f, 0.28f), () => Theme.SetSkin(Theme.SoloDreadSkin), settingsOnly);
            _skinButtons[2] = MakeButton("VELRINEX", RowCenter(skinLeft, skinWidth, 3), -0.040f, skinWidth[3], 0.048f, new Color(0.96f, 0.44f, 0.18f), () => Theme.SetSkin(Theme.RenzoSkin), settingsOnly);
            float[] presenceWidth = { 0.360f, 0.378f };
            float presenceLeft = -0.375f;
            _privacyButton = MakeButton("Mod tags: ON", RowCenter(presenceLeft, presenceWidth, 0), -0.094f, presenceWidth[0], 0.048f, NavColor, () =>
            {
                Prefs.ShowModTags = !Prefs.ShowModTags;
                Prefs.Save();
                ModPresenceTags.ApplyPrivacy();
                RefreshAll();
            }, settingsOnly);
            _redactedButton = MakeButton("Redacted: OFF", RowCenter(presenceLeft, presenceWidth, 1), -0.094f, presenceWidth[1], 0.048f, NavColor, () =>
            {
                Prefs.ShowRedacted = !Prefs.ShowRedacted;
                Prefs.Save();
                Catalog.InvalidateView();
                RefreshAll();
            }, settingsOnly);
            float[] toolWidth = { 0.400f, 0.338f };
            float toolLeft = -0.375f;
            _layoutButton = MakeButton("Layout: ONE", RowCenter(toolLeft, toolWidth, 0), -0.148f, toolWidth[0], 0.048f, NavColor,
                () => { if (_owner != null) _owner.RequestLayout(!Prefs.ThreeMenus); }, settingsOnly);
            _handedButton = MakeButton("Hands: RIGHT", RowCenter(toolLeft, toolWidth, 1), -0.148f, toolWidth[1], 0.048f, NavColor,
                () =>
                {
                    Prefs.LeftHanded = !Prefs.LeftHanded;
                    Prefs.Save();
                    RefreshAll();
                }, settingsOnly);
            // The rotation row exists only on pinned panels, since only they keep a yaw.
            Func<bool> fixedOnly = () => _fixedTab >= 0 && settingsOnly();
            MakeLabelOnly("ROTATION", -0.325f, -0.202f, 0.100f, 0.048f, fixedOnly);
            float[] rotationWidth = { 0.075f, 0.120f, 0.070f, 0.075f };
            float rotationLeft = RowHalfWidth - RowWidth(rotationWidth);
            MakeButton("-15", RowCenter(rotationLeft, rotationWidth, 0), -0.202f, rotationWidth[0], 0.048f, NavColor, () => AdjustPanelYaw(-15f), fixedOnly);
            MakeButton("Reset", RowCenter(rotationLeft, rotationWidth, 1), -0.202f, rotationWidth[1], 0.048f, NavColor, () => ResetPanelYaw(), fixedOnly);
            _rotationText = MakeLabelOnly("0°", RowCenter(rotationLeft, rotationWidth, 2), -0.202f, rotationWidth[2], 0.048f, fixedOnly);
            MakeButton("+15", RowCenter(rotationLeft, rotationWidth, 3), -0.202f, rotationWidth[3], 0.048f, NavColor, () => AdjustPanelYaw(15f), fixedOnly);
            float[] actionWidth = { 0.235f, 0.235f, 0.256f };
            float actionLeft = -0.375f;
            MakeButton("UNSTICK GRIPS", RowCenter(actionLeft, actionWidth, 0), -0.256f, actionWidth[0], 0.048f, DespawnColor, () => Actions.ResetGrips(_rig), settingsOnly);
            _panicButton = MakeButton("Panic key: OFF", RowCenter(actionLeft, actionWidth, 1), -0.256f, actionWidth[1], 0.048f, NavColor, () =>
            {
                Prefs.PanicButtonEnabled = !Prefs.PanicButtonEnabled;
                Prefs.Save();
                RefreshAll();
            }, settingsOnly);
            _followButton = MakeButton("Follow: SMOOTH", RowCenter(actionLeft, actionWidth, 2), -0.256f, actionWidth[2], 0.048f, NavColor, () =>
            {
                Prefs.MenuFollowInstant = !Prefs.MenuFollowInstant;
                Prefs.Save();
                RefreshAll();
            }, settingsOnly);

            // Hotkeys page: quick save/load bindings.
            MakeLabelOnly("QUICK SAVE / LOAD", 0f, 0.145f, 0.46f, 0.055f, hotkeysOnly);
            // Help text only; the hold behaviour itself is not in this class.
            MakeLabelOnly("HOLD: USE SAVED   ·   LONG HOLD: SAVE CURRENT", 0f, 0.100f, 0.62f, 0.035f, hotkeysOnly);
            float[] quickWidth = { 0.085f, 0.245f, 0.180f, 0.105f };
            float quickLeft = -RowWidth(quickWidth) * 0.5f;
            MakeLabelOnly("AVATAR", RowCenter(quickLeft, quickWidth, 0), 0.050f, quickWidth[0], 0.048f, hotkeysOnly);
            _avatarKeyButton = MakeButton(QuickActions.BindingName(Prefs.QuickAvatarBinding),
                RowCenter(quickLeft, quickWidth, 1), 0.050f, quickWidth[1], 0.048f, NavColor, () =>
            {
                // Refreshes only when CycleAvatarBinding reports a change.
                if (QuickActions.CycleAvatarBinding()) RefreshAll();
            }, hotkeysOnly);
            _avatarSaveButton = MakeButton("SAVE NOW", RowCenter(quickLeft, quickWidth, 2), 0.050f, quickWidth[2], 0.048f, AbilityOn,
                () => { QuickActions.SaveAvatarNow(); RefreshAll(); }, hotkeysOnly);
            _avatarClearButton = MakeButton("CLEAR", RowCenter(quickLeft, quickWidth, 3), 0.050f, quickWidth[3], 0.048f, DespawnColor,
                () => { QuickActions.ClearAvatar(); RefreshAll(); }, hotkeysOnly);
            _avatarSavedText = MakeLabelOnly(QuickActions.AvatarSummary, 0f, 0.002f, 0.62f, 0.035f, hotkeysOnly);
            MakeLabelOnly("ITEM", RowCenter(quickLeft, quickWidth, 0), -0.055f, quickWidth[0], 0.048f, hotkeysOnly);
            _spawnKeyButton = MakeButton(QuickActions.BindingName(Prefs.QuickSpawnBinding),
                RowCenter(quickLeft, quickWidth, 1), -0.055f, quickWidth[1], 0.048f, NavColor, () =>
            {
                if (QuickActions.CycleSpawnBinding()) RefreshAll();
            }, hotkeysOnly);
            _spawnSaveButton = MakeButton("SAVE NOW", RowCenter(quickLeft, quickWidth, 2), -0.055f, quickWidth[2], 0.048f, AbilityOn,
                () => { QuickActions.SaveSpawnNow(_rig); RefreshAll(); }, hotkeysOnly);
            _spawnClearButton = MakeButton("CLEAR", RowCenter(quickLeft, quickWidth, 3), -0.055f, quickWidth[3], 0.048f, DespawnColor,
                () => { QuickActions.ClearSpawn(); RefreshAll(); }, hotkeysOnly);
            _spawnSavedText = MakeLabelOnly(QuickActions.SpawnSummary, 0f, -0.103f, 0.62f, 0.035f, hotkeysOnly);
            MakeLabelOnly("LOOK AT OR HOLD AN ITEM, THEN HOLD ITS KEY", 0f, -0.160f, 0.62f, 0.035f, hotkeysOnly);
            _quickConflictText = MakeLabelOnly(QuickActions.ConflictSummary, 0f, -0.200f, 0.62f, 0.035f, hotkeysOnly);
            float[] enableWidth = { 0.300f, 0.300f };
            float enableLeft = -RowWidth(enableWidth) * 0.5f;
            _avatarToggleButton = MakeButton(Prefs.QuickAvatarEnabled ? "AVATAR: ON" : "AVATAR: OFF",
                RowCenter(enableLeft, enableWidth, 0), -0.253f, enableWidth[0], 0.044f,
                Prefs.QuickAvatarEnabled ? AbilityOn : AbilityOff, () =>
                {
                    Prefs.QuickAvatarEnabled = !Prefs.QuickAvatarEnabled; Prefs.Save(); RefreshAll();
                }, hotkeysOnly);
            // With its own tint, this toggle keeps its on or off colours under the Velrinex skin.
            _avatarToggleButton.UseVelrinexTint = true;
            _spawnToggleButton = MakeButton(Prefs.QuickSpawnEnabled ? "ITEM: ON" : "ITEM: OFF",
                RowCenter(enableLeft, enableWidth, 1), -0.253f, enableWidth[1], 0.044f,
                Prefs.QuickSpawnEnabled ? AbilityOn : AbilityOff, () =>
                {
                    Prefs.QuickSpawnEnabled = !Prefs.QuickSpawnEnabled; Prefs.Save(); RefreshAll();
                }, hotkeysOnly);
            _spawnToggleButton.UseVelrinexTint = true;

            MakeLabelOnly("CREATED BY", 0f, 0.075f, 0.35f, 0.060f, creditsOnly);
            MakeLabelOnly("evrilio", 0f, -0.010f, 0.50f, 0.060f, creditsOnly);
            float[] pageRowWidth = { 0.195f, 0.195f, 0.195f };
            float pageRowLeft = -RowWidth(pageRowWidth) * 0.5f;
            // Visible on every settings page, so the same button enters and leaves its sub-page.
            _creditsButton = MakeButton("CREDITS", RowCenter(pageRowLeft, pageRowWidth, 0), -0.310f,
                pageRowWidth[0], 0.046f, NavColor, () => { _creditsPage = !_creditsPage; _hotkeysPage = false; RefreshAll(); }, show);
            _hotkeysButton = MakeButton("HOTKEYS", RowCenter(pageRowLeft, pageRowWidth, 1), -0.310f,
                pageRowWidth[1], 0.046f, NavColor, () => { _hotkeysPage = !_hotkeysPage; _creditsPage = false; RefreshAll(); }, show);
            MakeButton("Back", RowCenter(pageRowLeft, pageRowWidth, 2), -0.310f, pageRowWidth[2], 0.046f, NavColor, () =>
            {
                // Back clears both sub-pages and restores the remembered tab in one step.
                _creditsPage = false; _hotkeysPage = false; _tab = _returnTab; RefreshAll();
            }, show);
        }

        /// <summary>
        /// Three sections for the tools tab: quick-access toggles, body size and loadouts, then the
        /// ability grid.
        /// </summary>
        private void BuildAbilitiesTab(Func<bool> show)
        {
            // Quick access: wrist menu on/off, its side, and tablet on/off.
            MakeSectionHeader("QUICK ACCESS", 0.211f, show);
            float[] quickWidth = { 0.232f, 0.232f, 0.240f };
            float quickLeft = -RowWidth(quickWidth) * 0.5f;
            _quickMenuButton = MakeButton("WRIST MENU: ON", RowCenter(quickLeft, quickWidth, 0), 0.181f,
                quickWidth[0], 0.042f, NavColor, () =>
            {
                Prefs.QuickMenuEnabled = !Prefs.QuickMenuEnabled;
                Prefs.Save();
                RefreshAll();
            }, show);
            _quickWristButton = MakeButton("SIDE: LEFT", RowCenter(quickLeft, quickWidth, 1), 0.181f,
                quickWidth[1], 0.042f, NavColor, () =>
            {
                Prefs.QuickMenuLeft = !Prefs.QuickMenuLeft;
                Prefs.Save();
                RefreshAll();
            }, show);
            _tabletButton = MakeButton("TABLET: ON", RowCenter(quickLeft, quickWidth, 2), 0.181f,
                quickWidth[2], 0.042f, NavColor, () =>
            {
                Prefs.TabletEnabled = !Prefs.TabletEnabled;
                Prefs.Save();
                RefreshAll();
            }, show);
            _quickMenuButton.UseVelrinexTint = true;
            _tabletButton.UseVelrinexTint = true;
            MakeSectionHeader("BODY", 0.145f, show);
            // These widths sum to 0.68, plus five gutters gives 0.74, so the row starts at -0.37.
            float[] bodyWidth = { 0.080f, 0.080f, 0.220f, 0.080f, 0.080f, 0.140f };
            float bodyLeft = -RowWidth(bodyWidth) * 0.5f;
            MakeButton("-0.5", RowCenter(bodyLeft, bodyWidth, 0), 0.111f, bodyWidth[0], 0.044f, NavColor,
                () => { Actions.ChangeHeight(-Settings.SizeBigStep); RefreshSizeText(); }, show);
            MakeButton("-0.1", RowCenter(bodyLeft, bodyWidth, 1), 0.111f, bodyWidth[1], 0.044f, NavColor,
                () => { Actions.ChangeHeight(-Settings.SizeStep); RefreshSizeText(); }, show);
            _sizeText = MakeLabelOnly("? m", RowCenter(bodyLeft, bodyWidth, 2), 0.111f, bodyWidth[2], 0.044f, show);
            MakeButton("+0.1", RowCenter(bodyLeft, bodyWidth, 3), 0.111f, bodyWidth[3], 0.044f, NavColor,
                () => { Actions.ChangeHeight(Settings.SizeStep); RefreshSizeText(); }, show);
            MakeButton("+0.5", RowCenter(bodyLeft, bodyWidth, 4), 0.111f, bodyWidth[4], 0.044f, NavColor,
                () => { Actions.ChangeHeight(Settings.SizeBigStep); RefreshSizeText(); }, show);
            MakeButton("RESET", RowCenter(bodyLeft, bodyWidth, 5), 0.111f, bodyWidth[5], 0.044f, DespawnColor,
                () => { Actions.ResetHeight(); RefreshSizeText(); }, show);
            _loadoutTitle = MakeSectionHeader("LOADOUT", 0.074f, show);
            float[] loadoutWidth = { 0.105f, 0.105f, 0.105f, 0.105f, 0.120f, 0.120f };
            float loadoutLeft = -RowWidth(loadoutWidth) * 0.5f;
            for (int i = 0; i < Loadouts.SlotCount; i++)
            {
                int slot = i;
                _loadoutSlots[i] = MakeButton((i + 1).ToString(), RowCenter(loadoutLeft, loadoutWidth, i), 0.040f,
                    loadoutWidth[i], 0.044f, i == Loadouts.SelectedSlot ? AbilityOn : NavColor, () =>
                    {
                        // Selecting a slot also cancels a pending load confirm.
                        Loadouts.SelectedSlot = slot;
                        _loadoutConfirmSlot = -1;
                        RefreshAll();
                    }, show);
                _loadoutSlots[i].UseVelrinexTint = true;
            }
            _loadoutSaveButton = MakeButton("SAVE", RowCenter(loadoutLeft, loadoutWidth, 4), 0.040f,
                loadoutWidth[4], 0.044f, NavColor, () =>
            {
                // While a load is pending this button acts as CANCEL and saves nothing.
                if (_loadoutConfirmSlot >= 0) { _loadoutConfirmSlot = -1; RefreshAll(); return; }
                Loadouts.SaveSlot(Loadouts.SelectedSlot, _rig);
                RefreshAll();
            }, show);
            _loadoutLoadButton = MakeButton("LOAD", RowCenter(loadoutLeft, loadoutWidth, 5), 0.040f,
                loadoutWidth[5], 0.044f, NavColor, () =>
            {
                // The first LOAD press arms a confirm and the second applies it, and only if the
                // armed slot is still the selected one.
                if (_loadoutConfirmSlot >= 0)
                {
                    int confirmedSlot = _loadoutConfirmSlot;
                    _loadoutConfirmSlot = -1;
                    if (confirmedSlot == Loadouts.SelectedSlot)
                        Loadouts.ApplySlot(confirmedSlot, _rig);
                    RefreshAll();
                    return;
                }
                if (Loadouts.Count(Loadouts.SelectedSlot) > 0)
                {
                    _loadoutConfirmSlot = Loadouts.SelectedSlot;
                    RefreshAll();
                }
            }, show);

            _abilityHeaderText = MakeSectionHeader("ABILITIES", 0.003f, show);
            // 4 wide x 5 tall ability grid; unused slots hide.
            int abilityCols = 4;
            int abilityRows = 5;
            for (int row = 0; row < abilityRows; row++)
            {
                for (int col = 0; col < abilityCols; col++)
                {
                    int index = row * abilityCols + col;
                    float ox = -0.285f + col * 0.19f;
                    float oy = -0.031f - row * 0.045f;
                    _abilitySlots[index] = MakeButton("", ox, oy, 0.178f, 0.042f, AbilityOff,
                        () => PickAbility(index), () => show() && index < Abilities.All.Count);
                    _abilitySlots[index].UseVelrinexTint = true;
                }
            }
            MakeLabelOnly("No abilities yet", 0f, -0.031f, 0.500f, 0.055f,
                () => show() && Abilities.All.Count == 0);
            MakeLabelOnly("Green = ON  -  tap an ability to toggle", 0f, -0.318f, 0.560f, 0.032f, show);
        }

        /// <summary>
        /// A left-aligned label at x -0.285 with a thin rule to its right; the rule's material is
        /// kept so a theme change repaints it. Returns the label so callers can rewrite it.
        /// </summary>
        private UiText MakeSectionHeader(string text, float y, Func<bool> show)
        {
            UiText header = MakeLabelOnly(text, -0.285f, y, 0.18f, 0.014f, show);
            if (header != null) header.SetLeftAligned();
            Material ruleMat;
            GameObject rule = MakeBox("SectionRule_" + text, 0.095f, y, 0.560f, 0.0014f, 0.0014f,
                Theme.Shade(0.42f), 0.003f, QFrameContent, out ruleMat);
            Register(rule, show);
            _sectionRules.Add(ruleMat);
            return header;
        }

        /// <summary>
        /// Each row is centred: a 10-key row spans 10 * 0.070 + 9 * 0.006 = 0.754, so its first key
        /// centres at -0.377 + 0.035 = -0.342, with keys 0.076 apart.
        /// </summary>
        private void BuildKeyboard(Func<bool> keyView)
        {
            string[] rows = { "1234567890", "qwertyuiop", "asdfghjkl", "zxcvbnm" };
            float[] ys = { 0.115f, 0.048f, -0.019f, -0.086f };
            for (int r = 0; r < rows.Length; r++)
            {
                string row = rows[r];
                float oxStart = -(row.Length * 0.070f + (row.Length - 1) * 0.006f) * 0.5f + 0.035f;
                for (int i = 0; i < row.Length; i++)
                {
                    char c = row[i];
                    MenuButton key = MakeButton(c.ToString(), oxStart + i * 0.076f, ys[r], 0.070f, 0.058f,
                        KeyColor, () => TypeKey(_caps ? c.ToString().ToUpper() : c.ToString()), keyView, 0.20f);
                    // Only letters are tracked for relabelling, since digits have no case.
                    if (char.IsLetter(c)) { _letterKeys.Add(key); _letterChars.Add(c); }
                }
            }
            float[] actionKeyWidth = { 0.240f, 0.110f, 0.115f, 0.115f, 0.120f };
            float actionKeyLeft = -0.375f;
            MakeButton("SPACE", RowCenter(actionKeyLeft, actionKeyWidth, 0), -0.155f, actionKeyWidth[0], 0.058f,
                KeyColor, () => TypeKey(" "), keyView, 0.20f);
            _capsButton = MakeButton("CAPS", RowCenter(actionKeyLeft, actionKeyWidth, 1), -0.155f,
                actionKeyWidth[1], 0.058f, NavColor, () => ToggleCaps(), keyView, 0.25f);
            MakeButton("BACK", RowCenter(actionKeyLeft, actionKeyWidth, 2), -0.155f, actionKeyWidth[2], 0.058f,
                NavColor, () => Backspace(), keyView, 0.20f);
            MakeButton("CLEAR", RowCenter(actionKeyLeft, actionKeyWidth, 3), -0.155f, actionKeyWidth[3], 0.058f,
                NavColor, () => ClearText(), keyView, 0.20f);
            MakeButton("DONE", RowCenter(actionKeyLeft, actionKeyWidth, 4), -0.155f, actionKeyWidth[4], 0.058f,
                SpawnColor, () => KeyboardDone(), keyView);
        }

        /// <summary>
        /// Adds an object whose visibility ApplyVisibility decides with the predicate.
        /// </summary>
        private void Register(GameObject go, Func<bool> show)
        {
            _visuals.Add(new Visual { Go = go, Show = show });
        }

        // ---------- skin backgrounds ----------

        private void BuildVelrinexBackground()
        {
            Material mat = null;
            Texture2D tex = Theme.VelrinexTexture;
            if (tex != null) mat = MenuShaders.MakeTexture(tex, QFrameInner);
            if (mat == null)
            {
                // Texture missing: a plain light card still reads as the skin.
                mat = MenuShaders.Make(MenuShaders.Blend, new Color(0.89f, 0.88f, 0.85f, 1f), QFrameInner);
            }
            if (mat == null) return;
            GameObject card = MakeShape("VelrinexBackground", 0f, 0.010f, 0.86f, 0.72f, 0.05f, 0.009f, mat);
            Register(card, () => Theme.IsVelrinex);
        }

        /// <summary>
        /// Without the texture nothing is built and the flag stays false, so the Evrilio gradient
        /// shows under skin 0 instead.
        /// </summary>
        private void BuildQualezaBackground()
        {
            // No art texture: the gradient bands stand in for it.
            Texture2D tex = Theme.QualezaTexture;
            if (tex == null) return;
            Material mat = MenuShaders.MakeTexture(tex, QFrameInner,
                new Color(0.72f, 0.72f, 0.74f, 1f));
            if (mat == null) return;
            GameObject card = MakeShape("QualezaBackground", 0f, 0.010f, 0.86f, 0.72f, 0.05f, 0.0085f, mat);
            _qualezaBackgroundBuilt = true;
            Register(card, () => Theme.SkinIndex == 0);
        }

        private void MakeEvrilioGradient()
        {
            MakeGradientBands("EvrilioGradient", () => Theme.SkinIndex == 0 && !_qualezaBackgroundBuilt,
                new Color(0.480f, 0.50f, 0.60f, 0.92f), new Color(0.48f, 0.18f, 0.78f, 0.92f));
        }

        private void MakeOrangeCreamGradient()
        {
            MakeGradientBands("OrangeCreamGradient", () => Theme.IsOrangeCream,
                new Color(0.98f, 0.50f, 0.18f, 0.92f), new Color(1.00f, 0.95f, 0.85f, 0.92f));
        }

        private void MakeBubbleGumGradient()
        {
            MakeGradientBands("BubbleGumGradient", () => Theme.IsBubbleGum,
                Theme.BubbleGumGradientBottom,
                Theme.BubbleGumGradientTop);
        }

        private void MakeLightYellowGradient()
        {
            MakeGradientBands("LightYellowGradient", () => Theme.IsLightYellow,
                Theme.LightYellowGradientBottom,
                Theme.LightYellowGradientTop);
        }

        private void MakeGradientBands(string prefix, Func<bool> show, Color bottom, Color top)
        {
            const int bands = 24;
            // 24 strips, each 0.03 high, covering the 0.72 inner frame height, stacked bottom to
            // top.
            float step = 0.72f / bands;
            for (int i = 0; i < bands; i++)
            {
                // Band 0 centres at -0.345 and band 23 at 0.345. Each band is 0.001 taller than
                // the step, so neighbours overlap instead of leaving gaps.
                float y = -0.36f + step * (i + 0.5f);
                float ay = Mathf.Abs(y);
                // Bands near the ends narrow along a rounded corner.
                float hw = 0.43f;
                // At the end bands ay = 0.345, q = 0.035 and the half width is 0.380 + sqrt(0.0025
                // - 0.001225), about 0.416, following a 0.05 corner radius.
                if (ay > 0.31f) { float q = ay - 0.31f; hw = 0.380f + Mathf.Sqrt(Mathf.Max(0f, 0.05f * 0.05f - q * q)); }
                float t = Mathf.InverseLerp(-0.36f, 0.36f, y);
                Color color = Color.Lerp(bottom, top, t);
                GameObject go = MakeBox(prefix + "_" + i, 0f, y, hw * 2f, step + 0.001f, 0.003f, color,
                    0.008f, QFrameInner, out _);
                Register(go, show);
            }
        }

        /// <summary>
        /// Destroy is deferred by Unity, so the collider goes at the end of the frame.
        /// </summary>
        private static void StripCollider(GameObject go)
        {
            Collider col = go.GetComponent<Collider>();
            if (col != null) GameObject.Destroy(col);
        }

        /// <summary>
        /// The corner radius is the smallest of 35% of the height, half the width and 0.03: a 0.14
        /// by 0.066 plate gets 0.0231.
        /// </summary>
        private GameObject MakeBox(string name, float x, float y, float w, float h, float d, Color color, float z, int queue, out Material mat)
        {
            float radius = Mathf.Min(new[] { h * 0.35f, w * 0.5f, 0.03f });
            return MakeShape(name, x, y, w, h, radius, color, z, queue, out mat);
        }

        // One queued rounded-rect material, any mesh.
        private GameObject MakeShape(string name, float x, float y, float w, float h, float radius,
                                     Color color, float z, int queue, out Material mat)
        {
            // The colour is alpha-capped by MenuColor before the material is made.
            mat = MenuShaders.Make(MenuShaders.Blend, MenuColor(color), queue);
            return MakeShape(name, x, y, w, h, radius, z, mat);
        }

        private GameObject MakeShape(string name, float x, float y, float w, float h, float radius,
                                     float z, Material mat)
            => MakeShape(_root.transform, name, x, y, w, h, radius, z, mat);

        // A rounded plate under parent; the wrist quick menu builds its plates with it too.
        internal static GameObject MakeShape(Transform parent, string name, float x, float y, float w, float h,
                                             float radius, float z, Material mat)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = new Vector3(x, y, z);
            go.AddComponent<MeshFilter>().sharedMesh = RoundedRect.Get(w, h, radius);
            MeshRenderer mr = go.AddComponent<MeshRenderer>();
            if (mat != null) mr.sharedMaterial = mat;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;
            return go;
        }

        // Border layer: also collected so a theme change repaints it.
        private void MakeRounded(string name, float cx, float cy, float w, float h, float r,
                                 Color color, float z, int queue, List<Material> collect)
        {
            Material mat;
            MakeShape(name, cx, cy, w, h, r, color, z, queue, out mat);
            collect.Add(mat);
        }

        // ---------- row layout helpers ----------

        private static float RowWidth(float[] widths)
        {
            float total = RowGutter * Mathf.Max(0, widths.Length - 1);
            for (int i = 0; i < widths.Length; i++) total += widths[i];
            return total;
        }

        /// <summary>
        /// Adds the widths and gutters of earlier items, then half the item's own width: with left
        /// -0.252 and {0.07, 0.34, 0.07}, index 1 gives -0.252 + 0.082 + 0.17 = 0.
        /// </summary>
        private static float RowCenter(float left, float[] widths, int index)
        {
            float x = left;
            for (int i = 0; i < index; i++) x += widths[i] + RowGutter;
            return x + widths[index] * 0.5f;
        }

        /// <summary>
        /// Creates a shadow plate 0.006 larger and 0.003 lower, the button plate at z 0, and the
        /// label at -0.012, all sharing one predicate. A cooldown of zero or less means
        /// Settings.ButtonCooldown.
        /// </summary>
        private MenuButton MakeButton(string label, float x, float y, float w, float h,
                                      Color color, Action onPress, Func<bool> show, float cooldown = -1f)
        {
            // Shared shadow plate slightly larger than the button, then the button plate and its label.
            if (_shadowMat == null) _shadowMat = MenuShaders.Make(MenuShaders.Blend, MenuColor(ButtonShadowColor), QButtonShadow);
            float shadowRadius = Mathf.Min(new[] { (h + 0.006f) * 0.35f, (w + 0.006f) * 0.5f, 0.03f });
            GameObject shadow = MakeShape("ButtonShadow_" + label, x, y - 0.003f,
                w + 0.006f, h + 0.006f, shadowRadius, 0.003f, _shadowMat);
            Register(shadow, show);
            Material mat;
            GameObject go = MakeBox("Button_" + label, x, y, w, h, RowGutter, color, 0, QButton, out mat);
            MenuButton btn = new MenuButton
            {
                X = x,
                Y = y,
                W = w,
                H = h,
                Mat = mat,
                Normal = color,
                OnPress = onPress,
                Show = show,
                Box = go,
                Shown = Theme.IsVelrinex ? Theme.VelrinexButton : MenuColor(color),
                Cooldown = cooldown > 0f ? cooldown : Settings.ButtonCooldown,
                Role = RoleOf(color),
            };
            Color labelColor = Theme.IsVelrinex ? Theme.VelrinexText : Color.white;
            btn.Text = UiText.Create(_root.transform, label, x, y, w, h, -0.012f, QText, labelColor);
            if (btn.Text != null)
            {
                _texts.Add(btn.Text);
            }
            Register(go, show);
            Register(btn.Text.Go, show);
            _buttons.Add(btn);
            return btn;
        }

        // Which theme-derived color a button wears, so a theme change can repaint it.
        private static ButtonRole RoleOf(Color c)
        {
            if (Same(c, NavColor)) return ButtonRole.Nav;
            if (Same(c, KeyColor)) return ButtonRole.Key;
            if (Same(c, SearchColor)) return ButtonRole.Search;
            if (Same(c, TabOff)) return ButtonRole.Tab;
            return ButtonRole.Fixed;
        }

        private static bool Same(Color a, Color b)
        {
            return Mathf.Abs(a.r - b.r) < 0.002f && Mathf.Abs(a.g - b.g) < 0.002f && Mathf.Abs(a.b - b.b) < 0.002f;
        }

        private static bool SameRGBA(Color a, Color b)
        {
            return Mathf.Abs(a.r - b.r) < 0.002f && Mathf.Abs(a.g - b.g) < 0.002f
                && Mathf.Abs(a.b - b.b) < 0.002f && Mathf.Abs(a.a - b.a) < 0.002f;
        }

        // Touch only tiles whose final RGBA differs from the last written value.
        private static void Paint(MenuButton b)
        {
            if (b == null || b.Mat == null) return;
            // Hover glow and press flash own the tint while active; Tick returns to normal afterwards.
            if (b.Hover || b.Flash > 0f) return;
            // Under the Velrinex skin, buttons without their own tint use the skin's button
            // colour.
            Color normal = Theme.IsVelrinex && !b.UseVelrinexTint ? Theme.VelrinexButton : MenuColor(b.Normal);
            if (SameRGBA(normal, b.Shown)) return;
            MenuShaders.SetColor(b.Mat, normal);
            b.Shown = normal;
        }

        /// <summary>
        /// A text-only element with the current skin's text colour; it is added to _texts so skin
        /// changes recolour it.
        /// </summary>
        private UiText MakeLabelOnly(string text, float x, float y, float w, float h, Func<bool> show)
        {
            Color labelColor = Theme.IsVelrinex ? Theme.VelrinexText : Color.white;
            UiText label = UiText.Create(_root.transform, text, x, y, w, h, -0.012f, QText, labelColor);
            if (label != null) _texts.Add(label);
            Register(label.Go, show);
            return label;
        }

        private enum ButtonRole
        {
            Fixed,
            Nav,
            Key,
            Search,
            Tab
        }

        /// <summary>
        /// An object plus the predicate that decides whether it is shown; ApplyVisibility evaluates
        /// it.
        /// </summary>
        private sealed class Visual
        {
            public GameObject Go;
            public Func<bool> Show;
        }

        private sealed class MenuButton
        {
            /// <summary>
            /// Inactive buttons can be hovered but not pressed, and show their plain Normal colour.
            /// </summary>
            public bool Active = true;
            /// <summary>
            /// Recomputed from Show by ApplyVisibility; a hidden button cannot be poked or hovered.
            /// </summary>
            public bool Visible = true;
            /// <summary>
            /// Centre and size in panel-local units, used by Over for hit testing.
            /// </summary>
            public float X;
            public float Y;
            public float W;
            public float H;
            public Material Mat;
            public Color Normal;
            public Action OnPress;
            /// <summary>
            /// Earliest time the next press is accepted; a press sets it to now plus Cooldown.
            /// </summary>
            public float NextAllowedTime;
            public float Cooldown;
            public UiText Text;

            public GameObject Box;    // the visible plate
            public bool Hover;        // cursor presence this frame
            public float Glow;        // 0..1 eased hover tint
            public float Flash;       // 0..1 press flash toward white, decays in Tick
            public float Dip;         // Z push driven by Flash
            public Color Shown;       // last color written, to avoid redundant updates
            public ButtonRole Role;   // how this button's color was chosen
            public bool UseVelrinexTint;
            public Func<bool> Show;
            /// <summary>
            /// Starts at 0, and a press needs a negative previous value, so a tip must first be
            /// seen in front of the plate before it can press.
            /// </summary>
            public readonly float[] PrevZ = new float[10];  // per-tip Z on the previous tick
        }
    }
}
