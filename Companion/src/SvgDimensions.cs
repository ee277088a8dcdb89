/*
 * Finds the first width and height attributes in the SVG text and converts them to millimetres
 * with UnitConverter, treating unitless values as px. A missing, unparsable or zero size throws
 * SVG_DIMENSIONS_REQUIRED.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using CYVERIA.Shared;

namespace CYVERIA.Companion;

internal static class SvgDimensions
{
    public static (double Width, double Height) Read(string svg)
    {
        var width = ReadMillimeters(svg, "width");
        var height = ReadMillimeters(svg, "height");
        if (width <= 0 || height <= 0) throw new InvalidDataException("SVG_DIMENSIONS_REQUIRED");
        return (width, height);
    }

    private static double ReadMillimeters(string svg, string name)
    {
        // The lookbehind rejects names such as stroke-width. For example, width="210mm" yields 210
        // in mm, and width="800" is converted as px.
        var match = Regex.Match(svg ?? "", "(?<![\\w-])" + name + "\\s*=\\s*[\"'](?<value>[0-9.]+)(?<unit>mm|cm|in|pt|px)?[\"']", RegexOptions.IgnoreCase);
        return match.Success && double.TryParse(match.Groups["value"].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var value)
            ? UnitConverter.ToMillimeters(value, string.IsNullOrWhiteSpace(match.Groups["unit"].Value) ? "px" : match.Groups["unit"].Value)
            : 0;
    }
}
