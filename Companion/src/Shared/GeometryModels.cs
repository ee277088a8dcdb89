/*
 * A host-neutral vector model measured in millimetres. A document holds shapes, each shape holds
 * paths, each path holds subpaths, and each subpath holds segments between nodes. Documents and
 * shapes carry their own bounds. The normalizer fills this model from host snapshots. Every
 * constructor creates its collections, so builders can add to them straight away. The metadata
 * dictionaries compare keys ordinally, so "Key" and "key" stay distinct.
 */
using System;
using System.Collections.Generic;

namespace CYVERIA.Shared
{
    public sealed class ValbenorDocument
    {
        public string SourceHost { get; set; }
        public string SourceDocumentId { get; set; }
        public ValbenorBounds Bounds { get; set; }
        public IList<ValbenorShape> Shapes { get; set; }
        public IDictionary<string, string> Metadata { get; set; }

        public ValbenorDocument()
        {
            Bounds = new ValbenorBounds();
            Shapes = new List<ValbenorShape>();
            Metadata = new Dictionary<string, string>(StringComparer.Ordinal);
        }
    }

    public sealed class ValbenorShape
    {
        public string SourceObjectId { get; set; }
        public string ObjectType { get; set; }
        public bool Visible { get; set; }
        public bool Locked { get; set; }
        public bool EditableText { get; set; }
        public bool ClippingPath { get; set; }
        public bool HasLiveAppearance { get; set; }
        public ValbenorBounds Bounds { get; set; }
        public IList<ValbenorPath> Paths { get; set; }
        public IDictionary<string, string> Metadata { get; set; }

        /// <summary>
        /// Shapes start visible; all other flags start false.
        /// </summary>
        public ValbenorShape()
        {
            Visible = true;
            Bounds = new ValbenorBounds();
            Paths = new List<ValbenorPath>();
            Metadata = new Dictionary<string, string>(StringComparer.Ordinal);
        }
    }

    public sealed class ValbenorPath
    {
        public string Id { get; set; }
        public string FillRule { get; set; }
        public IList<ValbenorSubPath> SubPaths { get; set; }

        public ValbenorPath()
        {
            FillRule = "nonzero";
            SubPaths = new List<ValbenorSubPath>();
        }
    }

    public sealed class ValbenorSubPath
    {
        public bool Closed { get; set; }
        /// <summary>
        /// The normalizer sets this to -1 when the subpath's signed area is negative and to 1
        /// otherwise. It is kept apart from IsHole, which comes from the source.
        /// </summary>
        public int Winding { get; set; }
        public bool IsHole { get; set; }
        public IList<ValbenorSegment> Segments { get; set; }

        public ValbenorSubPath()
        {
            Segments = new List<ValbenorSegment>();
        }
    }

    public sealed class ValbenorSegment
    {
        /// <summary>
        /// The normalizer writes only "line" here, with Control1 and Control2 equal to Start and
        /// End.
        /// </summary>
        public string Kind { get; set; }
        public ValbenorNode Start { get; set; }
        public ValbenorNode Control1 { get; set; }
        public ValbenorNode Control2 { get; set; }
        public ValbenorNode End { get; set; }
    }

    public sealed class ValbenorNode
    {
        public double XMm { get; set; }
        public double YMm { get; set; }

        /// <summary>
        /// A node built this way sits at 0,0 mm until its coordinates are set.
        /// </summary>
        public ValbenorNode()
        {
        }

        public ValbenorNode(double xMm, double yMm)
        {
            XMm = xMm;
            YMm = yMm;
        }
    }

    public sealed class ValbenorBounds
    {
        public double MinXMm { get; set; }
        public double MinYMm { get; set; }
        public double MaxXMm { get; set; }
        public double MaxYMm { get; set; }
        /// <summary>
        /// Clamped at zero, so bounds left at their defaults or inverted report no size rather than
        /// a negative one.
        /// </summary>
        public double WidthMm { get { return Math.Max(0, MaxXMm - MinXMm); } }
        public double HeightMm { get { return Math.Max(0, MaxYMm - MinYMm); } }
    }
}
