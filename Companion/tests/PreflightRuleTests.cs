/*
 * Unit tests calling PreflightCoordinator in-process on temporary SVG files with a 100 by 100
 * viewBox, a made-up selection snapshot and the loaded manufacturing rules. They check which issue
 * codes, severities, locations and geometry references the common, box and neon rules give. A last
 * test feeds AdapterGeometryNormalizer a host snapshot in inches and checks the millimetre
 * grouping it builds.
 */
using CYVERIA.CorelPlugin;
using CYVERIA.Shared;
using Xunit;

namespace CYVERIA.Companion.Tests;

public sealed class PreflightRuleTests
{
    /// <summary>
    /// sizeMm sets both selection sides and count the number of selected objects; the temp file is
    /// deleted in finally even when Analyze throws.
    /// </summary>
    private static PreflightResult Analyze(string body, ProjectMode mode, double sizeMm = 100, int count = 1)
    {
        var path = Path.GetTempFileName();
        File.WriteAllText(path, "<svg xmlns='http://www.w3.org/2000/svg' viewBox='0 0 100 100'>" + body + "</svg>");
        try
        {
            var selection = new SelectionSnapshot { Count = count, WidthMm = sizeMm, HeightMm = sizeMm };
            return new PreflightCoordinator(ManufacturingRules.Load()).Analyze(path, selection, mode);
        }
        finally
        {
            File.Delete(path);
        }
    }

    /// <summary>
    /// Single doubles as an assertion: it throws unless the code appears exactly once.
    /// </summary>
    private static PreflightIssue Issue(PreflightResult result, string code) => result.Issues.Single(issue => issue.Code == code);

    [Fact]
    public void CommonChecksGuardTheSelectionAndTheGeometry()
    {
        // With no selection or a 6000 mm size only that issue is reported. Text plus a hidden
        // rectangle leaves no cuttable geometry, giving three issues in this order.
        Assert.Equal(["EMPTY_SELECTION"], Analyze("<rect width='10' height='10'/>", ProjectMode.Box, count: 0).Issues.Select(i => i.Code));
        Assert.Equal(["ABSURD_SCALE"], Analyze("<rect width='10' height='10'/>", ProjectMode.Box, 6000).Issues.Select(i => i.Code));
        Assert.Equal(["NO_GEOMETRY", "TEXT_EDITABLE", "HIDDEN_GEOMETRY"], Analyze("<text>A</text><rect width='9' height='9' display='none'/>", ProjectMode.Box).Issues.Select(i => i.Code));

        // The path goes out to (30,10) and closes straight back, enclosing no area, so it is an
        // error that blocks sending.
        var degenerate = Analyze("<path d='M10 10 L30 10 Z'/>", ProjectMode.Box);
        Assert.Equal(IssueSeverity.Error, Issue(degenerate, "DEGENERATE").Severity);
        Assert.False(degenerate.CanSend);

        var text = Analyze("<text>A</text><rect width='10' height='10'/>", ProjectMode.Box);
        Assert.True(text.CanSend);
        // Editable text is an ignorable warning and does not block sending.
        Assert.True(Issue(text, "TEXT_EDITABLE").CanIgnore);
        Assert.Equal(1, text.WarningCount);
    }

    [Fact]
    public void BoxFlagsBrokenAndFragilePieces()
    {
        // The polygon's edges cross at (10,10); the rectangles give the small and thin issues, and
        // exactly four issues come out in total.
        var result = Analyze("<polygon points='0,0 20,20 20,0 0,20'/><rect x='30' y='0' width='1' height='10'/><rect x='40' y='0' width='3' height='50'/><rect x='50' y='0' width='20' height='20'/>", ProjectMode.Box);
        var crossing = Issue(result, "SELF_INTERSECTION");
        Assert.Equal((10, 10), (crossing.Locations.Single().X, crossing.Locations.Single().Y));
        Assert.Equal(["path-1", "path-2"], result.Issues.Where(i => i.Code == "SMALL_GEOMETRY").SelectMany(i => i.GeometryRefs));
        Assert.Equal(["path-3"], Issue(result, "THIN_FEATURE").GeometryRefs);
        Assert.Equal(4, result.Issues.Count);
    }

    [Fact]
    public void BoxComparesPiecesWithEachOther()
    {
        // The same 20 mm square drawn from another start point and direction still counts as a
        // duplicate and blocks sending.
        var duplicate = Analyze("<rect width='20' height='20'/><polygon points='20,20 20,0 0,0 0,20'/>", ProjectMode.Box);
        Assert.Equal(["DUPLICATE"], duplicate.Issues.Select(i => i.Code));
        Assert.False(duplicate.CanSend);

        // Squares sharing a 10 by 10 area overlap, while squares sharing only the edge x = 20
        // touch.
        Assert.Equal(["OVERLAP"], Analyze("<rect width='20' height='20'/><rect x='10' y='10' width='20' height='20'/>", ProjectMode.Box).Issues.Select(i => i.Code));
        Assert.Equal(["TOUCHING"], Analyze("<rect width='20' height='20'/><rect x='20' y='0' width='20' height='20'/>", ProjectMode.Box).Issues.Select(i => i.Code));

        // A square wholly inside another element is flagged on both paths but does not block
        // sending.
        var solid = Analyze("<rect width='60' height='60'/><rect x='20' y='20' width='20' height='20'/>", ProjectMode.Box);
        Assert.Equal(["path-1", "path-2"], Issue(solid, "SOLID_INTERIOR").GeometryRefs);
        Assert.True(solid.CanSend);
    }

    [Fact]
    public void NeonResolvesCrossingsAndFlagsJoinsCornersAndShortSegments()
    {
        // Lines crossing at (50,50) are marked auto-fixable there; two open lines give 4
        // endpoints.
        var crossing = Analyze("<line x1='0' y1='50' x2='100' y2='50'/><line x1='50' y1='0' x2='50' y2='100'/>", ProjectMode.Neon);
        var autofixed = Issue(crossing, "NEON_CROSSING_AUTOFIXED");
        Assert.True(autofixed.CanAutoFix);
        Assert.Equal((50, 50), (autofixed.Locations.Single().X, autofixed.Locations.Single().Y));
        Assert.Equal(4, crossing.EndpointCount);

        // Lines meeting end to end at (40,0) give a near-endpoint issue, not a crossing.
        var joined = Analyze("<line x1='0' y1='0' x2='40' y2='0'/><line x1='40' y1='0' x2='40' y2='40'/>", ProjectMode.Neon);
        Assert.Single(joined.Issues, i => i.Code == "NEON_NEAR_ENDPOINTS");
        Assert.DoesNotContain(joined.Issues, i => i.Code == "NEON_CROSSING_AUTOFIXED");

        // A 1 mm gap between collinear lines gives a spacing and a near-endpoint warning, in that
        // order.
        var gap = Analyze("<line x1='0' y1='0' x2='40' y2='0'/><line x1='41' y1='0' x2='90' y2='0'/>", ProjectMode.Neon);
        Assert.Equal(["NEON_SPACING", "NEON_NEAR_ENDPOINTS"], gap.Issues.Where(i => i.Severity == IssueSeverity.Warning).Select(i => i.Code));

        // The right angle at (40,0) is the first sharp corner; the last leg, about 0.32 mm from
        // (40,40) to (40.3,40.1), is the one short segment.
        var corner = Analyze("<polyline points='0,0 40,0 40,40 40.3,40.1'/>", ProjectMode.Neon);
        Assert.Equal((40, 0), (Issue(corner, "NEON_SHARP_CORNER").Locations[0].X, Issue(corner, "NEON_SHARP_CORNER").Locations[0].Y));
        Assert.Single(Issue(corner, "NEON_SHORT_SEGMENT").Locations);

        Assert.Contains(Analyze("<circle cx='50' cy='50' r='20'/><circle cx='50' cy='50' r='20'/>", ProjectMode.Neon).Issues, i => i.Code == "DUPLICATE");
    }

    [Fact]
    public void HostGeometryIsNormalizedToMillimetresPerAuthoredObject()
    {
        // In inches each value is multiplied by 25.4: the 1-inch shape is 25.4 mm wide, path c
        // reaches (3,2) in, that is (76.2, 50.8) mm, and the hole's y of 0.2 in is 5.08 mm. Paths
        // group by SourceObjectId, and c without one forms its own shape. Winding is 1 for the
        // outer path and -1 for the hole. A closed triangle has 3 segments and the two-point open
        // path 1.
        var snapshot = new HostGeometrySnapshot { Host = "illustrator", Unit = "in" };
        snapshot.Paths.Add(new HostPathSnapshot { Id = "a", SourceObjectId = "shape", Closed = true, Points = { new() { X = 0, Y = 0 }, new() { X = 1, Y = 0 }, new() { X = 1, Y = 1 } } });
        snapshot.Paths.Add(new HostPathSnapshot { Id = "b", SourceObjectId = "shape", Closed = true, IsHole = true, Points = { new() { X = 0.5, Y = 0.2 }, new() { X = 0.8, Y = 0.5 }, new() { X = 0.8, Y = 0.2 } } });
        snapshot.Paths.Add(new HostPathSnapshot { Id = "c", Points = { new() { X = 2, Y = 2 }, new() { X = 3, Y = 2 } } });

        var document = AdapterGeometryNormalizer.Normalize(snapshot);
        Assert.Equal(["shape", "c"], document.Shapes.Select(s => s.SourceObjectId));
        var shape = document.Shapes[0];
        Assert.Equal([1, -1], shape.Paths.Select(p => p.SubPaths[0].Winding));
        Assert.Equal([3, 3, 1], document.Shapes.SelectMany(s => s.Paths).Select(p => p.SubPaths[0].Segments.Count));
        Assert.Equal((25.4, 25.4), (shape.Bounds.WidthMm, shape.Bounds.HeightMm));
        Assert.Equal((76.2, 50.8), (Math.Round(document.Bounds.MaxXMm, 6), Math.Round(document.Bounds.MaxYMm, 6)));
        Assert.Equal(5.08, shape.Paths[1].SubPaths[0].Segments[0].Start.YMm, 6);

        snapshot.Unit = "furlong";
        // An unknown unit name throws instead of guessing a scale.
        Assert.Throws<ArgumentOutOfRangeException>(() => AdapterGeometryNormalizer.Normalize(snapshot));
    }
}
