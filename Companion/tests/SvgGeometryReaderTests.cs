/*
 * Tests SvgGeometryReader on temporary SVG files: flattening of curves and arcs, transforms and
 * viewBox mapped to millimetres, subpath containment and holes, skipped hidden or unsupported
 * content, and the geometry hash.
 */
using CYVERIA.CorelPlugin;
using Xunit;

namespace CYVERIA.Companion.Tests;

public sealed class SvgGeometryReaderTests
{
    /// <summary>
    /// With the default 100-unit viewBox mapped to 100 mm, one user unit is one millimetre.
    /// </summary>
    internal static GeometryDocument Read(string body, string viewBox = "0 0 100 100", double widthMm = 100, double heightMm = 100) =>
        Read(body, viewBox, widthMm, heightMm, out _);

    internal static GeometryDocument Read(string body, string viewBox, double widthMm, double heightMm, out string hash)
    {
        var path = Path.GetTempFileName();
        File.WriteAllText(path, "<svg xmlns='http://www.w3.org/2000/svg' viewBox='" + viewBox + "'>" + body + "</svg>");
        try
        {
            return SvgGeometryReader.Read(path, widthMm, heightMm, out hash);
        }
        finally
        {
            File.Delete(path);
        }
    }

    [Fact]
    public void CurvesAreFlattenedWithReflectedControlPoints()
    {
        // At t = 0.5 the cubic's y is 0.125·50 + 0.375·10 + 0.375·10 + 0.125·50 = 20, its lowest
        // point.
        var cubic = Read("<path d='M0 50 C0 10 100 10 100 50'/>").Paths.Single();
        Assert.Equal(20, cubic.Bounds.MinY, 0.01);
        Assert.Equal((0, 50, 100, 50), (cubic.Points[0].X, cubic.Points[0].Y, cubic.Points[^1].X, cubic.Points[^1].Y));
        Assert.True(cubic.Points.Count > 20 && !cubic.Closed);

        // S reflects the control point (50,10) through (50,50) to (50,90), so the second half
        // mirrors the first and reaches y = 80.
        var smooth = Read("<path d='M0 50 C0 10 50 10 50 50 S100 90 100 50'/>").Paths.Single();
        Assert.Equal((20, 80), (Math.Round(smooth.Bounds.MinY, 2), Math.Round(smooth.Bounds.MaxY, 2)));

        // Relative q has control (25,10) and end (50,50), peaking at 0.25·50 + 0.5·10 + 0.25·50 =
        // 30; t reflects the control to (75,90), giving 70, and ends at x = 100.
        var quadratic = Read("<path d='m0 50 q25 -40 50 0 t50 0'/>").Paths.Single();
        Assert.Equal((30, 70, 100), (Math.Round(quadratic.Bounds.MinY, 2), Math.Round(quadratic.Bounds.MaxY, 2), quadratic.Points[^1].X));
    }

    [Fact]
    public void ArcsFollowTheirEllipseAndGrowTooSmallRadii()
    {
        // A radius-50 half circle about (50,50) reaching y = 0; points above y 49.9 stay within
        // 0.02 of radius 50, and the area is π·50²/2 ≈ 3927.
        var half = Read("<path d='M0 50 A50 50 0 0 1 100 50 Z'/>").Paths.Single();
        Assert.True(half.Closed);
        Assert.Equal(0, half.Bounds.MinY, 0.01);
        Assert.All(half.Points.Where(p => p.Y < 49.9), p => Assert.Equal(50, Math.Sqrt((p.X - 50) * (p.X - 50) + (p.Y - 50) * (p.Y - 50)), 0.02));
        Assert.Equal(Math.PI * 50 * 50 / 2, Math.Abs(half.SignedAreaMm2), 5.0);

        // Radius 10 cannot span the 100-unit chord, so it is scaled up to 50 and the arc bows down
        // to y = 100.
        var grown = Read("<path d='M0 50 a10 10 0 0 0 100 0'/>").Paths.Single();
        Assert.Equal(100, grown.Bounds.MaxY, 0.01);

        // The large-arc flag picks the three-quarter circle around (50,50), spanning 0 to 100 on
        // both axes.
        var large = Read("<path d='M50 0 A50 50 0 1 1 0 50'/>").Paths.Single();
        Assert.Equal((0, 100, 0, 100), (Math.Round(large.Bounds.MinX, 1), Math.Round(large.Bounds.MaxX, 1), Math.Round(large.Bounds.MinY, 1), Math.Round(large.Bounds.MaxY, 1)));
    }

    [Fact]
    public void TransformsAndTheViewBoxMapOntoMillimetres()
    {
        // The viewBox starts at x 10 and maps 50 by 25 units onto 100 by 50 mm, 2 mm per unit. The
        // rect rotated 90° spans x -10..0 and y 0..5, scaled 2 and shifted by (30,10) it is x
        // 10..30 and y 10..20, which maps to 0..40 and 20..40 mm. The line's skewX(45) runs first,
        // taking (10,10) to (20,10), then the matrix gives (50,0) and (40,20), which map to (80,0)
        // and (60,40) mm.
        var document = Read("<g transform='translate(30 10) scale(2)'><rect width='5' height='10' transform='rotate(90)'/></g>"
            + "<line x1='0' y1='0' x2='10' y2='10' transform='matrix(0 1 -1 0 50 0) skewX(45)'/>", "10 0 50 25", 100, 50);
        var rect = document.Paths[0].Bounds;
        Assert.Equal((0, 40, 20, 40), (Math.Round(rect.MinX, 6), Math.Round(rect.MaxX, 6), Math.Round(rect.MinY, 6), Math.Round(rect.MaxY, 6)));
        var line = document.Paths[1].Points;
        Assert.Equal((80, 0, 60, 40), (Math.Round(line[0].X, 6), Math.Round(line[0].Y, 6), Math.Round(line[1].X, 6), Math.Round(line[1].Y, 6)));
        Assert.Equal((0, 80), (document.Bounds.MinY, document.Bounds.MaxX));
    }

    [Fact]
    public void SubpathsInsideAnotherOfTheSameElementAreHoles()
    {
        // Nested squares in one path get depths 0, 1 and 2, and only depth 1 is a hole. The
        // separate rect is depth 0 because only subpaths of the same element are compared. Each
        // subpath gets its own id, and the closed outer square keeps 4 points.
        var document = Read("<path id='ring' d='M0 0 H60 V60 H0 Z M10 10 H50 V50 H10 Z M20 20 H40 V40 H20 Z'/><rect id='inside' x='25' y='25' width='5' height='5'/>");
        Assert.Equal([0, 1, 2, 0], document.Paths.Select(p => p.ContainmentDepth));
        Assert.Equal([false, true, false, false], document.Paths.Select(p => p.IsHole));
        Assert.Equal(["ring", "ring", "ring", "inside"], document.Paths.Select(p => p.ElementId));
        Assert.Equal(4, document.Paths.Select(p => p.Id).Distinct().Count());
        Assert.Equal(4, document.Paths[0].Points.Count);
    }

    [Fact]
    public void HiddenElementsTextAndUnknownElementsStayOutOfThePaths()
    {
        // Hidden content from style and from a hidden group only sets HasHiddenGeometry; text sets
        // HasEditableText; defs content adds nothing. The image adds a warning, and the bad path
        // keeps the part parsed before X with a warning of its own. The bounds 0..60 come from the
        // bad path and the last rect.
        var document = Read("<rect width='10' height='10' style='fill:red; display:none'/><g visibility='hidden'><circle r='5'/></g>"
            + "<text x='0' y='0'>Hi</text><image href='#a'/><defs><rect width='5' height='5'/></defs><path id='bad' d='M0 0 L10 0 X'/><rect x='50' y='50' width='10' height='10'/>");
        Assert.True(document.HasHiddenGeometry);
        Assert.True(document.HasEditableText);
        Assert.Equal(["bad", "element-2"], document.Paths.Select(p => p.ElementId));
        Assert.Equal(["unsupported-element:image", "invalid-path-data:bad"], document.ParseWarnings);
        Assert.Equal((0, 60), (document.Bounds.MinX, document.Bounds.MaxX));
    }

    [Fact]
    public void TheGeometryHashFollowsThePointsToTheThousandthMillimetre()
    {
        // A rect and the same square as a path hash alike; a 0.0004 mm shift rounds away at the
        // thousandth, while 0.002 mm changes the hash.
        Read("<rect x='10' y='10' width='20' height='20'/>", "0 0 100 100", 100, 100, out var rect);
        Read("<path d='M10 10 H30 V30 H10 Z'/>", "0 0 100 100", 100, 100, out var path);
        Read("<path d='M10 10 H30 V30 H10.0004 Z'/>", "0 0 100 100", 100, 100, out var nearly);
        Read("<path d='M10 10 H30 V30 H10.002 Z'/>", "0 0 100 100", 100, 100, out var moved);
        Assert.Matches("^[0-9a-f]{64}$", rect);
        Assert.Equal(rect, path);
        Assert.Equal(rect, nearly);
        Assert.NotEqual(rect, moved);
    }
}
