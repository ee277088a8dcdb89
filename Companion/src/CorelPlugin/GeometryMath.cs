/*
 * Planar geometry helpers for point lists and paths: bounding boxes, shoelace signed area,
 * polyline length, distance and tolerance tests, ray-casting point-in-polygon, and segment
 * intersection and distance. The segment routines build on one another: SegmentDistance first
 * tries SegmentIntersection and then falls back to four PointSegmentDistance calls.
 * SelfIntersections runs SegmentIntersection over pairs of non-adjacent segments and collects the
 * hits through AddUnique. Most tolerance tests use the shared Epsilon, and the class keeps no
 * state.
 */
using System;
using System.Collections.Generic;

namespace CYVERIA.CorelPlugin;

internal static class GeometryMath
{
    /// <summary>
    /// Tolerance in coordinate units for point equality, on-segment and collinearity tests;
    /// SegmentIntersection also applies it to the unitless parameters t and u.
    /// </summary>
    public const double Epsilon = 0.001;

    /// <summary>
    /// Seeds min and max from the first point, so no sentinel values are needed; null or empty
    /// input returns a freshly constructed GeometryBounds untouched. Example: (2,5), (-1,3), (4,0)
    /// gives MinX -1, MaxX 4, MinY 0, MaxY 5.
    /// </summary>
    public static GeometryBounds Bounds(IList<GeometryPoint> points)
    {
        var bounds = new GeometryBounds();
        if (points == null || points.Count == 0)
        {
            return bounds;
        }

        bounds.MinX = bounds.MaxX = points[0].X;
        bounds.MinY = bounds.MaxY = points[0].Y;
        for (var i = 1; i < points.Count; i++)
        {
            bounds.MinX = Math.Min(bounds.MinX, points[i].X);
            bounds.MinY = Math.Min(bounds.MinY, points[i].Y);
            bounds.MaxX = Math.Max(bounds.MaxX, points[i].X);
            bounds.MaxY = Math.Max(bounds.MaxY, points[i].Y);
        }
        return bounds;
    }

    /// <summary>
    /// Merges each path's own Bounds property rather than its points, so that property must already
    /// be current. Null or empty paths are skipped, and if none qualify the bounds stay freshly
    /// constructed; paths itself must not be null, as the foreach would throw.
    /// </summary>
    public static GeometryBounds Bounds(IEnumerable<GeometryPath> paths)
    {
        var initialized = false;
        var bounds = new GeometryBounds();
        foreach (var path in paths)
        {
            if (path == null || path.Points == null || path.Points.Count == 0)
            {
                continue;
            }
            if (!initialized)
            {
                bounds.MinX = path.Bounds.MinX;
                bounds.MinY = path.Bounds.MinY;
                bounds.MaxX = path.Bounds.MaxX;
                bounds.MaxY = path.Bounds.MaxY;
                initialized = true;
            }
            else
            {
                bounds.MinX = Math.Min(bounds.MinX, path.Bounds.MinX);
                bounds.MinY = Math.Min(bounds.MinY, path.Bounds.MinY);
                bounds.MaxX = Math.Max(bounds.MaxX, path.Bounds.MaxX);
                bounds.MaxY = Math.Max(bounds.MaxY, path.Bounds.MaxY);
            }
        }
        return bounds;
    }

    /// <summary>
    /// Shoelace formula, with the modulo closing the ring from the last point back to the first;
    /// the sign follows winding order. Example: (0,0), (1,0), (1,1), (0,1) gives terms 0, 1, 1, 0,
    /// a sum of 2 and an area of 1.
    /// </summary>
    public static double SignedArea(IList<GeometryPoint> points)
    {
        if (points == null || points.Count < 3)
        {
            return 0;
        }

        var area = 0.0;
        for (var i = 0; i < points.Count; i++)
        {
            var current = points[i];
            var next = points[(i + 1) % points.Count];
            area += (current.X * next.Y) - (next.X * current.Y);
        }
        return area / 2.0;
    }

    /// <summary>
    /// Closed adds the segment from the last point back to the first; for open input the modulo
    /// never wraps. Example: (0,0), (3,0), (3,4) gives 7 open and 12 closed.
    /// </summary>
    public static double Length(IList<GeometryPoint> points, bool closed)
    {
        if (points == null || points.Count < 2)
        {
            return 0;
        }

        var length = 0.0;
        var count = closed ? points.Count : points.Count - 1;
        for (var i = 0; i < count; i++)
        {
            length += Distance(points[i], points[(i + 1) % points.Count]);
        }
        return length;
    }

    public static double Distance(GeometryPoint a, GeometryPoint b)
    {
        var dx = a.X - b.X;
        var dy = a.Y - b.Y;
        return Math.Sqrt(dx * dx + dy * dy);
    }

    public static bool NearlyEqual(GeometryPoint a, GeometryPoint b, double epsilon)
        => Distance(a, b) <= epsilon;

    /// <summary>
    /// Padding widens both boxes' reach; the inclusive comparisons mean boxes that only touch
    /// overlap even with zero padding.
    /// </summary>
    public static bool BoundsOverlap(GeometryBounds a, GeometryBounds b, double padding)
    {
        return a.MaxX + padding >= b.MinX && b.MaxX + padding >= a.MinX &&
               a.MaxY + padding >= b.MinY && b.MaxY + padding >= a.MinY;
    }

    public static bool BoundsContains(GeometryBounds outer, GeometryBounds inner, double epsilon)
    {
        return inner.MinX >= outer.MinX - epsilon &&
               inner.MaxX <= outer.MaxX + epsilon &&
               inner.MinY >= outer.MinY - epsilon &&
               inner.MaxY <= outer.MaxY + epsilon;
    }

    /// <summary>
    /// Casts a ray toward +X and flips inside on each edge crossed; j trails i, so every edge,
    /// including the closing edge from last to first, is visited. A point within Epsilon of any
    /// edge counts as inside at once.
    /// </summary>
    public static bool PointInPolygon(GeometryPoint point, IList<GeometryPoint> ring)
    {
        if (ring == null || ring.Count < 3)
        {
            return false;
        }

        var inside = false;
        for (int i = 0, j = ring.Count - 1; i < ring.Count; j = i++)
        {
            var a = ring[i];
            var b = ring[j];
            if (PointOnSegment(point, b, a, Epsilon))
            {
                return true;
            }
            // The strict > on both ends means a vertex exactly at point.Y is counted on one side
            // only, so a ray through a shared vertex toggles once; the right-hand side is the X
            // where the edge meets the ray's height.
            var intersects = (a.Y > point.Y) != (b.Y > point.Y) &&
                             point.X < (b.X - a.X) * (point.Y - a.Y) / (b.Y - a.Y + double.Epsilon) + a.X;
            if (intersects)
            {
                inside = !inside;
            }
        }
        return inside;
    }

    /// <summary>
    /// The cross product equals |ab| times p's perpendicular distance from line ab, so scaling
    /// epsilon by |ab| (at least 1) makes the test roughly a distance check. Example: a(0,0),
    /// b(10,0), p(5,0.0005) gives cross 0.005 against a limit of 0.01, so it passes the line test
    /// and then the extent box.
    /// </summary>
    public static bool PointOnSegment(GeometryPoint p, GeometryPoint a, GeometryPoint b, double epsilon)
    {
        var cross = Math.Abs((p.Y - a.Y) * (b.X - a.X) - (p.X - a.X) * (b.Y - a.Y));
        if (cross > epsilon * Math.Max(1, Distance(a, b)))
        {
            return false;
        }
        return p.X >= Math.Min(a.X, b.X) - epsilon && p.X <= Math.Max(a.X, b.X) + epsilon &&
               p.Y >= Math.Min(a.Y, b.Y) - epsilon && p.Y <= Math.Max(a.Y, b.Y) + epsilon;
    }

    /// <summary>
    /// Solves a + t(b-a) = c + u(d-c); a near-zero denominator means the direction vectors are
    /// parallel.
    /// </summary>
    public static bool SegmentIntersection(GeometryPoint a, GeometryPoint b, GeometryPoint c, GeometryPoint d, out GeometryPoint point, out bool touching)
    {
        point = null;
        touching = false;

        var x1 = b.X - a.X;
        var y1 = b.Y - a.Y;
        var x2 = d.X - c.X;
        var y2 = d.Y - c.Y;
        var denom = Cross(x1, y1, x2, y2);
        var wx = c.X - a.X;
        var wy = c.Y - a.Y;

        if (Math.Abs(denom) <= 0.000001)
        {
            // Parallel. If collinear, report a shared endpoint as touching.
            var collinear = Math.Abs(Cross(wx, wy, x1, y1)) <= Epsilon;
            if (!collinear)
            {
                return false;
            }

            // Only endpoints are tried, in the order a, b, c, d, so an overlapping collinear pair
            // reports the first endpoint lying on both segments.
            var overlapPoints = new[] { a, b, c, d };
            foreach (var candidate in overlapPoints)
            {
                if (PointOnSegment(candidate, a, b, Epsilon) && PointOnSegment(candidate, c, d, Epsilon))
                {
                    point = new GeometryPoint(candidate.X, candidate.Y);
                    touching = true;
                    return true;
                }
            }
            return false;
        }

        // Example: a(0,0), b(2,0), c(1,-1), d(1,1) gives denom 4 and t = u = 0.5, so the point is
        // (1,0) and it is not touching.
        var t = Cross(wx, wy, x2, y2) / denom;
        var u = Cross(wx, wy, x1, y1) / denom;
        if (t < -Epsilon || t > 1 + Epsilon || u < -Epsilon || u > 1 + Epsilon)
        {
            return false;
        }

        point = new GeometryPoint(a.X + t * x1, a.Y + t * y1);
        // Touching means the hit lies within Epsilon of either end of either segment, measured in
        // parameter space.
        touching = t <= Epsilon || t >= (1.0 - Epsilon) || u <= Epsilon || u >= (1.0 - Epsilon);
        return true;
    }

    /// <summary>
    /// If the segments cross, the distance is 0 and both outputs sit at the hit, the second as a
    /// separate instance. Otherwise the closest pair of non-crossing segments always includes an
    /// endpoint of one of them, so four endpoint checks suffice; ties keep the earlier candidate.
    /// </summary>
    public static double SegmentDistance(GeometryPoint a, GeometryPoint b, GeometryPoint c, GeometryPoint d,
                                         out GeometryPoint onFirst, out GeometryPoint onSecond)
    {
        if (SegmentIntersection(a, b, c, d, out var intersection, out _))
        {
            onFirst = intersection;
            onSecond = new GeometryPoint(intersection.X, intersection.Y);
            return 0;
        }

        var fromA = PointSegmentDistance(a, c, d, out var closestToA);
        var fromB = PointSegmentDistance(b, c, d, out var closestToB);
        var fromC = PointSegmentDistance(c, a, b, out var closestToC);
        var fromD = PointSegmentDistance(d, a, b, out var closestToD);

        var best = fromA;
        onFirst = a;
        onSecond = closestToA;
        if (fromB < best) { best = fromB; onFirst = b; onSecond = closestToB; }
        if (fromC < best) { best = fromC; onFirst = closestToC; onSecond = c; }
        if (fromD < best) { best = fromD; onFirst = closestToD; onSecond = d; }
        return best;
    }

    /// <summary>
    /// Projects p onto ab and clamps t to [0,1]; a degenerate segment uses t = 0, which measures to
    /// a. Example: a(0,0), b(4,0), p(6,3) gives t = 1.5, clamped to 1, so closest is (4,0) and the
    /// distance is sqrt(13).
    /// </summary>
    public static double PointSegmentDistance(GeometryPoint p, GeometryPoint a, GeometryPoint b, out GeometryPoint closest)
    {
        var dx = b.X - a.X;
        var dy = b.Y - a.Y;
        var length2 = dx * dx + dy * dy;
        var t = length2 <= double.Epsilon ? 0 : ((p.X - a.X) * dx + (p.Y - a.Y) * dy) / length2;
        t = Math.Max(0, Math.Min(1, t));
        closest = new GeometryPoint(a.X + t * dx, a.Y + t * dy);
        return Distance(p, closest);
    }

    /// <summary>
    /// Skips neighbouring segments, which share a vertex, and for closed paths also skips the first
    /// and last segments, which meet at the start point. Hits are kept in the order found, with
    /// near-duplicates within Epsilon dropped.
    /// </summary>
    public static IList<GeometryPoint> SelfIntersections(GeometryPath path)
    {
        var result = new List<GeometryPoint>();
        if (path == null || path.Points == null)
        {
            return result;
        }

        var count = path.Closed ? path.Points.Count : path.Points.Count - 1;
        for (var i = 0; i < count; i++)
        {
            var a = path.Points[i];
            var b = path.Points[(i + 1) % path.Points.Count];
            for (var j = i + 1; j < count; j++)
            {
                if (Math.Abs(i - j) <= 1)
                {
                    continue;
                }
                if (path.Closed && i == 0 && j == count - 1)
                {
                    continue;
                }
                var c = path.Points[j];
                var d = path.Points[(j + 1) % path.Points.Count];
                if (SegmentIntersection(a, b, c, d, out var intersection, out _))
                {
                    AddUnique(result, intersection, Epsilon);
                }
            }
        }
        return result;
    }

    /// <summary>
    /// A linear scan per insert; when a near-duplicate exists, the earlier point is kept and the
    /// new one is discarded.
    /// </summary>
    public static void AddUnique(IList<GeometryPoint> points, GeometryPoint point, double epsilon)
    {
        foreach (var existing in points)
        {
            if (NearlyEqual(existing, point, epsilon))
            {
                return;
            }
        }
        points.Add(point);
    }

    public static GeometryPoint Midpoint(GeometryPoint a, GeometryPoint b)
        => new GeometryPoint((a.X + b.X) / 2.0, (a.Y + b.Y) / 2.0);

    /// <summary>
    /// Z component of the 2D cross product, positive when b turns counterclockwise from a.
    /// </summary>
    private static double Cross(double ax, double ay, double bx, double by)
        => ax * by - ay * bx;
}
