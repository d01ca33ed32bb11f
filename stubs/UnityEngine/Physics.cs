// Stand-in for Unity's physics: box colliders and ray casts against the enabled BoxColliders of active
// objects, through their transforms' rotation and scale, with the layer mask and trigger rule.
using System.Collections.Generic;
using System.Linq;
using Stubs;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        /// <summary>
        /// Scales the box but ignores rotation, whereas Unity's bounds is the world axis-aligned
        /// box that encloses the rotated collider.
        /// </summary>
        public override Bounds bounds => new Bounds(transform.TransformPoint(center), Vector3.Scale(size, transform.lossyScale));

        // Distance along a normalized ray to where it enters the box, or -1.
        internal float Enter(Vector3 origin, Vector3 dir)
        {
            var o = transform.InverseTransformPoint(origin) - center;
            var d = Vector3.Scale(Quaternion.Inverse(transform.rotation) * dir, transform.lossyScale.Reciprocal());
            float near = float.NegativeInfinity, far = float.PositiveInfinity;
            float[] os = { o.x, o.y, o.z }, ds = { d.x, d.y, d.z }, hs = { size.x / 2, size.y / 2, size.z / 2 };
            for (int i = 0; i < 3; i++)
            {
                if (System.Math.Abs(ds[i]) < 1e-9f)
                {
                    if (os[i] < -hs[i] || os[i] > hs[i]) return -1;
                    continue;
                }
                float t1 = (-hs[i] - os[i]) / ds[i], t2 = (hs[i] - os[i]) / ds[i];
                near = System.Math.Max(near, System.Math.Min(t1, t2));
                far = System.Math.Min(far, System.Math.Max(t1, t2));
            }
            return near <= far && near >= 0 ? near : -1;
        }
    }

    /// <summary>
    /// This class only holds flags, with no velocity, forces or simulation, unlike Unity's
    /// simulated Rigidbody.
    /// </summary>
    public class Rigidbody : Component
    {
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
    }

    public struct RaycastHit
    {
        public Vector3 point { get; internal set; }
        public float distance { get; internal set; }
        public Collider collider { get; internal set; }
    }

    public static class Physics
    {
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance, int layerMask, QueryTriggerInteraction query)
        {
            var hits = Cast(origin, direction, maxDistance, layerMask, query);
            hit = hits.OrderBy(h => h.distance).FirstOrDefault();
            return hits.Count > 0;
        }

        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance, int layerMask, QueryTriggerInteraction query)
        {
            var hits = Cast(origin, direction, maxDistance, layerMask, query);
            int n = System.Math.Min(hits.Count, results.Length);
            for (int i = 0; i < n; i++) results[i] = hits[i];
            return n;
        }

        static List<RaycastHit> Cast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction query)
        {
            var dir = direction.normalized;
            var hits = new List<RaycastHit>();
            foreach (var box in Engine.Components.OfType<BoxCollider>())
            {
                if (!box || !box.enabled || !box.gameObject.activeInHierarchy || (layerMask & (1 << box.gameObject.layer)) == 0) continue;
                if (box.isTrigger && query == QueryTriggerInteraction.Ignore) continue;
                float t = box.Enter(origin, dir);
                if (t >= 0 && t <= maxDistance) hits.Add(new RaycastHit { point = origin + dir * t, distance = t, collider = box });
            }
            return hits;
        }
    }
}
