// Stand-in for UnityEngine's Physics: overlap, ray, sphere and capsule queries against the scene's colliders, triggers and Rigidbody motion.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Physics
    {
        public const int DefaultRaycastLayers = -5;
        public const int AllLayers = -1;

        private const float Skin = 1e-4f;
        private static readonly HashSet<(int, int)> s_TriggerPairs = new HashSet<(int, int)>();

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return OverlapSegment(position, position, radius, layerMask, queryTriggerInteraction).ToArray();
        }

        public static Collider[] OverlapCapsule(Vector3 point0, Vector3 point1, float radius, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return OverlapSegment(point0, point1, radius, layerMask, queryTriggerInteraction).ToArray();
        }

        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return OverlapSegment(start, end, radius, layerMask, queryTriggerInteraction).Count > 0;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Cast(origin, origin, 0f, direction, maxDistance, layerMask, queryTriggerInteraction, false).Count > 0;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return First(Cast(origin, origin, 0f, direction, maxDistance, layerMask, queryTriggerInteraction, false), out hitInfo);
        }

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Cast(origin, origin, 0f, direction, maxDistance, layerMask, queryTriggerInteraction, false).ToArray();
        }

        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return First(Cast(origin, origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction, false), out hitInfo);
        }

        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Cast(origin, origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction, true).ToArray();
        }

        public static bool CapsuleCast(Vector3 point1, Vector3 point2, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return First(Cast(point1, point2, radius, direction, maxDistance, layerMask, queryTriggerInteraction, false), out hitInfo);
        }

        private static bool First(List<RaycastHit> hits, out RaycastHit hitInfo)
        {
            hitInfo = default(RaycastHit);
            if (hits.Count == 0)
            {
                return false;
            }
            hitInfo = hits[0];
            return true;
        }

        private static List<Collider> Colliders(int layerMask, QueryTriggerInteraction query)
        {
            List<Collider> list = new List<Collider>();
            foreach (GameObject go in EngineHost.AllGameObjects())
            {
                if (((1 << go.layer) & layerMask) == 0 || !go.activeInHierarchy)
                {
                    continue;
                }
                foreach (Component c in go.m_Components)
                {
                    // Only QueryTriggerInteraction.Ignore drops triggers, so UseGlobal always
                    // includes them. Unity behaves the same way only while
                    // Physics.queriesHitTriggers keeps its default of true.
                    if (c is Collider col && col.IsLive && !(col.isTrigger && query == QueryTriggerInteraction.Ignore))
                    {
                        list.Add(col);
                    }
                }
            }
            return list;
        }

        private static List<Collider> OverlapSegment(Vector3 a, Vector3 b, float radius, int layerMask, QueryTriggerInteraction query)
        {
            List<Collider> found = new List<Collider>();
            foreach (Collider c in Colliders(layerMask, query))
            {
                if (SegmentDistance(c, a, b, out Vector3 onShape) <= radius + 1e-3f)
                {
                    found.Add(c);
                }
            }
            return found;
        }

        private static List<RaycastHit> Cast(Vector3 a, Vector3 b, float radius, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction query, bool reportStartOverlap)
        {
            List<RaycastHit> hits = new List<RaycastHit>();
            Vector3 dir = direction.normalized;
            if (dir.sqrMagnitude == 0f)
            {
                return hits;
            }
            foreach (Collider c in Colliders(layerMask, query))
            {
                if (Sweep(c, a, b, radius, dir, maxDistance, reportStartOverlap, out RaycastHit hit))
                {
                    hits.Add(hit);
                }
            }
            // Hits are sorted nearest first. RaycastAll and SphereCastAll therefore return them in
            // distance order, and First takes the nearest. Unity's RaycastAll guarantees no order
            // for its results.
            hits.Sort((x, y) => x.m_Distance.CompareTo(y.m_Distance));
            return hits;
        }

        private static bool Sweep(Collider c, Vector3 a, Vector3 b, float radius, Vector3 dir, float maxDistance, bool reportStartOverlap, out RaycastHit hit)
        {
            hit = default(RaycastHit);
            float t = 0f;
            float dist = SegmentDistance(c, a, b, out Vector3 onShape);
            if (dist <= radius + Skin)
            {
                if (!reportStartOverlap)
                {
                    return false;
                }
                hit.m_Collider = c;
                hit.m_Distance = 0f;
                hit.m_Point = Vector3.zero;
                return true;
            }
            for (int i = 0; i < 256; i++)
            {
                float step = dist - radius;
                if (step <= Skin)
                {
                    hit.m_Collider = c;
                    hit.m_Distance = t;
                    hit.m_Point = onShape;
                    return t <= maxDistance;
                }
                t += step;
                if (t > maxDistance || t > 1e6f)
                {
                    return false;
                }
                Vector3 offset = dir * t;
                dist = SegmentDistance(c, a + offset, b + offset, out onShape);
            }
            return false;
        }

        internal static float SegmentDistance(Collider c, Vector3 a, Vector3 b, out Vector3 onShape)
        {
            if ((a - b).sqrMagnitude < 1e-12f)
            {
                onShape = c.Closest(a);
                return (a - onShape).magnitude;
            }
            Vector3 p = (a + b) * 0.5f;
            for (int i = 0; i < 16; i++)
            {
                Vector3 q = c.Closest(p);
                Vector3 next = ClosestOnSegment(a, b, q);
                if ((next - p).sqrMagnitude < 1e-12f)
                {
                    break;
                }
                p = next;
            }
            onShape = c.Closest(p);
            return (p - onShape).magnitude;
        }

        internal static Vector3 ClosestOnSegment(Vector3 a, Vector3 b, Vector3 p)
        {
            Vector3 ab = b - a;
            float len = ab.sqrMagnitude;
            if (len < 1e-12f)
            {
                return a;
            }
            float t = Mathf.Clamp01(Vector3.Dot(p - a, ab) / len);
            return a + ab * t;
        }

        private static bool Overlaps(Collider x, Collider y)
        {
            Bounds bx = x.WorldBounds();
            Bounds by = y.WorldBounds();
            Vector3 d = bx.center - by.center;
            Vector3 e = bx.extents + by.extents;
            if (Math.Abs(d.x) > e.x + Skin || Math.Abs(d.y) > e.y + Skin || Math.Abs(d.z) > e.z + Skin)
            {
                return false;
            }
            Vector3 p = bx.center;
            for (int i = 0; i < 24; i++)
            {
                Vector3 q = y.Closest(p);
                Vector3 next = x.Closest(q);
                if ((next - q).sqrMagnitude < 1e-6f)
                {
                    return true;
                }
                p = next;
            }
            return false;
        }

        internal static void Integrate(float dt)
        {
            foreach (GameObject go in EngineHost.AllGameObjects())
            {
                if (!go.activeInHierarchy)
                {
                    continue;
                }
                foreach (Component c in go.m_Components.ToArray())
                {
                    if (c is Rigidbody rb && !rb.m_Destroyed)
                    {
                        rb.Integrate(dt);
                    }
                }
            }
        }

        internal static void DetectTriggers()
        {
            List<Collider> all = Colliders(AllLayers, QueryTriggerInteraction.Collide);
            HashSet<(int, int)> now = new HashSet<(int, int)>();
            List<(Collider trigger, Collider other)> entered = new List<(Collider, Collider)>();
            foreach (Collider trigger in all)
            {
                if (!trigger.isTrigger)
                {
                    continue;
                }
                foreach (Collider other in all)
                {
                    // Neither collider needs a Rigidbody here, unlike Unity, which raises trigger
                    // messages only when at least one of the pair has a Rigidbody. Two triggers
                    // are never paired in this stub.
                    if (other.isTrigger || (object)other.m_GameObject == trigger.m_GameObject || !Overlaps(trigger, other))
                    {
                        continue;
                    }
                    (int, int) key = (trigger.m_InstanceID, other.m_InstanceID);
                    now.Add(key);
                    if (!s_TriggerPairs.Contains(key))
                    {
                        entered.Add((trigger, other));
                    }
                }
            }
            // A pair that stops overlapping just drops out of the set, so OnTriggerExit is never
            // sent, and OnTriggerStay is not sent either. Unity sends both messages as well as
            // OnTriggerEnter.
            s_TriggerPairs.Clear();
            s_TriggerPairs.UnionWith(now);
            foreach ((Collider trigger, Collider other) in entered)
            {
                SendTrigger(trigger.m_GameObject, other);
                SendTrigger(other.m_GameObject, trigger);
            }
        }

        private static void SendTrigger(GameObject go, Collider other)
        {
            if (go.m_Destroyed || other.m_Destroyed)
            {
                return;
            }
            foreach (Component c in go.m_Components.ToArray())
            {
                if (c is MonoBehaviour mb && mb.m_Awoken && !mb.m_Destroyed)
                {
                    Messages.Send(mb, "OnTriggerEnter", typeof(Collider), other);
                }
            }
        }
    }
}
