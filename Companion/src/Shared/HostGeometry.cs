/*
 * Turns flat per-path snapshots from a host application into the millimetre document model.
 * Normalize groups paths by source object, falling back to the path id, and builds one shape per
 * group. It converts every point with the snapshot-wide unit through UnitConverter, links
 * consecutive points into line segments, and widens the shape and document bounds from segment
 * endpoints. It sets each subpath's winding from the shoelace signed area. An unsupported unit
 * makes the conversion throw, which stops the whole normalization.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CYVERIA.Shared
{
    /// <summary>
    /// Unit defaults to "mm" and applies to every point of every path in the snapshot.
    /// </summary>
    public sealed class HostGeometrySnapshot
    {
        public string Host { get; set; }
        public string DocumentId { get; set; }
        public string Unit { get; set; }
        public IList<HostPathSnapshot> Paths { get; set; }

        public HostGeometrySnapshot()
        {
            Unit = "mm";
            Paths = new List<HostPathSnapshot>();
        }
    }

    public sealed class HostPathSnapshot
    {
        public string Id { get; set; }
        public string SourceObjectId { get; set; }
        public string ObjectType { get; set; }
        public string FillRule { get; set; }
        public bool Closed { get; set; }
        public bool IsHole { get; set; }
        public bool Visible { get; set; }
        public bool Locked { get; set; }
        public bool EditableText { get; set; }
        public bool ClippingPath { get; set; }
        public bool HasLiveAppearance { get; set; }
        public IList<HostPointSnapshot> Points { get; set; }

        public HostPathSnapshot()
        {
            Visible = true;
            FillRule = "nonzero";
            Points = new List<HostPointSnapshot>();
        }
    }

    public sealed class HostPointSnapshot
    {
        public double X { get; set; }
        public double Y { get; set; }
    }

    public static class UnitConverter
    {
        /// <summary>
        /// Trims and lowercases the unit, then scales by a fixed factor: points use 72 per inch and
        /// pixels 96 per inch. For example, " IN " with 2 gives 50.8, 72 pt gives 25.4 and 96 px
        /// gives 25.4.
        /// </summary>
        public static double ToMillimeters(double value, string unit)
        {
            string normalized = (unit ?? string.Empty).Trim().ToLowerInvariant();
            if (normalized == "mm" || normalized == "millimeter" || normalized == "millimetre")
            {
                return value;
            }

            if (normalized == "cm" || normalized == "centimeter" || normalized == "centimetre")
            {
                return value * 10.0;
            }

            if (normalized == "in" || normalized == "inch" || normalized == "inches")
            {
                return value * 25.4;
            }

            if (normalized == "pt" || normalized == "point" || normalized == "points")
            {
                return value * (25.4 / 72.0);
            }

            if (normalized == "px" || normalized == "pixel" || normalized == "pixels")
            {
                return value * (25.4 / 96.0);
            }

            // A null or unrecognised unit ends up here, with the caller's untrimmed unit text as
            // the reported value.
            throw new ArgumentOutOfRangeException("unit", unit, "UNSUPPORTED_UNIT");
        }
    }

    public static class AdapterGeometryNormalizer
    {
        public static ValbenorDocument Normalize(HostGeometrySnapshot snapshot)
        {
            if (snapshot == null)
            {
                throw new ArgumentNullException("snapshot");
            }

            ValbenorDocument document = new ValbenorDocument
            {
                SourceHost = snapshot.Host,
                SourceDocumentId = snapshot.DocumentId
            };

            // Shared across all shapes, so the document bounds are seeded by the first endpoint
            // seen anywhere. Without it, the default 0,0 corner would always fall inside the
            // bounds.
            bool documentInitialized = false;
            // Paths with a blank SourceObjectId group under their own Id. Paths sharing a key
            // merge into one shape, and groups keep the order in which each key first appears.
            foreach (IGrouping<string, HostPathSnapshot> authoredPath in snapshot.Paths.GroupBy(path =>
                string.IsNullOrWhiteSpace(path.SourceObjectId) ? path.Id : path.SourceObjectId))
            {
                // The shape's type comes from the group's first path only, even if later paths
                // report a different type.
                HostPathSnapshot first = authoredPath.First();
                // A shape is visible only when every path in it is visible. Locked, text, clipping
                // and live-appearance flags are set if any one path has them.
                ValbenorShape shape = new ValbenorShape
                {
                    SourceObjectId = authoredPath.Key,
                    ObjectType = first.ObjectType,
                    Visible = authoredPath.All(path => path.Visible),
                    Locked = authoredPath.Any(path => path.Locked),
                    EditableText = authoredPath.Any(path => path.EditableText),
                    ClippingPath = authoredPath.Any(path => path.ClippingPath),
                    HasLiveAppearance = authoredPath.Any(path => path.HasLiveAppearance)
                };
                bool shapeInitialized = false;

                foreach (HostPathSnapshot sourcePath in authoredPath)
                {
                    // Each host path becomes exactly one path with exactly one subpath.
                    ValbenorPath path = new ValbenorPath
                    {
                        Id = sourcePath.Id,
                        FillRule = sourcePath.FillRule
                    };

                    ValbenorSubPath subPath = new ValbenorSubPath
                    {
                        Closed = sourcePath.Closed,
                        IsHole = sourcePath.IsHole
                    };

                    // Conversion happens per point, so a bad unit throws only once a point is
                    // reached. A snapshot with no points never checks its unit.
                    List<ValbenorNode> points = sourcePath.Points.Select(point => new ValbenorNode(
                        UnitConverter.ToMillimeters(point.X, snapshot.Unit),
                        UnitConverter.ToMillimeters(point.Y, snapshot.Unit))).ToList();

                    // Closed paths get one segment per point, counting the wrap back to the start;
                    // open paths get one fewer. For example, 4 points give 4 segments closed and 3
                    // open. With 0 points both cases give 0 segments, so the modulo below never
                    // divides by zero.
                    int segmentCount = sourcePath.Closed ? points.Count : Math.Max(0, points.Count - 1);
                    for (int index = 0; index < segmentCount; index++)
                    {
                        ValbenorNode start = points[index];
                        // The modulo makes the last segment of a closed path end at point 0. For
                        // an open path the index never reaches the last point, so it has no effect
                        // there.
                        ValbenorNode end = points[(index + 1) % points.Count];
                        subPath.Segments.Add(new ValbenorSegment
                        {
                            Kind = "line",
                            Start = start,
                            End = end,
                            Control1 = start,
                            Control2 = end
                        });
                        // Bounds grow only from segment endpoints. A single-point open path
                        // produces no segments, so it leaves both bounds untouched.
                        Extend(shape.Bounds, start, ref shapeInitialized);
                        Extend(shape.Bounds, end, ref shapeInitialized);
                        Extend(document.Bounds, start, ref documentInitialized);
                        Extend(document.Bounds, end, ref documentInitialized);
                    }

                    // For example, the square (0,0), (10,0), (10,10), (0,10) has area +100, giving
                    // winding 1. An empty or collinear path has area 0 and also gets 1.
                    subPath.Winding = SignedArea(points) < 0 ? -1 : 1;
                    path.SubPaths.Add(subPath);
                    shape.Paths.Add(path);
                }

                document.Shapes.Add(shape);
            }

            return document;
        }

        /// <summary>
        /// Shoelace formula, wrapping from the last node to the first. An empty list skips the loop
        /// and returns 0. With y pointing up, counter-clockwise order comes out positive.
        /// </summary>
        private static double SignedArea(IList<ValbenorNode> nodes)
        {
            double area = 0;
            for (int index = 0; index < nodes.Count; index++)
            {
                ValbenorNode current = nodes[index];
                ValbenorNode next = nodes[(index + 1) % nodes.Count];
                area += current.XMm * next.YMm - next.XMm * current.YMm;
            }

            return area / 2.0;
        }

        /// <summary>
        /// The first call for a bounds sets both min and max to the node. Later calls only widen
        /// the box. The caller's flag records which case applies.
        /// </summary>
        private static void Extend(ValbenorBounds bounds, ValbenorNode node, ref bool initialized)
        {
            if (!initialized)
            {
                bounds.MinXMm = bounds.MaxXMm = node.XMm;
                bounds.MinYMm = bounds.MaxYMm = node.YMm;
                initialized = true;
                return;
            }

            bounds.MinXMm = Math.Min(bounds.MinXMm, node.XMm);
            bounds.MinYMm = Math.Min(bounds.MinYMm, node.YMm);
            bounds.MaxXMm = Math.Max(bounds.MaxXMm, node.XMm);
            bounds.MaxYMm = Math.Max(bounds.MaxYMm, node.YMm);
        }
    }
}
