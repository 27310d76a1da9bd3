/*
 * Builds one world-space text label under a parent transform. It uses a TextMeshPro component when
 * a TMP font asset can be found, and falls back to a legacy TextMesh when no asset is found or TMP
 * setup throws. The font asset, the builtin fallback font and the once-only mode log are static,
 * so every label shares them; they are filled lazily on the first Create and cleared only by
 * ResetFont. Each instance keeps a character budget from its size and the last text and color it
 * applied, so repeated Text and SetColor calls with unchanged values skip the component writes.
 */
using System;
using MelonLoader;
using UnityEngine;

namespace BoneMenu
{
    public class UiText
    {
        // Name hints for loaded TMP font assets, used when no font can be
        // generated from the OS font.
        private static readonly string[] SharpFontHints =
        {
            "Audiowide", "Orbitron", "Oxanium", "Nasalization", "Michroma", "Aldrich", "Rajdhani", "Eurostile", "Bank Gothic", "DIN Next", "Roboto Condensed", "Barlow Condensed"
        };
        /// <summary>
        /// Last string written to the component, after any TextMesh truncation. It starts empty, so
        /// setting Text to "" on a new label writes nothing.
        /// </summary>
        private string _current = "";

        // TextMeshPro when a font asset is available, otherwise the older TextMesh.
        public GameObject Go;
        private Il2CppTMPro.TextMeshPro _tmp;
        private TextMesh _tm;
        /// <summary>
        /// Character budget from MaxCharsFor. Text longer than this gets tighter spacing on TMP
        /// labels and is cut on TextMesh labels.
        /// </summary>
        private int _maxChars;
        private Color _shownColor;
        /// <summary>
        /// Shared by all labels so the text mode is logged once per font resolution. TryTmp's
        /// failure path leaves it unset, so the fallback that follows still logs.
        /// </summary>
        private static bool _loggedMode;
        private static Font _font;
        private static bool _tmpFontResolved;
        private static Il2CppTMPro.TMP_FontAsset _tmpFont;

        /// <summary>
        /// Clears the shared caches so the next Create resolves fonts again. Labels already built
        /// keep the components and fonts they were given.
        /// </summary>
        public static void ResetFont()
        {
            _tmpFontResolved = false;
            _tmpFont = null;
            _font = null;
            _loggedMode = false;
        }

        public static UiText Create(Transform parent, string text, float x, float y, float w, float h,
            float z, int queue, Color color)
        {
            var ui = new UiText();
            ui.Go = new GameObject("Label_" + text);
            ui.Go.transform.SetParent(parent, false);
            ui.Go.transform.localPosition = new Vector3(x, y, z);
            // TMP is tried first. Only a false result, from a missing font asset or a thrown
            // exception, leads to the TextMesh path.
            if (!ui.TryTmp(w, h, queue, color))
                ui.UseTextMesh(w, h, queue, color);
            ui._shownColor = color;
            // Goes through the setter, so the first text gets the same spacing or truncation rules
            // as later updates.
            ui.Text = text;
            return ui;
        }

        /// Left-anchored alignment.
        public void SetLeftAligned()
        {
            try
            {
                if (_tmp != null)
                {
                    // wider left/right padding than the centered default
                    _tmp.alignment = Il2CppTMPro.TextAlignmentOptions.Left;
                    _tmp.margin = new Vector4(0.008f, 0.002f, 0.008f, 0.002f);
                }
            }
            catch { }
            try
            {
                if (_tm != null)
                {
                    _tm.anchor = TextAnchor.MiddleLeft;
                    _tm.alignment = TextAlignment.Left;
                }
            }
            catch { }
        }

        public void SetColor(Color color)
        {
            // Channels within 0.002 of the last shown color count as unchanged, so repeated calls
            // with the same color write nothing.
            if (SameColor(color, _shownColor)) return;
            _shownColor = color;
            try { if (_tmp != null) _tmp.color = color; } catch { }
            try { if (_tm != null) _tm.color = color; } catch { }
        }

        private static bool SameColor(Color a, Color b) =>
            Mathf.Abs(a.r - b.r) < 0.002f && Mathf.Abs(a.g - b.g) < 0.002f
            && Mathf.Abs(a.b - b.b) < 0.002f && Mathf.Abs(a.a - b.a) < 0.002f;

        // character budget for a label of this size; longer text gets tighter
        // tracking (TextMeshPro) or is truncated (TextMesh).
        private static int MaxCharsFor(float w, float h)
        {
            // Height is measured against 0.062 and clamped. For w 0.25 and h 0.062, s is 1 and the
            // budget is 0.25 / 0.0128, truncated to 19 characters. For h 0.02, s clamps up to 0.4.
            float s = Mathf.Clamp(h / 0.062f, 0.4f, 1.5f);
            // The cast truncates toward zero, and the result is never less than 4, even for very
            // narrow labels.
            return Math.Max(4, (int)(w / (0.0128f * s)));
        }

        private bool TryTmp(float w, float h, int queue, Color color)
        {
            try
            {
                // The resolved asset is cached, so only the first label pays for generating or
                // searching fonts.
                var fontAsset = ResolveSharpFont();
                if (fontAsset == null) return false;
                _tmp = Go.AddComponent<Il2CppTMPro.TextMeshPro>();
                _tmp.font = fontAsset;
                _tmp.rectTransform.sizeDelta = new Vector2(w, h);
                _tmp.enableAutoSizing = true;
                _tmp.fontStyle = Il2CppTMPro.FontStyles.Bold;
                _tmp.characterSpacing = 1.35f;
                _tmp.fontSizeMin = Settings.LabelMinFontSize;
                _tmp.fontSizeMax = 2.0f;
                _tmp.enableWordWrapping = false;
                _tmp.overflowMode = Il2CppTMPro.TextOverflowModes.Ellipsis;
                _tmp.alignment = Il2CppTMPro.TextAlignmentOptions.Center;
                _tmp.margin = new Vector4(0.004f, 0.002f, 0.004f, 0.002f);
                _tmp.color = color;
                _maxChars = MaxCharsFor(w, h);
                try { _tmp.fontMaterial.renderQueue = queue; } // fontSharedMaterial writes the shared asset material
                catch { }
                if (!_loggedMode)
                {
                    _loggedMode = true;
                    Melon<Main>.Logger.Msg("Menu text: TextMeshPro, font '" + fontAsset.name + "'");
                }
                return true;
            }
            catch (System.Exception e)
            {
                // Warns only while no mode has been logged yet. The false result then sends Create
                // to the TextMesh path.
                if (!_loggedMode)
                    Melon<Main>.Logger.Warning("TextMeshPro text failed (" + e.Message + "), using the older TextMesh.");
                _tmp = null;
                return false;
            }
        }

        private static Il2CppTMPro.TMP_FontAsset ResolveSharpFont()
        {
            // Resolution runs at most once until ResetFont. Later calls return the cached result,
            // even when it is null.
            if (_tmpFontResolved) return _tmpFont;
            _tmpFontResolved = true;
            // TMP's default asset is the result if neither the generated font nor any hint match
            // succeeds.
            _tmpFont = Il2CppTMPro.TMP_Settings.defaultFontAsset;
            try
            {
                // generated once and cached until ResetFont
                var osFont = Font.CreateDynamicFontFromOSFont("Comic Sans MS", 64);
                if (osFont != null)
                {
                    var comic = Il2CppTMPro.TMP_FontAsset.CreateFontAsset(osFont);
                    if (comic != null)
                    {
                        comic.name = "AlphaClip Comic Sans";
                        _tmpFont = comic;
                        Melon<Main>.Logger.Msg("Menu text: generated playful font from Comic Sans MS");
                        return _tmpFont;
                    }
                }
            }
            catch (System.Exception e)
            {
                Melon<Main>.Logger.Warning("Could not create playful menu font: " + e.Message);
            }
            try
            {
                var assets = Resources.FindObjectsOfTypeAll(Il2CppInterop.Runtime.Il2CppType.Of<Il2CppTMPro.TMP_FontAsset>());
                // Hints are the outer loop, so the earliest hint in the list that any loaded asset
                // name contains wins, whatever the asset order. Matching is a case-insensitive
                // substring test.
                foreach (string hint in SharpFontHints)
                    for (int i = 0; i < assets.Length; i++)
                    {
                        var asset = assets[i] != null ? assets[i].TryCast<Il2CppTMPro.TMP_FontAsset>() : null;
                        if (asset == null || string.IsNullOrEmpty(asset.name)) continue;
                        if (asset.name.IndexOf(hint, StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            _tmpFont = asset;
                            return _tmpFont;
                        }
                    }
            }
            catch { }
            // A failure during the search keeps the earlier value, which is the default asset.
            return _tmpFont;
        }

        private void UseTextMesh(float w, float h, int queue, Color color)
        {
            // The builtin font is looked up once and shared by all labels. The second name is
            // tried only when the first is not found.
            if (_font == null)
            {
                var builtinFont = Resources.GetBuiltinResource(Il2CppInterop.Runtime.Il2CppType.Of<Font>(), "LegacyRuntime.ttf");
                if (builtinFont == null) builtinFont = Resources.GetBuiltinResource(Il2CppInterop.Runtime.Il2CppType.Of<Font>(), "Arial.ttf");
                _font = builtinFont != null ? builtinFont.TryCast<Font>() : null;
            }
            if (!_loggedMode)
            {
                _loggedMode = true;
                Melon<Main>.Logger.Msg("Menu text: old TextMesh fallback");
            }
            // glyph size follows the label height, clamped like MaxCharsFor
            float s = Mathf.Clamp(h / 0.062f, 0.4f, 1.5f);
            _maxChars = MaxCharsFor(w, h);
            _tm = Go.AddComponent<TextMesh>();
            _tm.fontSize = Settings.LabelFontSize;
            _tm.characterSize = Settings.LabelCharacterSize * s;
            _tm.anchor = TextAnchor.MiddleCenter;
            _tm.alignment = TextAlignment.Center;
            _tm.fontStyle = FontStyle.Bold;
            _tm.color = color;
            // If no builtin font is found, the TextMesh keeps its own font and material, and the
            // render queue is not set.
            if (_font != null)
            {
                _tm.font = _font;
                var mr = Go.GetComponent<MeshRenderer>();
                mr.material = _font.material;
                mr.material.renderQueue = queue; // same overlay queue as the TMP path
            }
        }

        public string Text
        {
            set
            {
                string t = value ?? "";
                if (_tmp != null)
                {
                    // Long compact labels switch to tighter tracking before
                    // ellipsis, rather than shrinking until unreadable.
                    bool tight = _maxChars > 0 && t.Length > _maxChars;
                    // Spacing is set before the unchanged-text check, so it is recomputed on every
                    // assignment. With a budget of 19, a 25-character label uses
                    // LongLabelCharacterSpacing and a 12-character one goes back to 1.35.
                    _tmp.characterSpacing = tight ? Settings.LongLabelCharacterSpacing : 1.35f;
                    if (t == _current) return;
                    _current = t;
                    _tmp.text = t;
                }
                else if (_tm != null)
                {
                    // truncate instead of shrinking
                    if (t.Length > _maxChars)
                        t = t.Substring(0, Math.Max(1, _maxChars - 1)) + ".";
                    // Compares the cut form. With a budget of 10, a 15-character string becomes
                    // its first 9 characters plus ".", 10 in all.
                    if (t == _current) return;
                    _current = t;
                    _tm.text = t;
                }
            }
        }
    }
}
