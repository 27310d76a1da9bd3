/*
 * Holds the mod's settings in public static fields and persists them through one MelonLoader
 * preferences category. Load creates every entry, then clamps and copies the stored values into
 * the fields. Save copies the fields back and writes the preferences. The favorite, recent,
 * custom-category, scale and panel-yaw mutators each change a field and then call Save at once.
 * Barcode lists are stored as Base64 tokens joined by ';', and custom categories as a Base64 name,
 * a ':' and such a list, joined by '|'. Load must run first, because Save does nothing while any
 * entry is still null.
 */
using System;
using System.Collections.Generic;
using MelonLoader;
using UnityEngine;

namespace BoneMenu
{
    public static class Prefs
    {
        /// <summary>
        /// These fields hold the live values the rest of the mod reads. Each initializer equals its
        /// entry's default in Load, so the fields behave the same before Load runs, or if Load
        /// throws before reaching them.
        /// </summary>
        public static bool ThreeMenus;
        public static bool LeftHanded;
        public static bool PanicButtonEnabled;
        public static bool MenuEnabled = true;
        public static bool ShowModTags = true;
        public static bool ShowRedacted;
        public static bool MenuFollowInstant;
        public static float MenuScaleFactor = 1f;
        public static bool QuickMenuEnabled = true;
        public static bool QuickMenuLeft = true;
        public static bool TabletEnabled = true;
        public static bool SpawnGunThumbstickScroll;

        // User-created grouping categories (custom categories).
        public const string CustomCategoryPrefix = "★ ";
        /// <summary>
        /// Load clears and refills these lists in place rather than replacing them, so references
        /// held elsewhere stay valid.
        /// </summary>
        public static readonly List<CustomCategory> CustomAvatarCategories = new List<CustomCategory>();
        public static readonly List<CustomCategory> CustomSpawnableCategories = new List<CustomCategory>();
        /// <summary>
        /// Incremented when Load finishes reading the categories, when a category is created and
        /// when a barcode is toggled in one. Nothing else changes it.
        /// </summary>
        public static int CustomCategoryVersion;

        /// <summary>
        /// Load clamps SpawnMode to 0..2 and both bindings to 0..5, and it keeps the two bindings
        /// different.
        /// </summary>
        public static int SpawnMode;
        public static int QuickAvatarBinding;
        public static int QuickSpawnBinding = 1;
        public static bool QuickAvatarEnabled = true;
        public static bool QuickSpawnEnabled = true;
        public static string QuickAvatarBarcode = "";
        public static string QuickSpawnBarcode = "";

        /// <summary>
        /// Tab 0 selects the avatar lists and any other tab the spawnable ones. Recents are ordered
        /// newest first and capped at 80 by RecordRecent.
        /// </summary>
        public static readonly List<string> FavoriteAvatars = new List<string>();
        public static readonly List<string> FavoriteSpawnables = new List<string>();
        public static readonly List<string> RecentAvatars = new List<string>();
        public static readonly List<string> RecentSpawnables = new List<string>();

        /// <summary>
        /// Load and SetPanelYaw both clamp these to -60..60.
        /// </summary>
        public static float SpawnerPanelYaw;
        public static float AvatarPanelYaw;
        public static float AbilityPanelYaw;

        /// <summary>
        /// Entry handles stay null until Load creates them; Save checks every one of them before
        /// writing.
        /// </summary>
        private static MelonPreferences_Category _category;
        private static MelonPreferences_Entry<int> _color;
        private static MelonPreferences_Entry<int> _skin;
        private static MelonPreferences_Entry<bool> _threeMenus;
        private static MelonPreferences_Entry<bool> _leftHanded;
        private static MelonPreferences_Entry<bool> _panicButtonEnabled;
        private static MelonPreferences_Entry<bool> _menuEnabled;
        private static MelonPreferences_Entry<bool> _showModTags;
        private static MelonPreferences_Entry<bool> _showRedacted;
        private static MelonPreferences_Entry<bool> _instantFollow;
        private static MelonPreferences_Entry<float> _menuScale;
        private static MelonPreferences_Entry<bool> _quickMenuEnabled;
        private static MelonPreferences_Entry<bool> _quickMenuLeft;
        private static MelonPreferences_Entry<bool> _tabletEnabled;
        private static MelonPreferences_Entry<bool> _spawnGunThumbstickScroll;
        private static MelonPreferences_Entry<string> _customAvatarCategories;
        private static MelonPreferences_Entry<string> _customSpawnableCategories;
        private static MelonPreferences_Entry<int> _spawnMode;
        private static MelonPreferences_Entry<int> _quickAvatarBinding;
        private static MelonPreferences_Entry<int> _quickSpawnBinding;
        private static MelonPreferences_Entry<bool> _quickAvatarEnabled;
        private static MelonPreferences_Entry<bool> _quickSpawnEnabled;
        private static MelonPreferences_Entry<string> _quickAvatarBarcode;
        private static MelonPreferences_Entry<string> _quickSpawnBarcode;
        private static MelonPreferences_Entry<string> _favoriteAvatars;
        private static MelonPreferences_Entry<string> _favoriteSpawnables;
        private static MelonPreferences_Entry<string> _recentAvatars;
        private static MelonPreferences_Entry<string> _recentSpawnables;
        private static MelonPreferences_Entry<float> _spawnerYaw;
        private static MelonPreferences_Entry<float> _avatarYaw;
        private static MelonPreferences_Entry<float> _abilityYaw;

        public static void Load()
        {
            try
            {
                // The second argument of each CreateEntry is the default used when the preferences
                // hold no value for that key.
                _category = MelonPreferences.CreateCategory("telvania");
                _color = _category.CreateEntry("MenuColor", 0);
                _skin = _category.CreateEntry("MenuSkin", -1);
                _threeMenus = _category.CreateEntry("ThreeMenus", false);
                _leftHanded = _category.CreateEntry("LeftHanded", false);
                _panicButtonEnabled = _category.CreateEntry("PanicButtonEnabled", false);
                _menuEnabled = _category.CreateEntry("MenuEnabled", true);
                _showModTags = _category.CreateEntry("PrivacyShowModTags", true);
                _showRedacted = _category.CreateEntry("ShowRedactedBarcodes", false);
                _instantFollow = _category.CreateEntry("InstantMenuFollow", false);
                _menuScale = _category.CreateEntry("MenuScaleFactor", 1f);
                _quickMenuEnabled = _category.CreateEntry("QuickMenuEnabled", true);
                _quickMenuLeft = _category.CreateEntry("QuickMenuLeftWrist", true);
                _tabletEnabled = _category.CreateEntry("TabletEnabled", true);
                _spawnGunThumbstickScroll = _category.CreateEntry("SpawnGunThumbstickScroll", false);
                _customAvatarCategories = _category.CreateEntry("CustomAvatarCategories", "");
                _customSpawnableCategories = _category.CreateEntry("CustomSpawnableCategories", "");
                _spawnMode = _category.CreateEntry("SpawnMode", 0);
                _quickAvatarBinding = _category.CreateEntry("QuickAvatarBinding", 0);
                _quickSpawnBinding = _category.CreateEntry("QuickSpawnBinding", 1);
                _quickAvatarEnabled = _category.CreateEntry("QuickAvatarEnabled", true);
                _quickSpawnEnabled = _category.CreateEntry("QuickSpawnEnabled", true);
                _quickAvatarBarcode = _category.CreateEntry("QuickAvatarBarcode", "");
                _quickSpawnBarcode = _category.CreateEntry("QuickSpawnBarcode", "");
                _favoriteAvatars = _category.CreateEntry("FavoriteAvatars", "");
                _favoriteSpawnables = _category.CreateEntry("FavoriteSpawnables", "");
                _recentAvatars = _category.CreateEntry("RecentAvatars", "");
                _recentSpawnables = _category.CreateEntry("RecentSpawnables", "");
                _spawnerYaw = _category.CreateEntry("SpawnerPanelYaw", 0f);
                _avatarYaw = _category.CreateEntry("AvatarPanelYaw", 0f);
                _abilityYaw = _category.CreateEntry("AbilityPanelYaw", 0f);

                // A stored color index past the end of Theme.Colors becomes the last color, and a
                // negative one becomes 0.
                Theme.Index = Mathf.Clamp(_color.Value, 0, Theme.Colors.Length - 1);
                int skinValue = Mathf.Clamp(_skin.Value, -1, Theme.LastSkin);
                // A stored value equal to the retired violet skin becomes no skin (-1) plus the
                // violet color, and the next Save writes it back in that form.
                if (skinValue == Theme.RetiredVioletSkin)
                {
                    Theme.SkinIndex = -1;
                    Theme.Index = Theme.VioletColorIndex;
                }
                else
                {
                    // Some skins override the clamped color. Solo dread and any skin at or above
                    // RenzoSkin set Index to -1. That -1 is saved as MenuColor, so on reload it
                    // first clamps to 0 and is then set back to -1 here. A skin matching none of
                    // these branches keeps the clamped color.
                    Theme.SkinIndex = skinValue;
                    if (skinValue == 0) Theme.Index = 0;
                    else if (skinValue == Theme.SoloDreadSkin) Theme.Index = -1;
                    else if (skinValue == Theme.BubbleGumSkin) Theme.Index = Theme.BubbleGumColorIndex;
                    else if (skinValue == Theme.LightYellowSkin) Theme.Index = Theme.LightYellowColorIndex;
                    else if (skinValue >= Theme.RenzoSkin) Theme.Index = -1;
                }
                ThreeMenus = _threeMenus.Value;
                LeftHanded = _leftHanded.Value;
                PanicButtonEnabled = _panicButtonEnabled.Value;
                MenuEnabled = _menuEnabled.Value;
                ShowModTags = _showModTags.Value;
                ShowRedacted = _showRedacted.Value;
                MenuFollowInstant = _instantFollow.Value;
                // This is the same 0.6..1.4 range that ChangeMenuScale enforces.
                MenuScaleFactor = Mathf.Clamp(_menuScale.Value, 0.6f, 1.4f);
                QuickMenuEnabled = _quickMenuEnabled.Value;
                QuickMenuLeft = _quickMenuLeft.Value;
                TabletEnabled = _tabletEnabled.Value;
                SpawnGunThumbstickScroll = _spawnGunThumbstickScroll.Value;
                LoadCustomCategories(CustomAvatarCategories, _customAvatarCategories.Value);
                LoadCustomCategories(CustomSpawnableCategories, _customSpawnableCategories.Value);
                // Bumped after both category lists are rebuilt, so anything that tracks the
                // version rebuilds from the loaded data.
                CustomCategoryVersion++;
                SpawnMode = Mathf.Clamp(_spawnMode.Value, 0, 2);
                QuickAvatarBinding = Mathf.Clamp(_quickAvatarBinding.Value, 0, 5);
                QuickSpawnBinding = Mathf.Clamp(_quickSpawnBinding.Value, 0, 5);
                // The avatar binding wins a clash, and the spawn binding moves to the next value,
                // wrapping at 6. For example, both 2 gives spawn 3, and both 5 gives spawn 0.
                if (QuickAvatarBinding == QuickSpawnBinding)
                    QuickSpawnBinding = (QuickSpawnBinding + 1) % 6;
                QuickAvatarEnabled = _quickAvatarEnabled.Value;
                QuickSpawnEnabled = _quickSpawnEnabled.Value;
                // The ?? guards against a null string read back from the preferences.
                QuickAvatarBarcode = _quickAvatarBarcode.Value ?? "";
                QuickSpawnBarcode = _quickSpawnBarcode.Value ?? "";
                LoadBarcodeList(FavoriteAvatars, _favoriteAvatars.Value);
                LoadBarcodeList(FavoriteSpawnables, _favoriteSpawnables.Value);
                LoadBarcodeList(RecentAvatars, _recentAvatars.Value);
                LoadBarcodeList(RecentSpawnables, _recentSpawnables.Value);
                SpawnerPanelYaw = Mathf.Clamp(_spawnerYaw.Value, -60f, 60f);
                AvatarPanelYaw = Mathf.Clamp(_avatarYaw.Value, -60f, 60f);
                AbilityPanelYaw = Mathf.Clamp(_abilityYaw.Value, -60f, 60f);
            }
            catch (Exception e)
            {
                // An exception skips every later assignment. Fields after that point keep their
                // previous values, and entries not yet created stay null, so every later Save
                // returns without writing.
                Melon<Main>.Logger.Warning("Could not load saved settings: " + e.Message);
            }
        }

        public static void Save()
        {
            try
            {
                // If Load has not run, or stopped partway, at least one entry is null and Save
                // returns silently.
                if (_color == null || _skin == null || _threeMenus == null || _leftHanded == null ||
                    _panicButtonEnabled == null || _menuEnabled == null || _showModTags == null ||
                    _showRedacted == null || _instantFollow == null || _favoriteAvatars == null ||
                    _favoriteSpawnables == null || _recentAvatars == null || _recentSpawnables == null ||
                    _spawnerYaw == null || _avatarYaw == null || _abilityYaw == null ||
                    _menuScale == null || _spawnMode == null || _quickAvatarBinding == null ||
                    _quickSpawnBinding == null || _quickAvatarEnabled == null || _quickSpawnEnabled == null ||
                    _quickAvatarBarcode == null || _quickSpawnBarcode == null || _quickMenuEnabled == null ||
                    _quickMenuLeft == null || _tabletEnabled == null || _spawnGunThumbstickScroll == null ||
                    _customAvatarCategories == null || _customSpawnableCategories == null)
                    return;
                // Theme.Index can be -1 here for some skins; the clamp and the skin branch in Load
                // handle that on reload.
                _color.Value = Theme.Index;
                _skin.Value = Theme.SkinIndex;
                _threeMenus.Value = ThreeMenus;
                _leftHanded.Value = LeftHanded;
                _panicButtonEnabled.Value = PanicButtonEnabled;
                _menuEnabled.Value = MenuEnabled;
                _showModTags.Value = ShowModTags;
                _showRedacted.Value = ShowRedacted;
                _instantFollow.Value = MenuFollowInstant;
                // The scale is written as it stands, and Load clamps it back into 0.6..1.4 if it
                // was set outside that range.
                _menuScale.Value = MenuScaleFactor;
                _quickMenuEnabled.Value = QuickMenuEnabled;
                _quickMenuLeft.Value = QuickMenuLeft;
                _tabletEnabled.Value = TabletEnabled;
                _spawnGunThumbstickScroll.Value = SpawnGunThumbstickScroll;
                _customAvatarCategories.Value = SaveCustomCategories(CustomAvatarCategories);
                _customSpawnableCategories.Value = SaveCustomCategories(CustomSpawnableCategories);
                _spawnMode.Value = SpawnMode;
                _quickAvatarBinding.Value = QuickAvatarBinding;
                _quickSpawnBinding.Value = QuickSpawnBinding;
                _quickAvatarEnabled.Value = QuickAvatarEnabled;
                _quickSpawnEnabled.Value = QuickSpawnEnabled;
                _quickAvatarBarcode.Value = QuickAvatarBarcode ?? "";
                _quickSpawnBarcode.Value = QuickSpawnBarcode ?? "";
                _favoriteAvatars.Value = SaveBarcodeList(FavoriteAvatars);
                _favoriteSpawnables.Value = SaveBarcodeList(FavoriteSpawnables);
                _recentAvatars.Value = SaveBarcodeList(RecentAvatars);
                _recentSpawnables.Value = SaveBarcodeList(RecentSpawnables);
                _spawnerYaw.Value = SpawnerPanelYaw;
                _avatarYaw.Value = AvatarPanelYaw;
                _abilityYaw.Value = AbilityPanelYaw;
                // This writes the preferences and runs on every mutator call, so each toggle or
                // recorded recent persists at once.
                MelonPreferences.Save();
            }
            catch (Exception e)
            {
                Melon<Main>.Logger.Warning("Could not save settings: " + e.Message);
            }
        }

        /// <summary>
        /// The amount may be negative. For example, 1.3 + 0.2 gives 1.4, and 0.7 - 0.3 gives 0.6.
        /// </summary>
        public static void ChangeMenuScale(float amount)
        {
            MenuScaleFactor = Mathf.Clamp(MenuScaleFactor + amount, 0.6f, 1.4f);
            Save();
        }

        /// <summary>
        /// Matching ignores case, as ToggleFavorite's does.
        /// </summary>
        public static bool IsFavorite(int tab, string barcode) =>
            BarcodeList(tab, true).Exists(x => string.Equals(x, barcode, StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// A null or empty barcode is ignored. Otherwise the first case-insensitive match is
        /// removed, or the barcode is appended with the casing given.
        /// </summary>
        public static void ToggleFavorite(int tab, string barcode)
        {
            if (string.IsNullOrEmpty(barcode)) return;
            var list = BarcodeList(tab, true);
            int index = list.FindIndex(x => string.Equals(x, barcode, StringComparison.OrdinalIgnoreCase));
            if (index >= 0) list.RemoveAt(index);
            else list.Add(barcode);
            Save();
        }

        /// <summary>
        /// Returns the position in the recents list, where 0 is the newest, or -1 when absent. A
        /// null barcode matches nothing, so it returns -1.
        /// </summary>
        public static int RecentIndex(int tab, string barcode) =>
            BarcodeList(tab, false).FindIndex(x => string.Equals(x, barcode, StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Every case-insensitive copy is removed before the barcode is inserted at the front, so
        /// an entry at position 10 moves to 0 with the count unchanged. A new barcode added to a
        /// full list of 80 makes 81, and the oldest entry is then dropped.
        /// </summary>
        public static void RecordRecent(int tab, string barcode)
        {
            if (string.IsNullOrEmpty(barcode)) return;
            var list = BarcodeList(tab, false);
            list.RemoveAll(x => string.Equals(x, barcode, StringComparison.OrdinalIgnoreCase));
            list.Insert(0, barcode);
            if (list.Count > 80) list.RemoveRange(80, list.Count - 80);
            Save();
        }

        /// <summary>
        /// Any tab other than 0, negatives included, maps to the spawnable lists.
        /// </summary>
        private static List<string> BarcodeList(int tab, bool favorites)
        {
            if (tab == 0) return favorites ? FavoriteAvatars : RecentAvatars;
            return favorites ? FavoriteSpawnables : RecentSpawnables;
        }

        /// <summary>
        /// Tokens that are not valid Base64 are dropped by the empty catch. Duplicates are skipped
        /// only on an exact, case-sensitive match. The Base64 alphabet has no ';', ':' or '|',
        /// which is why those characters can serve as separators.
        /// </summary>
        private static void LoadBarcodeList(List<string> destination, string value)
        {
            destination.Clear();
            if (string.IsNullOrEmpty(value)) return;
            foreach (string token in value.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                try { string barcode = System.Text.Encoding.UTF8.GetString(System.Convert.FromBase64String(token)); if (!destination.Contains(barcode)) destination.Add(barcode); }
                catch { }
            }
        }

        /// <summary>
        /// An empty list gives "". For example, ["ab", "c"] becomes "YWI=;Yw==".
        /// </summary>
        private static string SaveBarcodeList(List<string> values)
        {
            var tokens = new string[values.Count];
            for (int i = 0; i < values.Count; i++) tokens[i] = System.Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(values[i]));
            return string.Join(";", tokens);
        }

        // base64 name:barcode list; categories separated by '|'.
        private static void LoadCustomCategories(List<CustomCategory> destination, string value)
        {
            // Each token is split at its first ':'. A token with no ':' or with nothing before it
            // is skipped, as is a name that is blank after trimming. Invalid Base64 in the name or
            // the barcode part drops only that one category. Names are not deduplicated or
            // shortened here.
            destination.Clear();
            if (string.IsNullOrEmpty(value)) return;
            foreach (string token in value.Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries))
            {
                try
                {
                    int colon = token.IndexOf(':');
                    if (colon <= 0) continue;
                    string name = System.Text.Encoding.UTF8.GetString(System.Convert.FromBase64String(token.Substring(0, colon))).Trim();
                    if (name.Length == 0) continue;
                    var category = new CustomCategory { Name = name };
                    LoadBarcodeList(category.Barcodes, token.Substring(colon + 1));
                    destination.Add(category);
                }
                catch { }
            }
        }

        /// <summary>
        /// For example, a category "A" holding ["ab"] becomes "QQ==:YWI=". An empty category
        /// becomes "QQ==:", which loads back as "A" with no barcodes.
        /// </summary>
        private static string SaveCustomCategories(List<CustomCategory> categories)
        {
            var tokens = new List<string>(categories.Count);
            foreach (var category in categories)
            {
                string name = System.Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(category.Name));
                tokens.Add(name + ":" + SaveBarcodeList(category.Barcodes));
            }
            return string.Join("|", tokens);
        }

        /// <summary>
        /// As with BarcodeList, any tab other than 0 selects the spawnable categories.
        /// </summary>
        private static List<CustomCategory> CustomCategoryList(int tab) =>
            tab == 0 ? CustomAvatarCategories : CustomSpawnableCategories;

        // Display names (prefixed) of the tab's custom categories.
        public static List<string> CustomCategoryNames(int tab)
        {
            // A new list is built on each call, so callers may change it freely.
            var names = new List<string>();
            foreach (var category in CustomCategoryList(tab)) names.Add(CustomCategoryPrefix + category.Name);
            return names;
        }

        /// <summary>
        /// An ordinal prefix check, so a null or empty name is never custom.
        /// </summary>
        public static bool IsCustomCategory(string displayName) =>
            !string.IsNullOrEmpty(displayName) && displayName.StartsWith(CustomCategoryPrefix, StringComparison.Ordinal);

        /// <summary>
        /// Strips the prefix and returns the first category whose name matches ignoring case. It
        /// returns null when the prefix is missing or no name matches.
        /// </summary>
        private static CustomCategory FindCustomCategory(int tab, string displayName)
        {
            if (!IsCustomCategory(displayName)) return null;
            string name = displayName.Substring(CustomCategoryPrefix.Length);
            foreach (var category in CustomCategoryList(tab))
                if (string.Equals(category.Name, name, StringComparison.OrdinalIgnoreCase)) return category;
            return null;
        }

        // Returns the display name of the new (or already existing) category, null for an invalid name.
        public static string CreateCustomCategory(int tab, string name)
        {
            // The name is trimmed and then cut to 20 characters. For example, "  Cars  " gives "★
            // Cars".
            name = (name ?? "").Trim();
            if (name.Length == 0) return null;
            if (name.Length > 20) name = name.Substring(0, 20);
            var list = CustomCategoryList(tab);
            // A case-insensitive duplicate returns the existing category's display name in its
            // stored casing, with no save and no version bump. For example, asking for "CARS" when
            // "Cars" exists returns "★ Cars".
            foreach (var category in list)
                if (string.Equals(category.Name, name, StringComparison.OrdinalIgnoreCase))
                    return CustomCategoryPrefix + category.Name;
            list.Add(new CustomCategory { Name = name });
            CustomCategoryVersion++;
            Save();
            return CustomCategoryPrefix + name;
        }

        /// <summary>
        /// Returns false for an unknown category name or an empty barcode.
        /// </summary>
        public static bool IsInCustomCategory(int tab, string displayName, string barcode)
        {
            var category = FindCustomCategory(tab, displayName);
            if (category == null || string.IsNullOrEmpty(barcode)) return false;
            return category.Barcodes.FindIndex(x => string.Equals(x, barcode, StringComparison.OrdinalIgnoreCase)) >= 0;
        }

        /// <summary>
        /// An unknown category or an empty barcode returns without bumping the version or saving.
        /// Otherwise the barcode is added or removed, ignoring case, as in ToggleFavorite.
        /// </summary>
        public static void ToggleCustomCategory(int tab, string displayName, string barcode)
        {
            var category = FindCustomCategory(tab, displayName);
            if (category == null || string.IsNullOrEmpty(barcode)) return;
            int index = category.Barcodes.FindIndex(x => string.Equals(x, barcode, StringComparison.OrdinalIgnoreCase));
            if (index >= 0) category.Barcodes.RemoveAt(index);
            else category.Barcodes.Add(barcode);
            CustomCategoryVersion++;
            Save();
        }

        /// <summary>
        /// Tab 0 maps to the avatar panel, 1 to the spawner panel and 2 to the ability panel. Any
        /// other value gives 0.
        /// </summary>
        public static float PanelYaw(int fixedTab)
        {
            if (fixedTab == 0) return AvatarPanelYaw;
            if (fixedTab == 1) return SpawnerPanelYaw;
            if (fixedTab == 2) return AbilityPanelYaw;
            return 0f;
        }

        public static void SetPanelYaw(int fixedTab, float yaw)
        {
            // For example, 75 becomes 60. An unknown tab stores nothing but still reaches Save.
            yaw = Mathf.Clamp(yaw, -60f, 60f);
            if (fixedTab == 0) AvatarPanelYaw = yaw;
            else if (fixedTab == 1) SpawnerPanelYaw = yaw;
            else if (fixedTab == 2) AbilityPanelYaw = yaw;
            Save();
        }
    }
}
