// Stand-in for Unity's physics: the colliders (box, sphere, capsule, mesh) and the scene queries src/ makes (rays,
// lines, overlaps, sphere and capsule sweeps). Answers are computed from the colliders: a world-space snapshot of the
// taking-part colliders with a bounding-volume tree over their shapes, rebuilt when EngineLoop.worldVersion changes.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct RaycastHit { public Vector3 point, normal; public float distance; public Collider collider; }

    public class Collider : Component
    {
        bool on = true, trigger;
        internal int snapIndex = -1, snapStamp = -1;
        public bool enabled { get => on; set { on = value; EngineLoop.worldVersion++; } }
        public bool isTrigger { get => trigger; set { trigger = value; EngineLoop.worldVersion++; } }
        /// <summary>
        /// Computed from the shapes even when the collider is disabled or its object is inactive in
        /// the hierarchy; Unity gives an empty box in those cases.
        /// </summary>
        public Bounds bounds
        {
            get
            {
                var shapes = new List<Physics.Shape>(); Shapes(shapes);
                if (shapes.Count == 0) return new Bounds(transform.position, Vector3.zero);
                var b = new Bounds(shapes[0].min, Vector3.zero);
                foreach (var s in shapes) { b.Encapsulate(s.min); b.Encapsulate(s.max); }
                return b;
            }
        }
        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance) => Physics.RayOne(this, ray, out hitInfo, maxDistance);
        internal virtual void Shapes(List<Physics.Shape> into) { }
        internal static float AbsMax(float a, float b) => Math.Max(Math.Abs(a), Math.Abs(b));
    }

    public class BoxCollider : Collider
    {
        Vector3 c, s = Vector3.one;
        public Vector3 center { get => c; set { c = value; EngineLoop.worldVersion++; } }
        public Vector3 size { get => s; set { s = value; EngineLoop.worldVersion++; } }
        internal override void Shapes(List<Physics.Shape> into)
        {
            Vector3 k = transform.lossyScale; Quaternion q = transform.rotation;
            var half = new Vector3(Math.Abs(s.x * k.x), Math.Abs(s.y * k.y), Math.Abs(s.z * k.z)) * .5f;
            into.Add(Physics.Shape.Box(transform.TransformPoint(c), half, q * Vector3.right, q * Vector3.up, q * Vector3.forward));
        }
    }

    public class SphereCollider : Collider
    {
        Vector3 c; float r = .5f;
        public Vector3 center { get => c; set { c = value; EngineLoop.worldVersion++; } }
        public float radius { get => r; set { r = value; EngineLoop.worldVersion++; } }
        internal override void Shapes(List<Physics.Shape> into)
        {
            Vector3 k = transform.lossyScale, p = transform.TransformPoint(c);
            into.Add(Physics.Shape.Capsule(p, p, r * AbsMax(k.x, AbsMax(k.y, k.z))));
        }
    }

    public class CapsuleCollider : Collider
    {
        Vector3 c; float r = .5f, h = 2; int dir = 1;
        public Vector3 center { get => c; set { c = value; EngineLoop.worldVersion++; } }
        public float radius { get => r; set { r = value; EngineLoop.worldVersion++; } }
        public float height { get => h; set { h = value; EngineLoop.worldVersion++; } }
        public int direction { get => dir; set { dir = value; EngineLoop.worldVersion++; } }
        internal override void Shapes(List<Physics.Shape> into)
        {
            Vector3 k = transform.lossyScale, p = transform.TransformPoint(c);
            Vector3 axis = dir == 0 ? Vector3.right : dir == 2 ? Vector3.forward : Vector3.up;
            float along = Math.Abs(dir == 0 ? k.x : dir == 2 ? k.z : k.y);
            float rr = r * (dir == 0 ? AbsMax(k.y, k.z) : dir == 2 ? AbsMax(k.x, k.y) : AbsMax(k.x, k.z));
            Vector3 half = transform.rotation * axis * Math.Max(0, h * along * .5f - rr);
            into.Add(Physics.Shape.Capsule(p - half, p + half, rr));
        }
    }

    public class MeshCollider : Collider
    {
        Mesh mesh;
        public Mesh sharedMesh { get => mesh; set { mesh = value; EngineLoop.worldVersion++; } }
        internal override void Shapes(List<Physics.Shape> into)
        {
            if (!mesh) return;
            Vector3[] local = mesh.vertices; int[] t = mesh.triangles;
            var world = new Vector3[local.Length];
            for (int i = 0; i < local.Length; i++) world[i] = transform.TransformPoint(local[i]);
            for (int i = 0; i + 2 < t.Length; i += 3) into.Add(Physics.Shape.Triangle(world[t[i]], world[t[i + 1]], world[t[i + 2]]));
        }
    }

    public static class Physics
    {
        /// <summary>
        /// This mask covers all 32 layers, unlike Unity's DefaultRaycastLayers, which leaves out
        /// layer 2 (Ignore Raycast). A mask built from this constant therefore also hits objects on
        /// that layer.
        /// </summary>
        public const int DefaultRaycastLayers = ~0;
        public static Vector3 gravity = new Vector3(0, -9.81f, 0);
        public static void SyncTransforms() { Sync(); }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction q)
            => Ray(origin, direction, maxDistance, layerMask, q, -1, Nearest, out _);
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction q)
            => Ray(origin, direction, maxDistance, layerMask, q, -1, Nearest, out hitInfo);
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction q)
        {
            all.Clear();
            Ray(origin, direction, maxDistance, layerMask, q, -1, All, out _);
            return all.ToArray();
        }
        public static bool Linecast(Vector3 start, Vector3 end, int layerMask, QueryTriggerInteraction q)
        {
            Vector3 d = end - start; float len = d.magnitude;
            return len > 0 && Ray(start, d / len, len, layerMask, q, -1, Any, out _);
        }
        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction q)
            => Cast(origin, origin, radius, direction, maxDistance, layerMask, q, true, out hitInfo);
        public static bool CapsuleCast(Vector3 point1, Vector3 point2, float radius, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction q)
            => Cast(point1, point2, radius, direction, maxDistance, layerMask, q, false, out _);
        public static bool CapsuleCast(Vector3 point1, Vector3 point2, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction q)
            => Cast(point1, point2, radius, direction, maxDistance, layerMask, q, true, out hitInfo);
        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask, QueryTriggerInteraction q)
            => Overlap(start, end, radius, layerMask, q, null);
        public static bool CheckSphere(Vector3 position, float radius, int layerMask, QueryTriggerInteraction q)
            => Overlap(position, position, radius, layerMask, q, null);
        public static Collider[] OverlapCapsule(Vector3 point0, Vector3 point1, float radius, int layerMask, QueryTriggerInteraction q)
        {
            var found = new List<Collider>();
            Overlap(point0, point1, radius, layerMask, q, found);
            return found.ToArray();
        }

        // ---- the snapshot: shapes in world space, sorted into a bounding-volume tree ----
        internal const int TriKind = 0, BoxKind = 1, CapKind = 2;
        // Triangle: a, b, c. Box: centre a, half extents b, unit axes u, v, w. Capsule (sphere when a == b): a, b, r.
        internal struct Shape
        {
            public int kind, owner, layer; public bool trigger;
            public Vector3 min, max, a, b, c, u, v, w; public float r;
            public static Shape Triangle(Vector3 a, Vector3 b, Vector3 c)
                => new Shape { kind = TriKind, a = a, b = b, c = c, min = Vector3.Min(a, Vector3.Min(b, c)), max = Vector3.Max(a, Vector3.Max(b, c)) };
            public static Shape Capsule(Vector3 a, Vector3 b, float r)
            {
                var e = new Vector3(r, r, r);
                return new Shape { kind = CapKind, a = a, b = b, r = r, min = Vector3.Min(a, b) - e, max = Vector3.Max(a, b) + e };
            }
            public static Shape Box(Vector3 centre, Vector3 half, Vector3 u, Vector3 v, Vector3 w)
            {
                var e = new Vector3(Math.Abs(u.x) * half.x + Math.Abs(v.x) * half.y + Math.Abs(w.x) * half.z,
                    Math.Abs(u.y) * half.x + Math.Abs(v.y) * half.y + Math.Abs(w.y) * half.z,
                    Math.Abs(u.z) * half.x + Math.Abs(v.z) * half.y + Math.Abs(w.z) * half.z);
                return new Shape { kind = BoxKind, a = centre, b = half, u = u, v = v, w = w, min = centre - e, max = centre + e };
            }
        }
        struct Node { public Vector3 min, max; public int start, count, right, layers; public bool solid; }

        static Shape[] shapes = new Shape[0];
        static Collider[] owners = new Collider[0];
        static Node[] nodes = new Node[1];
        static int nodeCount, stamp, builtVersion, solidRoot = -1, triggerRoot = -1;
        static bool built;
        static int[] stack = new int[256], candidates = new int[256];
        static readonly List<RaycastHit> all = new List<RaycastHit>();
        const int Nearest = 0, Any = 1, All = 2;

        static void Sync()
        {
            if (built && builtVersion == EngineLoop.worldVersion) return;
            var list = new List<Shape>(); var ownerList = new List<Collider>();
            stamp++;
            foreach (var col in Object.FindObjectsOfType<Collider>())
            {
                if (!col.enabled || !col.gameObject.activeInHierarchy) continue;
                int first = list.Count, layer = 1 << col.gameObject.layer;
                col.Shapes(list);
                col.snapIndex = ownerList.Count; col.snapStamp = stamp; ownerList.Add(col);
                for (int i = first; i < list.Count; i++)
                {
                    var s = list[i]; s.owner = col.snapIndex; s.layer = layer; s.trigger = col.isTrigger; list[i] = s;
                }
            }
            // Solid shapes and triggers get a tree each, so that queries ignoring triggers never visit the trigger volumes.
            list.Sort((x, y) => x.trigger.CompareTo(y.trigger));
            shapes = list.ToArray(); owners = ownerList.ToArray();
            int solids = 0; while (solids < shapes.Length && !shapes[solids].trigger) solids++;
            nodeCount = 0;
            if (nodes.Length < 2 * shapes.Length + 2) nodes = new Node[2 * shapes.Length + 2];
            solidRoot = solids > 0 ? Build(0, solids, 0) : -1;
            triggerRoot = solids < shapes.Length ? Build(solids, shapes.Length - solids, 0) : -1;
            builtVersion = EngineLoop.worldVersion; built = true;
        }

        static int Build(int start, int count, int depth)
        {
            int index = nodeCount++;
            Vector3 min = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue), max = -min, cmin = min, cmax = max;
            int layers = 0; bool solid = false;
            for (int i = start; i < start + count; i++)
            {
                ref Shape s = ref shapes[i];
                min = Vector3.Min(min, s.min); max = Vector3.Max(max, s.max);
                Vector3 m = (s.min + s.max) * .5f; cmin = Vector3.Min(cmin, m); cmax = Vector3.Max(cmax, m);
                layers |= s.layer; solid |= !s.trigger;
            }
            nodes[index] = new Node { min = min, max = max, start = start, count = count, layers = layers, solid = solid };
            Vector3 ext = cmax - cmin;
            if (count <= 4 || depth > 60 || ext.x + ext.y + ext.z <= 0) return index;
            int axis = ext.x >= ext.y && ext.x >= ext.z ? 0 : ext.y >= ext.z ? 1 : 2;
            float mid = (Get(cmin, axis) + Get(cmax, axis)) * .5f;
            int lo = start, hi = start + count - 1;
            while (lo <= hi)
            {
                if ((Get(shapes[lo].min, axis) + Get(shapes[lo].max, axis)) * .5f < mid) lo++;
                else { var t = shapes[lo]; shapes[lo] = shapes[hi]; shapes[hi] = t; hi--; }
            }
            if (lo == start || lo == start + count) lo = start + count / 2;
            nodes[index].count = 0;
            Build(start, lo - start, depth + 1);
            nodes[index].right = Build(lo, start + count - lo, depth + 1);
            return index;
        }
        static float Get(Vector3 v, int axis) => axis == 0 ? v.x : axis == 1 ? v.y : v.z;

        static int Roots(bool noTriggers)
        {
            int top = 0;
            if (solidRoot >= 0) stack[top++] = solidRoot;
            if (triggerRoot >= 0 && !noTriggers) stack[top++] = triggerRoot;
            return top;
        }
        static bool Skip(ref Shape s, int mask, bool noTriggers, int owner)
            => owner >= 0 ? s.owner != owner : (s.layer & mask) == 0 || noTriggers && s.trigger;
        static bool SkipNode(ref Node n, int mask, bool noTriggers) => (n.layers & mask) == 0 || noTriggers && !n.solid;
        static bool Boxes(Vector3 amin, Vector3 amax, Vector3 bmin, Vector3 bmax)
            => amin.x <= bmax.x && amax.x >= bmin.x && amin.y <= bmax.y && amax.y >= bmin.y && amin.z <= bmax.z && amax.z >= bmin.z;

        // ---- rays ----
        internal static bool RayOne(Collider collider, Ray ray, out RaycastHit hit, float maxDistance)
        {
            Sync();
            if (collider.snapStamp != stamp || !collider) { hit = default; return false; }
            return Ray(ray.origin, ray.direction, maxDistance, ~0, QueryTriggerInteraction.Collide, collider.snapIndex, Nearest, out hit);
        }

        static bool Ray(Vector3 o, Vector3 d, float maxDistance, int mask, QueryTriggerInteraction q, int owner, int mode, out RaycastHit hit)
        {
            hit = default;
            float len = d.magnitude;
            if (len < 1e-12f || !(maxDistance >= 0)) return false;
            d /= len;
            Sync();
            bool noTriggers = q == QueryTriggerInteraction.Ignore;
            var inv = new Vector3(1 / (d.x != 0 ? d.x : 1e-30f), 1 / (d.y != 0 ? d.y : 1e-30f), 1 / (d.z != 0 ? d.z : 1e-30f));
            float best = maxDistance; int bestShape = -1; Vector3 bestNormal = default;
            int top = Roots(noTriggers && owner < 0);
            while (top > 0)
            {
                int index = stack[--top];
                ref Node n = ref nodes[index];
                if (owner < 0 && SkipNode(ref n, mask, noTriggers) || !RayBox(ref o, ref inv, ref n.min, ref n.max, best)) continue;
                if (n.count == 0)
                {
                    if (top + 2 > stack.Length) Array.Resize(ref stack, stack.Length * 2);
                    stack[top++] = n.right; stack[top++] = index + 1; continue;
                }
                for (int i = n.start; i < n.start + n.count; i++)
                {
                    ref Shape s = ref shapes[i];
                    if (Skip(ref s, mask, noTriggers, owner) || !RayBox(ref o, ref inv, ref s.min, ref s.max, best)) continue;
                    if (!RayShape(ref s, o, d, best, out float t, out Vector3 normal)) continue;
                    if (mode == Any) return true;
                    if (mode == All) { AddAll(new RaycastHit { point = o + d * t, normal = normal, distance = t, collider = owners[s.owner] }); continue; }
                    best = t; bestShape = i; bestNormal = normal;
                }
            }
            if (mode == All) return all.Count > 0;
            if (bestShape < 0) return false;
            hit = new RaycastHit { point = o + d * best, normal = bestNormal, distance = best, collider = owners[shapes[bestShape].owner] };
            return true;
        }

        static void AddAll(RaycastHit h)
        {
            for (int i = 0; i < all.Count; i++)
                if (ReferenceEquals(all[i].collider, h.collider)) { if (h.distance < all[i].distance) all[i] = h; return; }
            all.Add(h);
        }

        static bool RayBox(ref Vector3 o, ref Vector3 inv, ref Vector3 min, ref Vector3 max, float maxT)
        {
            float t1 = (min.x - o.x) * inv.x, t2 = (max.x - o.x) * inv.x;
            float near = t1 < t2 ? t1 : t2, far = t1 < t2 ? t2 : t1;
            if (far < 0 || near > maxT) return false;
            t1 = (min.y - o.y) * inv.y; t2 = (max.y - o.y) * inv.y;
            if (t1 > t2) { float x = t1; t1 = t2; t2 = x; }
            if (t1 > near) near = t1; if (t2 < far) far = t2;
            if (near > far) return false;
            t1 = (min.z - o.z) * inv.z; t2 = (max.z - o.z) * inv.z;
            if (t1 > t2) { float x = t1; t1 = t2; t2 = x; }
            if (t1 > near) near = t1; if (t2 < far) far = t2;
            return near <= far && far >= 0 && near <= maxT;
        }

        // Exact ray tests; a ray starting inside a box, sphere or capsule does not hit it (as in Unity).
        static bool RayShape(ref Shape s, Vector3 o, Vector3 d, float maxT, out float t, out Vector3 normal)
        {
            normal = default; t = 0;
            // Triangles are hit from both sides here, with the normal flipped to face the ray. By
            // default Unity (queriesHitBackfaces off) skips mesh-collider triangles seen from
            // behind, so a ray leaving a mesh from inside hits here but not in Unity.
            if (s.kind == TriKind)
            {
                Vector3 e1 = s.b - s.a, e2 = s.c - s.a, p = Vector3.Cross(d, e2);
                float det = Vector3.Dot(e1, p);
                if (Math.Abs(det) < 1e-12f) return false;
                float inv = 1 / det; Vector3 tv = o - s.a;
                float u = Vector3.Dot(tv, p) * inv; if (u < 0 || u > 1) return false;
                Vector3 qv = Vector3.Cross(tv, e1);
                float v = Vector3.Dot(d, qv) * inv; if (v < 0 || u + v > 1) return false;
                t = Vector3.Dot(e2, qv) * inv; if (t < 0 || t > maxT) return false;
                normal = Vector3.Cross(e1, e2).normalized;
                if (Vector3.Dot(normal, d) > 0) normal = -normal;
                return true;
            }
            if (s.kind == BoxKind)
            {
                Vector3 m = o - s.a;
                float near = float.MinValue, far = float.MaxValue; Vector3 axisHit = default;
                for (int k = 0; k < 3; k++)
                {
                    Vector3 axis = k == 0 ? s.u : k == 1 ? s.v : s.w; float e = Get(s.b, k);
                    float lo = Vector3.Dot(m, axis), dd = Vector3.Dot(d, axis);
                    if (Math.Abs(dd) < 1e-12f) { if (lo > e || lo < -e) return false; continue; }
                    float t1 = (-e - lo) / dd, t2 = (e - lo) / dd;
                    if (t1 > t2) { var x = t1; t1 = t2; t2 = x; }
                    if (t1 > near) { near = t1; axisHit = dd > 0 ? -axis : axis; }
                    far = Math.Min(far, t2);
                }
                if (near > far || near < 0 || near > maxT) return false;
                t = near; normal = axisHit; return true;
            }
            if (PointSegment(o, s.a, s.b, out _) <= s.r * s.r) return false;
            float best = float.MaxValue, r2 = s.r * s.r;
            Vector3 ab = s.b - s.a; float l = ab.magnitude;
            if (l > 1e-6f)
            {
                Vector3 n = ab / l, mo = o - s.a;
                Vector3 dp = d - n * Vector3.Dot(d, n), mp = mo - n * Vector3.Dot(mo, n);
                float a = Vector3.Dot(dp, dp), b = Vector3.Dot(mp, dp), c = Vector3.Dot(mp, mp) - r2, disc = b * b - a * c;
                if (a > 1e-12f && disc >= 0)
                {
                    float tc = (-b - (float)Math.Sqrt(disc)) / a, y = Vector3.Dot(mo, n) + tc * Vector3.Dot(d, n);
                    if (tc >= 0 && y >= 0 && y <= l) best = tc;
                }
            }
            for (int end = 0; end < 2; end++)
            {
                Vector3 m = o - (end == 0 ? s.a : s.b);
                float b = Vector3.Dot(m, d), disc = b * b - (Vector3.Dot(m, m) - r2);
                if (disc < 0) continue;
                float ts = -b - (float)Math.Sqrt(disc);
                if (ts >= 0 && ts < best) best = ts;
            }
            if (best > maxT) return false;
            t = best; Vector3 at = o + d * t;
            PointSegment(at, s.a, s.b, out Vector3 axisPoint);
            normal = (at - axisPoint).normalized;
            return true;
        }

        // ---- overlaps and sweeps ----
        static bool Overlap(Vector3 p0, Vector3 p1, float r, int mask, QueryTriggerInteraction q, List<Collider> found)
        {
            Sync();
            Vector3 e = new Vector3(r, r, r), min = Vector3.Min(p0, p1) - e, max = Vector3.Max(p0, p1) + e;
            int count = Gather(min, max, mask, q == QueryTriggerInteraction.Ignore);
            for (int i = 0; i < count; i++)
            {
                ref Shape s = ref shapes[candidates[i]];
                float reach = r + s.r;
                if (Distance(p0, p1, ref s, out _, out _) >= reach * reach) continue;
                if (found == null) return true;
                if (!found.Contains(owners[s.owner])) found.Add(owners[s.owner]);
            }
            return found != null && found.Count > 0;
        }

        // Shapes passing the mask and trigger filters whose bounds meet the box [min, max], into candidates.
        static int Gather(Vector3 min, Vector3 max, int mask, bool noTriggers)
        {
            int count = 0, top = Roots(noTriggers);
            while (top > 0)
            {
                int index = stack[--top];
                ref Node n = ref nodes[index];
                if (SkipNode(ref n, mask, noTriggers) || !Boxes(min, max, n.min, n.max)) continue;
                if (n.count == 0)
                {
                    if (top + 2 > stack.Length) Array.Resize(ref stack, stack.Length * 2);
                    stack[top++] = n.right; stack[top++] = index + 1; continue;
                }
                for (int i = n.start; i < n.start + n.count; i++)
                {
                    ref Shape s = ref shapes[i];
                    if (Skip(ref s, mask, noTriggers, -1) || !Boxes(min, max, s.min, s.max)) continue;
                    if (count == candidates.Length) Array.Resize(ref candidates, count * 2);
                    candidates[count++] = i;
                }
            }
            return count;
        }

        // Moves the capsule p0-p1 (a sphere when p0 == p1) along dir in steps of at most half its radius, testing the
        // overlap at each step against the shapes whose bounds the moving capsule's bounds meet at that time.
        static bool Cast(Vector3 p0, Vector3 p1, float r, Vector3 dir, float maxDistance, int mask, QueryTriggerInteraction q, bool wantHit, out RaycastHit hit)
        {
            hit = default;
            float dl = dir.magnitude;
            if (dl < 1e-12f || !(maxDistance >= 0)) return false;
            // The sweep is cut at 1e5 units here, so an infinite maxDistance finds nothing farther
            // than that; Unity sweeps the full distance.
            Vector3 d = dir / dl; float len = Math.Min(maxDistance, 1e5f);
            Sync();
            Vector3 e = new Vector3(r, r, r), cmin = Vector3.Min(p0, p1) - e, cmax = Vector3.Max(p0, p1) + e, sweep = d * len;
            int count = Gather(cmin + Vector3.Min(sweep, Vector3.zero), cmax + Vector3.Max(sweep, Vector3.zero), mask, q == QueryTriggerInteraction.Ignore);
            if (count == 0) return false;
            // Unity computes sweeps exactly, while here the capsule moves in steps of at most half
            // its radius (and at least 0.001). For example, r = 0.5 and len = 10 give 40 steps of
            // 0.25. The step where contact begins is then halved ten times, so the reported
            // distance sits at or just past first contact, within about step / 1024 (about 0.0002
            // in that example). A capsule already overlapping at the start gives distance 0.
            int steps = Math.Max(1, (int)Math.Ceiling(len / Math.Max(r * .5f, 1e-3f)));
            float step = len / steps, best = float.MaxValue; int bestShape = -1;
            for (int i = 0; i < count; i++)
            {
                ref Shape s = ref shapes[candidates[i]];
                float t0 = 0, t1 = len;
                for (int k = 0; k < 3 && t0 <= t1; k++)
                {
                    float dk = Get(d, k), lo = Get(cmin, k), hi = Get(cmax, k), smin = Get(s.min, k), smax = Get(s.max, k);
                    if (Math.Abs(dk) < 1e-9f) { if (lo > smax || hi < smin) t0 = float.MaxValue; continue; }
                    float ta = (smin - hi) / dk, tb = (smax - lo) / dk;
                    t0 = Math.Max(t0, Math.Min(ta, tb)); t1 = Math.Min(t1, Math.Max(ta, tb));
                }
                if (t0 > t1 || t0 >= best) continue;
                float reach = (r + s.r) * (r + s.r);
                int last = Math.Min(steps, (int)Math.Ceiling(t1 / step));
                for (int k = Math.Max(0, (int)(t0 / step)); k <= last; k++)
                {
                    float t = k * step;
                    if (t >= best) break;
                    if (Distance(p0 + d * t, p1 + d * t, ref s, out _, out _) >= reach) continue;
                    if (!wantHit) return true;
                    float a = Math.Max(0, t - step);
                    if (k > 0)
                        for (int b = 0; b < 10; b++)
                        {
                            float m = (a + t) * .5f;
                            if (Distance(p0 + d * m, p1 + d * m, ref s, out _, out _) < reach) t = m; else a = m;
                        }
                    best = t; bestShape = candidates[i];
                    break;
                }
            }
            if (bestShape < 0) return false;
            ref Shape h = ref shapes[bestShape];
            Distance(p0 + d * best, p1 + d * best, ref h, out Vector3 onSegment, out Vector3 onShape);
            Vector3 normal = onSegment - onShape; float nl = normal.magnitude;
            normal = nl > 1e-6f ? normal / nl : -d;
            hit = new RaycastHit { point = onShape + normal * h.r, normal = normal, distance = best, collider = owners[h.owner] };
            return true;
        }

        // ---- exact distances: squared distance from the segment p-q to a shape's core (triangle, box or segment) ----
        static float Distance(Vector3 p, Vector3 q, ref Shape s, out Vector3 onSegment, out Vector3 onShape)
        {
            if (s.kind == CapKind) return SegmentSegment(p, q, s.a, s.b, out onSegment, out onShape);
            if (s.kind == BoxKind) return SegmentBox(p, q, ref s, out onSegment, out onShape);
            return SegmentTriangle(p, q, s.a, s.b, s.c, out onSegment, out onShape);
        }

        static float PointSegment(Vector3 p, Vector3 a, Vector3 b, out Vector3 closest)
        {
            Vector3 ab = b - a; float l = Vector3.Dot(ab, ab);
            float t = l > 1e-12f ? Mathf.Clamp01(Vector3.Dot(p - a, ab) / l) : 0;
            closest = a + ab * t;
            return (p - closest).sqrMagnitude;
        }

        static float SegmentSegment(Vector3 p1, Vector3 q1, Vector3 p2, Vector3 q2, out Vector3 c1, out Vector3 c2)
        {
            Vector3 d1 = q1 - p1, d2 = q2 - p2, r = p1 - p2;
            float a = Vector3.Dot(d1, d1), e = Vector3.Dot(d2, d2), f = Vector3.Dot(d2, r), s, t;
            if (a <= 1e-12f && e <= 1e-12f) { s = t = 0; }
            else if (a <= 1e-12f) { s = 0; t = Mathf.Clamp01(f / e); }
            else
            {
                float c = Vector3.Dot(d1, r);
                if (e <= 1e-12f) { t = 0; s = Mathf.Clamp01(-c / a); }
                else
                {
                    float b = Vector3.Dot(d1, d2), denom = a * e - b * b;
                    s = denom > 1e-12f ? Mathf.Clamp01((b * f - c * e) / denom) : 0;
                    t = (b * s + f) / e;
                    if (t < 0) { t = 0; s = Mathf.Clamp01(-c / a); }
                    else if (t > 1) { t = 1; s = Mathf.Clamp01((b - c) / a); }
                }
            }
            c1 = p1 + d1 * s; c2 = p2 + d2 * t;
            return (c1 - c2).sqrMagnitude;
        }

        static Vector3 PointTriangle(Vector3 p, Vector3 a, Vector3 b, Vector3 c)
        {
            Vector3 ab = b - a, ac = c - a, ap = p - a;
            float d1 = Vector3.Dot(ab, ap), d2 = Vector3.Dot(ac, ap);
            if (d1 <= 0 && d2 <= 0) return a;
            Vector3 bp = p - b; float d3 = Vector3.Dot(ab, bp), d4 = Vector3.Dot(ac, bp);
            if (d3 >= 0 && d4 <= d3) return b;
            float vc = d1 * d4 - d3 * d2;
            if (vc <= 0 && d1 >= 0 && d3 <= 0) return a + ab * (d1 / (d1 - d3));
            Vector3 cp = p - c; float d5 = Vector3.Dot(ab, cp), d6 = Vector3.Dot(ac, cp);
            if (d6 >= 0 && d5 <= d6) return c;
            float vb = d5 * d2 - d1 * d6;
            if (vb <= 0 && d2 >= 0 && d6 <= 0) return a + ac * (d2 / (d2 - d6));
            float va = d3 * d6 - d5 * d4;
            if (va <= 0 && d4 - d3 >= 0 && d5 - d6 >= 0) return b + (c - b) * ((d4 - d3) / (d4 - d3 + d5 - d6));
            float denom = 1 / (va + vb + vc);
            return a + ab * (vb * denom) + ac * (vc * denom);
        }

        static float SegmentTriangle(Vector3 p, Vector3 q, Vector3 a, Vector3 b, Vector3 c, out Vector3 onSegment, out Vector3 onTriangle)
        {
            Vector3 d = q - p, e1 = b - a, e2 = c - a, pv = Vector3.Cross(d, e2);
            float det = Vector3.Dot(e1, pv);
            if (Math.Abs(det) > 1e-12f)
            {
                float inv = 1 / det; Vector3 tv = p - a, qv = Vector3.Cross(tv, e1);
                float u = Vector3.Dot(tv, pv) * inv, v = Vector3.Dot(d, qv) * inv, t = Vector3.Dot(e2, qv) * inv;
                if (u >= 0 && v >= 0 && u + v <= 1 && t >= 0 && t <= 1) { onSegment = onTriangle = p + d * t; return 0; }
            }
            onTriangle = PointTriangle(p, a, b, c); onSegment = p;
            float best = (p - onTriangle).sqrMagnitude, dist;
            Vector3 x = PointTriangle(q, a, b, c), y;
            if ((dist = (q - x).sqrMagnitude) < best) { best = dist; onSegment = q; onTriangle = x; }
            for (int k = 0; k < 3; k++)
            {
                Vector3 from = k == 0 ? a : k == 1 ? b : c, to = k == 0 ? b : k == 1 ? c : a;
                if ((dist = SegmentSegment(p, q, from, to, out x, out y)) < best) { best = dist; onSegment = x; onTriangle = y; }
            }
            return best;
        }

        // Exact: in the box's frame the squared distance along the segment is a convex piecewise quadratic, with
        // breaks where a coordinate crosses a face plane; each piece is minimised in closed form.
        static readonly float[] breaks = new float[8];
        static float SegmentBox(Vector3 p, Vector3 q, ref Shape s, out Vector3 onSegment, out Vector3 onBox)
        {
            Vector3 m = p - s.a, dq = q - p;
            Vector3 x0 = new Vector3(Vector3.Dot(m, s.u), Vector3.Dot(m, s.v), Vector3.Dot(m, s.w));
            Vector3 dx = new Vector3(Vector3.Dot(dq, s.u), Vector3.Dot(dq, s.v), Vector3.Dot(dq, s.w));
            int n = 0; breaks[n++] = 0; breaks[n++] = 1;
            for (int k = 0; k < 3; k++)
            {
                float dk = Get(dx, k); if (Math.Abs(dk) < 1e-12f) continue;
                for (int sign = -1; sign <= 1; sign += 2)
                {
                    float t = (sign * Get(s.b, k) - Get(x0, k)) / dk;
                    if (t > 0 && t < 1) breaks[n++] = t;
                }
            }
            Array.Sort(breaks, 0, n);
            float bestT = 0, best = float.MaxValue;
            for (int i = 0; i + 1 < n; i++)
            {
                float ta = breaks[i], tb = breaks[i + 1], tm = (ta + tb) * .5f, A = 0, B = 0, C = 0;
                for (int k = 0; k < 3; k++)
                {
                    float xk = Get(x0, k), dk = Get(dx, k), e = Get(s.b, k), at = xk + dk * tm;
                    if (at <= e && at >= -e) continue;
                    float g = at > e ? xk - e : xk + e;
                    A += dk * dk; B += 2 * g * dk; C += g * g;
                }
                float t = A > 1e-12f ? Math.Min(tb, Math.Max(ta, -B / (2 * A))) : B >= 0 ? ta : tb;
                float value = (A * t + B) * t + C;
                if (value < best) { best = value; bestT = t; }
            }
            Vector3 local = x0 + dx * bestT;
            local = new Vector3(Math.Min(s.b.x, Math.Max(-s.b.x, local.x)), Math.Min(s.b.y, Math.Max(-s.b.y, local.y)), Math.Min(s.b.z, Math.Max(-s.b.z, local.z)));
            onSegment = p + dq * bestT; onBox = s.a + s.u * local.x + s.v * local.y + s.w * local.z;
            return (onSegment - onBox).sqrMagnitude;
        }
    }
}
