/*
 * Keeps one or three floating menus, chosen by Prefs.ThreeMenus, plus a separate tablet menu, a
 * tablet controller and a wrist quick menu, and passes open, close, per-frame and scene events on
 * to them. The constructor stores itself as the static current instance that IsAnyOpen reads. Tick
 * must run every frame: it updates each menu and only then applies a layout change queued by
 * RequestLayout, so the menu list is never swapped while it is being iterated. The floating menus
 * and the tablet are never meant to be open together, so opening one side closes the other.
 */
using System.Collections.Generic;
using Il2CppSLZ.Marrow;
using UnityEngine;

namespace BoneMenu
{
    // Owns the FloatingMenu(s): one anchored-in-space menu, or the 3-menu layout.
    public class MenuSet
    {
        /// <summary>
        /// Each new MenuSet overwrites this, and nothing here clears it, so it refers to the most
        /// recently constructed set.
        /// </summary>
        static MenuSet _current;

        RigManager _rig;
        List<FloatingMenu> _menus = new List<FloatingMenu>();
        readonly WristQuickMenu _quickMenu;
        readonly FloatingMenu _tabletMenu;
        readonly TabletMenu _tablet;
        Transform _tabletAnchor;
        /// <summary>
        /// Both tablet fields are recorded by OpenTablet so Rebuild can reopen the tablet in the
        /// same place and hand; -1 and null mean no tablet.
        /// </summary>
        int _tabletHand = -1;
        int _pendingLayout = -1; // -1 none, 0 single, 1 three

        public MenuSet()
        {
            _current = this;
            Create(Prefs.ThreeMenus);
            _tabletMenu = new FloatingMenu(-1, 0, this);
            _tablet = new TabletMenu(this);
            _quickMenu = new WristQuickMenu(this);
        }

        public static MenuSet Current => _current;

        public bool TabletOpen => _tabletMenu != null && _tabletMenu.IsOpen;

        void Create(bool three)
        {
            _menus = new List<FloatingMenu>();
            if (three)
            {
                _menus.Add(new FloatingMenu(1, -1, this));
                _menus.Add(new FloatingMenu(0, 0, this));
                _menus.Add(new FloatingMenu(2, 1, this));
            }
            else
            {
                _menus.Add(new FloatingMenu(-1, 0, this));
            }
        }

        public bool IsOpen
        {
            get
            {
                // An empty menu list falls through to the tablet check.
                foreach (var m in _menus) if (m.IsOpen) return true;
                return TabletOpen;
            }
        }

        public static bool IsAnyOpen => _current != null && _current.IsOpen;

        /// <summary>
        /// Checks run in order: if the menu is disabled everything closes, an open tablet is stowed
        /// through the tablet controller, and only then do the floating menus toggle.
        /// </summary>
        public void Toggle(RigManager rig)
        {
            if (!Prefs.MenuEnabled)
            {
                Close();
                return;
            }
            if (TabletOpen) { _tablet.Stow(); return; }
            if (IsOpen) { Close(); return; }
            Open(rig);
        }

        public void Open(RigManager rig)
        {
            if (!Prefs.MenuEnabled) return;
            // The rig stored here is reused later by OpenTab and ApplyLayout, which receive no rig
            // of their own.
            CloseTablet();
            _rig = rig;
            foreach (var m in _menus) m.Open(rig, false);
        }

        public void Close()
        {
            foreach (var m in _menus) m.Close();
            CloseTablet();
        }

        public bool OpenTablet(RigManager rig, Transform anchor, int hand)
        {
            // When it fails this way, no state changes. Otherwise the result reports whether the
            // tablet menu really ended up open.
            if (!Prefs.MenuEnabled || anchor == null) return false;
            _rig = rig;
            _tabletAnchor = anchor;
            _tabletHand = hand;
            foreach (var m in _menus) m.Close();
            _tabletMenu.OpenTablet(rig, anchor, hand);
            return _tabletMenu.IsOpen;
        }

        public void CloseTablet()
        {
            if (_tabletMenu != null) _tabletMenu.Close();
            _tabletAnchor = null;
            _tabletHand = -1;
        }

        public void Tick(RigManager rig, float dt)
        {
            _rig = rig;
            _tablet.Tick(rig, dt);
            for (int i = 0; i < _menus.Count; i++) _menus[i].Tick(rig, dt);
            _tabletMenu.Tick(rig, dt);
            _quickMenu.Tick(rig, dt);
            // The queued layout is applied last, after every menu has finished its update for this
            // frame.
            if (_pendingLayout >= 0) ApplyLayout();
        }

        public void LateTick(RigManager rig)
        {
            _tablet.LateTick(rig);
            // This runs after the tablet controller's late update, so the tablet menu picks up
            // that frame's tablet state.
            _tabletMenu.SyncTabletTransform();
        }

        public void OnSceneChanged()
        {
            foreach (var m in _menus)
                m.OnSceneChanged();
            _tabletMenu.Destroy();
            _tablet.OnSceneChanged();
            _tabletAnchor = null;
            _tabletHand = -1;
            _quickMenu.OnSceneChanged();
        }

        // Rebuild menus; preserves open state.
        public void Rebuild()
        {
            // The open state, anchor, hand and rig are captured before any Destroy call, because
            // the menus are replaced after that.
            bool wasOpen = false;
            foreach (var m in _menus) if (m.IsOpen) { wasOpen = true; break; }
            bool wasTabletOpen = TabletOpen;
            Transform tabletAnchor = _tabletAnchor;
            int tabletHand = _tabletHand;
            RigManager rig = _rig;
            // A queued layout is dropped, because Create below rebuilds from the saved preference.
            _pendingLayout = -1;
            foreach (var m in _menus) m.Destroy();
            Create(Prefs.ThreeMenus);
            _tabletMenu.Destroy();
            _quickMenu.OnSceneChanged();
            // The tablet takes precedence: if it was open, only the tablet is restored, even if
            // floating menus were open as well.
            if (wasTabletOpen && tabletAnchor != null && rig != null) _tabletMenu.OpenTablet(rig, tabletAnchor, tabletHand);
            else if (wasOpen && rig != null) Open(rig);
        }

        // Opens the menu showing the given tab; in the 3-menu layout only the menu with that fixed tab opens.
        public void OpenTab(int tab)
        {
            // Nothing happens if the menu is disabled, the tablet is open, no rig has been seen
            // yet, or the tab is outside 0 to 2. Example: tab 1 in the three-menu layout closes
            // all three menus and opens the first one whose FixedTab is 1; if none match, all stay
            // closed.
            if (!Prefs.MenuEnabled || TabletOpen || _rig == null || tab < 0 || tab > 2) return;
            if (Prefs.ThreeMenus)
            {
                foreach (var m in _menus) m.Close();
                for (int i = 0; i < _menus.Count; i++)
                    if (_menus[i].FixedTab == tab) { _menus[i].Open(_rig, true); return; }
            }
            else if (_menus.Count > 0)
            {
                _menus[0].Open(_rig, true);
                _menus[0].ShowTab(tab);
            }
        }

        /// <summary>
        /// This only queues the change; it takes effect at the end of the next Tick.
        /// </summary>
        public void RequestLayout(bool three) { _pendingLayout = three ? 1 : 0; }

        /// <summary>
        /// The new layout is saved to preferences before the menus are rebuilt. The floating menus
        /// reopen if any was open, and the tablet menu is left untouched.
        /// </summary>
        void ApplyLayout()
        {
            bool three = _pendingLayout == 1;
            _pendingLayout = -1;
            bool wasOpen = false;
            foreach (var m in _menus) if (m.IsOpen) { wasOpen = true; break; }
            foreach (var m in _menus) m.Destroy();
            Prefs.ThreeMenus = three;
            Prefs.Save();
            Create(three);
            if (wasOpen && _rig != null) Open(_rig);
        }
    }
}
