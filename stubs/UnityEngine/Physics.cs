// Stand-in for the engine's physics queries: box and sphere colliders with real geometry,
// rays and sphere casts against them, and named layers. No simulation runs.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Only Ignore is defined here. Unity's enum also has UseGlobal and Collide.
    /// </summary>
    public enum QueryTriggerInteraction
    {
        Ignore,
    }

    public struct RaycastHit
    {
        public Vector3 point;
        public float distance;
        public Collider collider;

        public Transform transform => collider != null ? collider.transform : null;
    }

    public abstract class Collider : Component
    {
        public bool enabled = true;

        // Rays that start inside the collider don't hit it, as in the engine.
        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            if (!Sweep(ray.origin, ray.direction, 0f, out float distance)
                || distance <= 0f || distance > maxDistance)
            {
                return false;
            }
            hitInfo = new RaycastHit
            {
                point = ray.GetPoint(distance), distance = distance, collider = this,
            };
            return true;
        }

        public abstract Vector3 ClosestPoint(Vector3 position);

        // Distance along a unit direction at which a sphere of the given radius first touches
        // the collider; 0 when it starts overlapping.
        internal abstract bool Sweep(Vector3 origin, Vector3 direction, float radius, out float distance);
    }

    public class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;

        public override Vector3 ClosestPoint(Vector3 position)
        {
            Vector3 local = transform.InverseTransformPoint(position) - center;
            Vector3 half = size * 0.5f;
            var clamped = new Vector3(Mathf.Clamp(local.x, -half.x, half.x),
                Mathf.Clamp(local.y, -half.y, half.y), Mathf.Clamp(local.z, -half.z, half.z));
            return clamped == local ? position : transform.TransformPoint(center + clamped);
        }

        // A slab test in the box's own space; a sphere sweep grows the box by the radius.
        internal override bool Sweep(Vector3 origin, Vector3 direction, float radius, out float distance)
        {
            Vector3 scale = transform.lossyScale;
            Vector3 localOrigin = transform.InverseTransformPoint(origin) - center;
            Vector3 localDirection = transform.InverseTransformPoint(origin + direction) - center - localOrigin;
            Vector3 half = size * 0.5f;
            float[] o = { localOrigin.x, localOrigin.y, localOrigin.z };
            float[] d = { localDirection.x, localDirection.y, localDirection.z };
            // Adding the radius to each half-extent gives a sharp-cornered box, so near edges and
            // corners this sweep hits earlier than Unity's exact sphere sweep would, or hits where
            // that sweep would miss.
            float[] h = { half.x + radius / Mathf.Abs(scale.x), half.y + radius / Mathf.Abs(scale.y),
                half.z + radius / Mathf.Abs(scale.z) };
            float enter = float.NegativeInfinity, exit = float.PositiveInfinity;
            distance = 0f;
            for (int axis = 0; axis < 3; axis++)
            {
                if (Mathf.Abs(d[axis]) < 1e-9f)
                {
                    if (Mathf.Abs(o[axis]) > h[axis])
                    {
                        return false;
                    }
                    continue;
                }
                float near = (-h[axis] - o[axis]) / d[axis];
                float far = (h[axis] - o[axis]) / d[axis];
                if (near > far)
                {
                    (near, far) = (far, near);
                }
                if (near > enter)
                {
                    enter = near;
                }
                exit = Mathf.Min(exit, far);
            }
            if (enter > exit || exit < 0f)
            {
                return false;
            }
            distance = Mathf.Max(enter, 0f);
            return true;
        }
    }

    public class SphereCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;

        private float WorldRadius
        {
            get
            {
                Vector3 s = transform.lossyScale;
                return radius * Mathf.Max(Mathf.Max(Mathf.Abs(s.x), Mathf.Abs(s.y)), Mathf.Abs(s.z));
            }
        }

        public override Vector3 ClosestPoint(Vector3 position)
        {
            Vector3 worldCenter = transform.TransformPoint(center);
            Vector3 offset = position - worldCenter;
            return offset.magnitude <= WorldRadius ? position : worldCenter + offset.normalized * WorldRadius;
        }

        internal override bool Sweep(Vector3 origin, Vector3 direction, float radius, out float distance)
        {
            Vector3 worldCenter = transform.TransformPoint(center);
            float reach = WorldRadius + radius;
            Vector3 toOrigin = origin - worldCenter;
            float b = Vector3.Dot(toOrigin, direction);
            float c = toOrigin.sqrMagnitude - reach * reach;
            distance = 0f;
            if (c <= 0f)
            {
                return true;
            }
            float discriminant = b * b - c;
            if (b > 0f || discriminant < 0f)
            {
                return false;
            }
            distance = -b - Mathf.Sqrt(discriminant);
            return true;
        }
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = ~(1 << 2);

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance,
            int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            // The trigger argument is never read here, and colliders have no trigger flag, unlike
            // Unity, where this argument decides whether triggers are hit.
            var ray = new Ray(origin, direction);
            hitInfo = default;
            bool hit = false;
            foreach (Collider collider in Candidates(layerMask))
            {
                if (collider.Raycast(ray, out RaycastHit candidate, maxDistance)
                    && (!hit || candidate.distance < hitInfo.distance))
                {
                    hitInfo = candidate;
                    hit = true;
                }
            }
            return hit;
        }

        // Hits are written in no particular order; at most results.Length of them.
        public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results,
            float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            Vector3 unit = direction.normalized;
            int count = 0;
            foreach (Collider collider in Candidates(layerMask))
            {
                if (count < results.Length && collider.Sweep(origin, unit, radius, out float distance)
                    && distance <= maxDistance)
                {
                    // A collider overlapped at the start gets distance 0 and the cast origin as
                    // its point here. Unity reports Vector3.zero as the point for such hits.
                    results[count++] = new RaycastHit
                    {
                        point = origin + unit * distance, distance = distance, collider = collider,
                    };
                }
            }
            return count;
        }

        private static IEnumerable<Collider> Candidates(int layerMask)
        {
            return Object.FindObjectsOfType<Collider>().Where(c => c.enabled
                && (layerMask & (1 << c.gameObject.layer)) != 0);
        }
    }

    public static class LayerMask
    {
        // The engine's built-in layers and the ones the game's level uses.
        private static readonly string[] Names =
        {
            "Default", "TransparentFX", "Ignore Raycast", "Player", "Water", "UI", "", "",
            "Room", "", "", "Colliders", "", "", "", "", "", "", "", "Enemies", "", "", "PlayerRagdoll",
        };

        public static int NameToLayer(string layerName)
        {
            return Array.IndexOf(Names, layerName);
        }

        public static int GetMask(params string[] layerNames)
        {
            return layerNames.Select(NameToLayer).Where(layer => layer >= 0)
                .Aggregate(0, (mask, layer) => mask | (1 << layer));
        }
    }
}
