// Stand-in for the Unity engine's physics (UnityEngine): colliders tested by their world bounds
// (axis-aligned boxes), overlap and ray queries, and rigid bodies moved by gravity and forces.
// There is no contact response, except that a body coming down onto a static box stops on its top.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Imitates UnityEngine physics: every collider is reduced to its world axis-aligned box,
    /// queries scan all live colliders, and a step only integrates bodies and sets them down on
    /// static boxes.
    /// </summary>
    public enum ForceMode { Force, Acceleration, Impulse, VelocityChange }
    public enum RigidbodyInterpolation { None, Interpolate, Extrapolate }
    public enum CollisionDetectionMode { Discrete, Continuous, ContinuousDynamic, ContinuousSpeculative }
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public enum PhysicMaterialCombine { Average, Multiply, Minimum, Maximum }

    public class PhysicMaterial : Object
    {
        public float dynamicFriction, staticFriction, bounciness;
        public PhysicMaterialCombine frictionCombine, bounceCombine;
        public PhysicMaterial(string name) { this.name = name; }
    }

    public abstract class Collider : Component
    {
        public bool isTrigger;
        public PhysicMaterial material;
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();

        /// <summary>World bounds: centre and half size.</summary>
        internal abstract void Bounds(out Vector3 centre, out Vector3 half);

        internal void Box(out Vector3 lo, out Vector3 hi)
        {
            Bounds(out Vector3 c, out Vector3 h);
            lo = c - h; hi = c + h;
        }

        internal static void Capsule(Transform t, Vector3 centre, float radius, float height, int direction, out Vector3 c, out Vector3 h)
        {
            Vector3 s = t.lossyScale;
            float k = Math.Max(Math.Abs(s.x), Math.Max(Math.Abs(s.y), Math.Abs(s.z)));
            float r = radius * k, shaft = Math.Max(0f, height * k * 0.5f - r);
            Vector3 a = t.rotation * (direction == 0 ? new Vector3(1f, 0f, 0f) : direction == 1 ? Vector3.up : Vector3.forward);
            c = t.position + t.rotation * Vector3.Scale(s, centre);
            h = new Vector3(Math.Abs(a.x) * shaft + r, Math.Abs(a.y) * shaft + r, Math.Abs(a.z) * shaft + r);
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center, size = Vector3.one;
        internal override void Bounds(out Vector3 c, out Vector3 h)
        {
            Vector3 s = transform.lossyScale;
            c = transform.position + transform.rotation * Vector3.Scale(s, center);
            h = Vector3.Scale(size, s) * 0.5f;
            h = new Vector3(Math.Abs(h.x), Math.Abs(h.y), Math.Abs(h.z));
        }
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f, height = 2f;
        public int direction = 1;
        internal override void Bounds(out Vector3 c, out Vector3 h) => Capsule(transform, center, radius, height, direction, out c, out h);
    }

    public class CharacterController : Collider
    {
        public Vector3 center;
        public float radius = 0.5f, height = 2f;
        internal override void Bounds(out Vector3 c, out Vector3 h) => Capsule(transform, center, radius, height, 1, out c, out h);
    }

    public struct RaycastHit
    {
        public float distance;
        public Vector3 point;
        public Collider collider;
    }

    public class Rigidbody : Component
    {
        public Vector3 velocity, angularVelocity;
        public float mass = 1f, drag, angularDrag = 0.05f, maxAngularVelocity = 7f, maxDepenetrationVelocity = 10f;
        public bool useGravity = true, isKinematic;
        public RigidbodyInterpolation interpolation;
        public CollisionDetectionMode collisionDetectionMode;
        internal Vector3 _dv;

        /// <summary>
        /// This writes the transform at once, while in Unity a body moved this way reaches its
        /// transform only after the next physics step.
        /// </summary>
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }

        /// <summary>Applied at the next physics step.</summary>
        public void AddForce(Vector3 f, ForceMode mode)
        {
            float dt = Time.fixedDeltaTime;
            _dv += mode == ForceMode.Force ? f * (dt / mass) : mode == ForceMode.Acceleration ? f * dt
                : mode == ForceMode.Impulse ? f / mass : f;
        }
    }

    public static class Physics
    {
        /// <summary>
        /// This is a fixed read-only field here, while in Unity Physics.gravity is a static
        /// property that scripts can set.
        /// </summary>
        public static readonly Vector3 gravity = new Vector3(0f, -9.81f, 0f);

        /// <summary>
        /// This does nothing here, because queries read transforms directly; Unity uses it to push
        /// transform changes into the physics scene.
        /// </summary>
        public static void SyncTransforms() { }

        static IEnumerable<Collider> Colliders(QueryTriggerInteraction q) =>
            Object.Live.OfType<Collider>().Where(c => !c.destroyed && c.gameObject.activeInHierarchy && !(c.isTrigger && q == QueryTriggerInteraction.Ignore));

        /// <summary>
        /// The layer mask is ignored, and each collider is tested by its bounding box. A sphere can
        /// therefore touch a rotated or round collider here where Unity would report a miss.
        /// </summary>
        public static Collider[] OverlapSphere(Vector3 p, float radius, int layerMask, QueryTriggerInteraction q)
        {
            return Colliders(q).Where(c =>
            {
                c.Box(out Vector3 lo, out Vector3 hi);
                Vector3 n = new Vector3(Mathf.Clamp(p.x, lo.x, hi.x), Mathf.Clamp(p.y, lo.y, hi.y), Mathf.Clamp(p.z, lo.z, hi.z));
                return (n - p).sqrMagnitude <= radius * radius;
            }).ToArray();
        }

        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance, int layerMask, QueryTriggerInteraction q)
            => RaycastAll(ray.origin, ray.direction, maxDistance, layerMask, q);

        /// <summary>
        /// The layer mask is ignored here, and the ray meets each collider's bounding box rather
        /// than its real shape, unlike Unity.
        /// </summary>
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction q)
        {
            Vector3 d = direction.normalized;
            var hits = new List<RaycastHit>();
            foreach (Collider c in Colliders(q))
            {
                c.Box(out Vector3 lo, out Vector3 hi);
                // slab test; a ray that starts inside a collider does not hit it
                float enter = float.NegativeInfinity, exit = float.PositiveInfinity;
                bool miss = false;
                for (int i = 0; i < 3 && !miss; i++)
                {
                    float o = i == 0 ? origin.x : i == 1 ? origin.y : origin.z, v = i == 0 ? d.x : i == 1 ? d.y : d.z;
                    float a = i == 0 ? lo.x : i == 1 ? lo.y : lo.z, b = i == 0 ? hi.x : i == 1 ? hi.y : hi.z;
                    if (Math.Abs(v) < 1e-9f) { miss = o < a || o > b; continue; }
                    float t1 = (a - o) / v, t2 = (b - o) / v;
                    enter = Math.Max(enter, Math.Min(t1, t2));
                    exit = Math.Min(exit, Math.Max(t1, t2));
                }
                if (miss || enter > exit || enter < 0f || enter > maxDistance) continue;
                hits.Add(new RaycastHit { distance = enter, point = origin + d * enter, collider = c });
            }
            return hits.ToArray();
        }

        internal static void Step(float dt)
        {
            List<BoxCollider> floors = Object.Live.OfType<BoxCollider>()
                .Where(b => !b.destroyed && !b.isTrigger && b.attachedRigidbody == null).ToList();
            foreach (Rigidbody rb in Object.Live.OfType<Rigidbody>().Where(r => !r.destroyed && !r.isKinematic).ToList())
            {
                rb.velocity += (rb.useGravity ? gravity * dt : Vector3.zero) + rb._dv;
                rb._dv = Vector3.zero;
                rb.velocity *= Mathf.Clamp01(1f - rb.drag * dt);
                rb.angularVelocity *= Mathf.Clamp01(1f - rb.angularDrag * dt);
                float oldY = rb.position.y;
                rb.position += rb.velocity * dt;
                Collider body = rb.GetComponentsInChildren<Collider>().FirstOrDefault(c => !c.isTrigger);
                Vector3 lo = rb.position, hi = rb.position;
                body?.Box(out lo, out hi);
                foreach (BoxCollider f in floors)
                {
                    f.Box(out Vector3 flo, out Vector3 fhi);
                    bool overlap = lo.x <= fhi.x && hi.x >= flo.x && lo.y <= fhi.y && hi.y >= flo.y && lo.z <= fhi.z && hi.z >= flo.z;
                    if (!overlap || oldY < fhi.y) continue;
                    rb.position += new Vector3(0f, fhi.y - lo.y, 0f);
                    rb.velocity = Vector3.zero;
                    break;
                }
            }
        }
    }
}
