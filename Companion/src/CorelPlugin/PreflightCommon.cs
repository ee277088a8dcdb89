/*
 * Runs the manufacturing preflight checks on geometry parsed from an exported selection and
 * records each finding on a shared PreflightContext. PreflightCommon.Analyze runs selection and
 * per-path checks that do not depend on the mode. PreflightBox or PreflightNeon then walks each
 * path, and after that walks pairs of paths. CandidatePairs supplies those pairs through a
 * uniform-grid broad phase, and each pair is tested with AreDuplicates, Intersections and, for
 * neon, MinimumDistance. The analyzers only append issues through context.Add, and every tolerance
 * and limit they use comes from context.Rules.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace CYVERIA.CorelPlugin
{
    internal static class PreflightCommon
    {
        /// <summary>
        /// A null selection, or one with nothing selected, records EMPTY_SELECTION and returns at
        /// once, so no other check runs. Past that guard the checks are independent, and one call
        /// can record several errors and warnings.
        /// </summary>
        public static void Analyze(PreflightContext context)
        {
            var selection = context.Selection;
            var doc = context.Geometry;
            if (selection == null || !selection.HasSelection)
            {
                context.Add("EMPTY_SELECTION", IssueSeverity.Error, "issue.EMPTY_SELECTION");
                return;
            }
            // NaN fails every comparison, so the `<= 0` tests alone would let a NaN width or
            // height through; the explicit IsNaN checks catch it.
            if (selection.WidthMm <= 0 || selection.HeightMm <= 0 || double.IsNaN(selection.WidthMm) || double.IsNaN(selection.HeightMm))
            {
                context.Add("INVALID_DIMENSIONS", IssueSeverity.Error, "issue.INVALID_DIMENSIONS");
            }
            // Strictly greater than MaximumDimensionMm, so a side exactly at the limit passes.
            if (selection.WidthMm > context.Rules.MaximumDimensionMm || selection.HeightMm > context.Rules.MaximumDimensionMm)
            {
                context.Add("ABSURD_SCALE", IssueSeverity.Error, "issue.ABSURD_SCALE");
            }
            if (doc.Paths.Count == 0)
            {
                context.Add("NO_GEOMETRY", IssueSeverity.Error, "issue.NO_GEOMETRY");
            }
            // Either the host's selection flags or the parsed geometry can trigger this, but only
            // one TEXT_EDITABLE issue is added.
            if (selection.HasEditableText || doc.HasEditableText)
            {
                context.Add("TEXT_EDITABLE", IssueSeverity.Warning, "issue.TEXT_EDITABLE", true);
            }
            if (selection.HasHiddenObjects || doc.HasHiddenGeometry)
            {
                context.Add("HIDDEN_GEOMETRY", IssueSeverity.Warning, "issue.HIDDEN_GEOMETRY", true);
            }
            // A path is degenerate when any coordinate is NaN or infinite, when it has fewer than
            // 3 points (closed) or 2 points (open), or when its length is at or below
            // GeometryEpsilonMm. Take(1) gives its first point as the marker, and nothing for an
            // empty path.
            foreach (var path in doc.Paths)
            {
                // All returns true on an empty point list, so an empty path passes this test and
                // is caught by the point-count test instead.
                bool finite = path.Points.All(point => !double.IsNaN(point.X) && !double.IsInfinity(point.X) && !double.IsNaN(point.Y) && !double.IsInfinity(point.Y));
                int minimumPoints = path.Closed ? 3 : 2;
                if (!finite || path.Points.Count < minimumPoints || path.LengthMm <= context.Rules.GeometryEpsilonMm)
                {
                    context.Add("DEGENERATE", IssueSeverity.Error, "issue.DEGENERATE", false, new[] { path.Id }, path.Points.Take(1));
                }
            }
        }

        /// <summary>
        /// Paths are duplicates when they agree on Closed and point count and match point for point
        /// within epsilon. An open path may match b read forward or backward. A closed path may
        /// also start at any vertex of b. The cheap count and bounds tests come first so that
        /// distant pairs skip the rotation search.
        /// </summary>
        public static bool AreDuplicates(GeometryPath a, GeometryPath b, double epsilon)
        {
            if (a.Closed != b.Closed || a.Points.Count != b.Points.Count || !GeometryMath.BoundsOverlap(a.Bounds, b.Bounds, epsilon)) return false;
            if (!a.Closed)
            {
                return SameSequence(a.Points, b.Points, epsilon, false) || SameSequence(a.Points, b.Points, epsilon, true);
            }
            // Each vertex of b that nearly equals a's first point is tried as a start offset. For
            // example, a = P0 P1 P2 P3 and b = P2 P3 P0 P1 match forward at offset 2, and b = P0
            // P3 P2 P1 matches backward at offset 0.
            for (var offset = 0; offset < b.Points.Count; offset++)
            {
                if (!GeometryMath.NearlyEqual(a.Points[0], b.Points[offset], epsilon)) continue;
                var forward = true;
                var backward = true;
                for (var index = 0; index < a.Points.Count; index++)
                {
                    if (!GeometryMath.NearlyEqual(a.Points[index], b.Points[(offset + index) % b.Points.Count], epsilon)) forward = false;
                    // C# % keeps the sign of the dividend, so Count is added before the second
                    // modulo to keep the index in range. With offset 1, index 3 and Count 4: (-2 %
                    // 4 + 4) % 4 = 2.
                    var backIndex = ((offset - index) % b.Points.Count + b.Points.Count) % b.Points.Count;
                    if (!GeometryMath.NearlyEqual(a.Points[index], b.Points[backIndex], epsilon)) backward = false;
                    // The scan stops only when both directions have failed; while one direction
                    // still matches it goes on to the last point.
                    if (!forward && !backward) break;
                }
                if (forward || backward) return true;
            }
            return false;
        }

        /// <summary>
        /// Broad phase for pair tests. The bounds of each path, grown by padding, are stamped into
        /// every square grid cell they cover, and only paths that share a cell become candidates.
        /// Each candidate is then kept only if the padded bounds overlap. As an iterator it runs
        /// lazily on enumeration, and it yields nothing for null or fewer than two paths.
        /// </summary>
        public static IEnumerable<PathPair> CandidatePairs(IList<GeometryPath> paths, double padding)
        {
            if (paths == null || paths.Count < 2) yield break;
            var overall = GeometryMath.Bounds(paths);
            // Cells aim at roughly one path per cell: the longer side of all bounds divided by the
            // square root of the path count, but never below padding or 0.1. For example, 100
            // paths spread over 200 × 50 mm with padding 1 give 200 / 10 = 20 mm cells.
            var cellSize = Math.Max(Math.Max(padding, 0.1), Math.Max(overall.Width, overall.Height) / Math.Max(1, Math.Sqrt(paths.Count)));
            var grid = new Dictionary<string, List<int>>(StringComparer.Ordinal);
            for (var index = 0; index < paths.Count; index++)
            {
                var bounds = paths[index].Bounds;
                // Floor rather than an int cast keeps negative coordinates in the right cell. With
                // 20 mm cells, -0.5 / 20 floors to -1, where truncation would give 0 and merge two
                // cells.
                var minX = (int)Math.Floor((bounds.MinX - padding) / cellSize);
                var maxX = (int)Math.Floor((bounds.MaxX + padding) / cellSize);
                var minY = (int)Math.Floor((bounds.MinY - padding) / cellSize);
                var maxY = (int)Math.Floor((bounds.MaxY + padding) / cellSize);
                for (var x = minX; x <= maxX; x++)
                {
                    for (var y = minY; y <= maxY; y++)
                    {
                        // Cell keys are "x:y" written with the invariant culture, so the text of
                        // negative numbers does not change with the machine's locale.
                        var key = x.ToString(CultureInfo.InvariantCulture) + ":" + y.ToString(CultureInfo.InvariantCulture);
                        List<int> bucket;
                        if (!grid.TryGetValue(key, out bucket))
                        {
                            bucket = new List<int>();
                            grid[key] = bucket;
                        }
                        bucket.Add(index);
                    }
                }
            }
            // A pair whose bounds span several cells shows up in several buckets. The
            // "smaller:larger" index key lets each unordered pair through once. The order of the
            // pairs follows dictionary enumeration, not path order.
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var bucket in grid.Values)
            {
                for (var i = 0; i < bucket.Count; i++)
                {
                    for (var j = i + 1; j < bucket.Count; j++)
                    {
                        var first = Math.Min(bucket[i], bucket[j]);
                        var second = Math.Max(bucket[i], bucket[j]);
                        var key = first.ToString(CultureInfo.InvariantCulture) + ":" + second.ToString(CultureInfo.InvariantCulture);
                        if (!seen.Add(key)) continue;
                        var pathA = paths[first];
                        var pathB = paths[second];
                        // Sharing a cell only means the boxes come near each other. The padded
                        // overlap test confirms that they actually come within padding.
                        if (!GeometryMath.BoundsOverlap(pathA.Bounds, pathB.Bounds, padding)) continue;
                        yield return new PathPair(pathA, pathB);
                    }
                }
            }
        }

        /// <summary>
        /// Tests every segment of a against every segment of b and keeps distinct hit points,
        /// merged within GeometryMath.Epsilon. onlyTouching becomes false once any hit is reported
        /// as a real crossing. With no hits the list is empty and onlyTouching stays true, so
        /// callers check Count first.
        /// </summary>
        public static IList<GeometryPoint> Intersections(GeometryPath a, GeometryPath b, out bool onlyTouching)
        {
            var result = new List<GeometryPoint>();
            onlyTouching = true;
            // Closed paths include the wrap-around segment from the last point back to the first,
            // through the modulo below. A closed 4-point square has 4 segments and an open 4-point
            // polyline has 3. With fewer than two points an open path has no segments.
            var countA = a.Closed ? a.Points.Count : a.Points.Count - 1;
            var countB = b.Closed ? b.Points.Count : b.Points.Count - 1;
            for (var i = 0; i < countA; i++)
            {
                for (var j = 0; j < countB; j++)
                {
                    GeometryPoint point;
                    bool touching;
                    if (!GeometryMath.SegmentIntersection(a.Points[i], a.Points[(i + 1) % a.Points.Count], b.Points[j], b.Points[(j + 1) % b.Points.Count], out point, out touching)) continue;
                    GeometryMath.AddUnique(result, point, GeometryMath.Epsilon);
                    if (!touching) onlyTouching = false;
                }
            }
            return result;
        }

        /// <summary>
        /// Returns the smallest segment-to-segment distance between the paths, with the nearest
        /// points on each path in onA and onB. If either path has no segments, the loops never run
        /// and the result is double.MaxValue with both points null.
        /// </summary>
        public static double MinimumDistance(GeometryPath a, GeometryPath b, out GeometryPoint onA, out GeometryPoint onB)
        {
            var minimum = double.MaxValue;
            onA = null;
            onB = null;
            var countA = a.Closed ? a.Points.Count : a.Points.Count - 1;
            var countB = b.Closed ? b.Points.Count : b.Points.Count - 1;
            for (var i = 0; i < countA; i++)
            {
                for (var j = 0; j < countB; j++)
                {
                    GeometryPoint onSegmentA, onSegmentB;
                    var distance = GeometryMath.SegmentDistance(a.Points[i], a.Points[(i + 1) % a.Points.Count], b.Points[j], b.Points[(j + 1) % b.Points.Count], out onSegmentA, out onSegmentB);
                    // Only a strictly smaller distance replaces the best so far, so a tie keeps
                    // the first pair found.
                    if (distance >= minimum) continue;
                    minimum = distance;
                    onA = onSegmentA;
                    onB = onSegmentB;
                    // Once a pair is within GeometryMath.Epsilon the search stops and reports
                    // exactly 0. onA and onB keep that pair's points.
                    if (distance <= GeometryMath.Epsilon) return 0;
                }
            }
            return minimum;
        }

        /// <summary>
        /// Compares a with b index by index, or with b read from its end when reverse is set. It
        /// relies on the caller having checked that the counts are equal.
        /// </summary>
        private static bool SameSequence(IList<GeometryPoint> a, IList<GeometryPoint> b, double epsilon, bool reverse)
        {
            for (var index = 0; index < a.Count; index++)
            {
                var other = reverse ? b[b.Count - 1 - index] : b[index];
                if (!GeometryMath.NearlyEqual(a[index], other, epsilon)) return false;
            }
            return true;
        }
    }

    /// <summary>
    /// Holds an immutable candidate pair. CandidatePairs always puts the path with the lower list
    /// index in A.
    /// </summary>
    internal sealed class PathPair
    {
        public GeometryPath A { get; private set; }
        public GeometryPath B { get; private set; }
        public PathPair(GeometryPath a, GeometryPath b) { A = a; B = b; }
    }

    internal static class PreflightBox
    {
        /// <summary>
        /// The first loop checks each path alone. An open path with two or more points is an error
        /// and skips the other per-path checks. A closed path is checked for self-intersection and
        /// size. The second loop pairs only the closed paths, with GeometryEpsilonMm as padding,
        /// and checks them for duplicates, intersections and nesting.
        /// </summary>
        public static void Analyze(PreflightContext context)
        {
            var paths = context.Geometry.Paths;
            foreach (var path in paths)
            {
                if (!path.Closed && path.Points.Count >= 2)
                {
                    context.Add("OPEN_PATH_BOX", IssueSeverity.Error, "issue.OPEN_PATH_BOX", false, new[] { path.Id }, new[] { path.Points[0], path.Points[path.Points.Count - 1] });
                    continue;
                }
                // Open paths with fewer than two points get no box-specific issue here.
                if (!path.Closed) continue;
                var intersections = GeometryMath.SelfIntersections(path);
                if (intersections.Count > 0)
                {
                    context.Add("SELF_INTERSECTION", IssueSeverity.Error, "issue.SELF_INTERSECTION", false, new[] { path.Id }, intersections);
                }
                // The sign of the signed area depends on winding direction, so the absolute value
                // lets clockwise and counter-clockwise pieces compare the same way.
                var area = Math.Abs(path.SignedAreaMm2);
                // A piece below the minimum width, height or area gets SMALL_GEOMETRY and never
                // also THIN_FEATURE. For example, with a 2 mm piece minimum and a 3 mm wall, a 2.5
                // × 40 mm piece passes the first test and is flagged thin.
                if (path.Bounds.Width < context.Rules.BoxMinimumPieceDimensionMm
                    || path.Bounds.Height < context.Rules.BoxMinimumPieceDimensionMm
                    || area < context.Rules.BoxMinimumPieceAreaMm2)
                {
                    context.Add("SMALL_GEOMETRY", IssueSeverity.Warning, "issue.SMALL_GEOMETRY", true, new[] { path.Id }, new[] { Center(path.Bounds) });
                }
                else if (Math.Min(path.Bounds.Width, path.Bounds.Height) < context.Rules.BoxMinimumWallMm)
                {
                    context.Add("THIN_FEATURE", IssueSeverity.Warning, "issue.THIN_FEATURE", true, new[] { path.Id }, new[] { Center(path.Bounds) });
                }
            }
            // Ids of paths already reported as contained, so a path nested inside several
            // containers gets only one SOLID_INTERIOR.
            var containment = new HashSet<string>(StringComparer.Ordinal);
            foreach (var pair in PreflightCommon.CandidatePairs(paths.Where(p => p.Closed).ToList(), context.Rules.GeometryEpsilonMm))
            {
                var a = pair.A;
                var b = pair.B;
                if (PreflightCommon.AreDuplicates(a, b, context.Rules.GeometryEpsilonMm))
                {
                    context.Add("DUPLICATE", IssueSeverity.Error, "issue.DUPLICATE", false, new[] { a.Id, b.Id }, new[] { Center(a.Bounds) });
                    continue;
                }
                // Pairs from one element where either path is a hole skip the intersection tests,
                // so an outline and its own holes never raise TOUCHING or OVERLAP.
                if (a.ElementId == b.ElementId && (a.IsHole || b.IsHole)) continue;
                bool onlyTouching;
                var intersections = PreflightCommon.Intersections(a, b, out onlyTouching);
                if (intersections.Count > 0)
                {
                    // Reported as TOUCHING when every hit was a touch, otherwise as OVERLAP.
                    // Either way the pair skips the containment test.
                    context.Add(onlyTouching ? "TOUCHING" : "OVERLAP", IssueSeverity.Warning, onlyTouching ? "issue.TOUCHING" : "issue.OVERLAP", true, new[] { a.Id, b.Id }, intersections);
                    continue;
                }
                if (a.ElementId == b.ElementId) continue;
                GeometryPath container = null;
                GeometryPath contained = null;
                // Containment needs b's bounds inside a's within epsilon and b's first point
                // inside a's polygon. The bounds test alone would accept a shape sitting in a
                // concave notch. Because the pair had no intersections, one point inside means the
                // whole path is inside.
                if (GeometryMath.BoundsContains(a.Bounds, b.Bounds, context.Rules.GeometryEpsilonMm) && GeometryMath.PointInPolygon(b.Points[0], a.Points))
                {
                    container = a;
                    contained = b;
                }
                else if (GeometryMath.BoundsContains(b.Bounds, a.Bounds, context.Rules.GeometryEpsilonMm) && GeometryMath.PointInPolygon(a.Points[0], b.Points))
                {
                    container = b;
                    contained = a;
                }
                if (contained != null && containment.Add(contained.Id))
                {
                    context.Add("SOLID_INTERIOR", IssueSeverity.Warning, "issue.SOLID_INTERIOR", true, new[] { container.Id, contained.Id }, new[] { Center(contained.Bounds) });
                }
            }
        }

        private static GeometryPoint Center(GeometryBounds bounds)
        {
            return new GeometryPoint((bounds.MinX + bounds.MaxX) / 2, (bounds.MinY + bounds.MaxY) / 2);
        }
    }

    internal static class PreflightNeon
    {
        /// <summary>
        /// Counts open-path endpoints and total length. Each path's open ends, self-crossings
        /// (marked auto-fixable), short segments and corners are reported. Then all paths, open and
        /// closed, are paired using the physical tube width as padding, so pairs closer than one
        /// tube width become candidates. The method ends with an optional fragmentation warning and
        /// an always-present summary.
        /// </summary>
        public static void Analyze(PreflightContext context)
        {
            var paths = context.Geometry.Paths;
            var endpointCount = 0;
            var totalLength = 0.0;
            foreach (var path in paths)
            {
                totalLength += path.LengthMm;
                if (!path.Closed && path.Points.Count >= 2)
                {
                    // Only open paths with at least two points add their two ends to the count
                    // shown in the summary.
                    endpointCount += 2;
                    context.Add("NEON_ENDPOINTS", IssueSeverity.Info, "issue.NEON_ENDPOINTS", false, new[] { path.Id }, new[] { path.Points[0], path.Points[path.Points.Count - 1] });
                }
                var selfIntersections = GeometryMath.SelfIntersections(path);
                if (selfIntersections.Count > 0)
                {
                    AddAutoFixedCrossing(context, new[] { path.Id }, selfIntersections);
                }
                AnalyzeSegmentsAndCurvature(context, path);
            }
            var nearEndpointCount = 0;
            foreach (var pair in PreflightCommon.CandidatePairs(paths, context.Rules.NeonPhysicalPathWidthMm))
            {
                var a = pair.A;
                var b = pair.B;
                if (PreflightCommon.AreDuplicates(a, b, context.Rules.GeometryEpsilonMm))
                {
                    context.Add("DUPLICATE", IssueSeverity.Error, "issue.DUPLICATE", false, new[] { a.Id, b.Id }, new[] { Center(a.Bounds) });
                    continue;
                }
                bool onlyTouching;
                var intersections = PreflightCommon.Intersections(a, b, out onlyTouching);
                if (intersections.Count > 0)
                {
                    // When every hit lies within NeonNearEndpointMm of an end of both paths, the
                    // ends are treated as meeting, not crossing. IsEndpoint is false for closed
                    // paths, so any hit involving a closed path counts as a crossing.
                    var allEndpointTouches = intersections.All(point => IsEndpoint(a, point, context.Rules.NeonNearEndpointMm) && IsEndpoint(b, point, context.Rules.NeonNearEndpointMm));
                    if (allEndpointTouches)
                    {
                        nearEndpointCount++;
                        context.Add("NEON_NEAR_ENDPOINTS", IssueSeverity.Warning, "issue.NEON_NEAR_ENDPOINTS", true, new[] { a.Id, b.Id }, intersections);
                    }
                    else
                    {
                        AddAutoFixedCrossing(context, new[] { a.Id, b.Id }, intersections);
                    }
                    continue;
                }
                GeometryPoint onA;
                GeometryPoint onB;
                var distance = PreflightCommon.MinimumDistance(a, b, out onA, out onB);
                // Spacing is measured only for pairs that do not intersect. Both the measured
                // distance and the required width are reported rounded to 2 decimals.
                if (distance < context.Rules.NeonPhysicalPathWidthMm)
                {
                    context.Add("NEON_SPACING", IssueSeverity.Warning, "issue.NEON_SPACING", true, new[] { a.Id, b.Id }, new[] { onA, onB }, new object[] { Math.Round(distance, 2), Math.Round(context.Rules.NeonPhysicalPathWidthMm, 2) });
                }
                // For two open paths all four end-to-end gaps are checked. Gaps at or below
                // GeometryEpsilonMm count as already joined and are not reported, and gaps up to
                // NeonNearEndpointMm are. One pair can therefore add up to four warnings and four
                // counts.
                if (!a.Closed && !b.Closed)
                {
                    var aEnds = new[] { a.Points[0], a.Points[a.Points.Count - 1] };
                    var bEnds = new[] { b.Points[0], b.Points[b.Points.Count - 1] };
                    foreach (var aEnd in aEnds)
                    {
                        foreach (var bEnd in bEnds)
                        {
                            var endpointDistance = GeometryMath.Distance(aEnd, bEnd);
                            if (endpointDistance > context.Rules.GeometryEpsilonMm && endpointDistance <= context.Rules.NeonNearEndpointMm)
                            {
                                nearEndpointCount++;
                                context.Add("NEON_NEAR_ENDPOINTS", IssueSeverity.Warning, "issue.NEON_NEAR_ENDPOINTS", true, new[] { a.Id, b.Id }, new[] { aEnd, bEnd });
                            }
                        }
                    }
                }
            }
            // With 20 or more paths, the warning fires when near-end hits number at least paths −
            // 1; for example, 25 paths need 24 hits. One pair can count several times, so the
            // count is not a count of distinct paths.
            if (paths.Count >= 20 && nearEndpointCount >= paths.Count - 1)
            {
                context.Add("NEON_FRAGMENTED", IssueSeverity.Warning, "issue.NEON_FRAGMENTED", true, paths.Select(p => p.Id).ToArray());
            }
            // Always recorded, even with no paths. The length is rounded and formatted
            // invariantly, so 1234.5 prints as "1234.5" and 10.0 as "10".
            context.Add("NEON_SUMMARY", IssueSeverity.Info, "issue.NEON_SUMMARY", false, paths.Select(p => p.Id).ToArray(), null, paths.Count, endpointCount, Math.Round(totalLength, 2).ToString("0.##", CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Records the crossing as Info and sets CanAutoFix on the returned issue.
        /// </summary>
        private static void AddAutoFixedCrossing(PreflightContext context, IEnumerable<string> geometryRefs, IEnumerable<GeometryPoint> locations)
        {
            var issue = context.Add("NEON_CROSSING_AUTOFIXED", IssueSeverity.Info, "issue.NEON_CROSSING_AUTOFIXED", false, geometryRefs, locations);
            issue.CanAutoFix = true;
        }

        /// <summary>
        /// Each segment shorter than NeonMinimumGeometryMm adds its midpoint, and all of them go
        /// into one NEON_SHORT_SEGMENT issue per path. After that, each interior vertex is classed
        /// as a sharp corner or a tight bend.
        /// </summary>
        private static void AnalyzeSegmentsAndCurvature(PreflightContext context, GeometryPath path)
        {
            var limit = path.Closed ? path.Points.Count : path.Points.Count - 1;
            var shortPoints = new List<GeometryPoint>();
            for (var index = 0; index < limit; index++)
            {
                var a = path.Points[index];
                var b = path.Points[(index + 1) % path.Points.Count];
                if (GeometryMath.Distance(a, b) < context.Rules.NeonMinimumGeometryMm) shortPoints.Add(GeometryMath.Midpoint(a, b));
            }
            if (shortPoints.Count > 0)
            {
                context.Add("NEON_SHORT_SEGMENT", IssueSeverity.Warning, "issue.NEON_SHORT_SEGMENT", true, new[] { path.Id }, shortPoints);
            }
            // Closed paths test every vertex, wrapping at both ends. Open paths skip their two
            // endpoints, so an open 5-point path tests i = 1 to 3.
            var start = path.Closed ? 0 : 1;
            var end = path.Closed ? path.Points.Count - 1 : path.Points.Count - 2;
            var tiny = new List<GeometryPoint>();
            var sharp = new List<GeometryPoint>();
            for (var i = start; i <= end; i++)
            {
                var a = path.Points[(i - 1 + path.Points.Count) % path.Points.Count];
                var b = path.Points[i];
                var c = path.Points[(i + 1) % path.Points.Count];
                var ab = GeometryMath.Distance(a, b);
                var bc = GeometryMath.Distance(b, c);
                var ac = GeometryMath.Distance(a, c);
                // A zero-length neighbour segment would divide by zero in the cosine, so that
                // vertex is skipped.
                if (ab <= context.Rules.GeometryEpsilonMm || bc <= context.Rules.GeometryEpsilonMm) continue;
                // Cosine between directions a→b and b→c, so the angle is the turn at b: 0 when
                // straight and π for a reversal. Clamping keeps rounding error out of Acos.
                var cos = ((b.X - a.X) * (c.X - b.X) + (b.Y - a.Y) * (c.Y - b.Y)) / (ab * bc);
                var angle = Math.Acos(Math.Max(-1, Math.Min(1, cos)));
                var cross = Math.Abs((b.X - a.X) * (c.Y - b.Y) - (b.Y - a.Y) * (c.X - b.X));
                // Circumradius of triangle abc, ab·bc·ac / (4·area), where cross is twice the
                // area. For a(0,0), b(1,1), c(2,0): ab = bc = √2, ac = 2, cross = 2, so the radius
                // is 4 / 4 = 1. Collinear points give MaxValue.
                var radius = cross <= double.Epsilon ? double.MaxValue : (ab * bc * ac) / (2 * cross);
                // A turn of 60° or more is sharp. A turn from 3° to 60° is a tight bend if its
                // radius is below NeonMinimumRadiusMm. Turns under 3° are treated as straight. In
                // the example above the turn is 90°, so it counts as sharp.
                if (angle >= 60 * Math.PI / 180)
                {
                    sharp.Add(b);
                }
                else if (angle >= 3 * Math.PI / 180 && radius < context.Rules.NeonMinimumRadiusMm)
                {
                    tiny.Add(b);
                }
            }
            if (tiny.Count > 0)
            {
                context.Add("NEON_RADIUS", IssueSeverity.Warning, "issue.NEON_RADIUS", true, new[] { path.Id }, tiny, Math.Round(context.Rules.NeonMinimumRadiusMm, 2));
            }
            if (sharp.Count > 0)
            {
                context.Add("NEON_SHARP_CORNER", IssueSeverity.Warning, "issue.NEON_SHARP_CORNER", true, new[] { path.Id }, sharp);
            }
        }

        /// <summary>
        /// Closed paths have no endpoints, so this is always false for them.
        /// </summary>
        private static bool IsEndpoint(GeometryPath path, GeometryPoint point, double epsilon)
        {
            return !path.Closed && (GeometryMath.NearlyEqual(path.Points[0], point, epsilon) || GeometryMath.NearlyEqual(path.Points[path.Points.Count - 1], point, epsilon));
        }

        private static GeometryPoint Center(GeometryBounds bounds)
        {
            return new GeometryPoint((bounds.MinX + bounds.MaxX) / 2, (bounds.MinY + bounds.MaxY) / 2);
        }
    }
}
