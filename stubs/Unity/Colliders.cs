// Stand-in for Unity's UnityEngine (not the real engine): colliders, each a box aligned to the world axes.
using System;

namespace UnityEngine
{
    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }

        // Local centre and size before the transform's scale; false when the collider has no shape.
        internal virtual bool LocalBox(out Vector3 center, out Vector3 size)
        {
            center = size = new Vector3(0f, 0f, 0f);
            return false;
        }

        // World-space box: min and max corners, each as {x, y, z}.
        internal bool WorldBox(out float[] min, out float[] max)
        {
            min = max = null;
            if (!LocalBox(out Vector3 c, out Vector3 s)) return false;
            Vector3 p = transform.position, k = transform.lossyScale;
            float[] mid = { p.x + c.x * k.x, p.y + c.y * k.y, p.z + c.z * k.z };
            float[] half = { Math.Abs(s.x * k.x) / 2f, Math.Abs(s.y * k.y) / 2f, Math.Abs(s.z * k.z) / 2f };
            min = new float[3];
            max = new float[3];
            for (int i = 0; i < 3; i++)
            {
                min[i] = mid[i] - half[i];
                max[i] = mid[i] + half[i];
            }
            return true;
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; } = new Vector3(0f, 0f, 0f);
        public Vector3 size { get; set; } = new Vector3(1f, 1f, 1f);

        internal override bool LocalBox(out Vector3 c, out Vector3 s)
        {
            c = center;
            s = size;
            return true;
        }
    }

    // Upright capsule, boxed as 2r x max(height, 2r) x 2r.
    public class CapsuleCollider : Collider
    {
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public Vector3 center { get; set; } = new Vector3(0f, 0f, 0f);

        internal override bool LocalBox(out Vector3 c, out Vector3 s)
        {
            c = center;
            s = new Vector3(2f * radius, Math.Max(height, 2f * radius), 2f * radius);
            return true;
        }
    }
}
