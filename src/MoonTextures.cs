/*
 * Supplies textures for the headset scenery in two ways: by decoding images embedded in the
 * assembly, and by painting procedural images pixel by pixel. LoadPanorama and LoadPoster share
 * Load, which checks a dictionary cache per kind, picks a Quest-specific name for known panoramas
 * on Android, falls back to the requested name, and decodes through LoadEmbedded. On Android, a
 * fresh load destroys earlier cached textures, so a texture returned before can be destroyed by a
 * later load. The generators fill a Color32 array with noise, gradients and shapes from the shared
 * helpers, then upload it once with SetPixels32 and Apply.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using MelonLoader;
using UnityEngine;

namespace BoneMenu
{
    internal static class MoonTextures
    {
        /// <summary>
        /// Decoded panoramas keyed by the requested resource name, not the Quest name actually
        /// loaded, so a fallback load is cached under the same key.
        /// </summary>
        private static readonly Dictionary<string, Texture2D> _panoramaCache =
            new Dictionary<string, Texture2D>();
        private static readonly Dictionary<string, Texture2D> _posterCache =
            new Dictionary<string, Texture2D>();
        /// <summary>
        /// Only MoonSurface is memoised; ReleaseQuestCache does not touch it, and the other
        /// generators build a new texture on every call.
        /// </summary>
        private static Texture2D _moonSurfaceCache;
        /// <summary>
        /// True when running on Android; it gates the Quest resource names and the cache eviction.
        /// </summary>
        private static bool IsQuest => Application.platform == RuntimePlatform.Android;

        public static Texture2D LoadPanorama(string resourceName, string textureName)
        {
            return Load(resourceName, textureName, _panoramaCache, isPanorama: true);
        }

        public static Texture2D LoadPoster(string resourceName, string textureName)
        {
            return Load(resourceName, textureName, _posterCache, isPanorama: false);
        }

        /// <summary>
        /// Does nothing off Android; otherwise destroys every cached panorama and poster and
        /// empties both dictionaries, so the next Load decodes again.
        /// </summary>
        public static void ReleaseQuestCache()
        {
            if (!IsQuest)
                return;
            DestroyCache(_panoramaCache);
            DestroyCache(_posterCache);
        }

        private static Texture2D Load(
            string resourceName,
            string textureName,
            Dictionary<string, Texture2D> cache,
            bool isPanorama)
        {
            // Unity's overloaded null check treats a destroyed texture as missing, so an entry
            // destroyed elsewhere is decoded again rather than returned. textureName is not part
            // of the key: a hit keeps the name from the first load.
            if (cache.TryGetValue(resourceName, out Texture2D cached) && cached != null)
                return cached;

            string actualResource = isPanorama ? QuestResource(resourceName) : resourceName;
            Texture2D texture = LoadEmbedded(actualResource, textureName);
            // If the Quest variant is absent or fails (LoadEmbedded logs it and returns null),
            // retry with the requested name; off Android both names match and no second attempt is
            // made.
            if (texture == null && actualResource != resourceName)
                texture = LoadEmbedded(resourceName, textureName);
            if (texture == null)
                return null;

            // Eviction runs only after a fresh decode succeeds; a cache hit or a failed load
            // leaves both caches as they were.
            if (IsQuest)
            {
                // On Quest, keep as few textures in memory as possible: a new panorama
                // drops every cached panorama and poster, a new poster drops the posters.
                if (isPanorama)
                {
                    DestroyCache(_panoramaCache);
                    DestroyCache(_posterCache);
                }
                else
                {
                    DestroyCache(_posterCache);
                }
            }

            // Stored after eviction, so on Android the cache holding it ends up with just this
            // entry.
            cache[resourceName] = texture;
            return texture;
        }

        /// <summary>
        /// Returns null rather than throwing: a missing resource, a short read, an undecodable
        /// image or any exception is logged as a warning.
        /// </summary>
        private static Texture2D LoadEmbedded(string resourceName, string textureName)
        {
            try
            {
                Assembly assembly = typeof(MoonTextures).Assembly;
                using (Stream stream = assembly.GetManifestResourceStream(resourceName))
                {
                    if (stream == null)
                    {
                        Melon<Main>.Logger.Warning(
                            $"VR headset: missing embedded image {resourceName}.");
                        return null;
                    }

                    // Stream.Read may return fewer bytes than asked, so loop until the buffer is
                    // full or the stream reports no more data; a stream that ends early leaves
                    // offset short of the length.
                    byte[] bytes = new byte[stream.Length];
                    int offset = 0;
                    while (offset < bytes.Length)
                    {
                        int read = stream.Read(bytes, offset, bytes.Length - offset);
                        if (read <= 0)
                            break;
                        offset += read;
                    }

                    if (offset != bytes.Length)
                    {
                        Melon<Main>.Logger.Warning(
                            $"VR headset: could not read all of {resourceName}.");
                        return null;
                    }

                    // The 2x2 size is a placeholder: LoadImage resizes the texture to the image's
                    // own dimensions. No mip chain is requested here, unlike NewTexture.
                    Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                    if (ImageConversion.LoadImage(texture, bytes))
                    {
                        texture.name = textureName;
                        texture.wrapMode = TextureWrapMode.Repeat;
                        texture.filterMode = FilterMode.Bilinear;
                        texture.anisoLevel = 0;
                        Melon<Main>.Logger.Msg(
                            $"VR headset: loaded {resourceName} ({texture.width}x{texture.height}).");
                        return texture;
                    }

                    // Destroy the placeholder so a failed decode leaves no unused texture object
                    // behind.
                    UnityEngine.Object.Destroy(texture);
                    Melon<Main>.Logger.Warning(
                        $"VR headset: could not decode embedded image {resourceName}.");
                }
            }
            catch (Exception e)
            {
                Melon<Main>.Logger.Warning(
                    $"VR headset: embedded image {resourceName} failed: {e.Message}");
            }

            return null;
        }

        /// <summary>
        /// On Android, maps the four known panorama names to Quest counterparts, e.g.
        /// "Panoramas.Moon.jpg" becomes "Panoramas.Quest.Moon.jpg"; any other name, and every name
        /// on other platforms, is returned unchanged.
        /// </summary>
        private static string QuestResource(string resourceName)
        {
            if (!IsQuest)
                return resourceName;

            return resourceName switch
            {
                "Panoramas.Grass.jpg" => "Panoramas.Quest.Grass.jpg",
                "Panoramas.Desert.jpg" => "Panoramas.Quest.Desert.jpg",
                "Panoramas.Moon.jpg" => "Panoramas.Quest.Moon.jpg",
                "Panoramas.HotCoco.jpg" => "Panoramas.Quest.HotCoco.jpg",
                _ => resourceName
            };
        }

        /// <summary>
        /// Entries already destroyed compare equal to null and are skipped; the dictionary is
        /// cleared either way so no destroyed reference stays cached.
        /// </summary>
        private static void DestroyCache(Dictionary<string, Texture2D> cache)
        {
            foreach (Texture2D texture in cache.Values)
            {
                if (texture != null)
                    UnityEngine.Object.Destroy(texture);
            }
            cache.Clear();
        }

        /// <summary>
        /// Builds a 1024x1024 grey moonscape once; the implicit bool conversion is false for a
        /// missing or destroyed texture, so it is rebuilt only then.
        /// </summary>
        public static Texture2D MoonSurface()
        {
            if (_moonSurfaceCache) return _moonSurfaceCache;

            const int size = 1024;
            Texture2D tex = NewTexture(size, size, "AlphaClip_MoonSurface");
            Color32[] pixels = new Color32[size * size];
            // Fixed seed, so every rebuild draws the same sequence and yields an identical
            // surface.
            var rng = new System.Random(20261111);

            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    float n = Mathf.PerlinNoise(x * 0.02f, y * 0.02f);
                    // Next(-6, 7) excludes its upper bound, giving jitter -6..6. Example: noise
                    // 0.5 gives 98 + 17 = 115, so grey lands in 109..121; for noise in 0..1 grey
                    // stays within 92..138.
                    int g = 98 + (int)(n * 34f) + rng.Next(-6, 7);
                    pixels[y * size + x] = Gray(g);
                }

            // 100 large craters (radius 10..71, rim 3..6) then 220 small ones (radius 2..7, rim
            // 1), wrapped on both axes so the tiled texture shows no seam; overlapping craters add
            // their shading.
            for (int i = 0; i < 100; i++)
                PaintCrater(pixels, size, size, rng.Next(size), rng.Next(size),
                    rng.Next(10, 72), rng.Next(3, 7), true, true);
            for (int i = 0; i < 220; i++)
                PaintCrater(pixels, size, size, rng.Next(size), rng.Next(size), rng.Next(2, 8), 1, true, true);

            tex.SetPixels32(pixels);
            // Apply uploads the pixels and, by default, rebuilds the mip chain NewTexture
            // requested.
            tex.Apply();
            _moonSurfaceCache = tex;
            return tex;
        }

        /// <summary>
        /// Builds a new 512x256 texture each call: cratered grey ground below the horizon row and a
        /// near-black sky above it with scattered stars and a tilted band of fainter stars.
        /// </summary>
        public static Texture2D SkyPanorama()
        {
            const int width = 512;
            const int height = 256;
            Texture2D tex = NewTexture(width, height, "AlphaClip_MoonSky");
            Color32[] pixels = new Color32[width * height];
            var rng = new System.Random(424242);
            // Rows 0..127 are ground and 128..255 sky; Unity pixel arrays start at the bottom row,
            // so the ground is the lower half.
            int horizon = height / 2;

            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                {
                    if (y < horizon)
                    {
                        // elevation runs from 0 at row 0 to 1 at row 127, so ground brightens from
                        // about 70 to 122 toward the horizon, plus jitter -5..5; the horizon <= 1
                        // guard avoids dividing by zero.
                        float elevation = horizon <= 1 ? 1f : (float)y / (horizon - 1);
                        int g = 70 + (int)(elevation * 52f) + rng.Next(-5, 6);
                        pixels[y * width + x] = Gray(g);
                    }
                    else
                    {
                        pixels[y * width + x] = new Color32(2, 3, 9, 255);
                    }
                }

            // Crater centres lie in ground rows and wrap only horizontally, so pixels past the top
            // or bottom edge are skipped; PaintCrater works from the red channel, which suits this
            // grey ground.
            for (int i = 0; i < 70; i++)
                PaintCrater(pixels, width, height, rng.Next(width), rng.Next(0, horizon),
                    rng.Next(4, 26), 3, true, false);

            for (int i = 0; i < 1200; i++)
            {
                int x = rng.Next(width);
                // Stars start two rows above the horizon and wrap horizontally in SetStar.
                int y = rng.Next(horizon + 2, height);
                // Brightness 150..255 with blue raised by 8, capped at 255. Next(0, 100) >= 88
                // holds for 12 of 100 values, so about 12% of stars grow to a 3x3 block.
                int b = 150 + rng.Next(106);
                Color32 c = new Color32((byte)b, (byte)b, (byte)Mathf.Min(255, b + 8), 255);
                SetStar(pixels, width, height, x, y, c, rng.Next(0, 100) >= 88 ? 1 : 0);
            }

            for (int i = 0; i < 320; i++)
            {
                int x = rng.Next(width);
                // The band centre sits 62% up the sky (128 + 79.36), tilted by up to 19.2 rows
                // either way across the width, with jitter in -9..9. Example: x = 0 gives about
                // 188, x = 511 about 226.
                int bandY = (int)(horizon + (height - horizon) * 0.62f +
                    ((x / (float)width) - 0.5f) * (height - horizon) * 0.30f +
                    (float)(rng.NextDouble() * 18.0 - 9.0));
                // Clamped to rows 130..254 so the band stays in the sky.
                int y = Mathf.Clamp(bandY, horizon + 2, height - 2);
                int b = 100 + rng.Next(80);
                SetStar(pixels, width, height, x, y,
                    new Color32((byte)b, (byte)b, (byte)Mathf.Min(255, b + 10), 255), 0);
            }

            tex.SetPixels32(pixels);
            tex.Apply();
            return tex;
        }

        /// <summary>
        /// Builds a new 512x256 texture: noisy green turf below the horizon row, a blue gradient
        /// sky with clouds and a sun above, and a dark ridge of hills just under the horizon.
        /// </summary>
        public static Texture2D GrassyField()
        {
            const int width = 512;
            const int height = 256;
            Texture2D tex = NewTexture(width, height, "AlphaClip_GrassSky");
            Color32[] pixels = new Color32[width * height];
            int horizon = height / 2;

            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    if (y < horizon)
                    {
                        float noise = Mathf.PerlinNoise(x * 0.045f, y * 0.085f);
                        // A coarser second noise layer, offset in both axes so it does not line up
                        // with the finer one.
                        float turf = Mathf.PerlinNoise(x * 0.012f + 17f, y * 0.02f + 3f);
                        Color32 color = new Color32(
                            (byte)ClampByte(48 + (int)(noise * 32f + turf * 24f)),
                            (byte)ClampByte(92 + (int)(noise * 62f + turf * 34f)),
                            (byte)ClampByte(38 + (int)(noise * 30f + turf * 18f)),
                            255);
                        // Fade the ground toward a pale haze.
                        float fog = Mathf.Clamp01(1f - y / (float)Mathf.Max(1, horizon - 1));
                        // fog is 1 at row 0 and 0 at row 127, so the haze weight falls from 0.42
                        // to nothing at the horizon.
                        color = Mix(color, new Color32(185, 208, 174, 255), fog * 0.42f);
                        pixels[y * width + x] = color;
                    }
                    else
                    {
                        // Sky: pale at the horizon, blue higher up, with clouds and a sun.
                        float heaven = (y - horizon) / (float)Mathf.Max(1, height - horizon - 1);
                        // heaven is 0 at the horizon row and 1 at the top row, so colour moves
                        // from pale to deep blue upward.
                        Color32 color = Mix(
                            new Color32(178, 216, 239, 255),
                            new Color32(52, 124, 201, 255),
                            heaven);
                        float cloud = Mathf.PerlinNoise(x * 0.011f + 40f, y * 0.022f + 9f);
                        if (cloud > 0.54f)
                        {
                            // Cloud cover starts above noise 0.54 and reaches its full 0.72 weight
                            // at 0.79; noise 0.64 gives 0.4 × 0.72 ≈ 0.29.
                            float amount = Mathf.Clamp01((cloud - 0.54f) * 4.0f) * 0.72f;
                            color = Mix(color, new Color32(247, 250, 253, 255), amount);
                        }
                        // Sun centre at x = 368.64 (72% of the width) and 64 rows above the
                        // horizon, row 192.
                        float sunX = x - 368.64f;
                        float sunY = y - (horizon + 64f);
                        float sunDistance = Mathf.Sqrt(sunX * sunX + sunY * sunY);
                        // Sun disk with a soft halo.
                        if (sunDistance < 11f)
                        {
                            color = Mix(color, new Color32(255, 249, 192, 255), 0.95f);
                        }
                        else if (sunDistance < 27f)
                        {
                            // Halo weight falls linearly from 0.28 at distance 11 to 0 at 27;
                            // distance 19 gives (1 - 8/16) × 0.28 = 0.14.
                            float amount = (1f - (sunDistance - 11f) / 16f) * 0.28f;
                            color = Mix(color, new Color32(255, 240, 165, 255), amount);
                        }
                        pixels[y * width + x] = color;
                    }
                }
            }

            // A dark ridge of hills just below the horizon.
            for (int x = 0; x < width; x++)
            {
                // Ridge height of 6..20 rows comes from noise sampled along one fixed row; each
                // column is darkened 78% toward deep green from its top up to, not including, the
                // horizon row.
                float ridge = 6f + Mathf.PerlinNoise(x * 0.018f + 8f, 1.7f) * 14f;
                int top = horizon - (int)ridge;
                // Max(0, top) keeps the loop inside the array should the ridge be taller than the
                // ground.
                for (int y = Mathf.Max(0, top); y < horizon; y++)
                    pixels[y * width + x] = Mix(pixels[y * width + x],
                        new Color32(40, 88, 54, 255), 0.78f);
            }

            tex.SetPixels32(pixels);
            tex.Apply();
            return tex;
        }

        /// <summary>
        /// Same layout as GrassyField: noisy sand dunes, a warm-to-blue sky with sparser clouds and
        /// a larger sun, and a brown dune line under the horizon.
        /// </summary>
        public static Texture2D Desert()
        {
            const int width = 512;
            const int height = 256;
            Texture2D tex = NewTexture(width, height, "AlphaClip_DesertSky");
            Color32[] pixels = new Color32[width * height];
            int horizon = height / 2;

            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    if (y < horizon)
                    {
                        float noise = Mathf.PerlinNoise(x * 0.030f, y * 0.070f);
                        float dune = Mathf.PerlinNoise(x * 0.010f + 7f, y * 0.018f + 2f);
                        // A sine folded into 0..1; the dune noise shifts its phase so crests curve
                        // rather than run straight.
                        float ridges = (Mathf.Sin(x * 0.021f + dune * 5.5f + y * 0.025f) + 1f) * 0.5f;
                        float shade = Mathf.Clamp01(0.25f + ridges * 0.45f + noise * 0.25f);
                        Color32 color = Mix(new Color32(160, 112, 65, 255),
                            new Color32(236, 196, 128, 255), shade);
                        // Troughs below 0.18 darken toward brown, up to weight 0.324 at ridges =
                        // 0.
                        if (ridges < 0.18f)
                            color = Mix(color, new Color32(122, 78, 44, 255), (0.18f - ridges) * 1.8f);
                        // heat mirrors GrassyField's fog: full at row 0, none at row 127, weighted
                        // by 0.58.
                        float heat = Mathf.Clamp01(1f - y / (float)Mathf.Max(1, horizon - 1));
                        color = Mix(color, new Color32(232, 190, 141, 255), heat * 0.58f);
                        pixels[y * width + x] = color;
                    }
                    else
                    {
                        float haze = (y - horizon) / (float)Mathf.Max(1, height - horizon - 1);
                        Color32 color = Mix(
                            new Color32(246, 196, 137, 255),
                            new Color32(110, 168, 218, 255),
                            haze);
                        float cloud = Mathf.PerlinNoise(x * 0.009f + 21f, y * 0.020f + 5f);
                        if (cloud > 0.63f)
                        {
                            // Clouds start above noise 0.63 and peak at weight 0.42 once noise
                            // reaches about 0.87.
                            float amount = Mathf.Clamp01((cloud - 0.63f) * 4.2f) * 0.42f;
                            color = Mix(color, new Color32(255, 237, 211, 255), amount);
                        }
                        // Sun centre at x = 358.4 (70% of the width) and row 179.2; the disk has
                        // radius 13, and the halo fades from 0.34 at 13 to 0 at 31.
                        float sunX = x - 358.4f;
                        float sunY = y - (horizon + 51.2f);
                        float sunDistance = Mathf.Sqrt(sunX * sunX + sunY * sunY);
                        if (sunDistance < 13f)
                        {
                            color = Mix(color, new Color32(255, 247, 196, 255), 0.96f);
                        }
                        else if (sunDistance < 31f)
                        {
                            float amount = (1f - (sunDistance - 13f) / 18f) * 0.34f;
                            color = Mix(color, new Color32(255, 225, 160, 255), amount);
                        }
                        pixels[y * width + x] = color;
                    }
                }
            }

            for (int x = 0; x < width; x++)
            {
                // Dune line height 5..22 rows, blended 72% toward brown.
                float dune = 5f + Mathf.PerlinNoise(x * 0.014f + 4f, 4.2f) * 17f;
                int top = horizon - (int)dune;
                for (int y = Mathf.Max(0, top); y < horizon; y++)
                    pixels[y * width + x] = Mix(pixels[y * width + x],
                        new Color32(139, 92, 54, 255), 0.72f);
            }

            tex.SetPixels32(pixels);
            tex.Apply();
            return tex;
        }

        /// <summary>
        /// Builds a new 512x256 globe texture: noisy ocean, polar caps, then green landmasses and
        /// white clouds painted as solid ellipses.
        /// </summary>
        public static Texture2D Earth()
        {
            const int width = 512;
            const int height = 256;
            Texture2D tex = NewTexture(width, height, "AlphaClip_Earth");
            Color32[] pixels = new Color32[width * height];
            var rng = new System.Random(777);

            for (int y = 0; y < height; y++)
            {
                // latitude is 0 at the middle row and 1 at rows 0 and 255; above 0.86 means rows
                // 0..17 and 238..255, which become ice.
                float latitude = Mathf.Abs((y / (float)(height - 1)) * 2f - 1f);
                for (int x = 0; x < width; x++)
                {
                    float n = Mathf.PerlinNoise(x * 0.012f, y * 0.012f);
                    int r = 18 + (int)(n * 12f);
                    int g = 58 + (int)(n * 24f);
                    int b = 132 + (int)(n * 42f);
                    if (latitude > 0.86f)
                    {
                        r = 214; g = 222; b = 228;
                    }
                    pixels[y * width + x] = new Color32((byte)ClampByte(r), (byte)ClampByte(g), (byte)ClampByte(b), 255);
                }
            }

            // Large landmasses, then white cloud patches.
            for (int i = 0; i < 18; i++)
            {
                int cx = rng.Next(width);
                // Land centres fall in rows 46..208 with radii 18..59 by 8..29 and a green channel
                // of 112..135.
                int cy = rng.Next(46, height - 47);
                PaintBlob(pixels, width, height, cx, cy, rng.Next(18, 60), rng.Next(8, 30),
                    new Color32(45, (byte)(112 + rng.Next(24)), 62, 255));
            }
            // Painted after the land, so clouds cover it; centres lie in rows 6..249 and the
            // ellipses are only 2..8 rows tall.
            for (int i = 0; i < 45; i++)
            {
                int cx = rng.Next(width);
                int cy = rng.Next(6, height - 6);
                PaintBlob(pixels, width, height, cx, cy, rng.Next(8, 34), rng.Next(2, 9),
                    new Color32(225, 230, 235, 255));
            }

            tex.SetPixels32(pixels);
            tex.Apply();
            return tex;
        }

        /// <summary>
        /// Every generated texture is RGBA32 with a mip chain, repeat wrapping so it tiles
        /// horizontally, and bilinear filtering.
        /// </summary>
        private static Texture2D NewTexture(int width, int height, string name)
        {
            Texture2D tex = new Texture2D(width, height, TextureFormat.RGBA32, true);
            tex.name = name;
            tex.wrapMode = TextureWrapMode.Repeat;
            tex.filterMode = FilterMode.Bilinear;
            tex.anisoLevel = 0;
            return tex;
        }

        private static Color32 Gray(int gray)
        {
            int v = ClampByte(gray);
            return new Color32((byte)v, (byte)v, (byte)v, 255);
        }

        /// <summary>
        /// Integer lerp per channel with t clamped to 0..1; the cast truncates toward zero.
        /// Example: 100 toward 200 at t = 0.25 gives 125; 200 toward 100 at 0.33 gives 200 - 33 =
        /// 167.
        /// </summary>
        private static Color32 Mix(Color32 a, Color32 b, float t)
        {
            t = Mathf.Clamp01(t);
            return new Color32(
                (byte)ClampByte(a.r + (int)((b.r - a.r) * t)),
                (byte)ClampByte(a.g + (int)((b.g - a.g) * t)),
                (byte)ClampByte(a.b + (int)((b.b - a.b) * t)),
                (byte)ClampByte(a.a + (int)((b.a - a.a) * t)));
        }

        private static int ClampByte(int v) => v < 0 ? 0 : (v > 255 ? 255 : v);

        /// <summary>
        /// C# % keeps the sign of the left operand, so negatives are shifted up: Wrap(-3, 512) is
        /// 509 and Wrap(515, 512) is 3.
        /// </summary>
        private static int Wrap(int v, int size)
        {
            v %= size;
            return v < 0 ? v + size : v;
        }

        /// <summary>
        /// Shades a disc of radius + rim around (cx, cy), reading only the red channel as the
        /// current grey and writing grey back. Rim pixels brighten by 20, the bowl darkens by 22
        /// and its inner 35% by 30 in all; grey 115 at the centre becomes 85. Off-image pixels wrap
        /// when the matching flag is set, otherwise are skipped.
        /// </summary>
        private static void PaintCrater(Color32[] pixels, int width, int height,
            int cx, int cy, int radius, int rim, bool wrapX, bool wrapY)
        {
            int outer = radius + rim;
            for (int dy = -outer; dy <= outer; dy++)
            {
                int y = cy + dy;
                if (y < 0 || y >= height)
                {
                    if (!wrapY)
                        continue;
                    y = Wrap(y, height);
                }

                for (int dx = -outer; dx <= outer; dx++)
                {
                    // Skips the corners of the bounding square so the shape is a circle of radius
                    // outer.
                    if (dx * dx + dy * dy > outer * outer)
                        continue;
                    int x = cx + dx;
                    if (x < 0 || x >= width)
                    {
                        if (!wrapX)
                            continue;
                        x = Wrap(x, width);
                    }

                    float d = Mathf.Sqrt(dx * dx + dy * dy);
                    int current = pixels[y * width + x].r;
                    if (d > radius)
                        current += 20;
                    else
                    {
                        current -= 22;
                        if (d < radius * 0.35f)
                            current -= 8;
                    }
                    pixels[y * width + x] = Gray(current);
                }
            }
        }

        private static void PaintBlob(Color32[] pixels, int width, int height,
            int cx, int cy, int rx, int ry, Color32 color)
        {
            // Radii below 1 are raised to 1 so the divisions below never divide by zero.
            if (rx < 1)
                rx = 1;
            if (ry < 1)
                ry = 1;

            for (int dy = -ry; dy <= ry; dy++)
            {
                int y = cy + dy;
                if (y < 0 || y >= height)
                    continue;
                for (int dx = -rx; dx <= rx; dx++)
                {
                    float nx = dx / (float)rx;
                    float ny = dy / (float)ry;
                    // Keeps points inside the ellipse; rows outside the image are dropped, columns
                    // wrap, and the colour overwrites whatever was there.
                    if (nx * nx + ny * ny > 1f)
                        continue;
                    int x = Wrap(cx + dx, width);
                    pixels[y * width + x] = color;
                }
            }
        }

        /// <summary>
        /// Writes a square 2 × grow + 1 pixels across (1 or 3 here), wrapping x and dropping rows
        /// outside the image.
        /// </summary>
        private static void SetStar(Color32[] pixels, int width, int height,
            int x, int y, Color32 color, int grow)
        {
            for (int oy = -grow; oy <= grow; oy++)
            {
                int py = y + oy;
                if (py < 0 || py >= height)
                    continue;
                for (int ox = -grow; ox <= grow; ox++)
                    pixels[py * width + Wrap(x + ox, width)] = color;
            }
        }
    }
}
