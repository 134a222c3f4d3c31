// Stand-in for the Unity engine's physics and navigation: axis-aligned colliders, rays against them,
// trigger stays, rigidbodies moved by their velocity (no gravity), and a world that is all walkable.
using System;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    [Flags]
    public enum RigidbodyConstraints
    {
        None = 0, FreezePositionX = 2, FreezePositionY = 4, FreezePositionZ = 8, FreezeRotation = 112,
    }

    public static class LayerMask
    {
        static readonly string[] Names = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI" };
        public static int GetMask(params string[] layerNames) =>
            layerNames.Select(n => Array.IndexOf(Names, n)).Where(i => i >= 0).Aggregate(0, (mask, i) => mask | 1 << i);
    }

    public abstract class Collider : Component
    {
        public bool enabled = true;
        public bool isTrigger;
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
        /// <summary>The world box from the object's position and scale; rotation is left out.</summary>
        public abstract Bounds bounds { get; }
        internal Bounds Box(Vector3 center, Vector3 size) =>
            new Bounds(transform.TransformPoint(center), Vector3.Scale(size, transform.lossyScale));
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;
        public override Bounds bounds => Box(center, size);
    }

    public sealed class CapsuleCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f, height = 2f;
        public override Bounds bounds => Box(center, new Vector3(radius * 2, Math.Max(height, radius * 2), radius * 2));
    }

    public struct RaycastHit
    {
        public Vector3 point, normal;
        public float distance;
        public Collider collider;
    }

    public sealed class Rigidbody : Component
    {
        public float mass = 1f;
        public bool isKinematic, useGravity = true;
        public RigidbodyConstraints constraints;
        public Vector3 linearVelocity;
        public Vector3 position { get => transform.position; set => transform.position = value; }
        /// <summary>Taken as an impulse: the velocity changes by force over mass.</summary>
        public void AddForce(Vector3 force) { linearVelocity += force / mass; }
    }

    public static class Physics
    {
        static Collider[] Solid(int mask, QueryTriggerInteraction query) => Resources.FindObjectsOfTypeAll<Collider>()
            .Where(c => c.enabled && c.gameObject.activeInHierarchy && (mask & 1 << c.gameObject.layer) != 0 && !(c.isTrigger && query == QueryTriggerInteraction.Ignore)).ToArray();

        /// <summary>Where the ray enters the box, with the face's normal; false when it misses.</summary>
        static bool Hit(Bounds box, Vector3 origin, Vector3 direction, float maxDistance, out RaycastHit hit)
        {
            hit = default;
            float near = 0, far = maxDistance;
            int axis = -1;
            float[] o = { origin.x, origin.y, origin.z }, d = { direction.x, direction.y, direction.z };
            float[] lo = { box.min.x, box.min.y, box.min.z }, hi = { box.max.x, box.max.y, box.max.z };
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(d[i]) < 1e-8f) { if (o[i] < lo[i] || o[i] > hi[i]) return false; continue; }
                float t1 = (lo[i] - o[i]) / d[i], t2 = (hi[i] - o[i]) / d[i];
                if (t1 > t2) (t1, t2) = (t2, t1);
                if (t1 > near) { near = t1; axis = i; }
                far = Math.Min(far, t2);
                if (near > far) return false;
            }
            // A ray that starts inside a collider does not hit it, as in the engine.
            if (axis < 0) return false;
            var normal = new float[3];
            normal[axis] = -Math.Sign(d[axis]);
            hit = new RaycastHit { distance = near, point = origin + direction * near, normal = new Vector3(normal[0], normal[1], normal[2]) };
            return true;
        }

        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance, int layerMask, QueryTriggerInteraction query)
        {
            direction = direction.normalized;
            int count = 0;
            foreach (var c in Solid(layerMask, query))
                if (count < results.Length && Hit(c.bounds, origin, direction, maxDistance, out var hit)) { hit.collider = c; results[count++] = hit; }
            return count;
        }

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask, QueryTriggerInteraction query) =>
            Solid(layerMask, query).Any(c => Hit(c.bounds, start, (end - start).normalized, (end - start).magnitude, out _));

        /// <summary>One fixed step: bodies move by their velocity, frozen axes held, then each overlapping pair
        /// with a trigger hears OnTriggerStay on both sides.</summary>
        internal static void Step(float dt)
        {
            foreach (var body in Resources.FindObjectsOfTypeAll<Rigidbody>())
            {
                if (body.isKinematic || !body.gameObject.activeInHierarchy) continue;
                var v = body.linearVelocity * dt;
                if ((body.constraints & RigidbodyConstraints.FreezePositionX) != 0) v.x = 0;
                if ((body.constraints & RigidbodyConstraints.FreezePositionY) != 0) v.y = 0;
                if ((body.constraints & RigidbodyConstraints.FreezePositionZ) != 0) v.z = 0;
                body.position += v;
            }
            var colliders = Solid(~0, QueryTriggerInteraction.Collide);
            for (int i = 0; i < colliders.Length; i++)
                for (int j = i + 1; j < colliders.Length; j++)
                {
                    Collider a = colliders[i], b = colliders[j];
                    // Any overlapping pair with a trigger counts, even with no Rigidbody, and it
                    // hears only OnTriggerStay, never OnTriggerEnter or OnTriggerExit. Unlike in
                    // Unity, solid colliders pass through each other with no contact response.
                    if (!(a.isTrigger || b.isTrigger) || !a.bounds.Intersects(b.bounds)) continue;
                    Simulation.Message(a.gameObject, "OnTriggerStay", b);
                    Simulation.Message(b.gameObject, "OnTriggerStay", a);
                }
        }
    }
}

namespace UnityEngine.AI
{
    public enum NavMeshPathStatus { PathComplete, PathPartial, PathInvalid }

    public sealed class NavMeshPath
    {
        public NavMeshPathStatus status = NavMeshPathStatus.PathInvalid;
        public Vector3[] corners = new Vector3[0];
    }

    public struct NavMeshHit
    {
        public Vector3 position;
    }

    public static class NavMesh
    {
        public const int AllAreas = -1;
        /// <summary>Every point is on the walkable world, so the point itself is the answer.</summary>
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = new NavMeshHit { position = sourcePosition };
            return true;
        }
    }

    /// <summary>Walks its object straight toward the destination at its speed.</summary>
    public sealed class NavMeshAgent : Behaviour
    {
        Vector3 destination;
        bool hasDestination;
        public float speed = 3.5f;
        public Vector3 velocity { get; private set; }
        public Vector3 desiredVelocity => hasDestination ? (destination - transform.position).normalized * speed : Vector3.zero;
        public bool isOnNavMesh => isActiveAndEnabled;
        public bool SetDestination(Vector3 target) { destination = target; hasDestination = (target - transform.position).sqrMagnitude > 1e-6f; return true; }
        public bool CalculatePath(Vector3 target, NavMeshPath path)
        {
            // The path is always the straight segment from the agent to the target, and it is
            // always complete, whatever lies between.
            path.corners = new[] { transform.position, target };
            path.status = NavMeshPathStatus.PathComplete;
            return true;
        }
        internal void Step(float dt)
        {
            if (!isActiveAndEnabled || dt <= 0) return;
            Vector3 start = transform.position, gap = destination - start;
            if (!hasDestination) { velocity = Vector3.zero; return; }
            // The agent goes at full speed from its first step and stops exactly on the
            // destination, with no acceleration, no stopping distance and no turning of the object
            // as Unity's agent has.
            float step = speed * dt;
            transform.position = gap.magnitude <= step ? destination : start + gap.normalized * step;
            hasDestination = gap.magnitude > step;
            velocity = (transform.position - start) / dt;
        }
    }
}
