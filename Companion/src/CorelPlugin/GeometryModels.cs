/*
 * Plain data carriers for the plugin side: a snapshot and bounds of the current selection, a
 * prepared design, parsed geometry paths and documents, preflight issues and their tallies, and
 * payloads for import, update checks and error reports. Most types only hold values. The logic
 * lives in a few places. Constructors pre-fill collections and text fields so they start non-null.
 * GeometryBounds clamps its size at zero. PreflightResult derives its error and warning counts,
 * and whether sending is allowed, from the issues that have not been ignored.
 */
using System;
using System.Collections.Generic;

namespace CYVERIA.CorelPlugin
{
    /// <summary>
    /// Mixes the selection's raw extents in the document's own unit with millimetre sizes and unit
    /// labels, so both forms travel together. The string and list fields start non-null from the
    /// constructor.
    /// </summary>
    public sealed class SelectionSnapshot
    {
        public int Count { get; set; }
        public double RawX { get; set; }
        public double RawY { get; set; }
        public double RawWidth { get; set; }
        public double RawHeight { get; set; }
        public double WidthMm { get; set; }
        public double HeightMm { get; set; }
        public int DocumentUnitCode { get; set; }
        public string DocumentUnit { get; set; }
        public string PageUnit { get; set; }
        public string DocumentFileName { get; set; }
        public IList<string> ShapeTypes { get; set; }
        public string Signature { get; set; }
        public bool HasEditableText { get; set; }
        public bool HasHiddenObjects { get; set; }
        /// <summary>
        /// Derived, not stored: a Count of zero or below reads as no selection, whatever the other
        /// fields hold.
        /// </summary>
        public bool HasSelection { get { return Count > 0; } }

        /// <summary>
        /// Gives a fresh snapshot placeholder unit labels, an empty type list and the literal
        /// signature "empty". Readers can then format or compare these fields before any selection
        /// data is copied in.
        /// </summary>
        public SelectionSnapshot()
        {
            DocumentUnit = "desconocida";
            PageUnit = "n/a";
            DocumentFileName = string.Empty;
            ShapeTypes = new List<string>();
            Signature = "empty";
        }
    }

    /// <summary>
    /// Carries the same extent, size and unit fields as SelectionSnapshot, without the count, type
    /// list, signature or flags.
    /// </summary>
    public sealed class SelectionBounds
    {
        public double RawX { get; set; }
        public double RawY { get; set; }
        public double RawWidth { get; set; }
        public double RawHeight { get; set; }
        public double WidthMm { get; set; }
        public double HeightMm { get; set; }
        public int DocumentUnitCode { get; set; }
        public string DocumentUnit { get; set; }
        public string PageUnit { get; set; }
    }

    /// <summary>
    /// No constructor, so every string here stays null and CreatedAtUtc stays default until a
    /// caller sets them.
    /// </summary>
    public sealed class PreparedDesign
    {
        public string FilePath { get; set; }
        public string SelectionSignature { get; set; }
        public double WidthMm { get; set; }
        public double HeightMm { get; set; }
        public DateTime CreatedAtUtc { get; set; }
        public ProjectMode Mode { get; set; }
        public string Locale { get; set; }
        public string PluginVersion { get; set; }
        public string SourceFileName { get; set; }
        public string Host { get; set; }
        public string Platform { get; set; }
        public string Architecture { get; set; }
        public string HostVersion { get; set; }
    }

    public enum ProjectMode
    {
        Box,
        Neon
    }

    public enum IssueSeverity
    {
        Error,
        Warning,
        Info
    }

    public sealed class GeometryPoint
    {
        public double X { get; set; }
        public double Y { get; set; }

        public GeometryPoint(double x, double y)
        {
            X = x;
            Y = y;
        }
    }

    public sealed class GeometryBounds
    {
        public double MinX { get; set; }
        public double MinY { get; set; }
        public double MaxX { get; set; }
        public double MaxY { get; set; }
        /// <summary>
        /// Clamped so unset or inverted bounds report zero instead of a negative size. For example,
        /// MinX 10 and MaxX 4 give a Width of 0, not -6.
        /// </summary>
        public double Width { get { return Math.Max(0, MaxX - MinX); } }
        public double Height { get { return Math.Max(0, MaxY - MinY); } }
    }

    public sealed class GeometryPath
    {
        public string Id { get; set; }
        public string ElementId { get; set; }
        public string FillRule { get; set; }
        public bool Closed { get; set; }
        public bool IsHole { get; set; }
        public int ContainmentDepth { get; set; }
        public IList<GeometryPoint> Points { get; set; }
        public GeometryBounds Bounds { get; set; }
        public double SignedAreaMm2 { get; set; }
        public double LengthMm { get; set; }

        /// <summary>
        /// New paths start with an empty point list, zero-sized bounds and the "nonzero" fill rule,
        /// so a parser only sets what it reads.
        /// </summary>
        public GeometryPath()
        {
            Points = new List<GeometryPoint>();
            Bounds = new GeometryBounds();
            FillRule = "nonzero";
        }
    }

    public sealed class GeometryDocument
    {
        public IList<GeometryPath> Paths { get; set; }
        public IList<string> ParseWarnings { get; set; }
        public bool HasEditableText { get; set; }
        public bool HasHiddenGeometry { get; set; }
        public GeometryBounds Bounds { get; set; }

        /// <summary>
        /// Paths, warnings and bounds are created up front, so a parser can append to them without
        /// null checks.
        /// </summary>
        public GeometryDocument()
        {
            Paths = new List<GeometryPath>();
            ParseWarnings = new List<string>();
            Bounds = new GeometryBounds();
        }
    }

    public sealed class PreflightIssue
    {
        public string Id { get; set; }
        public string Code { get; set; }
        public ProjectMode Mode { get; set; }
        public IssueSeverity Severity { get; set; }
        public IList<string> GeometryRefs { get; set; }
        public IList<GeometryPoint> Locations { get; set; }
        public string MessageKey { get; set; }
        public object[] MessageValues { get; set; }
        public bool CanIgnore { get; set; }
        public bool CanAutoFix { get; set; }
        public bool Ignored { get; set; }

        /// <summary>
        /// MessageValues starts as an empty array rather than null, so code that formats a message
        /// from it can enumerate without a guard.
        /// </summary>
        public PreflightIssue()
        {
            GeometryRefs = new List<string>();
            Locations = new List<GeometryPoint>();
            MessageValues = new object[0];
        }
    }

    public sealed class PreflightResult
    {
        public ProjectMode Mode { get; set; }
        public string SelectionSignature { get; set; }
        public string GeometryHash { get; set; }
        public IList<PreflightIssue> Issues { get; set; }
        public int PathCount { get; set; }
        public int EndpointCount { get; set; }
        public double TotalLengthMm { get; set; }
        public TimeSpan Duration { get; set; }

        public PreflightResult()
        {
            Issues = new List<PreflightIssue>();
        }

        /// <summary>
        /// Ignored issues are left out of both counts. Info issues are never counted.
        /// </summary>
        public int ErrorCount { get { return Count(IssueSeverity.Error, includeIgnored: false); } }
        public int WarningCount { get { return Count(IssueSeverity.Warning, includeIgnored: false); } }
        public int ProblemCount { get { return ErrorCount + WarningCount; } }
        /// <summary>
        /// Only unignored errors block sending; warnings never do. For example, one error marked
        /// Ignored plus three warnings gives ErrorCount 0, so CanSend is true.
        /// </summary>
        public bool CanSend { get { return ErrorCount == 0; } }

        /// <summary>
        /// Linear scan over Issues, matching severity exactly. Both callers in this class pass
        /// includeIgnored false, so ignored issues are always skipped here.
        /// </summary>
        private int Count(IssueSeverity severity, bool includeIgnored)
        {
            int count = 0;
            foreach (PreflightIssue issue in Issues)
            {
                // With includeIgnored false, an issue counts only if it matches the severity and
                // is not ignored.
                if (issue.Severity == severity && (includeIgnored || !issue.Ignored))
                {
                    count++;
                }
            }

            return count;
        }
    }

    public sealed class PluginImportStart
    {
        public string ImportUrl { get; set; }
        public string Sha256 { get; set; }
        public int ExpiresInSeconds { get; set; }
    }

    public sealed class PluginOpenResult
    {
        public AccountSnapshot Account { get; set; }
        public PluginImportStart Import { get; set; }
    }

    public sealed class PluginUpdateInfo
    {
        public string CurrentVersion { get; set; }
        public string LatestVersion { get; set; }
        public string MinimumSupportedVersion { get; set; }
        public bool UpdateAvailable { get; set; }
        public bool Mandatory { get; set; }
        public string DownloadUrl { get; set; }
        public string Sha256 { get; set; }
        public long SizeBytes { get; set; }
        public string ReleasedAt { get; set; }
        public string ReleaseNotes { get; set; }
        public int CheckIntervalSeconds { get; set; }
    }

    public sealed class PluginDiagnostic
    {
        public string Stage { get; set; }
        public string PluginVersion { get; set; }
        public string CorelVersion { get; set; }
        public string CorelMajorVersion { get; set; }
        public string ExceptionChain { get; set; }
        public int SelectionCount { get; set; }
        public string ShapeTypes { get; set; }
        public string Mode { get; set; }
    }

    public sealed class PluginErrorReport
    {
        public PluginDiagnostic Diagnostic { get; set; }
        public string Log { get; set; }
    }
}
