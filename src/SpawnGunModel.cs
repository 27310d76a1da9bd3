/*
 * Builds a three-part hologram spawn gun from a mesh embedded in the assembly and returns its root
 * object under the given parent, or null. Load gets the bytes from ReadResource, checks a six-byte
 * header, then decodes each part with ReadInt and ReadFloat, which advance one shared offset and
 * throw once fewer than four bytes remain. Every validation failure throws inside Load's try
 * block. The catch destroys any half-built objects and meshes, so callers get either a complete
 * model or null. Missing materials or a missing resource return null without throwing, with the
 * fallback bounds.
 */
using MelonLoader;
using System;
using System.IO;
using UnityEngine;

namespace BoneMenu
{
    public static class SpawnGunModel
    {
        private const string ResourceName = "SpawnGun.mesh";
        private const byte Version = 1;
        private const int PartCount = 3;

        /// <summary>
        /// Box reported through bounds whenever no model is produced, so callers can still size and
        /// place the gun.
        /// </summary>
        private static readonly Bounds FallbackBounds = new Bounds(
            new Vector3(0f, -0.085f, 0.085f), new Vector3(0.12f, 0.49f, 0.19f));

        // A compact, versioned little-endian mesh.
        public static UnityEngine.GameObject Load(
            Transform parent,
            Material bodyMaterial,
            Material detailMaterial,
            Material glowMaterial,
            out Bounds bounds)
        {
            // Set first so that each early return leaves the out parameter holding the fallback
            // box.
            bounds = FallbackBounds;
            if (parent == null || bodyMaterial == null || detailMaterial == null || glowMaterial == null
                || bodyMaterial.shader == null || detailMaterial.shader == null || glowMaterial.shader == null)
            {
                Melon<Main>.Logger.Warning("Spawn gun model: hologram materials are unavailable.");
                return null;
            }

            GameObject root = null;
            // Meshes are tracked apart from the root so the catch can destroy them too; destroying
            // the root does not free meshes assigned through sharedMesh.
            Mesh[] meshes = new Mesh[PartCount];
            try
            {
                byte[] data = ReadResource();
                if (data == null) return null;
                // Header layout: four magic bytes, one version byte, one part-count byte; the
                // length check keeps the next two reads inside the array.
                if (data.Length < 6 || data[0] != 'A' || data[1] != 'C' || data[2] != 'S' || data[3] != 'M')
                    throw new Exception("bad mesh header");
                if (data[4] != Version) throw new Exception("unsupported mesh version");
                if (data[5] != PartCount) throw new Exception("unexpected mesh part count");

                int offset = 6;
                root = new GameObject("MelteRel_SpawnGunModel");
                root.transform.SetParent(parent, false);
                root.transform.localPosition = Vector3.zero;
                root.transform.localRotation = Quaternion.identity;
                root.transform.localScale = Vector3.one;

                // min and max are seeded from the first vertex rather than left at zero, so a
                // model that does not enclose the origin still gets tight bounds.
                bool sawVertex = false;
                Vector3 min = Vector3.zero;
                Vector3 max = Vector3.zero;

                for (int part = 0; part < PartCount; part++)
                {
                    string name = part == 0 ? "Body" : part == 1 ? "Detail" : "Glow";
                    // Each part is a vertex count, an index count, then vertexCount xyz float
                    // triples, then indexCount ints; a part with 4 vertices and 6 indices takes 8
                    // + 48 + 24 = 80 bytes.
                    int vertexCount = ReadInt(data, ref offset);
                    int indexCount = ReadInt(data, ref offset);
                    // Index counts must be a multiple of three because the indices are read as
                    // whole triangles.
                    if (vertexCount < 3 || vertexCount > 200000 || indexCount < 3 || indexCount > 600000
                        || (indexCount % 3) != 0) throw new Exception("bad part size");

                    Vector3[] vertices = new Vector3[vertexCount];
                    for (int i = 0; i < vertexCount; i++)
                    {
                        float x = ReadFloat(data, ref offset);
                        float y = ReadFloat(data, ref offset);
                        float z = ReadFloat(data, ref offset);
                        if (float.IsNaN(x) || float.IsInfinity(x) || float.IsNaN(y) || float.IsInfinity(y)
                            || float.IsNaN(z) || float.IsInfinity(z)) throw new Exception("non-finite vertex");
                        vertices[i] = new Vector3(x, y, z);
                        if (!sawVertex)
                        {
                            min = vertices[i]; max = vertices[i]; sawVertex = true;
                        }
                        else
                        {
                            // The else-if is enough because min never exceeds max after seeding,
                            // so one value cannot set both.
                            if (x < min.x) min.x = x; else if (x > max.x) max.x = x;
                            if (y < min.y) min.y = y; else if (y > max.y) max.y = y;
                            if (z < min.z) min.z = z; else if (z > max.z) max.z = z;
                        }
                    }

                    int[] indices = new int[indexCount];
                    for (int i = 0; i < indexCount; i++)
                    {
                        int value = ReadInt(data, ref offset);
                        // Out-of-range indices are rejected here, so mesh.triangles is only ever
                        // given valid ones.
                        if (value < 0 || value >= vertexCount) throw new Exception("bad vertex index");
                        indices[i] = value;
                    }

                    Mesh mesh = new Mesh();
                    meshes[part] = mesh;
                    mesh.name = "MelteRel_SpawnGun_" + name;
                    // 16-bit indices reach only 65535 vertices; larger parts need 32-bit ones.
                    if (vertexCount > 65535) mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
                    mesh.vertices = vertices;
                    mesh.triangles = indices;
                    mesh.RecalculateBounds();

                    GameObject child = new GameObject("MelteRel_SpawnGun_" + name);
                    child.transform.SetParent(root.transform, false);
                    MeshFilter filter = child.AddComponent<MeshFilter>();
                    filter.sharedMesh = mesh;
                    MeshRenderer renderer = child.AddComponent<MeshRenderer>();
                    // Part order fixes the material: part 0 gets the body material, part 1 detail
                    // and part 2 glow.
                    renderer.sharedMaterial = part == 0 ? bodyMaterial : part == 1 ? detailMaterial : glowMaterial;
                    renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    renderer.receiveShadows = false;
                }

                // The offset must land exactly on the end, so trailing bytes reject the file as
                // well as missing ones.
                if (!sawVertex || offset != data.Length) throw new Exception("incomplete mesh data");
                Vector3 size = max - min;
                if (size.x < 0.010f || size.y < 0.030f || size.z < 0.030f
                    || float.IsNaN(size.x) || float.IsNaN(size.y) || float.IsNaN(size.z))
                    throw new Exception("invalid mesh bounds");

                // The center is the midpoint of the extremes; min (-0.06, -0.33, -0.01) and max
                // (0.06, 0.16, 0.18) give center (0, -0.085, 0.085) and size (0.12, 0.49, 0.19),
                // the same box as the fallback.
                bounds = new Bounds((min + max) * 0.5f, size);
                Melon<Main>.Logger.Msg("Spawn gun model: loaded embedded mesh ("
                    + size.x.ToString("F2") + " x "
                    + size.y.ToString("F2") + " x "
                    + size.z.ToString("F2") + " m).");
                return root;
            }
            catch (Exception ex)
            {
                Melon<Main>.Logger.Warning("Spawn gun model failed; keeping the procedural gun: " + ex.Message);
                // Cleanup runs for any failure after the root was created, leaving nothing
                // attached to the parent.
                if (root != null) UnityEngine.Object.Destroy(root);
                for (int i = 0; i < meshes.Length; i++) if (meshes[i] != null) UnityEngine.Object.Destroy(meshes[i]);
                bounds = FallbackBounds;
                return null;
            }
        }

        private static byte[] ReadResource()
        {
            using (Stream stream = typeof(SpawnGunModel).Assembly.GetManifestResourceStream(ResourceName))
            {
                if (stream == null)
                {
                    Melon<Main>.Logger.Warning("Spawn gun model: embedded mesh is missing.");
                    return null;
                }
                // Sizes above 2097152 bytes (2 MiB) are refused before the buffer is allocated,
                // which also keeps the cast to int in range.
                if (stream.Length <= 0 || stream.Length > 2097152)
                    throw new Exception("bad resource size");
                byte[] data = new byte[(int)stream.Length];
                // Stream.Read may return fewer bytes than asked for, so the loop keeps reading
                // until the buffer is full; a zero return before that means the resource ended
                // early.
                for (int read = 0; read < data.Length;)
                {
                    int n = stream.Read(data, read, data.Length - read);
                    if (n <= 0) throw new Exception("truncated resource");
                    read += n;
                }
                return data;
            }
        }

        private static int ReadInt(byte[] data, ref int offset)
        {
            // The check is written as offset > Length - 4 rather than offset + 4 > Length, so a
            // large offset cannot overflow the sum.
            if (offset < 0 || offset > data.Length - 4) throw new Exception("truncated mesh data");
            int value = BitConverter.ToInt32(data, offset);
            offset += 4;
            return value;
        }

        private static float ReadFloat(byte[] data, ref int offset)
        {
            if (offset < 0 || offset > data.Length - 4) throw new Exception("truncated mesh data");
            float value = BitConverter.ToSingle(data, offset);
            offset += 4;
            return value;
        }
    }
}
