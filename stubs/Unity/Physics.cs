// Stand-in for Unity's UnityEngine (not the real engine): Physics queries answered from the live colliders' world boxes.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction
    {
        UseGlobal = 0,
        Ignore = 1,
        Collide = 2,
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = ~(1 << 2);

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return RaycastAll(origin, direction, maxDistance, layerMask, queryTriggerInteraction).Length > 0;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            RaycastHit[] hits = RaycastAll(origin, direction, maxDistance, layerMask, queryTriggerInteraction);
            hitInfo = hits.Length > 0 ? hits[0] : default;
            return hits.Length > 0;
        }

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            Vector3 line = end - start;
            return line.magnitude > 0f && Raycast(start, line, line.magnitude, layerMask, queryTriggerInteraction);
        }

        // Every collider the ray enters within maxDistance, nearest first; one the ray starts inside is not hit.
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            // Each collider is tested as its axis-aligned world box from WorldBox. Unity tests the
            // collider's real shape, so here spheres, capsules, meshes and rotated boxes are hit
            // wherever their box is.
            var hits = new List<RaycastHit>();
            float length = direction.magnitude;
            if (length <= 0f) return hits.ToArray();
            float[] o = Xyz(origin);
            float[] d = { direction.x / length, direction.y / length, direction.z / length };
            foreach (Collider c in Live(layerMask, queryTriggerInteraction))
            {
                c.WorldBox(out float[] min, out float[] max);
                if (!Enter(o, d, min, max, out float t, out int axis) || t > maxDistance) continue;
                float[] n = new float[3];
                n[axis] = d[axis] > 0f ? -1f : 1f;
                hits.Add(new RaycastHit
                {
                    collider = c,
                    point = new Vector3(o[0] + d[0] * t, o[1] + d[1] * t, o[2] + d[2] * t),
                    normal = new Vector3(n[0], n[1], n[2]),
                    distance = t,
                });
            }
            // Sorted nearest first, whereas Unity's RaycastAll returns its hits in no set order.
            // Raycast relies on this sort to report the nearest hit.
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            return hits.ToArray();
        }

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return OverlapCapsule(position, position, radius, layerMask, queryTriggerInteraction);
        }

        /// <summary>
        /// Like the ray queries, this measures distance to each collider's world box rather than
        /// its shape. A box exactly radius away counts as touching.
        /// </summary>
        public static Collider[] OverlapCapsule(Vector3 point0, Vector3 point1, float radius, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var found = new List<Collider>();
            float[] a = Xyz(point0), b = Xyz(point1);
            foreach (Collider c in Live(layerMask, queryTriggerInteraction))
            {
                c.WorldBox(out float[] min, out float[] max);
                if (SegmentSqDistance(a, b, min, max) <= radius * radius) found.Add(c);
            }
            return found.ToArray();
        }

        // Enabled colliders with a shape, on an active object whose layer is in the mask; triggers unless told to ignore them.
        private static List<Collider> Live(int layerMask, QueryTriggerInteraction triggers)
        {
            var live = new List<Collider>();
            foreach (Collider c in Object.FindObjectsOfType<Collider>())
            {
                if (c == null || !c.enabled || !c.gameObject.activeInHierarchy) continue;
                if ((layerMask & (1 << c.gameObject.layer)) == 0) continue;
                if (c.isTrigger && triggers == QueryTriggerInteraction.Ignore) continue;
                if (c.WorldBox(out _, out _)) live.Add(c);
            }
            return live;
        }

        // Slab method: distance along the ray where it enters the box, and the axis of the face it enters through.
        private static bool Enter(float[] o, float[] d, float[] min, float[] max, out float t, out int axis)
        {
            float near = float.NegativeInfinity, far = float.PositiveInfinity;
            t = 0f;
            axis = -1;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(d[i]) < 1e-9f)
                {
                    if (o[i] < min[i] || o[i] > max[i]) return false;
                    continue;
                }
                float t1 = (min[i] - o[i]) / d[i], t2 = (max[i] - o[i]) / d[i];
                if (t1 > t2) (t1, t2) = (t2, t1);
                if (t1 > near)
                {
                    near = t1;
                    axis = i;
                }
                far = Math.Min(far, t2);
                if (near > far) return false;
            }
            // A box behind the origin, or one the ray starts inside, is not hit.
            if (axis < 0 || near < 0f) return false;
            t = near;
            return true;
        }

        private static float SqDistance(float[] p, float[] min, float[] max)
        {
            float sum = 0f;
            for (int i = 0; i < 3; i++)
            {
                float gap = p[i] < min[i] ? min[i] - p[i] : p[i] > max[i] ? p[i] - max[i] : 0f;
                sum += gap * gap;
            }
            return sum;
        }

        // The distance to a box is convex along the segment, so a ternary search finds its minimum.
        private static float SegmentSqDistance(float[] a, float[] b, float[] min, float[] max)
        {
            float lo = 0f, hi = 1f;
            for (int step = 0; step < 60; step++)
            {
                float m1 = lo + (hi - lo) / 3f, m2 = hi - (hi - lo) / 3f;
                if (SqDistance(Lerp(a, b, m1), min, max) <= SqDistance(Lerp(a, b, m2), min, max)) hi = m2;
                else lo = m1;
            }
            return SqDistance(Lerp(a, b, (lo + hi) / 2f), min, max);
        }

        private static float[] Lerp(float[] a, float[] b, float t) =>
            new[] { a[0] + (b[0] - a[0]) * t, a[1] + (b[1] - a[1]) * t, a[2] + (b[2] - a[2]) * t };

        private static float[] Xyz(Vector3 v) => new[] { v.x, v.y, v.z };
    }
}
