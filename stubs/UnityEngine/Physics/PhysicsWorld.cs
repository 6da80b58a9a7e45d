// The stand-in engine's physics world: the live colliders and rigidbodies, the fixed step (integration, contacts, a
// simple push-out for dynamic bodies, collision and trigger messages) and the sync of transform moves. Not a Unity type.
using System.Collections.Generic;
using UnityEngine;

namespace StandIn
{
    internal static class PhysicsWorld
    {
        internal static readonly List<Collider> Colliders = new List<Collider>();
        internal static readonly List<Rigidbody> Bodies = new List<Rigidbody>();
        // Bumped whenever transform moves should reach the colliders; each collider re-reads its pose lazily.
        internal static int Epoch;

        const float Slop = 0.005f;      // penetration left in place so resting contacts persist
        const float SleepDelay = 0.4f;  // seconds of near-rest before a dynamic body sleeps

        sealed class Pair
        {
            public Collider A, B;
            public Rigidbody BodyA, BodyB;
            public bool Trigger, Exact;
            public Contact Contact;     // normal from B towards A
            public Vector3 Relative;    // A's velocity less B's at the contact, before the push-out
        }

        static Dictionary<(int, int), Pair> _pairs = new Dictionary<(int, int), Pair>();

        internal static void Add(Collider c) { Colliders.Add(c); }
        internal static void Remove(Collider c) { Colliders.Remove(c); }
        internal static void Add(Rigidbody b) { Bodies.Add(b); }
        internal static void Remove(Rigidbody b) { Bodies.Remove(b); }
        internal static void Sync() { Epoch++; }

        internal static void Reset()
        {
            Colliders.Clear();
            Bodies.Clear();
            _pairs = new Dictionary<(int, int), Pair>();
            Epoch++;
            Physics.ResetSettings();
        }

        // Could the collider answer a query with this mask and trigger rule (Live decides the rest).
        internal static bool Candidate(Collider c, int layerMask, QueryTriggerInteraction q)
        {
            if (!c.enabled || c.Destroyed || c.GameObjectRef == null || c is WheelCollider) return false;
            if ((layerMask & (1 << c.GameObjectRef.layer)) == 0) return false;
            return !c.isTrigger || q != QueryTriggerInteraction.Ignore;
        }

        // Active in the hierarchy; a collider seen to become active again is placed anew.
        internal static bool Live(Collider c)
        {
            if (!c.GameObjectRef.activeInHierarchy) { c.WasUsable = false; return false; }
            if (!c.WasUsable) { c.WasUsable = true; c.Epoch = -1; }
            return true;
        }

        internal static void Step(float dt)
        {
            if (dt <= 0f || Physics.simulationMode == SimulationMode.Script) return;
            Epoch++;
            foreach (Rigidbody body in Bodies.ToArray())
                if (body.Usable) Integrate(body, dt);
            Epoch++;
            Dictionary<(int, int), Pair> current = FindContacts();
            Resolve(current.Values);
            foreach (Rigidbody body in Bodies.ToArray())
                if (body.Usable && !body.isKinematic && !body.Sleeping) Settle(body, dt);
            Report(current);
        }

        // --- bodies ---

        static void Integrate(Rigidbody b, float dt)
        {
            Transform t = b.transform;
            if (b.isKinematic)
            {
                b.Velocity = b.HasTargetPosition ? (b.TargetPosition - t.position) / dt : Vector3.zero;
                b.AngularVelocity = b.HasTargetRotation ? Turn(t.rotation, b.TargetRotation, dt) : Vector3.zero;
                b.Sleeping = !b.HasTargetPosition && !b.HasTargetRotation;
                if (b.HasTargetRotation) t.rotation = b.TargetRotation;
                if (b.HasTargetPosition) t.position = b.TargetPosition;
                ClearInputs(b);
                return;
            }
            if (b.HasTargetRotation) t.rotation = b.TargetRotation;
            if (b.HasTargetPosition) t.position = b.TargetPosition;
            if (b.Sleeping) { ClearInputs(b); return; }
            Vector3 v = b.Velocity + (b.Accel + (b.useGravity ? Physics.gravity : Vector3.zero)) * dt + b.DeltaV;
            Vector3 w = b.AngularVelocity + b.AngularAccel * dt + b.DeltaW;
            v *= Mathf.Max(0f, 1f - b.linearDamping * dt);
            w *= Mathf.Max(0f, 1f - b.angularDamping * dt);
            RigidbodyConstraints k = b.constraints;
            if ((k & RigidbodyConstraints.FreezePositionX) != 0) v.x = 0f;
            if ((k & RigidbodyConstraints.FreezePositionY) != 0) v.y = 0f;
            if ((k & RigidbodyConstraints.FreezePositionZ) != 0) v.z = 0f;
            if ((k & RigidbodyConstraints.FreezeRotationX) != 0) w.x = 0f;
            if ((k & RigidbodyConstraints.FreezeRotationY) != 0) w.y = 0f;
            if ((k & RigidbodyConstraints.FreezeRotationZ) != 0) w.z = 0f;
            b.Velocity = v;
            b.AngularVelocity = w;
            ClearInputs(b);

            // The body turns about its centre of mass, which moves with the velocity.
            Vector3 com = CenterOfMass(b);
            Quaternion rot = t.rotation;
            Vector3 arm = Quaternion.Inverse(rot) * (t.position - com);
            float speed = w.magnitude;
            if (speed * dt > 1e-9f) rot = Quaternion.AngleAxis(speed * dt * Mathf.Rad2Deg, w / speed) * rot;
            t.rotation = rot;
            t.position = com + v * dt + rot * arm;
        }

        static Vector3 Turn(Quaternion from, Quaternion to, float dt)
        {
            (to * Quaternion.Inverse(from)).ToAngleAxis(out float angle, out Vector3 axis);
            if (angle > 180f) angle -= 360f;
            return float.IsNaN(axis.x) || Mathf.Abs(angle) < 1e-6f ? Vector3.zero : axis.normalized * (angle * Mathf.Deg2Rad / dt);
        }

        static void ClearInputs(Rigidbody b)
        {
            b.Accel = b.DeltaV = b.AngularAccel = b.DeltaW = Vector3.zero;
            b.HasTargetPosition = b.HasTargetRotation = false;
        }

        // A dynamic body that stays nearly still for a while goes to sleep.
        static void Settle(Rigidbody b, float dt)
        {
            float energy = 0.5f * (b.Velocity.sqrMagnitude + b.AngularVelocity.sqrMagnitude);
            if (energy >= Physics.sleepThreshold) { b.QuietTime = 0f; return; }
            b.QuietTime += dt;
            if (b.QuietTime < SleepDelay) return;
            b.Sleeping = true;
            b.Velocity = b.AngularVelocity = Vector3.zero;
        }

        // The body's solid colliders, as (world centre, volume).
        static IEnumerable<(Vector3, float, Bounds)> Solids(Rigidbody b)
        {
            foreach (Collider c in b.GetComponentsInChildren<Collider>())
            {
                if (!c.Usable || c.isTrigger || c is TerrainCollider || c is WheelCollider || c.attachedRigidbody != b) continue;
                Bounds bounds = c.WorldBounds;
                if (c.IsConvex) yield return (c.WorldShape.Center, Mathf.Max(1e-6f, c.WorldShape.Volume), bounds);
                else yield return (bounds.center, Mathf.Max(1e-6f, bounds.size.x * bounds.size.y * bounds.size.z), bounds);
            }
        }

        internal static Vector3 CenterOfMass(Rigidbody b)
        {
            float total = 0f;
            Vector3 sum = Vector3.zero;
            foreach (var (centre, volume, _) in Solids(b))
            {
                total += volume;
                sum += centre * volume;
            }
            return total > 0f ? sum / total : b.transform.position;
        }

        // Angular acceleration from a torque, taking the body as a solid box the size of its colliders.
        internal static Vector3 ApplyInverseInertia(Rigidbody b, Vector3 torque)
        {
            bool any = false;
            var all = new Bounds();
            foreach (var (_, _, bounds) in Solids(b))
            {
                if (any) all.Encapsulate(bounds); else all = bounds;
                any = true;
            }
            Vector3 s = any ? all.size : Vector3.one;
            Vector3 i = new Vector3(s.y * s.y + s.z * s.z, s.x * s.x + s.z * s.z, s.x * s.x + s.y * s.y) * (b.mass / 12f);
            return new Vector3(torque.x / Mathf.Max(i.x, 1e-6f), torque.y / Mathf.Max(i.y, 1e-6f), torque.z / Mathf.Max(i.z, 1e-6f));
        }

        // --- contacts ---

        static Dictionary<(int, int), Pair> FindContacts()
        {
            var found = new Dictionary<(int, int), Pair>();
            float margin = Physics.defaultContactOffset;
            foreach (Rigidbody body in Bodies.ToArray())
            {
                if (!body.Usable || !body.detectCollisions) continue;
                foreach (Collider a in body.GetComponentsInChildren<Collider>())
                {
                    if (!a.enabled || a is WheelCollider || !Live(a) || a.attachedRigidbody != body) continue;
                    Bounds ab = a.WorldBounds;
                    ab.Expand(margin);
                    for (int i = 0; i < Colliders.Count; i++)
                    {
                        Collider c = Colliders[i];
                        if (c == a || !c.enabled || c.Destroyed || c.GameObjectRef == null || c is WheelCollider || !Live(c)) continue;
                        if (!c.WorldBounds.Intersects(ab)) continue;
                        var key = Physics.PairKey(a, c);
                        if (found.ContainsKey(key) || Physics.IgnoredPairs.Contains(key)) continue;
                        Rigidbody other = c.attachedRigidbody;
                        if (other == body || (other != null && !other.detectCollisions)) continue;
                        if (Physics.GetIgnoreLayerCollision(a.gameObject.layer, c.gameObject.layer)) continue;
                        bool trigger = a.isTrigger || c.isTrigger;
                        // Collision messages need a dynamic body on one side; triggers need any body.
                        if (!trigger && body.isKinematic && (other == null || other.isKinematic)) continue;
                        if (!Touch(a, c, out Contact contact, out bool exact)) continue;
                        found[key] = new Pair
                        {
                            A = a, B = c, BodyA = body, BodyB = other, Trigger = trigger, Exact = exact, Contact = contact,
                            Relative = PointVelocity(body, contact.Point) - PointVelocity(other, contact.Point),
                        };
                    }
                }
            }
            return found;
        }

        // Exact for shapes against shapes, meshes and terrain; meshes against terrain by their vertices; else by bounds.
        static bool Touch(Collider a, Collider b, out Contact contact, out bool exact)
        {
            exact = true;
            if (a.IsConvex)
            {
                a.Sync();
                return b.Touches(a.WorldShape, true, out contact);
            }
            if (b.IsConvex)
            {
                b.Sync();
                bool touching = a.Touches(b.WorldShape, true, out contact);
                contact.Normal = -contact.Normal;
                return touching;
            }
            if (b is TerrainCollider tb && a is MeshCollider ma)
            {
                ma.Sync();
                return tb.TouchesPoints(ma.WorldVertices, out contact);
            }
            if (a is TerrainCollider ta && b is MeshCollider mb)
            {
                mb.Sync();
                bool touching = ta.TouchesPoints(mb.WorldVertices, out contact);
                contact.Normal = -contact.Normal;
                return touching;
            }
            exact = false;
            contact = default;
            Bounds x = a.WorldBounds, y = b.WorldBounds;
            if (!x.Intersects(y)) return false;
            Vector3 lo = Vector3.Max(x.min, y.min), hi = Vector3.Min(x.max, y.max);
            contact.Point = (lo + hi) * 0.5f;
            contact.Normal = (x.center - y.center).sqrMagnitude > 1e-12f ? (x.center - y.center).normalized : Vector3.up;
            return true;
        }

        static Rigidbody Dynamic(Rigidbody b) => b != null && !b.isKinematic ? b : null;

        static Vector3 PointVelocity(Rigidbody b, Vector3 point) => b != null ? b.GetPointVelocity(point) : Vector3.zero;

        // Dynamic bodies are pushed out of what they touch and lose their speed into it (no bounce, no friction).
        static void Resolve(IEnumerable<Pair> pairs)
        {
            bool moved = false;
            foreach (Pair p in pairs)
            {
                if (p.Trigger || !p.Exact || p.Contact.Depth <= 0f) continue;
                Rigidbody x = Dynamic(p.BodyA), y = Dynamic(p.BodyB);
                // A sleeping body stays put unless something has really pushed into it.
                bool shallow = p.Contact.Depth < 2f * Slop;
                if (x != null && x.Sleeping && shallow) x = null;
                if (y != null && y.Sleeping && shallow) y = null;
                if (x == null && y == null) continue;
                float wx = x != null ? 1f / x.mass : 0f, wy = y != null ? 1f / y.mass : 0f, sum = wx + wy;
                Vector3 n = p.Contact.Normal;
                float push = p.Contact.Depth - Slop;
                if (push > 0f)
                {
                    if (x != null) { x.transform.position += n * (push * wx / sum); if (x.Sleeping) x.WakeUp(); }
                    if (y != null) { y.transform.position -= n * (push * wy / sum); if (y.Sleeping) y.WakeUp(); }
                    moved = true;
                }
                float vn = Vector3.Dot(PointVelocity(p.BodyA, p.Contact.Point) - PointVelocity(p.BodyB, p.Contact.Point), n);
                if (vn < 0f)
                {
                    float j = -vn / sum;
                    if (x != null) x.Velocity += n * (j * wx);
                    if (y != null) y.Velocity -= n * (j * wy);
                }
            }
            if (moved) Epoch++;
        }

        // Enter, Stay and Exit messages to both sides, after the step as in the engine.
        static void Report(Dictionary<(int, int), Pair> current)
        {
            Dictionary<(int, int), Pair> previous = _pairs;
            _pairs = current;
            foreach (var entry in current)
            {
                bool stay = previous.TryGetValue(entry.Key, out Pair before) && before.Trigger == entry.Value.Trigger;
                Send(entry.Value, stay ? "Stay" : "Enter");
            }
            foreach (var entry in previous)
                if (!current.ContainsKey(entry.Key)) Send(entry.Value, "Exit");
        }

        static void Send(Pair p, string phase)
        {
            if (p.Trigger)
            {
                Deliver(p.A, "OnTrigger" + phase, p.B);
                Deliver(p.B, "OnTrigger" + phase, p.A);
                return;
            }
            Deliver(p.A, "OnCollision" + phase, Describe(p, true, phase));
            Deliver(p.B, "OnCollision" + phase, Describe(p, false, phase));
        }

        static Collision Describe(Pair p, bool forA, string phase)
        {
            Collider other = forA ? p.B : p.A;
            Rigidbody them = forA ? p.BodyB : p.BodyA;
            var c = new Collision
            {
                Other = other,
                OtherBody = them != null ? them : null,   // a destroyed body reads as none
                RelativeVelocity = forA ? p.Relative : -p.Relative,
            };
            if (phase != "Exit")
                c.Contacts = new[] { new ContactPoint { Point = p.Contact.Point, Normal = forA ? p.Contact.Normal : -p.Contact.Normal, Separation = -p.Contact.Depth } };
            return c;
        }

        // To every script on the collider's object, and on its body's object when that is another one (disabled
        // scripts included, as in the engine).
        static void Deliver(Collider self, string message, object arg)
        {
            if (self == null || self.GameObjectRef == null || !self.GameObjectRef.activeInHierarchy) return;
            GameObject go = self.gameObject;
            foreach (MonoBehaviour mb in go.GetComponents<MonoBehaviour>()) if (mb != null) Messages.Send(mb, message, arg);
            Rigidbody body = self.attachedRigidbody;
            if (body != null && body.gameObject != go)
                foreach (MonoBehaviour mb in body.gameObject.GetComponents<MonoBehaviour>()) if (mb != null) Messages.Send(mb, message, arg);
        }
    }
}
