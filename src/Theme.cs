/*
 * Holds the menu's colour and skin state and derives every themed colour from it. A plain colour
 * is an index into Colors with SkinIndex at -1. A skin is SkinIndex 0, 1, 3, 4 or 5, and it
 * overrides the accent and related colours. Set and SetSkin are the only methods here that change
 * the state. Each accepted change bumps Version and calls Prefs.Save. The two texture properties
 * each load their artwork once, on first read, and cache the result, including a null result.
 */
using System;
using System.IO;
using System.Collections.Generic;
using UnityEngine;
using MelonLoader;

namespace BoneMenu
{
    public static class Theme
    {
        /// <summary>
        /// Names and Colors are parallel arrays of 15 entries each, so a name at position i
        /// describes Colors[i].
        /// </summary>
        public static readonly string[] Names = {"Purple", "Blue", "Cyan", "Green", "Orange", "Red", "Pink", "Gray", "Scarlet", "Mint blue", "Orange cream", "Deep green", "Violet", "Bubble gum", "Light yellow"};
        public static readonly Color[] Colors =
        {
            new Color(0.6f,0.3f,0.65f,1f),
            new Color(0.25f,0.45f,0.9f,1f),
            new Color(0.15f,0.7f,0.8f,1f),
            new Color(0.25f,0.65f,0.35f,1f),
            new Color(0.92f,0.55f,0.15f,1f),
            new Color(0.8f,0.25f,0.25f,1f),
            new Color(0.9f,0.4f,0.7f,1f),
            new Color(0.62f,0.62f,0.68f,1f),
            new Color(1f,0.14f,0f,1f),
            new Color(0.35f,0.82f,0.78f,1f),
            new Color(0.96f,0.55f,0.22f,1f),
            new Color(0.018f,0.095f,0.045f,1f),
            new Color(0.62f,0.30f,0.95f,1f),
            new Color(1f,0.22f,0.62f,1f),
            new Color(1f,0.84f,0.24f,1f)
        };

        /// <summary>
        /// These indices point into Colors; Set sends the bubble gum and light yellow entries to
        /// their skins instead of storing them as plain colours.
        /// </summary>
        public const int OrangeCreamIndex = 10;
        public const int VioletColorIndex = 12;
        public const int BubbleGumColorIndex = 13;
        public const int LightYellowColorIndex = 14;

        /// <summary>
        /// Skin ids stored in SkinIndex, where -1 means no skin; SetSkin accepts only 0, 1, 3, 4
        /// and 5.
        /// </summary>
        public const int RetiredVioletSkin = 2;
        public const int RenzoSkin = 3;
        public const int SoloDreadSkin = 1;
        public const int BubbleGumSkin = 4;
        public const int LightYellowSkin = 5;
        public const int LastSkin = 5;
        public static int SkinIndex = -1;

        public static readonly Color RenzoAccent = new Color(1.00f, 0.38f, 0.15f, 1f);
        public static readonly Color VelrinexButton = new Color(1f, 1f, 1f, 0.96f);
        public static readonly Color VelrinexButtonHover = new Color(0.84f, 0.84f, 0.84f, 1f);
        public static readonly Color VelrinexButtonDisabled = new Color(0.96f, 0.96f, 0.96f, 0.46f);
        public static readonly Color VelrinexText = new Color(0.045f, 0.045f, 0.045f, 1f);
        public static bool IsVelrinex => SkinIndex == RenzoSkin;
        public static readonly Color SoloDreadAccent = new Color(0.64f, 0.24f, 1.00f, 1f);
        public static readonly Color SoloDreadTip = new Color(0.92f, 0.38f, 1.00f, 1f);
        public static readonly Color SoloDreadBackground = new Color(0.018f, 0.006f, 0.032f, 0.34f);
        public static readonly Color SoloDreadPanel = new Color(0.075f, 0.025f, 0.135f, 0.30f);
        public static bool IsSoloDread => SkinIndex == SoloDreadSkin;
        public static readonly Color BubbleGumAccent = new Color(1f, 0.22f, 0.62f, 1f);
        public static readonly Color BubbleGumTip = new Color(0.38f, 0.70f, 1f, 1f);
        public static readonly Color BubbleGumBackground = new Color(0.17f, 0.025f, 0.090f, 0.30f);
        public static readonly Color BubbleGumPanel = new Color(0.24f, 0.035f, 0.13f, 0.26f);
        public static readonly Color BubbleGumGradientBottom = new Color(0.55f, 0.03f, 0.23f, 0.92f);
        public static readonly Color BubbleGumGradientTop = new Color(0.29f, 0.21f, 0.48f, 0.90f);
        public static bool IsBubbleGum => SkinIndex == BubbleGumSkin;
        public static readonly Color LightYellowAccent = new Color(1.00f, 0.84f, 0.24f, 1f);
        public static readonly Color LightYellowTip = new Color(1.00f, 0.47f, 0.07f, 1f);
        public static readonly Color LightYellowBackground = new Color(0.15f, 0.10f, 0.02f, 0.30f);
        public static readonly Color LightYellowPanel = new Color(0.22f, 0.15f, 0.03f, 0.28f);
        public static readonly Color LightYellowGradientBottom = new Color(0.64f, 0.31f, 0.03f, 0.92f);
        public static readonly Color LightYellowGradientTop = new Color(0.86f, 0.64f, 0.11f, 0.90f);
        public static bool IsLightYellow => SkinIndex == LightYellowSkin;

        /// <summary>
        /// Index selects the accent from Colors when no overriding skin is active; SetSkin can
        /// leave it at -1, which Accent never reads because those skins return their own accent
        /// first.
        /// </summary>
        public static int Index;
        /// <summary>
        /// Version rises on every accepted Set or SetSkin call.
        /// </summary>
        public static int Version;      

        static Texture2D _yoshiTexture;
        /// <summary>
        /// The Tried flags are set before loading, so a missing image returns null every time
        /// without another attempt.
        /// </summary>
        static bool _yoshiTextureTried;
        static Texture2D _renzoTexture;
        static bool _renzoTextureTried;
        static bool _renzoPathLogged;


        /// <summary>
        /// Skin 0 and the listed skins get their own backgrounds; SkinIndex -1 and any other value
        /// fall through to the final dark blue.
        /// </summary>
        public static Color Background => SkinIndex == 0 ? new Color(0.14f, 0.14f, 0.17f, 0.30f) : SkinIndex == SoloDreadSkin ? SoloDreadBackground : SkinIndex == RenzoSkin ? new Color(1f, 1f, 1f, 0f) : SkinIndex == BubbleGumSkin ? BubbleGumBackground : SkinIndex == LightYellowSkin ? LightYellowBackground : new Color(0.025f, 0.040f, 0.065f, 0.30f);
        public static Color Panel      => SkinIndex == 0 ? new Color(0.22f, 0.22f, 0.26f, 0.22f) : SkinIndex == SoloDreadSkin ? SoloDreadPanel : SkinIndex == RenzoSkin ? new Color(1f, 1f, 1f, 0.035f) : SkinIndex == BubbleGumSkin ? BubbleGumPanel : SkinIndex == LightYellowSkin ? LightYellowPanel : new Color(0.040f, 0.075f, 0.105f, 0.22f);
        /// <summary>
        /// Skin 0 and SkinIndex -1 both use Colors[Index]; SetSkin(0) sets Index to 0, so skin 0
        /// shows the first palette colour.
        /// </summary>
        public static Color Accent     => IsSoloDread ? SoloDreadAccent : IsVelrinex ? RenzoAccent : IsBubbleGum ? BubbleGumAccent : IsLightYellow ? LightYellowAccent : Colors[Index];
        public static Color ChestBallCore
        {
            // Blends 28% toward white and forces full opacity; for purple (0.6, 0.3, 0.65) this
            // gives about (0.712, 0.496, 0.748).
            get { Color c = Color.Lerp(Accent, Color.white, 0.28f); c.a = 1f; return c; }
        }
        public static Color ChestBallHalo
        {
            get
            {
                // Keeps the accent hue but fixes alpha at 0.28, so the halo stays translucent
                // whatever the accent's own alpha.
                Color c = Accent;
                c.a = 0.28f;
                return c;
            }
        }


        /// <summary>
        /// True only when no skin is active, so a skin that set Index to 10 would not count.
        /// </summary>
        public static bool IsOrangeCream => SkinIndex < 0 && Index == OrangeCreamIndex;

        static readonly Color OrangeCreamTip = new Color(1.00f, 0.95f, 0.85f, 1f);
        public static Color AccentEnd
        {
            get
            {
                // Skins with a fixed tip colour are checked before orange cream, which has a fixed
                // tip of its own.
                if (IsSoloDread) return SoloDreadTip;
                if (IsBubbleGum) return BubbleGumTip;
                if (IsLightYellow) return LightYellowTip;
                if (IsOrangeCream) return OrangeCreamTip;
                // Other cases blend 35% toward white; blue (0.25, 0.45, 0.9) becomes about
                // (0.5125, 0.6425, 0.935).
                Color c = Color.Lerp(Accent, Color.white, .35f);
                c.a = 1f;
                return c;
            }
        }


        // Shade(0) = black ... Shade(1) = accent colour.
        public static Color Shade(float t)
        {
            // t is not clamped here; for example, Shade(0.5) on red (0.8, 0.25, 0.25) gives (0.4,
            // 0.125, 0.125).
            Color c = Color.Lerp(Color.black, Accent, t);
            c.a = 1f;
            return c;
        }

        // Choose a colour and save the selection.
        public static void Set(int index)
        {
            // Out-of-range indices are ignored, with no Version bump and no save.
            if (index < 0 || index >= Colors.Length) return;
            // These two palette entries become skins, so SetSkin sets SkinIndex, Index, Version
            // and the save.
            if (index == BubbleGumColorIndex) { SetSkin(BubbleGumSkin); return; }
            if (index == LightYellowColorIndex) { SetSkin(LightYellowSkin); return; }
            Index = index;
            // A plain colour choice clears any active skin; fields are updated before Prefs.Save
            // runs.
            SkinIndex = -1;
            Version++;
            Prefs.Save();
        }

        // Independent skin selector.
        public static void SetSkin(int skin)
        {
            // Any other id, including RetiredVioletSkin (2) and -1, is ignored.
            if (skin != 0 && skin != SoloDreadSkin && skin != RenzoSkin && skin != BubbleGumSkin && skin != LightYellowSkin) return;
            SkinIndex = skin;
            // Index is kept in step with the skin: 0 for skin 0, the matching palette entries for
            // bubble gum and light yellow, and -1 for the others.
            if (skin == 0) Index = 0;
            else if (skin == SoloDreadSkin) Index = -1;
            else if (skin == BubbleGumSkin) Index = BubbleGumColorIndex;
            else if (skin == LightYellowSkin) Index = LightYellowColorIndex;
            else Index = -1;
            Version++;
            Prefs.Save();
            // The log label is chosen only after the ids were validated above, so the final branch
            // means skin 5.
            string name = skin == 0 ? "Nightowl album artwork" : skin == SoloDreadSkin ? "Solo Dread black and purple" : skin == RenzoSkin ? "RENZO" : skin == BubbleGumSkin ? "Bubble gum" : "Light yellow";
            Melon<Main>.Logger.Msg("Menu skin selected: " + name);
        }

        public static Texture2D QualezaTexture
        {
            get
            {
                // The first read triggers the load; later reads return the cached texture or null.
                if (!_yoshiTextureTried)
                {
                    _yoshiTextureTried = true;
                    _yoshiTexture = LoadYoshiTexture();
                }
                return _yoshiTexture;
            }
        }

        // RENZO does not use a fixed internal image. It reads RENZO.png (or .jpg/.jpeg) at runtime from the
        // folder of telvania.dll or a few fallback folders. Replace the picture instead of recompiling.
        public static Texture2D VelrinexTexture
        {
            get
            {
                // The cache works like the one above, so replacing the image file takes effect
                // only on the next run.
                if (!_renzoTextureTried)
                {
                    _renzoTextureTried = true;
                    _renzoTexture = LoadRenzoTexture();
                }
                return _renzoTexture;
            }
        }

        static Texture2D LoadYoshiTexture()
        {
            try
            {
                // Reads the artwork embedded in the assembly under the resource name Yoshi.png.
                using (System.IO.Stream stream = typeof(Theme).Assembly.GetManifestResourceStream("Yoshi.png"))
                {
                    if (stream == null)
                    {
                        MelonLoader.Melon<Main>.Logger.Warning("YOSHI skin: embedded artwork is missing; using the gradient.");
                        return null;
                    }
                    byte[] bytes = new byte[stream.Length];
                    int offset = 0;
                    // Read may return fewer bytes than asked, so the loop keeps reading; it stops
                    // early on 0 rather than spinning if the stream ends short.
                    while (offset < bytes.Length)
                    {
                        int r = stream.Read(bytes, offset, bytes.Length - offset);
                        if (r <= 0) break;
                        offset += r;
                    }
                    // The 2x2 size is a placeholder; LoadImage resizes the texture to the decoded
                    // image.
                    Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                    if (ImageConversion.LoadImage(tex, bytes))
                    {
                        tex.name = "YOSHI";
                        tex.wrapMode = TextureWrapMode.Clamp;
                        tex.filterMode = FilterMode.Bilinear;
                        MelonLoader.Melon<Main>.Logger.Msg("YOSHI skin: loaded embedded artwork.");
                        return tex;
                    }
                    // A texture that failed to decode is destroyed so it does not stay alive in
                    // the engine.
                    UnityEngine.Object.Destroy(tex);
                }
            }
            catch (System.Exception x)
            {
                // Any exception during the load is logged and turned into a null result, which
                // callers treat as having no artwork.
                MelonLoader.Melon<Main>.Logger.Warning("YOSHI skin artwork failed: " + x.Message);
            }
            return null;
        }


        static Texture2D LoadRenzoTexture()
        {
            try
            {
                // Candidate folders are searched in the order they are added; the same folder may
                // appear twice, which only repeats the file checks.
                List<string> folders = new List<string>();

                // Best path: the folder that contains telvania.dll.
                try
                {
                    string dllDir = Path.GetDirectoryName(typeof(Theme).Assembly.Location);
                    if (!string.IsNullOrEmpty(dllDir)) folders.Add(dllDir);
                }
                catch { }

                try { folders.Add(Path.Combine(Directory.GetCurrentDirectory(), "Mods")); } catch { }
                try { folders.Add(Directory.GetCurrentDirectory()); } catch { }
                try { folders.Add(AppContext.BaseDirectory); } catch { }
                try { folders.Add(Path.Combine(Application.persistentDataPath, "Mods")); } catch { }

                // In each folder the file names are tried in this order, so a PNG is preferred
                // over JPG and upper case over lower case.
                string[] names = { "RENZO.png", "renzo.png", "RENZO.jpg", "renzo.jpg", "RENZO.jpeg", "renzo.jpeg" };
                for (int f = 0; f < folders.Count; f++)
                {
                    string folder = folders[f];
                    if (string.IsNullOrEmpty(folder)) continue;
                    for (int i = 0; i < names.Length; i++)
                    {
                        string path = Path.Combine(folder, names[i]);
                        if (!File.Exists(path)) continue;
                        byte[] bytes = File.ReadAllBytes(path);
                        Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                        // The first file that decodes wins; a file that fails to decode is
                        // destroyed and the search moves to the next name.
                        if (ImageConversion.LoadImage(tex, bytes))
                        {
                            tex.name = "RENZO";
                            tex.wrapMode = TextureWrapMode.Clamp;
                            tex.filterMode = FilterMode.Bilinear;
                            Melon<Main>.Logger.Msg("RENZO skin: loaded background from " + path);
                            return tex;
                        }
                        UnityEngine.Object.Destroy(tex);
                    }
                }

                // The not-found warning is logged at most once.
                if (!_renzoPathLogged)
                {
                    _renzoPathLogged = true;
                    Melon<Main>.Logger.Warning("RENZO skin: RENZO.png was not found next to telvania.dll. Using a plain light background.");
                }
            }
            catch (System.Exception x)
            {
                Melon<Main>.Logger.Warning("RENZO skin image failed: " + x.Message);
            }
            return null;
        }
    }
}
