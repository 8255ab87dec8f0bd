// Stand-in for the Unity engine API, written for this project (not Unity's code).
using System.Collections.Generic;
using System.Linq;
using Cinemachine;

namespace UnityEngine
{
    /// <summary>
    /// Hooks the frame loop calls: one physics step per FixedUpdate (bodies move, dynamic bodies
    /// stop at solid walls, trigger and collision messages go out), and after LateUpdate the
    /// virtual camera moves the main camera and renderers learn whether that camera sees them.
    /// </summary>
    internal static class PhysicsWorld
    {
        internal static readonly Vector2 Gravity = new Vector2(0f, -9.81f);

        /// <summary>How close two solid shapes count as touching (Unity's default contact offset).</summary>
        private const float ContactOffset = 0.01f;
        private const int SolverPasses = 4;

        internal static readonly List<Collider2D> colliders = new List<Collider2D>();
        internal static readonly List<Rigidbody2D> bodies = new List<Rigidbody2D>();
        internal static readonly List<Renderer> renderers = new List<Renderer>();
        internal static readonly List<Camera> cameras = new List<Camera>();
        internal static readonly List<CinemachineVirtualCameraBase> virtualCameras = new List<CinemachineVirtualCameraBase>();

        private static readonly HashSet<(long, long)> ignoredPairs = new HashSet<(long, long)>();
        private static Dictionary<(long, long), Pair> touching = new Dictionary<(long, long), Pair>();
        private static readonly HashSet<Renderer> visible = new HashSet<Renderer>(ReferenceEqualityComparer.Instance);

        private sealed class Entry
        {
            internal Collider2D collider;
            internal Rigidbody2D body;
            internal Shape2D shape;
        }

        private sealed class Pair
        {
            internal Collider2D a;
            internal Collider2D b;
            internal Rigidbody2D bodyA;
            internal Rigidbody2D bodyB;
            internal bool trigger;
            internal Vector2 point;
            internal Vector2 normal;
        }

        // ---- physics step ----

        internal static void Step()
        {
            Prune();
            float dt = Time.fixedDeltaTime;
            foreach (Rigidbody2D body in bodies.ToList())
            {
                if (IsSimulated(body))
                {
                    body.Integrate(dt);
                }
            }
            List<Entry> live = LiveColliders();
            Solve(live);
            foreach (Entry e in live)
            {
                e.shape = e.collider.GetShape();
            }
            Dispatch(FindPairs(live));
        }

        private static void Prune()
        {
            colliders.RemoveAll(c => c.destroyed);
            bodies.RemoveAll(b => b.destroyed);
            renderers.RemoveAll(r => r.destroyed);
            cameras.RemoveAll(c => c.destroyed);
            virtualCameras.RemoveAll(v => v.destroyed);
            if (ignoredPairs.Count > 0)
            {
                HashSet<long> alive = new HashSet<long>(colliders.Select(c => c.sequence));
                ignoredPairs.RemoveWhere(p => !alive.Contains(p.Item1) || !alive.Contains(p.Item2));
            }
        }

        private static bool IsSimulated(Rigidbody2D body)
        {
            return !body.destroyed && body.simulated && body.gameObject.IsLive;
        }

        /// <summary>Enabled colliders on live objects whose body (if any) is simulated.</summary>
        private static bool IsLive(Collider2D c, out Rigidbody2D body)
        {
            body = null;
            if (c.destroyed || !c.enabledValue || !c.gameObject.IsLive)
            {
                return false;
            }
            body = c.attachedRigidbody;
            return body == null || body.simulated;
        }

        private static List<Entry> LiveColliders()
        {
            List<Entry> live = new List<Entry>();
            foreach (Collider2D c in colliders)
            {
                if (IsLive(c, out Rigidbody2D body))
                {
                    live.Add(new Entry { collider = c, body = body, shape = c.GetShape() });
                }
            }
            return live;
        }

        private static (long, long) Key(Collider2D a, Collider2D b)
        {
            return a.sequence < b.sequence ? (a.sequence, b.sequence) : (b.sequence, a.sequence);
        }

        internal static void SetIgnored(Collider2D a, Collider2D b, bool ignore)
        {
            if (a == null || b == null)
            {
                return;
            }
            if (ignore)
            {
                ignoredPairs.Add(Key(a, b));
            }
            else
            {
                ignoredPairs.Remove(Key(a, b));
            }
        }

        private static bool IsDynamic(Rigidbody2D body)
        {
            return body != null && body.bodyType == RigidbodyType2D.Dynamic;
        }

        /// <summary>
        /// The only solving: a dynamic body's solid colliders are pushed out of solid colliders that
        /// are not themselves on a dynamic body, and the velocity into them is removed.
        /// </summary>
        private static void Solve(List<Entry> live)
        {
            // Only a dynamic body against non-dynamic solids is resolved, by moving its transform
            // and dropping the velocity into the surface, so two dynamic bodies overlap freely and
            // no friction, bounce or spin arises, unlike Unity, whose solver separates dynamic
            // bodies and applies friction, bounciness and torque.
            List<Entry> walls = live.Where(e => !e.collider.isTrigger && !IsDynamic(e.body)).ToList();
            if (walls.Count == 0)
            {
                return;
            }
            foreach (IGrouping<Rigidbody2D, Entry> group in live.Where(e => !e.collider.isTrigger && IsDynamic(e.body)).GroupBy(e => e.body))
            {
                Rigidbody2D body = group.Key;
                for (int pass = 0; pass < SolverPasses; pass++)
                {
                    bool moved = false;
                    foreach (Entry solid in group)
                    {
                        Shape2D shape = solid.collider.GetShape();
                        foreach (Entry wall in walls)
                        {
                            if (wall.shape.min.x >= shape.max.x || wall.shape.max.x <= shape.min.x || wall.shape.min.y >= shape.max.y || wall.shape.max.y <= shape.min.y)
                            {
                                continue;
                            }
                            if (ReferenceEquals(wall.body, body) || ignoredPairs.Contains(Key(solid.collider, wall.collider)))
                            {
                                continue;
                            }
                            if (!Shape2D.Touch(shape, wall.shape, 0f, out Vector2 normal, out _, out float depth) || depth <= 0f)
                            {
                                continue;
                            }
                            Vector3 p = body.transform.position;
                            body.transform.position = new Vector3(p.x + normal.x * depth, p.y + normal.y * depth, p.z);
                            float into = Vector2.Dot(body.velocity, normal);
                            if (into < 0f)
                            {
                                body.velocity = body.velocity - normal * into;
                            }
                            moved = true;
                            shape = solid.collider.GetShape();
                        }
                    }
                    if (!moved)
                    {
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Touching pairs, swept along X. Triggers: one side a trigger and one side on a non-static
        /// body. Collisions: both solid and one side on a dynamic body. Colliders of one body never pair.
        /// </summary>
        private static List<Pair> FindPairs(List<Entry> live)
        {
            live.Sort((x, y) => x.shape.min.x.CompareTo(y.shape.min.x));
            List<Pair> pairs = new List<Pair>();
            for (int i = 0; i < live.Count; i++)
            {
                Entry a = live[i];
                for (int j = i + 1; j < live.Count && live[j].shape.min.x <= a.shape.max.x + ContactOffset; j++)
                {
                    Entry b = live[j];
                    if (b.shape.min.y > a.shape.max.y + ContactOffset || b.shape.max.y < a.shape.min.y - ContactOffset)
                    {
                        continue;
                    }
                    if (a.body != null && ReferenceEquals(a.body, b.body))
                    {
                        continue;
                    }
                    bool trigger = a.collider.isTrigger || b.collider.isTrigger;
                    if (trigger)
                    {
                        if (!IsMoving(a.body) && !IsMoving(b.body))
                        {
                            continue;
                        }
                    }
                    else if (!IsDynamic(a.body) && !IsDynamic(b.body))
                    {
                        continue;
                    }
                    if (ignoredPairs.Contains(Key(a.collider, b.collider)))
                    {
                        continue;
                    }
                    if (Shape2D.Touch(a.shape, b.shape, trigger ? 0f : ContactOffset, out Vector2 normal, out Vector2 point, out _))
                    {
                        pairs.Add(new Pair { a = a.collider, b = b.collider, bodyA = a.body, bodyB = b.body, trigger = trigger, point = point, normal = normal });
                    }
                }
            }
            return pairs;
        }

        private static bool IsMoving(Rigidbody2D body)
        {
            return body != null && body.bodyType != RigidbodyType2D.Static;
        }

        /// <summary>
        /// Exit for pairs no longer touching (to sides still active), then Enter or Stay for the
        /// touching ones; a pair whose side went inactive during this step's messages is skipped.
        /// </summary>
        private static void Dispatch(List<Pair> pairs)
        {
            Dictionary<(long, long), Pair> previous = touching;
            Dictionary<(long, long), Pair> current = new Dictionary<(long, long), Pair>();
            foreach (Pair p in pairs)
            {
                current[Key(p.a, p.b)] = p;
            }
            foreach (KeyValuePair<(long, long), Pair> old in previous)
            {
                if (!current.TryGetValue(old.Key, out Pair now) || now.trigger != old.Value.trigger)
                {
                    Send(old.Value, old.Value.trigger ? "OnTriggerExit2D" : "OnCollisionExit2D");
                }
            }
            touching = new Dictionary<(long, long), Pair>();
            foreach (KeyValuePair<(long, long), Pair> entry in current)
            {
                Pair p = entry.Value;
                bool stays = previous.TryGetValue(entry.Key, out Pair before) && before.trigger == p.trigger;
                if (!StillLive(p.a) || !StillLive(p.b))
                {
                    if (stays)
                    {
                        touching[entry.Key] = p;
                    }
                    continue;
                }
                touching[entry.Key] = p;
                string kind = p.trigger ? "OnTrigger" : "OnCollision";
                Send(p, kind + (stays ? "Stay2D" : "Enter2D"));
            }
        }

        private static bool StillLive(Collider2D c)
        {
            return !c.destroyed && c.enabledValue && c.gameObject.IsLive;
        }

        private static void Send(Pair p, string message)
        {
            if (p.trigger)
            {
                SendTo(p.a, p.bodyA, message, p.b);
                SendTo(p.b, p.bodyB, message, p.a);
            }
            else
            {
                SendTo(p.a, p.bodyA, message, new Collision2D(p.b, p.bodyB, p.point, p.normal));
                SendTo(p.b, p.bodyB, message, new Collision2D(p.a, p.bodyA, p.point, -p.normal));
            }
        }

        /// <summary>
        /// To every script (enabled or not, as Unity does) on the collider's object and on its
        /// body's object, while that object is active.
        /// </summary>
        private static void SendTo(Collider2D self, Rigidbody2D body, string message, object argument)
        {
            List<MonoBehaviour> receivers = Receivers(self.gameObject);
            if (body != null && !ReferenceEquals(body.gameObject, self.gameObject))
            {
                receivers.AddRange(Receivers(body.gameObject));
            }
            foreach (MonoBehaviour mb in receivers)
            {
                if (!mb.destroyed && mb.gameObject.IsLive)
                {
                    World.Send(mb, message, argument);
                }
            }
        }

        private static List<MonoBehaviour> Receivers(GameObject go)
        {
            return go.destroyed ? new List<MonoBehaviour>() : go.components.OfType<MonoBehaviour>().Where(m => !m.destroyed).ToList();
        }

        // ---- queries ----

        private static bool InMask(Collider2D c, int layerMask)
        {
            return (layerMask & (1 << c.gameObject.layer)) != 0;
        }

        internal static Collider2D[] OverlapCircle(Vector2 point, float radius, int layerMask)
        {
            List<Collider2D> hits = new List<Collider2D>();
            foreach (Collider2D c in colliders)
            {
                if (IsLive(c, out _) && InMask(c, layerMask) && c.GetShape().OverlapsCircle(point, radius))
                {
                    hits.Add(c);
                }
            }
            return hits.ToArray();
        }

        internal static Collider2D Raycast(Vector2 origin, Vector2 direction, float distance, int layerMask)
        {
            Collider2D best = null;
            float bestDistance = float.MaxValue;
            foreach (Collider2D c in colliders)
            {
                if (IsLive(c, out _) && InMask(c, layerMask) && c.GetShape().Raycast(origin, direction, distance, out float d) && d < bestDistance)
                {
                    best = c;
                    bestDistance = d;
                }
            }
            return best;
        }

        // ---- camera and visibility ----

        internal static bool IsVisible(Renderer r)
        {
            return visible.Contains(r);
        }

        internal static void UpdateVisibility()
        {
            Prune();
            FollowVirtualCamera();
            // Only Camera.main counts, and its orthographic rectangle is used even for a
            // perspective camera, unlike Unity, where a renderer is visible while any camera would
            // draw it, the Scene view included in the editor.
            Camera cam = Camera.main;
            Vector2 min = Vector2.zero;
            Vector2 max = Vector2.zero;
            if (cam != null)
            {
                cam.ViewRect(out min, out max);
            }
            visible.RemoveWhere(r => r.destroyed);
            foreach (Renderer r in renderers.ToList())
            {
                bool live = !r.destroyed && r.gameObject.IsLive;
                bool seen = cam != null && live && r.enabled && r.HasContent && Overlaps(r.bounds, min, max);
                if (seen == visible.Contains(r))
                {
                    continue;
                }
                if (seen)
                {
                    visible.Add(r);
                }
                else
                {
                    visible.Remove(r);
                }
                if (live)
                {
                    // Only enabled scripts hear of it (these messages skip disabled ones).
                    foreach (MonoBehaviour mb in Receivers(r.gameObject))
                    {
                        if (mb.isActiveAndEnabled)
                        {
                            World.Send(mb, seen ? "OnBecameVisible" : "OnBecameInvisible");
                        }
                    }
                }
            }
        }

        private static bool Overlaps(Bounds b, Vector2 min, Vector2 max)
        {
            Vector3 lo = b.min;
            Vector3 hi = b.max;
            return lo.x <= max.x && hi.x >= min.x && lo.y <= max.y && hi.y >= min.y;
        }

        /// <summary>The last live virtual camera with a Follow target carries itself and the main camera there.</summary>
        private static void FollowVirtualCamera()
        {
            // The last registered live virtual camera with a Follow target wins and only its
            // target's X/Y is copied, unlike Cinemachine, where the brain picks the highest
            // Priority and the camera's body and aim stages set position and rotation.
            CinemachineVirtualCameraBase vcam = virtualCameras.LastOrDefault(v => v.isActiveAndEnabled && v.gameObject.IsLive && v.Follow != null);
            if (vcam == null)
            {
                return;
            }
            Vector3 target = vcam.Follow.position;
            vcam.transform.position = new Vector3(target.x, target.y, vcam.transform.position.z);
            Camera cam = Camera.main;
            if (cam != null)
            {
                cam.transform.position = new Vector3(target.x, target.y, cam.transform.position.z);
            }
        }

        internal static void Reset()
        {
            colliders.Clear();
            bodies.Clear();
            renderers.Clear();
            cameras.Clear();
            virtualCameras.Clear();
            ignoredPairs.Clear();
            touching = new Dictionary<(long, long), Pair>();
            visible.Clear();
        }
    }
}
