// Stands in for Unity's engine physics (queries against collider shapes, rigidbody data) so BoneMenu builds and runs outside the game.
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public enum ForceMode { Force = 0, Impulse = 1, VelocityChange = 2, Acceleration = 5 }
    public enum RigidbodyInterpolation { None, Interpolate, Extrapolate }
    public enum CollisionDetectionMode { Discrete, Continuous, ContinuousDynamic, ContinuousSpeculative }

    public struct RaycastHit
    {
        public Collider collider { get; internal set; }
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Rigidbody rigidbody => collider != null ? collider.attachedRigidbody : null;
        public Transform transform
        {
            get
            {
                Rigidbody body = rigidbody;
                return body != null ? body.transform : collider != null ? collider.transform : null;
            }
        }
    }

    // A collider's world shape: an oriented box (C, Q, H) or a capsule (segment A-B, radius R; a sphere when A == B).
    internal struct Shape
    {
        public bool Box;
        public Vector3 C, H, A, B;
        public Quaternion Q;
        public float R;
    }

    public class Collider : Component
    {
        public Collider()
        {
            Physics.Colliders.Add(this);
        }

        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public Rigidbody attachedRigidbody => gameObject != null ? gameObject.GetComponentInParent<Rigidbody>(true) : null;

        internal virtual bool GetShape(out Shape s)
        {
            s = default;
            return false;
        }

        internal static float MaxAbs(Vector3 v) => MathF.Max(MathF.Abs(v.x), MathF.Max(MathF.Abs(v.y), MathF.Abs(v.z)));
        internal static Vector3 Abs(Vector3 v) => new Vector3(MathF.Abs(v.x), MathF.Abs(v.y), MathF.Abs(v.z));

        internal bool BoxShape(Vector3 center, Vector3 size, out Shape s)
        {
            Transform t = transform;
            s = new Shape { Box = true, C = t.TransformPoint(center), Q = t.rotation, H = Vector3.Scale(Abs(size) * 0.5f, Abs(t.lossyScale)) };
            return true;
        }

        /// <summary>
        /// The enabled flag and the active state are ignored here, while Unity returns an empty
        /// bounding box for a disabled collider or one on an inactive GameObject.
        /// </summary>
        public Bounds bounds
        {
            get
            {
                if (!GetShape(out Shape s)) return new Bounds(transform != null ? transform.position : Vector3.zero, Vector3.zero);
                if (!s.Box)
                {
                    var b = new Bounds();
                    b.SetMinMax(Vector3.Min(s.A, s.B) - Vector3.one * s.R, Vector3.Max(s.A, s.B) + Vector3.one * s.R);
                    return b;
                }
                Vector3 e = Abs(s.Q * Vector3.right) * s.H.x + Abs(s.Q * Vector3.up) * s.H.y + Abs(s.Q * Vector3.forward) * s.H.z;
                return new Bounds(s.C, e * 2f);
            }
        }

        public Vector3 ClosestPoint(Vector3 p) => GetShape(out Shape s) ? Physics.Closest(s, p) : p;
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        internal override bool GetShape(out Shape s) => BoxShape(center, size, out s);
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;

        internal override bool GetShape(out Shape s)
        {
            Vector3 c = transform.TransformPoint(center);
            s = new Shape { A = c, B = c, C = c, R = MathF.Abs(radius) * MaxAbs(transform.lossyScale) };
            return true;
        }
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int direction { get; set; } = 1;

        internal override bool GetShape(out Shape s)
        {
            Transform t = transform;
            Vector3 sc = Abs(t.lossyScale), axis = Vector3.zero;
            int d = Math.Clamp(direction, 0, 2);
            axis[d] = 1f;
            float r = MathF.Abs(radius) * MathF.Max(sc[(d + 1) % 3], sc[(d + 2) % 3]);
            float half = MathF.Max(0f, MathF.Abs(height) * sc[d] * 0.5f - r);
            Vector3 c = t.TransformPoint(center), w = t.rotation * axis;
            s = new Shape { C = c, A = c - w * half, B = c + w * half, R = r };
            return true;
        }
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }

        /// <summary>
        /// The mesh is stood in for by the box of its bounds, so queries hit that box rather than
        /// the mesh's triangles as Unity's MeshCollider does.
        /// </summary>
        internal override bool GetShape(out Shape s)
        {
            s = default;
            if (sharedMesh == null) return false;
            Bounds b = sharedMesh.bounds;
            return BoxShape(b.center, b.size, out s);
        }
    }

    /// <summary>
    /// This stub keeps velocity, drag, mass and gravity settings as plain values and runs no
    /// physics step, so a body only moves when its transform or position is set, unlike Unity,
    /// whose simulation integrates them each fixed update.
    /// </summary>
    public class Rigidbody : Component
    {
        public Vector3 velocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public float mass { get; set; } = 1f;
        public float drag { get; set; }
        public float angularDrag { get; set; } = 0.05f;
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        public RigidbodyInterpolation interpolation { get; set; }
        public CollisionDetectionMode collisionDetectionMode { get; set; }
        /// <summary>
        /// The transform's origin is returned here, while Unity reports the body's actual center of
        /// mass, which it computes from the attached colliders unless it is set explicitly.
        /// </summary>
        public Vector3 worldCenterOfMass => transform.position;
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        /// <summary>
        /// An empty body here, as this stub has no sleeping; in Unity this wakes a sleeping body.
        /// </summary>
        public void WakeUp() { }

        /// <summary>
        /// Velocity changes at once here, scaled by Time.fixedDeltaTime for Force and Acceleration,
        /// while Unity accumulates the force and applies it during the next physics step.
        /// </summary>
        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            if (isKinematic) return;
            float m = mass > 0f ? mass : 1f;
            velocity += mode == ForceMode.Force ? force * (Time.fixedDeltaTime / m)
                : mode == ForceMode.Acceleration ? force * Time.fixedDeltaTime
                : mode == ForceMode.Impulse ? force / m : force;
        }
    }

    public struct PhysicsScene
    {
        private readonly int _handle;
        internal PhysicsScene(int handle) { _handle = handle; }
        public bool IsValid() => _handle != 0 && new Scene(_handle).IsValid();

        // Scenes share the default physics scene, as scenes loaded without local physics do in Unity.
        public int Raycast(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = Physics.DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => Physics.Fill(Physics.Cast(origin, 0f, direction, maxDistance, layerMask, q), results);

        public int SphereCast(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = Physics.DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => Physics.Fill(Physics.Cast(origin, radius, direction, maxDistance, layerMask, q, true), results);
    }

    public static class PhysicsSceneExtensions
    {
        public static PhysicsScene GetPhysicsScene(this Scene scene) => new PhysicsScene(scene.IsValid() ? scene.handle : 0);
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = -5;
        internal static readonly List<Collider> Colliders = new List<Collider>();
        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);

        private static List<Collider> Candidates(int layerMask, QueryTriggerInteraction q)
        {
            Colliders.RemoveAll(c => c._destroyed);
            bool triggers = q == QueryTriggerInteraction.Collide || q == QueryTriggerInteraction.UseGlobal;
            var list = new List<Collider>();
            foreach (Collider c in Colliders)
                if (c.enabled && c.gameObject != null && c.gameObject.activeInHierarchy && (layerMask & (1 << c.gameObject.layer)) != 0 && (triggers || !c.isTrigger))
                    list.Add(c);
            return list;
        }

        // overlaps: the multi-hit sphere casts report a collider the sphere starts in at distance 0
        // with a zero point, as Unity's do; the single-hit cast and rays skip it.
        internal static List<RaycastHit> Cast(Vector3 origin, float radius, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction q, bool overlaps = false)
        {
            var hits = new List<RaycastHit>();
            Vector3 d = direction.normalized;
            if (d.sqrMagnitude < 0.5f || maxDistance < 0f) return hits;
            radius = MathF.Max(0f, radius);
            foreach (Collider c in Candidates(layerMask, q))
            {
                if (!c.GetShape(out Shape s)) continue;
                if (overlaps && radius > 0f && (Closest(s, origin) - origin).sqrMagnitude <= radius * radius)
                    hits.Add(new RaycastHit { collider = c, distance = 0f, normal = -d });
                else if (CastShape(s, origin, d, radius, out float t, out Vector3 n) && t <= maxDistance)
                    hits.Add(new RaycastHit { collider = c, distance = t, normal = n, point = origin + d * t - n * radius });
            }
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            return hits;
        }

        internal static int Fill(List<RaycastHit> hits, RaycastHit[] results)
        {
            if (results == null) return 0;
            int n = Math.Min(hits.Count, results.Length);
            for (int i = 0; i < n; i++) results[i] = hits[i];
            return n;
        }

        private static bool First(List<RaycastHit> hits, out RaycastHit hit)
        {
            hit = hits.Count > 0 ? hits[0] : default;
            return hits.Count > 0;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => First(Cast(origin, 0f, direction, maxDistance, layerMask, q), out hitInfo);

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => Cast(origin, 0f, direction, maxDistance, layerMask, q).Count > 0;

        /// <summary>
        /// The hits come back sorted by distance, because Cast sorts them; Unity leaves the order
        /// of RaycastAll and the NonAlloc results undefined.
        /// </summary>
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => Cast(origin, 0f, direction, maxDistance, layerMask, q).ToArray();

        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => Fill(Cast(origin, 0f, direction, maxDistance, layerMask, q), results);

        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => First(Cast(origin, radius, direction, maxDistance, layerMask, q), out hitInfo);

        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => Cast(origin, radius, direction, maxDistance, layerMask, q, true).ToArray();

        public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => Fill(Cast(origin, radius, direction, maxDistance, layerMask, q, true), results);

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = -1, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            var list = new List<Collider>();
            foreach (Collider c in Candidates(layerMask, q))
                if (c.GetShape(out Shape s) && (Closest(s, position) - position).sqrMagnitude <= radius * radius) list.Add(c);
            return list.ToArray();
        }

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Il2CppReferenceArray<Collider> results, int layerMask = -1, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            if (results == null) return 0;
            Collider[] found = OverlapSphere(position, radius, layerMask, q);
            int n = Math.Min(found.Length, results.Length);
            for (int i = 0; i < n; i++) results[i] = found[i];
            return n;
        }

        internal static Vector3 Closest(in Shape s, Vector3 p)
        {
            if (s.Box)
            {
                Vector3 l = Quaternion.Inverse(s.Q) * (p - s.C);
                l = Vector3.Min(Vector3.Max(l, -s.H), s.H);
                return s.C + s.Q * l;
            }
            Vector3 q = OnSegment(p, s.A, s.B), d = p - q;
            float m = d.magnitude;
            return m <= s.R ? p : q + d * (s.R / m);
        }

        private static Vector3 OnSegment(Vector3 p, Vector3 a, Vector3 b)
        {
            Vector3 ab = b - a;
            float l2 = ab.sqrMagnitude;
            return l2 < 1e-12f ? a : a + ab * Mathf.Clamp01(Vector3.Dot(p - a, ab) / l2);
        }

        // Casts a sphere of the given radius (0 = a ray) along the unit direction d; a cast starting inside finds nothing.
        private static bool CastShape(in Shape s, Vector3 o, Vector3 d, float radius, out float t, out Vector3 n)
        {
            t = float.PositiveInfinity;
            n = default;
            if (!s.Box)
                return (o - OnSegment(o, s.A, s.B)).sqrMagnitude > (s.R + radius) * (s.R + radius) && Capsule(o, d, s.A, s.B, s.R + radius, ref t, ref n);
            Quaternion inv = Quaternion.Inverse(s.Q);
            Vector3 lo = inv * (o - s.C), ld = inv * d, h = s.H;
            Vector3 cl = Vector3.Min(Vector3.Max(lo, -h), h);
            if ((lo - cl).sqrMagnitude <= radius * radius) return false;
            bool hit = false;
            for (int i = 0; i < 3; i++)
            {
                Vector3 e = h;
                e[i] += radius;
                hit |= Slab(lo, ld, e, ref t, ref n);
                if (radius <= 0f) break;
                int j = (i + 1) % 3, k = (i + 2) % 3;
                for (int sj = -1; sj <= 1; sj += 2)
                    for (int sk = -1; sk <= 1; sk += 2)
                    {
                        Vector3 a = Vector3.zero;
                        a[j] = sj * h[j];
                        a[k] = sk * h[k];
                        Vector3 b = a;
                        a[i] = -h[i];
                        b[i] = h[i];
                        hit |= Capsule(lo, ld, a, b, radius, ref t, ref n);
                    }
            }
            n = s.Q * n;
            return hit;
        }

        private static bool Slab(Vector3 o, Vector3 d, Vector3 h, ref float best, ref Vector3 normal)
        {
            float tmin = float.NegativeInfinity, tmax = float.PositiveInfinity, sign = 0f;
            int axis = -1;
            for (int i = 0; i < 3; i++)
            {
                if (MathF.Abs(d[i]) < 1e-12f)
                {
                    if (MathF.Abs(o[i]) > h[i]) return false;
                    continue;
                }
                float t1 = (-h[i] - o[i]) / d[i], t2 = (h[i] - o[i]) / d[i], sg = -1f;
                if (t1 > t2)
                {
                    (t1, t2) = (t2, t1);
                    sg = 1f;
                }
                if (t1 > tmin)
                {
                    tmin = t1;
                    axis = i;
                    sign = sg;
                }
                tmax = MathF.Min(tmax, t2);
                if (tmin > tmax) return false;
            }
            if (axis < 0 || tmin < 0f || tmin >= best) return false;
            best = tmin;
            normal = Vector3.zero;
            normal[axis] = sign;
            return true;
        }

        private static bool Capsule(Vector3 o, Vector3 d, Vector3 a, Vector3 b, float r, ref float best, ref Vector3 normal)
        {
            bool hit = false;
            Vector3 ab = b - a;
            float len = ab.magnitude;
            if (len > 1e-6f)
            {
                Vector3 u = ab / len, ao = o - a;
                Vector3 dp = d - u * Vector3.Dot(d, u), op = ao - u * Vector3.Dot(ao, u);
                float qa = Vector3.Dot(dp, dp), qb = Vector3.Dot(dp, op), qc = Vector3.Dot(op, op) - r * r;
                float disc = qb * qb - qa * qc;
                if (qa > 1e-12f && disc >= 0f)
                {
                    float t = (-qb - MathF.Sqrt(disc)) / qa, s = Vector3.Dot(ao + d * t, u);
                    if (t >= 0f && t < best && s >= 0f && s <= len)
                    {
                        best = t;
                        normal = (op + dp * t).normalized;
                        hit = true;
                    }
                }
            }
            hit |= Sphere(o, d, a, r, ref best, ref normal);
            hit |= Sphere(o, d, b, r, ref best, ref normal);
            return hit;
        }

        private static bool Sphere(Vector3 o, Vector3 d, Vector3 c, float r, ref float best, ref Vector3 normal)
        {
            Vector3 oc = o - c;
            float b = Vector3.Dot(oc, d), disc = b * b - (oc.sqrMagnitude - r * r);
            if (disc < 0f) return false;
            float t = -b - MathF.Sqrt(disc);
            if (t < 0f || t >= best) return false;
            best = t;
            normal = (oc + d * t).normalized;
            return true;
        }
    }
}
