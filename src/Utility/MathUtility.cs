using System;
using UnityEngine;

namespace Utility
{
    public static class MathUtility
    {
        private const float k_Epsilon = 1e-6f;

        // True when the segment touches, crosses or lies inside the rect (Liang-Barsky clipping).
        public static bool LineSegmentToRectIntersect(Vector2 p0, Vector2 p1, Rect r)
        {
            var d = p1 - p0;
            float t0 = 0, t1 = 1;
            return Clip(-d.x, p0.x - r.xMin, ref t0, ref t1) && Clip(d.x, r.xMax - p0.x, ref t0, ref t1) &&
                Clip(-d.y, p0.y - r.yMin, ref t0, ref t1) && Clip(d.y, r.yMax - p0.y, ref t0, ref t1);
        }

        private static bool Clip(float p, float q, ref float t0, ref float t1)
        {
            if (p == 0)
            {
                return q >= 0;
            }
            var t = q / p;
            if (p < 0)
            {
                if (t > t1) return false;
                t0 = Math.Max(t0, t);
            }
            else
            {
                if (t < t0) return false;
                t1 = Math.Min(t1, t);
            }
            return true;
        }

        /// <summary>
        /// True when the segments touch or cross; hit is the crossing point (for collinear
        /// overlapping segments, the start of the overlap along a).
        /// </summary>
        public static bool LineSegmentsIntersect(Vector2 a0, Vector2 a1, Vector2 b0, Vector2 b1, out Vector2 hit)
        {
            hit = Vector2.zero;
            Vector2 r = a1 - a0, s = b1 - b0, q = b0 - a0;
            var denominator = Cross(r, s);
            if (Math.Abs(denominator) < k_Epsilon)
            {
                var rr = Vector2.Dot(r, r);
                if (Math.Abs(Cross(q, r)) >= k_Epsilon || rr < k_Epsilon)
                {
                    return false;
                }
                float u0 = Vector2.Dot(q, r) / rr, u1 = Vector2.Dot(b1 - a0, r) / rr;
                var start = Math.Max(0, Math.Min(u0, u1));
                if (start > Math.Min(1, Math.Max(u0, u1)))
                {
                    return false;
                }
                hit = a0 + r * start;
                return true;
            }
            var t = Cross(q, s) / denominator;
            var u = Cross(q, r) / denominator;
            if (t < -k_Epsilon || t > 1 + k_Epsilon || u < -k_Epsilon || u > 1 + k_Epsilon)
            {
                return false;
            }
            hit = a0 + r * t;
            return true;
        }

        /// <summary>
        /// Returns the distance between the segments, with p0 on a and p1 on b the closest points.
        /// Touching or crossing segments give 0 and the crossing point in both.
        /// </summary>
        public static float GetClosestPointsBetweenSegments(Vector2 a0, Vector2 a1, Vector2 b0, Vector2 b1, out Vector2 p0, out Vector2 p1)
        {
            Vector2 hit;
            if (LineSegmentsIntersect(a0, a1, b0, b1, out hit))
            {
                p0 = p1 = hit;
                return 0;
            }
            p0 = a0;
            p1 = ClosestPointOnSegment(a0, b0, b1);
            var best = Vector2.Distance(p0, p1);
            Consider(a1, ClosestPointOnSegment(a1, b0, b1), ref best, ref p0, ref p1);
            Consider(ClosestPointOnSegment(b0, a0, a1), b0, ref best, ref p0, ref p1);
            Consider(ClosestPointOnSegment(b1, a0, a1), b1, ref best, ref p0, ref p1);
            return best;
        }

        private static void Consider(Vector2 onA, Vector2 onB, ref float best, ref Vector2 p0, ref Vector2 p1)
        {
            var distance = Vector2.Distance(onA, onB);
            if (distance < best)
            {
                best = distance;
                p0 = onA;
                p1 = onB;
            }
        }

        private static Vector2 ClosestPointOnSegment(Vector2 p, Vector2 s0, Vector2 s1)
        {
            var d = s1 - s0;
            var lengthSquared = Vector2.Dot(d, d);
            return lengthSquared < k_Epsilon ? s0 : s0 + d * Mathf.Clamp01(Vector2.Dot(p - s0, d) / lengthSquared);
        }

        // Sum of the areas of the triangles (three vertex indices each).
        public static float GetAreaFromPolygon(Vector2[] vertices, int[] triangles)
        {
            var area = 0f;
            for (var i = 0; i + 2 < triangles.Length; i += 3)
            {
                var a = vertices[triangles[i]];
                area += Math.Abs(Cross(vertices[triangles[i + 1]] - a, vertices[triangles[i + 2]] - a)) / 2;
            }
            return area;
        }

        private static float Cross(Vector2 a, Vector2 b)
        {
            return a.x * b.y - a.y * b.x;
        }
    }
}
