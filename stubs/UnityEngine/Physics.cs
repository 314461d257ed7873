// Stand-in for Unity's physics: colliders that hold their shape, a Rigidbody moved by its velocity
// (gravity, and a floor it lands on), rays against enabled, non-trigger BoxColliders of active objects
// on the masked layers (as world axis-aligned boxes, nearest first), and LayerMask over a fixed table.
using System;
using System.Collections.Generic;
using System.Linq;
using StandIn;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public class PhysicsMaterial : Object { }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public PhysicsMaterial sharedMaterial { get; set; }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        internal (Vector3 min, Vector3 max) WorldBox()
        {
            // The box's rotation is dropped and only position and lossy scale shape it, where
            // Unity tests the box turned with its transform.
            var c = transform.TransformPoint(center);
            var s = transform.lossyScale;
            var half = new Vector3(Math.Abs(size.x * s.x), Math.Abs(size.y * s.y), Math.Abs(size.z * s.z)) * 0.5f;
            return (c - half, c + half);
        }
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int direction { get; set; } = 1;
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
    }

    public class Rigidbody : Component
    {
        public Vector3 linearVelocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public Vector3 centerOfMass { get; set; }
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;

        public Vector3 position { get => transform.position; set => transform.position = value; }

        /// <summary>Seconds left in which gravity does not pull (a game script may hold it off).</summary>
        [NonSerialized] public float zeroGravityTimer;

        internal void Integrate(float dt)
        {
            if (isKinematic) return;
            zeroGravityTimer -= dt;
            var v = linearVelocity;
            if (useGravity && zeroGravityTimer <= 0f) v.y -= 9.81f * dt;
            var p = position + v * dt;
            // It lands on whatever solid box lies under it.
            var floor = Physics.FloorBelow(p + Vector3.up * 0.5f, 1.0f, transform);
            if (floor.HasValue && p.y < floor.Value)
            {
                p.y = floor.Value;
                if (v.y < 0f) v.y = 0f;
                v.x *= 0.9f;
                v.z *= 0.9f;
            }
            linearVelocity = v;
            position = p;
        }
    }

    public struct RaycastHit
    {
        public Collider collider { get; internal set; }
        public Vector3 point { get; internal set; }
        public float distance { get; internal set; }
        public Transform transform => collider ? collider.transform : null;
    }

    public struct LayerMask
    {
        // The layers the game and this mod name, at fixed numbers.
        static readonly string[] names =
        {
            "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "",
            "Player", "PhysGrabObject", "PhysGrabObjectHinge", "PhysGrabObjectCart", "StaticGrabObject", "Enemy", "Triggers", "LightInteractable",
        };

        public int value;
        public static implicit operator int(LayerMask m) => m.value;
        public static implicit operator LayerMask(int v) => new LayerMask { value = v };

        public static int NameToLayer(string name) => string.IsNullOrEmpty(name) ? -1 : Array.IndexOf(names, name);

        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (var n in layerNames)
            {
                int l = NameToLayer(n);
                if (l >= 0) mask |= 1 << l;
            }
            return mask;
        }
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = ~4;

        /// <summary>
        /// The query argument is ignored and triggers are never hit, whereas Unity's UseGlobal
        /// follows Physics.queriesHitTriggers, which is on by default, so a trigger would be hit
        /// there.
        /// </summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers,
                                   QueryTriggerInteraction query = QueryTriggerInteraction.UseGlobal) =>
            Cast(origin, direction, maxDistance, layerMask).Count > 0;

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity,
                                   int layerMask = DefaultRaycastLayers, QueryTriggerInteraction query = QueryTriggerInteraction.UseGlobal)
        {
            var all = Cast(origin, direction, maxDistance, layerMask);
            hitInfo = all.FirstOrDefault();
            return all.Count > 0;
        }

        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = Mathf.Infinity,
                                          int layerMask = DefaultRaycastLayers, QueryTriggerInteraction query = QueryTriggerInteraction.UseGlobal)
        {
            var all = Cast(origin, direction, maxDistance, layerMask);
            // Hits come back nearest first here, while Unity fills RaycastNonAlloc results in no
            // set order.
            int n = Math.Min(all.Count, results.Length);
            for (int i = 0; i < n; i++) results[i] = all[i];
            return n;
        }

        static List<RaycastHit> Cast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask)
        {
            var found = new List<RaycastHit>();
            var dir = direction.normalized;
            if (dir.sqrMagnitude < 1e-12f) return found;
            // Only BoxColliders are tested, so CapsuleColliders and SphereColliders are never hit
            // here, while Unity's rays hit those too.
            foreach (var box in World.FindAll<BoxCollider>())
            {
                if (!box.enabled || box.isTrigger || (layerMask & (1 << box.gameObject.layer)) == 0) continue;
                var (min, max) = box.WorldBox();
                if (Slab(origin, dir, min, max, out float t) && t <= maxDistance)
                    found.Add(new RaycastHit { collider = box, distance = t, point = origin + dir * t });
            }
            found.Sort((a, b) => a.distance.CompareTo(b.distance));
            return found;
        }

        // The ray's entry into an axis-aligned box; as in Unity, a ray starting inside it does not hit it.
        static bool Slab(Vector3 o, Vector3 d, Vector3 min, Vector3 max, out float t)
        {
            float tMin = 0f, tMax = float.PositiveInfinity;
            t = 0f;
            for (int axis = 0; axis < 3; axis++)
            {
                float oa = axis == 0 ? o.x : axis == 1 ? o.y : o.z;
                float da = axis == 0 ? d.x : axis == 1 ? d.y : d.z;
                float lo = axis == 0 ? min.x : axis == 1 ? min.y : min.z;
                float hi = axis == 0 ? max.x : axis == 1 ? max.y : max.z;
                if (Math.Abs(da) < 1e-9f)
                {
                    if (oa < lo || oa > hi) return false;
                    continue;
                }
                float t1 = (lo - oa) / da, t2 = (hi - oa) / da;
                if (t1 > t2) (t1, t2) = (t2, t1);
                tMin = Math.Max(tMin, t1);
                tMax = Math.Min(tMax, t2);
                if (tMin > tMax) return false;
            }
            t = tMin;
            bool inside = o.x > min.x && o.x < max.x && o.y > min.y && o.y < max.y && o.z > min.z && o.z < max.z;
            return !inside;
        }

        // The top of the highest Default-layer box under a point, not counting the body's own.
        internal static float? FloorBelow(Vector3 from, float reach, Transform self)
        {
            float? top = null;
            foreach (var hit in Cast(from, Vector3.down, reach + 10f, GetMaskDefault()))
            {
                if (hit.collider.transform.IsChildOf(self)) continue;
                top = hit.point.y;
                break;
            }
            return top;
        }

        static int GetMaskDefault() => LayerMask.GetMask("Default");
    }
}
