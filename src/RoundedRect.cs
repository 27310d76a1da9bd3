/*
 * Builds flat rounded-rectangle meshes and caches them by size so repeated requests reuse one
 * Mesh. Each mesh is a triangle fan from a centre vertex to a rim made of four arcs.
 */
using System.Collections.Generic;
using UnityEngine;

namespace BoneMenu
{
    // Small shared mesh cache for rounded rectangles.
    internal static class RoundedRect
    {
        private const int CornerSteps = 6;
        private static readonly Dictionary<string, Mesh> Cache = new Dictionary<string, Mesh>();

        public static Mesh Get(float w, float h, float radius)
        {
            if (w <= 0f) w = 0.001f;
            if (h <= 0f) h = 0.001f;
            // The radius is kept between 0.5 mm and half the shorter side. At the maximum,
            // adjacent arcs share endpoints and some fan triangles collapse to zero area.
            radius = Mathf.Clamp(radius, 0.0005f, Mathf.Min(w, h) * 0.5f);
            // Sizes are rounded to 1/2000 units, so requests within about 0.25 mm share one mesh.
            // Example: w 0.3 becomes 600.
            string key = Mathf.RoundToInt(w * 2000f) + "_" + Mathf.RoundToInt(h * 2000f) + "_" + Mathf.RoundToInt(radius * 2000f);
            Mesh existing;
            // A cached mesh that has been destroyed compares equal to null and is rebuilt.
            if (Cache.TryGetValue(key, out existing) && existing != null) return existing;
            Mesh mesh = Build(w, h, radius);
            Cache[key] = mesh;
            return mesh;
        }

        private static Mesh Build(float w, float h, float r)
        {
            // Each corner adds CornerSteps + 1 = 7 points, so the rim has 28 points. The corners
            // run counter-clockwise from the top-right one.
            List<Vector3> rim = new List<Vector3>(7 * 4);
            AddCorner(rim, w * 0.5f - r, h * 0.5f - r, r, 0.0f);
            AddCorner(rim, -w * 0.5f + r, h * 0.5f - r, r, 90.0f);
            AddCorner(rim, -w * 0.5f + r, -h * 0.5f + r, r, 180.0f);
            AddCorner(rim, w * 0.5f - r, -h * 0.5f + r, r, 270.0f);

            int n = rim.Count;
            Vector3[] verts = new Vector3[n + 1];
            Vector2[] uvs = new Vector2[n + 1];
            Vector3[] normals = new Vector3[n + 1];
            verts[0] = Vector3.zero;
            uvs[0] = new Vector2(0.5f, 0.5f);
            normals[0] = new Vector3(0, 0, -1);
            for (int i = 0; i < n; i++)
            {
                verts[i + 1] = rim[i];
                // UVs map the rectangle's extent onto 0 to 1.
                uvs[i + 1] = new Vector2(rim[i].x / w + 0.5f, rim[i].y / h + 0.5f);
                normals[i + 1] = normals[0];
            }
            int[] tris = new int[n * 3];
            for (int i = 0; i < n; i++)
            {
                tris[i * 3] = 0;
                tris[i * 3 + 1] = 1 + i;
                // The modulo closes the fan, joining the last rim point back to the first.
                tris[i * 3 + 2] = 1 + ((i + 1) % n);
            }
            Mesh mesh = new Mesh();
            mesh.name = "AlphaClip_RoundedRect";
            mesh.vertices = verts;
            mesh.uv = uvs;
            mesh.normals = normals;
            mesh.triangles = tris;
            mesh.RecalculateBounds();
            return mesh;
        }

        private static void AddCorner(List<Vector3> points, float cx, float cy, float r, float startDegrees)
        {
            for (int i = 0; i <= CornerSteps; i++)
            {
                float a = (startDegrees + 90.0f * i / CornerSteps) * Mathf.Deg2Rad;
                points.Add(new Vector3(cx + Mathf.Cos(a) * r, cy + Mathf.Sin(a) * r, 0.0f));
            }
        }
    }
}
