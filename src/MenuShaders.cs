/*
 * Finds Unity shaders by name, trying fallback lists in order, and builds colored or textured
 * materials from them. Solid and Blend are both looked up once, on the first access of either, and
 * the results are cached even when null. That first lookup also logs the shaders chosen and up to
 * 40 loaded shader names. The material builders return null when no shader is found, and colors
 * are written to whichever color properties the shader has.
 */
using MelonLoader;
using UnityEngine;
using Il2CppInterop.Runtime;

namespace BoneMenu
{
    // Our own materials use Unlit shaders.
    // The chosen shader is logged on first use.
    public static class MenuShaders
    {
        static bool _resolved;
        static Shader _solid;
        static Shader _blend;

        public static Shader Solid { get { Resolve(); return _solid; } }
        public static Shader Blend { get { Resolve(); return _blend; } }

        /// <summary>
        /// Returns the first name that Shader.Find resolves, in array order, or null if none
        /// resolves.
        /// </summary>
        static Shader FindFirst(string[] names)
        {
            foreach (var n in names)
            {
                var s = Shader.Find(n);
                if (s != null) return s;
            }
            return null;
        }

        /// <summary>
        /// A queue of 0 or less keeps the shader's own render queue.
        /// </summary>
        public static Material Make(Shader shader, Color color, int queue = 0)
        {
            if (shader == null) return null;
            var m = new Material(shader);
            SetColor(m, color);
            if (queue > 0) m.renderQueue = queue;
            return m;
        }

        public static Material MakeTexture(Texture2D texture, int queue)
        {
            return MakeTexture(texture, queue, Color.white);
        }

        public static Material MakeTexture(Texture2D texture, int queue, Color tint)
        {
            // This lookup is not cached, so every call searches the names again.
            var shader = FindFirst(new[] { "Sprites/Default", "UI/Default", "Unlit/Texture" });
            if (shader == null) return null;
            var m = new Material(shader);
            if (texture != null)
            {
                // The texture is written to each of the two texture properties the shader has. A
                // null texture leaves both unset.
                if (m.HasProperty("_MainTex")) m.SetTexture("_MainTex", texture);
                if (m.HasProperty("_BaseMap")) m.SetTexture("_BaseMap", texture);
            }
            SetColor(m, tint);
            if (queue > 0) m.renderQueue = queue;
            return m;
        }

        public static void SetColor(Material m, Color c)
        {
            if (m == null) return;
            bool set = false;
            if (m.HasProperty("_BaseColor")) { m.SetColor("_BaseColor", c); set = true; }
            if (m.HasProperty("_Color")) { m.SetColor("_Color", c); set = true; }
            // Material.color is used only when the shader has neither color property.
            if (!set) m.color = c;
        }

        static void Resolve()
        {
            if (_resolved) return;
            // The flag is set before the lookups, so a failed lookup is not retried and a null
            // shader stays null for the rest of the run.
            _resolved = true;
            _solid = FindFirst(new[] { "Universal Render Pipeline/Unlit", "Unlit/Color", "Sprites/Default", "UI/Default" });
            _blend = FindFirst(new[] { "Sprites/Default", "UI/Default" });
            Melon<Main>.Logger.Msg("Shaders: boxes use '" + (_solid != null ? _solid.name : "NONE")
                                 + "', see-through uses '" + (_blend != null ? _blend.name : "NONE") + "'");
            try
            {
                var all = Resources.FindObjectsOfTypeAll(Il2CppType.Of<Shader>());
                var names = new System.Collections.Generic.List<string>();
                foreach (var o in all)
                {
                    var n = o.name;
                    // Names are filtered by substring, sorted, then cut to the first 40
                    // alphabetically to keep the log line short. Failures here are only logged.
                    if (n.Contains("Unlit") || n.Contains("Color") || n.Contains("Sprite") || n.Contains("UI/") || n.Contains("SLZ"))
                        names.Add(n);
                }
                names.Sort();
                if (names.Count > 40) names = names.GetRange(0, 40);
                Melon<Main>.Logger.Msg("[debug] some loaded shaders: " + string.Join(" | ", names));
            }
            catch (System.Exception e) { Melon<Main>.Logger.Msg("[debug] could not list shaders: " + e.Message); }
        }
    }
}
