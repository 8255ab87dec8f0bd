// Stand-in for the Unity engine API, written for this project (not Unity's code).
using System;

namespace UnityEngine
{
    /// <summary>A collider's world shape: an axis-aligned box or a circle, with its enclosing box.</summary>
    internal struct Shape2D
    {
        internal bool isCircle;
        internal Vector2 center;
        internal float radius;
        internal Vector2 min;
        internal Vector2 max;

        /// <summary>
        /// A box is held only as its min and max corners, so it cannot be rotated here, unlike
        /// Unity, where a BoxCollider2D turns with its transform's rotation.
        /// </summary>
        internal static Shape2D Box(Vector2 min, Vector2 max)
        {
            return new Shape2D { min = min, max = max, center = (min + max) * 0.5f };
        }

        internal static Shape2D Circle(Vector2 center, float radius)
        {
            Vector2 r = new Vector2(radius, radius);
            return new Shape2D { isCircle = true, center = center, radius = radius, min = center - r, max = center + r };
        }

        internal Vector2 ClosestPoint(Vector2 p)
        {
            if (isCircle)
            {
                Vector2 d = p - center;
                float dist = d.magnitude;
                return dist <= radius ? p : center + d * (radius / dist);
            }
            return new Vector2(Mathf.Clamp(p.x, min.x, max.x), Mathf.Clamp(p.y, min.y, max.y));
        }

        internal bool OverlapsCircle(Vector2 c, float r)
        {
            return (ClosestPoint(c) - c).sqrMagnitude <= r * r;
        }

        /// <summary>Distance along a unit direction to the shape; 0 when the origin is inside.</summary>
        internal bool Raycast(Vector2 origin, Vector2 dir, float maxDistance, out float distance)
        {
            distance = 0f;
            if (isCircle)
            {
                Vector2 m = origin - center;
                float c = m.sqrMagnitude - radius * radius;
                if (c <= 0f)
                {
                    return true;
                }
                float b = Vector2.Dot(m, dir);
                float disc = b * b - c;
                if (b > 0f || disc < 0f)
                {
                    return false;
                }
                distance = -b - (float)Math.Sqrt(disc);
                return distance <= maxDistance;
            }
            float tMin = 0f;
            float tMax = maxDistance;
            for (int axis = 0; axis < 2; axis++)
            {
                float o = axis == 0 ? origin.x : origin.y;
                float d = axis == 0 ? dir.x : dir.y;
                float lo = axis == 0 ? min.x : min.y;
                float hi = axis == 0 ? max.x : max.y;
                if (Math.Abs(d) < 1e-8f)
                {
                    if (o < lo || o > hi)
                    {
                        return false;
                    }
                    continue;
                }
                float t1 = (lo - o) / d;
                float t2 = (hi - o) / d;
                tMin = Math.Max(tMin, Math.Min(t1, t2));
                tMax = Math.Min(tMax, Math.Max(t1, t2));
                if (tMin > tMax)
                {
                    return false;
                }
            }
            distance = tMin;
            return true;
        }

        /// <summary>
        /// Whether two shapes touch (closer than the tolerance). The normal points from b towards a,
        /// depth is how far they overlap (negative for a gap within the tolerance), and the point
        /// lies where they meet.
        /// </summary>
        internal static bool Touch(Shape2D a, Shape2D b, float tolerance, out Vector2 normal, out Vector2 point, out float depth)
        {
            if (a.isCircle && b.isCircle)
            {
                Vector2 d = a.center - b.center;
                float dist = d.magnitude;
                depth = a.radius + b.radius - dist;
                normal = dist > 1e-6f ? d * (1f / dist) : Vector2.up;
                point = b.center + normal * b.radius;
                return depth >= -tolerance;
            }
            if (a.isCircle)
            {
                return CircleBox(a, b, tolerance, out normal, out point, out depth);
            }
            if (b.isCircle)
            {
                bool touching = CircleBox(b, a, tolerance, out normal, out point, out depth);
                normal = -normal;
                return touching;
            }
            float lowX = Math.Max(a.min.x, b.min.x);
            float highX = Math.Min(a.max.x, b.max.x);
            float lowY = Math.Max(a.min.y, b.min.y);
            float highY = Math.Min(a.max.y, b.max.y);
            float ox = highX - lowX;
            float oy = highY - lowY;
            point = new Vector2((lowX + highX) * 0.5f, (lowY + highY) * 0.5f);
            if (ox < oy)
            {
                normal = new Vector2(a.center.x >= b.center.x ? 1f : -1f, 0f);
                depth = ox;
            }
            else
            {
                normal = new Vector2(0f, a.center.y >= b.center.y ? 1f : -1f);
                depth = oy;
            }
            return ox >= -tolerance && oy >= -tolerance;
        }

        /// <summary>Circle c against box b; the normal points from the box towards the circle.</summary>
        private static bool CircleBox(Shape2D c, Shape2D b, float tolerance, out Vector2 normal, out Vector2 point, out float depth)
        {
            point = b.ClosestPoint(c.center);
            Vector2 d = c.center - point;
            float dist = d.magnitude;
            if (dist > 1e-6f)
            {
                normal = d * (1f / dist);
                depth = c.radius - dist;
                return depth >= -tolerance;
            }
            // The centre is inside the box: push out through the nearest face.
            float left = c.center.x - b.min.x;
            float right = b.max.x - c.center.x;
            float down = c.center.y - b.min.y;
            float up = b.max.y - c.center.y;
            float nearest = Math.Min(Math.Min(left, right), Math.Min(down, up));
            if (nearest == left)
            {
                normal = Vector2.left;
                point = new Vector2(b.min.x, c.center.y);
            }
            else if (nearest == right)
            {
                normal = Vector2.right;
                point = new Vector2(b.max.x, c.center.y);
            }
            else if (nearest == down)
            {
                normal = Vector2.down;
                point = new Vector2(c.center.x, b.min.y);
            }
            else
            {
                normal = Vector2.up;
                point = new Vector2(c.center.x, b.max.y);
            }
            depth = c.radius + nearest;
            return true;
        }
    }
}
