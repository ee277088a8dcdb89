/*
 * Runs one full preflight on an exported SVG. It reads the geometry at the selection's size, runs
 * the common checks and then the box or neon checks, and returns the issues with path counts,
 * total length, the geometry hash and elapsed time.
 */
using System;
using System.Diagnostics;
using System.Linq;

namespace CYVERIA.CorelPlugin
{
    public sealed class PreflightCoordinator
    {
        private readonly ManufacturingRules _rules;

        public PreflightCoordinator(ManufacturingRules rules)
        {
            // A null rules argument falls back to ManufacturingRules.Load().
            _rules = rules ?? ManufacturingRules.Load();
        }

        public PreflightResult Analyze(string svgPath, SelectionSnapshot selection, ProjectMode mode)
        {
            var stopwatch = Stopwatch.StartNew();
            string geometryHash;
            var geometry = SvgGeometryReader.Read(svgPath, selection.WidthMm, selection.HeightMm, out geometryHash);
            var context = new PreflightContext(geometry, selection, mode, _rules);
            PreflightCommon.Analyze(context);
            // Any mode other than Box runs the neon checks.
            if (mode == ProjectMode.Box) PreflightBox.Analyze(context); else PreflightNeon.Analyze(context);
            stopwatch.Stop();
            // EndpointCount here doubles every open path, whatever its point count.
            return new PreflightResult
            {
                Mode = mode,
                SelectionSignature = selection.Signature,
                GeometryHash = geometryHash,
                Issues = context.Issues,
                PathCount = geometry.Paths.Count,
                EndpointCount = geometry.Paths.Where(path => !path.Closed).Count() * 2,
                TotalLengthMm = geometry.Paths.Sum(path => path.LengthMm),
                Duration = stopwatch.Elapsed
            };
        }
    }
}
