// Stand-in for Unity's physics queries: Physics.Raycast against the enabled BoxColliders of
// active objects (the box from the transform's position, rotation and scale with the collider's
// center and size), honouring the layer mask and trigger setting; the nearest hit wins.
namespace UnityEngine
{
    public enum QueryTriggerInteraction
    {
        UseGlobal,
        Ignore,
        Collide,
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
    }

    public class Rigidbody : Component
    {
        /// <summary>
        /// This reads and writes the transform at once. In Unity, Rigidbody.position is the body's
        /// own position, and a value set there reaches the transform only after the next physics
        /// step.
        /// </summary>
        public Vector3 position
        {
            get => transform.position;
            set => transform.position = value;
        }

    }

    public struct RaycastHit
    {
        public Vector3 point { get; internal set; }
        public Vector3 normal { get; internal set; }
        public float distance { get; internal set; }
        public Collider collider { get; internal set; }
    }

    public static class Physics
    {
        /// <summary>What UseGlobal means: Unity's default is that triggers are hit.</summary>
        public static bool queriesHitTriggers = true;

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Raycast(origin, direction, out _, maxDistance, layerMask, queryTriggerInteraction);

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = -5, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            hitInfo = default;
            Vector3 dir = direction.normalized;
            bool hitTriggers = queryTriggerInteraction == QueryTriggerInteraction.Collide ||
                               (queryTriggerInteraction == QueryTriggerInteraction.UseGlobal && queriesHitTriggers);
            bool found = false;
            float best = maxDistance;
            // Only BoxColliders are tested, so the ray passes through any other Collider subclass,
            // which Unity's Raycast would hit.
            foreach (BoxCollider box in Object.FindObjectsOfType<BoxCollider>())
            {
                if (!box.enabled || (box.isTrigger && !hitTriggers)) continue;
                if (((1 << box.gameObject.layer) & layerMask) == 0) continue;
                if (!HitBox(box, origin, dir, out float distance, out Vector3 normal) || distance > best) continue;
                best = distance;
                found = true;
                hitInfo = new RaycastHit { point = origin + dir * distance, normal = normal, distance = distance, collider = box };
            }
            return found;
        }

        /// <summary>Slab test in the box's own frame; a ray starting inside the box does not hit it.</summary>
        private static bool HitBox(BoxCollider box, Vector3 origin, Vector3 dir, out float distance, out Vector3 normal)
        {
            distance = 0f;
            normal = Vector3.up;
            Transform t = box.transform;
            Quaternion inverse = Quaternion.Inverse(t.rotation);
            Vector3 half = Vector3.Scale(box.size, t.lossyScale) * 0.5f;
            Vector3 o = inverse * (origin - t.TransformPoint(box.center));
            Vector3 d = inverse * dir;
            float[] oo = { o.x, o.y, o.z }, dd = { d.x, d.y, d.z }, hh = { Mathf.Abs(half.x), Mathf.Abs(half.y), Mathf.Abs(half.z) };
            float tNear = float.NegativeInfinity, tFar = float.PositiveInfinity;
            int axis = 1;
            float sign = 1f;
            for (int i = 0; i < 3; i++)
            {
                if (Mathf.Abs(dd[i]) < 1e-9f)
                {
                    if (oo[i] < -hh[i] || oo[i] > hh[i]) return false;
                    continue;
                }
                float t1 = (-hh[i] - oo[i]) / dd[i], t2 = (hh[i] - oo[i]) / dd[i];
                float s = -1f;
                if (t1 > t2) { (t1, t2) = (t2, t1); s = 1f; }
                if (t1 > tNear) { tNear = t1; axis = i; sign = s; }
                if (t2 < tFar) tFar = t2;
                if (tNear > tFar) return false;
            }
            if (tNear < 0f) return false;
            distance = tNear;
            Vector3 local = axis == 0 ? new Vector3(sign, 0f, 0f) : axis == 1 ? new Vector3(0f, sign, 0f) : new Vector3(0f, 0f, sign);
            normal = t.rotation * local;
            return true;
        }
    }
}
