/*
 * Turns an SVG file into flattened point lists, scaled by the viewBox into the given millimetre
 * size. The XML is loaded without DTD processing or external resolution. Elements are then walked
 * recursively, composing each transform with its parent's and inheriting fill-rule. Each supported
 * shape is reduced to move, line and cubic calls on a PathBuilder, which flattens curves into
 * points. Paths are then annotated with bounds, area, length, nesting depth and hole flag, and a
 * hash of rounded coordinates is produced. Hidden elements, text, unsupported elements and bad
 * path data are flagged on the document instead of converted.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;

namespace CYVERIA.CorelPlugin
{
    public static class SvgGeometryReader
    {
        private const string SvgNamespace = "http://www.w3.org/2000/svg";
        /// <summary>
        /// Matches forms such as "-1.5e3", ".5" and "3.". Adjacent numbers split at signs or a
        /// second dot, so "1.2.3" reads as 1.2 and .3.
        /// </summary>
        private const string NumberPattern = @"[-+]?(?:\d+\.?\d*|\.\d+)(?:[eE][-+]?\d+)?";
        /// <summary>
        /// Curves are flattened at about one segment per unit of control-polygon length after
        /// transformation, capped at MaximumCurveSteps.
        /// </summary>
        private const double CurveStepMm = 1.0;
        private const int MaximumCurveSteps = 256;

        /// <summary>
        /// Containers are recursed into, while the set below is skipped silently with all its
        /// children and no flag.
        /// </summary>
        private static readonly HashSet<string> Containers = new HashSet<string>(StringComparer.Ordinal) { "svg", "g", "a", "switch" };
        private static readonly HashSet<string> NotRendered = new HashSet<string>(StringComparer.Ordinal)
        {
            "defs", "title", "desc", "metadata", "style", "clipPath", "mask", "symbol", "pattern", "marker", "linearGradient", "radialGradient", "filter"
        };

        /// <summary>
        /// widthMm and heightMm serve only the viewBox mapping. With viewBox "10 20 200 100", width
        /// 100 and height 50, both scales are 0.5 and the offset is (-5, -10). Without a valid
        /// four-number viewBox with positive size, coordinates stay in user units.
        /// </summary>
        public static GeometryDocument Read(string svgPath, double widthMm, double heightMm, out string geometryHash)
        {
            var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null };
            var xml = new XmlDocument { XmlResolver = null };
            using (var reader = XmlReader.Create(svgPath, settings))
            {
                xml.Load(reader);
            }

            var root = xml.DocumentElement;
            // Only the local name is checked here. ReadElement then checks the root's namespace.
            if (root == null || root.LocalName != "svg") throw new InvalidDataException("SVG_ROOT_REQUIRED");

            var document = new GeometryDocument();
            var viewBox = Numbers(root.GetAttribute("viewBox"));
            var matrix = Matrix.Identity;
            if (viewBox.Count == 4 && viewBox[2] > 0 && viewBox[3] > 0)
            {
                var scaleX = widthMm / viewBox[2];
                var scaleY = heightMm / viewBox[3];
                matrix = new Matrix(scaleX, 0, 0, scaleY, -viewBox[0] * scaleX, -viewBox[1] * scaleY);
            }
            ReadElement(root, matrix, "nonzero", document);
            document.Bounds = GeometryMath.Bounds(document.Paths);
            geometryHash = Hash(document.Paths);
            return document;
        }

        private static void ReadElement(XmlElement element, Matrix parent, string parentFillRule, GeometryDocument document)
        {
            // Elements in a foreign non-empty namespace are dropped with their children. Elements
            // with no namespace are accepted.
            if (element.NamespaceURI != SvgNamespace && element.NamespaceURI.Length > 0) return;
            var name = element.LocalName;
            if (NotRendered.Contains(name)) return;
            var visibility = Style(element, "visibility");
            // Only the element's own style is read. A hidden group still hides its descendants,
            // because its children are never visited.
            if (Style(element, "display") == "none" || visibility == "hidden" || visibility == "collapse")
            {
                document.HasHiddenGeometry = true;
                return;
            }

            // Parent times own transform, so the element's own transform acts on a point first.
            var matrix = parent.Multiply(ParseTransform(element.GetAttribute("transform")));
            var fillRule = Style(element, "fill-rule") ?? parentFillRule;
            if (Containers.Contains(name))
            {
                foreach (var child in element.ChildNodes.OfType<XmlElement>())
                {
                    ReadElement(child, matrix, fillRule, document);
                }
                return;
            }
            if (name == "text")
            {
                document.HasEditableText = true;
                return;
            }

            // One builder per element, so every subpath of the element uses that element's matrix.
            var builder = new PathBuilder(matrix);
            try
            {
                if (!ReadShape(element, name, builder))
                {
                    document.ParseWarnings.Add("unsupported-element:" + name);
                    return;
                }
            }
            catch (FormatException)
            {
                document.ParseWarnings.Add("invalid-path-data:" + (element.GetAttribute("id").Length > 0 ? element.GetAttribute("id") : name));
            }
            builder.Finish();
            AddPaths(document, element, fillRule, builder.Paths);
        }

        /// <summary>
        /// Returns false for anything not listed, such as "use" or "image", which ReadElement
        /// records as unsupported.
        /// </summary>
        private static bool ReadShape(XmlElement element, string name, PathBuilder builder)
        {
            switch (name)
            {
                case "path":
                    ReadPathData(element.GetAttribute("d"), builder);
                    return true;
                case "rect":
                    ReadRect(element, builder);
                    return true;
                case "circle":
                    ReadEllipse(builder, Length(element, "cx"), Length(element, "cy"), Length(element, "r"), Length(element, "r"));
                    return true;
                case "ellipse":
                    ReadEllipse(builder, Length(element, "cx"), Length(element, "cy"), Length(element, "rx"), Length(element, "ry"));
                    return true;
                case "line":
                    builder.MoveTo(Length(element, "x1"), Length(element, "y1"));
                    builder.LineTo(Length(element, "x2"), Length(element, "y2"));
                    return true;
                case "polyline":
                case "polygon":
                    // A trailing odd number is ignored. With fewer than two numbers nothing is
                    // drawn, and Close on an empty builder does nothing.
                    var points = Numbers(element.GetAttribute("points"));
                    for (var index = 0; index + 1 < points.Count; index += 2)
                    {
                        if (index == 0) builder.MoveTo(points[0], points[1]); else builder.LineTo(points[index], points[index + 1]);
                    }
                    if (name == "polygon") builder.Close();
                    return true;
                default:
                    return false;
            }
        }

        private static void ReadRect(XmlElement element, PathBuilder builder)
        {
            // Units are ignored; see Length.
            double x = Length(element, "x"), y = Length(element, "y"), width = Length(element, "width"), height = Length(element, "height");
            // A zero or negative width or height emits nothing and records no warning.
            if (width <= 0 || height <= 0) return;
            double rx = Length(element, "rx"), ry = Length(element, "ry");
            // A missing corner radius copies the other one. With both missing, both are 0; each
            // ArcTo then sees equal endpoints and adds nothing, giving square corners.
            if (!element.HasAttribute("rx")) rx = ry;
            if (!element.HasAttribute("ry")) ry = rx;
            // Radii are clamped to half the side. For example, rx 30 on a width of 40 becomes 20.
            rx = Math.Min(Math.Max(rx, 0), width / 2);
            ry = Math.Min(Math.Max(ry, 0), height / 2);
            builder.MoveTo(x + rx, y);
            builder.LineTo(x + width - rx, y);
            ArcTo(builder, x + width - rx, y, rx, ry, 0, false, true, x + width, y + ry);
            builder.LineTo(x + width, y + height - ry);
            ArcTo(builder, x + width, y + height - ry, rx, ry, 0, false, true, x + width - rx, y + height);
            builder.LineTo(x + rx, y + height);
            ArcTo(builder, x + rx, y + height, rx, ry, 0, false, true, x, y + height - ry);
            builder.LineTo(x, y + ry);
            ArcTo(builder, x, y + ry, rx, ry, 0, false, true, x + rx, y);
            builder.Close();
        }

        private static void ReadEllipse(PathBuilder builder, double cx, double cy, double rx, double ry)
        {
            // The ellipse is drawn as two half arcs from the rightmost point.
            if (rx <= 0 || ry <= 0) return;
            builder.MoveTo(cx + rx, cy);
            ArcTo(builder, cx + rx, cy, rx, ry, 0, false, true, cx - rx, cy);
            ArcTo(builder, cx - rx, cy, rx, ry, 0, false, true, cx + rx, cy);
            builder.Close();
        }

        private static void ReadPathData(string data, PathBuilder builder)
        {
            // x/y is the current point, startX/startY the subpath start, and controlX/controlY the
            // last absolute control point, kept for S and T reflection.
            var tokens = new PathTokens(data);
            double x = 0, y = 0, startX = 0, startY = 0, controlX = 0, controlY = 0;
            char command = '\0';
            char previous = '\0';
            while (tokens.More())
            {
                if (tokens.AtCommand()) command = tokens.Command();
                else if (command == '\0' || command == 'Z' || command == 'z') throw new FormatException("PATH_DATA");
                var kind = char.ToUpperInvariant(command);
                // The first command must be a moveto.
                if (previous == '\0' && kind != 'M') throw new FormatException("PATH_DATA");
                var relative = char.IsLower(command);
                // Relative commands offset coordinates by the current point. Arc radii and
                // rotation are never offset.
                double ox = relative ? x : 0, oy = relative ? y : 0;
                switch (kind)
                {
                    case 'M':
                        x = ox + tokens.Number();
                        y = oy + tokens.Number();
                        startX = x;
                        startY = y;
                        builder.MoveTo(x, y);
                        // Later coordinate pairs become implicit linetos, so "M0 0 10 10" draws a
                        // line to (10, 10).
                        command = relative ? 'l' : 'L';
                        break;
                    case 'L':
                        x = ox + tokens.Number();
                        y = oy + tokens.Number();
                        builder.LineTo(x, y);
                        break;
                    case 'H':
                        x = ox + tokens.Number();
                        builder.LineTo(x, y);
                        break;
                    case 'V':
                        y = oy + tokens.Number();
                        builder.LineTo(x, y);
                        break;
                    case 'C':
                    case 'S':
                        double x1 = x, y1 = y;
                        if (kind == 'C')
                        {
                            x1 = ox + tokens.Number();
                            y1 = oy + tokens.Number();
                        }
                        else if (previous == 'C' || previous == 'S')
                        {
                            x1 = 2 * x - controlX;
                            y1 = 2 * y - controlY;
                        }
                        controlX = ox + tokens.Number();
                        controlY = oy + tokens.Number();
                        double cx = ox + tokens.Number(), cy = oy + tokens.Number();
                        builder.CubicTo(x1, y1, controlX, controlY, cx, cy);
                        x = cx;
                        y = cy;
                        break;
                    case 'Q':
                    case 'T':
                        double qx = x, qy = y;
                        if (kind == 'Q')
                        {
                            qx = ox + tokens.Number();
                            qy = oy + tokens.Number();
                        }
                        else if (previous == 'Q' || previous == 'T')
                        {
                            qx = 2 * x - controlX;
                            qy = 2 * y - controlY;
                        }
                        double qex = ox + tokens.Number(), qey = oy + tokens.Number();
                        // The quadratic is raised to a cubic by the two-thirds rule. Start (0,0),
                        // control (3,0) and end (3,3) give cubic controls (2,0) and (3,1).
                        builder.CubicTo(x + 2.0 / 3.0 * (qx - x), y + 2.0 / 3.0 * (qy - y), qex + 2.0 / 3.0 * (qx - qex), qey + 2.0 / 3.0 * (qy - qey), qex, qey);
                        controlX = qx;
                        controlY = qy;
                        x = qex;
                        y = qey;
                        break;
                    case 'A':
                        double rx = tokens.Number(), ry = tokens.Number(), rotation = tokens.Number();
                        bool largeArc = tokens.Flag(), sweep = tokens.Flag();
                        double ax = ox + tokens.Number(), ay = oy + tokens.Number();
                        ArcTo(builder, x, y, rx, ry, rotation, largeArc, sweep, ax, ay);
                        x = ax;
                        y = ay;
                        break;
                    case 'Z':
                        builder.Close();
                        // Closepath returns the current point to the subpath start, so relative
                        // commands that follow are measured from there.
                        x = startX;
                        y = startY;
                        break;
                    default:
                        throw new FormatException("PATH_DATA");
                }
                previous = kind;
            }
        }

        // Endpoint arc (SVG 1.1, F.6.5) turned into cubic segments of at most 90 degrees.
        private static void ArcTo(PathBuilder builder, double x1, double y1, double rx, double ry, double rotation, bool largeArc, bool sweep, double x2, double y2)
        {
            // Equal endpoints draw nothing.
            if (x1 == x2 && y1 == y2) return;
            rx = Math.Abs(rx);
            ry = Math.Abs(ry);
            // A zero radius degrades the arc to a straight line.
            if (rx == 0 || ry == 0)
            {
                builder.LineTo(x2, y2);
                return;
            }
            var phi = rotation * Math.PI / 180.0;
            double cos = Math.Cos(phi), sin = Math.Sin(phi);
            // Half the chord, rotated into the ellipse's frame.
            double dx = (x1 - x2) / 2, dy = (y1 - y2) / 2;
            double x1p = cos * dx + sin * dy, y1p = -sin * dx + cos * dy;
            var lambda = x1p * x1p / (rx * rx) + y1p * y1p / (ry * ry);
            // When lambda exceeds 1, the radii cannot span the chord, so both are scaled by
            // sqrt(lambda) until the ellipse just fits. A horizontal chord of 10 with radius 2
            // gives lambda 6.25, and the radius becomes 5.
            if (lambda > 1)
            {
                rx *= Math.Sqrt(lambda);
                ry *= Math.Sqrt(lambda);
            }
            var numerator = rx * rx * ry * ry - rx * rx * y1p * y1p - ry * ry * x1p * x1p;
            var denominator = rx * rx * y1p * y1p + ry * ry * x1p * x1p;
            // The sign picks one of the two possible centres. Max(0, ...) absorbs small negative
            // rounding after scaling. The denominator is zero only for equal endpoints, which were
            // already excluded.
            var coefficient = (largeArc == sweep ? -1 : 1) * Math.Sqrt(Math.Max(0, numerator / denominator));
            double cxp = coefficient * rx * y1p / ry, cyp = -coefficient * ry * x1p / rx;
            double cx = cos * cxp - sin * cyp + (x1 + x2) / 2, cy = sin * cxp + cos * cyp + (y1 + y2) / 2;
            var theta = Math.Atan2((y1p - cyp) / ry, (x1p - cxp) / rx);
            var delta = Math.Atan2((-y1p - cyp) / ry, (-x1p - cxp) / rx) - theta;
            // Forces the sweep direction the flag asks for.
            if (sweep && delta < 0) delta += 2 * Math.PI;
            else if (!sweep && delta > 0) delta -= 2 * Math.PI;
            // Each piece spans at most 90 degrees. The tiny epsilon keeps an exact 90 degrees at
            // one piece; 180 degrees gives two.
            var segments = Math.Max(1, (int)Math.Ceiling(Math.Abs(delta) / (Math.PI / 2) - 1e-9));
            var step = delta / segments;
            // Handle length for a cubic approximating an elliptic arc; for a 90-degree step it is
            // about 0.5523.
            var k = 4.0 / 3.0 * Math.Tan(step / 4);
            for (var index = 0; index < segments; index++)
            {
                double t1 = theta + index * step, t2 = t1 + step;
                double ex1 = rx * Math.Cos(t1), ey1 = ry * Math.Sin(t1), ex2 = rx * Math.Cos(t2), ey2 = ry * Math.Sin(t2);
                double px1 = cx + cos * ex1 - sin * ey1, py1 = cy + sin * ex1 + cos * ey1;
                double px2 = cx + cos * ex2 - sin * ey2, py2 = cy + sin * ex2 + cos * ey2;
                // Tangent vectors at both ends, which are the derivatives of the rotated ellipse
                // at t1 and t2.
                double dx1 = -cos * ey1 * rx / ry - sin * ex1 * ry / rx, dy1 = -sin * ey1 * rx / ry + cos * ex1 * ry / rx;
                double dx2 = -cos * ey2 * rx / ry - sin * ex2 * ry / rx, dy2 = -sin * ey2 * rx / ry + cos * ex2 * ry / rx;
                var last = index == segments - 1;
                // The last piece ends exactly on the requested endpoint, so rounding in the angles
                // cannot open a gap.
                builder.CubicTo(px1 + k * dx1, py1 + k * dy1, px2 - k * dx2, py2 - k * dy2, last ? x2 : px2, last ? y2 : py2);
            }
        }

        private static void AddPaths(GeometryDocument document, XmlElement element, string fillRule, IList<GeometryPath> paths)
        {
            var elementId = element.GetAttribute("id");
            // An unnamed element gets "element-N", where N is the number of the first path it is
            // about to add.
            if (elementId.Length == 0) elementId = "element-" + (document.Paths.Count + 1).ToString(CultureInfo.InvariantCulture);
            foreach (var path in paths)
            {
                path.Id = "path-" + (document.Paths.Count + 1).ToString(CultureInfo.InvariantCulture);
                path.ElementId = elementId;
                path.FillRule = fillRule;
                path.Bounds = GeometryMath.Bounds(path.Points);
                // Open paths get zero area.
                path.SignedAreaMm2 = path.Closed ? GeometryMath.SignedArea(path.Points) : 0;
                path.LengthMm = GeometryMath.Length(path.Points, path.Closed);
                document.Paths.Add(path);
            }
            foreach (var path in paths.Where(p => p.Closed))
            {
                // Depth counts only closed paths of the same element that are larger in absolute
                // area, enclose the bounds, and contain this path's first point. Paths from other
                // elements never count.
                path.ContainmentDepth = paths.Count(other => other != path && other.Closed
                    && Math.Abs(other.SignedAreaMm2) > Math.Abs(path.SignedAreaMm2)
                    && GeometryMath.BoundsContains(other.Bounds, path.Bounds, GeometryMath.Epsilon)
                    && GeometryMath.PointInPolygon(path.Points[0], other.Points));
                // Holes follow nesting parity regardless of the stored fill rule. A ring inside a
                // ring is a hole, and an island inside that hole is not.
                path.IsHole = path.ContainmentDepth % 2 == 1;
            }
        }

        private static string Hash(IEnumerable<GeometryPath> paths)
        {
            var text = new StringBuilder();
            foreach (var path in paths)
            {
                foreach (var point in path.Points)
                {
                    // Coordinates are rounded to three decimals. Each path ends with '|', so path
                    // order and boundaries both affect the hash.
                    text.Append(Rounded(point.X)).Append(',').Append(Rounded(point.Y)).Append(';');
                }
                text.Append('|');
            }
            using (var sha = SHA256.Create())
            {
                return Convert.ToHexString(sha.ComputeHash(Encoding.UTF8.GetBytes(text.ToString()))).ToLowerInvariant();
            }
        }

        private static string Rounded(double value)
        {
            // Adding 0.0 turns negative zero into positive zero, so -0.0001 prints as "0" rather
            // than "-0".
            return (Math.Round(value, 3) + 0.0).ToString("0.###", CultureInfo.InvariantCulture);
        }

        private static Matrix ParseTransform(string transform)
        {
            var matrix = Matrix.Identity;
            // Functions multiply left to right, so in "translate(10,0) scale(2)" the scale acts on
            // a point first. The match is case-sensitive.
            foreach (Match match in Regex.Matches(transform ?? string.Empty, @"(matrix|translate|scale|rotate|skewX|skewY)\s*\(([^)]*)\)"))
            {
                var v = Numbers(match.Groups[2].Value);
                // A function with no numbers is skipped. A matrix() without exactly six values is
                // ignored.
                if (v.Count == 0) continue;
                switch (match.Groups[1].Value)
                {
                    case "matrix":
                        if (v.Count == 6) matrix = matrix.Multiply(new Matrix(v[0], v[1], v[2], v[3], v[4], v[5]));
                        break;
                    case "translate":
                        matrix = matrix.Multiply(new Matrix(1, 0, 0, 1, v[0], v.Count > 1 ? v[1] : 0));
                        break;
                    case "scale":
                        matrix = matrix.Multiply(new Matrix(v[0], 0, 0, v.Count > 1 ? v[1] : v[0], 0, 0));
                        break;
                    case "rotate":
                        // The centre is used only when both cx and cy are given. The rotation is
                        // applied about it by translating there, rotating, and translating back.
                        double angle = v[0] * Math.PI / 180, cx = v.Count > 2 ? v[1] : 0, cy = v.Count > 2 ? v[2] : 0;
                        matrix = matrix.Multiply(new Matrix(1, 0, 0, 1, cx, cy))
                            .Multiply(new Matrix(Math.Cos(angle), Math.Sin(angle), -Math.Sin(angle), Math.Cos(angle), 0, 0))
                            .Multiply(new Matrix(1, 0, 0, 1, -cx, -cy));
                        break;
                    case "skewX":
                        matrix = matrix.Multiply(new Matrix(1, 0, Math.Tan(v[0] * Math.PI / 180), 1, 0, 0));
                        break;
                    case "skewY":
                        matrix = matrix.Multiply(new Matrix(1, Math.Tan(v[0] * Math.PI / 180), 0, 1, 0, 0));
                        break;
                }
            }
            return matrix;
        }

        /// <summary>
        /// A style declaration wins over the presentation attribute of the same name. Property
        /// names match case-insensitively and values are lowercased. An absent or blank attribute
        /// yields null.
        /// </summary>
        private static string Style(XmlElement element, string name)
        {
            foreach (var declaration in element.GetAttribute("style").Split(';'))
            {
                var separator = declaration.IndexOf(':');
                if (separator > 0 && string.Equals(declaration.Substring(0, separator).Trim(), name, StringComparison.OrdinalIgnoreCase))
                {
                    return declaration.Substring(separator + 1).Trim().ToLowerInvariant();
                }
            }
            var value = element.GetAttribute(name).Trim();
            return value.Length == 0 ? null : value.ToLowerInvariant();
        }

        private static double Length(XmlElement element, string name)
        {
            // Only the first number counts and any unit is dropped, so "10mm" and "50%" read as 10
            // and 50. A missing attribute reads 0.
            var values = Numbers(element.GetAttribute(name));
            return values.Count > 0 ? values[0] : 0;
        }

        private static IList<double> Numbers(string text)
        {
            // Any text that is not a number acts as a separator.
            return Regex.Matches(text ?? string.Empty, NumberPattern).Cast<Match>()
                .Select(match => double.Parse(match.Value, NumberStyles.Float, CultureInfo.InvariantCulture)).ToList();
        }

        private sealed class PathTokens
        {
            private static readonly Regex NumberAtPosition = new Regex(@"\G" + NumberPattern);
            private readonly string _text;
            private int _position;

            public PathTokens(string text)
            {
                _text = text ?? string.Empty;
            }

            public bool More()
            {
                SkipSeparators();
                return _position < _text.Length;
            }

            public bool AtCommand()
            {
                // 'e' and 'E' are never commands. At a token start they go to Number, which
                // throws.
                return char.IsLetter(_text[_position]) && _text[_position] != 'e' && _text[_position] != 'E';
            }

            public char Command()
            {
                // Consumes one character, so "M10" needs no separator after the letter.
                return _text[_position++];
            }

            public double Number()
            {
                SkipSeparators();
                // \G anchors the match at the current position, so "10-5" reads as 10 and then -5.
                var match = NumberAtPosition.Match(_text, _position);
                if (!match.Success) throw new FormatException("PATH_DATA");
                _position += match.Length;
                return double.Parse(match.Value, NumberStyles.Float, CultureInfo.InvariantCulture);
            }

            /// <summary>
            /// A flag is exactly one character, so compact arcs such as "1110 10" read flags 1 and
            /// 1, then the numbers 10 and 10.
            /// </summary>
            public bool Flag()
            {
                SkipSeparators();
                if (_position >= _text.Length || (_text[_position] != '0' && _text[_position] != '1')) throw new FormatException("PATH_DATA");
                return _text[_position++] == '1';
            }

            private void SkipSeparators()
            {
                while (_position < _text.Length && (char.IsWhiteSpace(_text[_position]) || _text[_position] == ',')) _position++;
            }
        }

        private sealed class PathBuilder
        {
            /// <summary>
            /// Every point is transformed as it is added, so flattening distances are measured in
            /// output units.
            /// </summary>
            private readonly Matrix _matrix;
            private GeometryPath _current;
            /// <summary>
            /// Kept after Close and Finish, so drawing after a closepath starts a new path from the
            /// last moveto, as SVG requires.
            /// </summary>
            private GeometryPoint _start;

            public PathBuilder(Matrix matrix)
            {
                _matrix = matrix;
                Paths = new List<GeometryPath>();
            }

            public IList<GeometryPath> Paths { get; private set; }

            public void MoveTo(double x, double y)
            {
                Finish();
                _start = _matrix.Apply(x, y);
                Last();
            }

            public void LineTo(double x, double y)
            {
                Add(_matrix.Apply(x, y));
            }

            public void CubicTo(double x1, double y1, double x2, double y2, double x, double y)
            {
                var p0 = Last();
                var p1 = _matrix.Apply(x1, y1);
                var p2 = _matrix.Apply(x2, y2);
                var p3 = _matrix.Apply(x, y);
                var polygon = GeometryMath.Distance(p0, p1) + GeometryMath.Distance(p1, p2) + GeometryMath.Distance(p2, p3);
                // The step count is the control-polygon length over CurveStepMm, rounded up and
                // clamped to 1..256. A polygon of 3.4 gives 4 points, at t = 0.25, 0.5, 0.75 and
                // 1; t = 0 is skipped because p0 is already present.
                var steps = (int)Math.Min(MaximumCurveSteps, Math.Max(1, Math.Ceiling(polygon / CurveStepMm)));
                for (var index = 1; index <= steps; index++)
                {
                    double t = (double)index / steps, u = 1 - t;
                    double a = u * u * u, b = 3 * u * u * t, c = 3 * u * t * t, d = t * t * t;
                    Add(new GeometryPoint(a * p0.X + b * p1.X + c * p2.X + d * p3.X, a * p0.Y + b * p1.Y + c * p2.Y + d * p3.Y));
                }
            }

            public void Close()
            {
                if (_current == null) return;
                _current.Closed = true;
                Finish();
            }

            public void Finish()
            {
                if (_current == null) return;
                var points = _current.Points;
                // A closed path drops a final point that repeats its first, so the closing edge is
                // implied rather than duplicated.
                if (_current.Closed && points.Count > 1 && GeometryMath.NearlyEqual(points[0], points[points.Count - 1], 1e-6)) points.RemoveAt(points.Count - 1);
                // Paths with fewer than two points, such as a lone moveto, are discarded.
                if (points.Count >= 2) Paths.Add(_current);
                _current = null;
            }

            private GeometryPoint Last()
            {
                if (_current == null)
                {
                    // A drawing command before any moveto is a format error.
                    if (_start == null) throw new FormatException("PATH_DATA");
                    _current = new GeometryPath();
                    _current.Points.Add(_start);
                }
                return _current.Points[_current.Points.Count - 1];
            }

            private void Add(GeometryPoint point)
            {
                // Consecutive coincident points are dropped.
                if (!GeometryMath.NearlyEqual(Last(), point, 1e-9)) _current.Points.Add(point);
            }
        }

        /// <summary>
        /// An affine transform in SVG's a–f layout: x' = a·x + c·y + e and y' = b·x + d·y + f.
        /// </summary>
        private sealed class Matrix
        {
            public static readonly Matrix Identity = new Matrix(1, 0, 0, 1, 0, 0);
            private readonly double _a, _b, _c, _d, _e, _f;

            public Matrix(double a, double b, double c, double d, double e, double f)
            {
                _a = a;
                _b = b;
                _c = c;
                _d = d;
                _e = e;
                _f = f;
            }

            /// <summary>
            /// Returns this times other, so other is applied to a point first.
            /// </summary>
            public Matrix Multiply(Matrix other)
            {
                return new Matrix(
                    _a * other._a + _c * other._b,
                    _b * other._a + _d * other._b,
                    _a * other._c + _c * other._d,
                    _b * other._c + _d * other._d,
                    _a * other._e + _c * other._f + _e,
                    _b * other._e + _d * other._f + _f);
            }

            public GeometryPoint Apply(double x, double y)
            {
                return new GeometryPoint(_a * x + _c * y + _e, _b * x + _d * y + _f);
            }
        }
    }
}
