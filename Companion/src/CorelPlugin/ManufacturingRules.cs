/*
 * Holds numeric manufacturing limits, whose values come only from a JSON resource embedded in this
 * assembly.
 */
using System.IO;
using System.Text.Json;

namespace CYVERIA.CorelPlugin
{
    public sealed class ManufacturingRules
    {
        private const string ResourceName = "CYVERIA.CorelPlugin.manufacturing-rules.json";

        public double MaximumDimensionMm { get; set; }
        public double GeometryEpsilonMm { get; set; }
        public double BoxMinimumPieceDimensionMm { get; set; }
        public double BoxMinimumPieceAreaMm2 { get; set; }
        public double BoxMinimumWallMm { get; set; }
        public double NeonPhysicalPathWidthMm { get; set; }
        public double NeonNearEndpointMm { get; set; }
        public double NeonMinimumGeometryMm { get; set; }
        public double NeonMinimumRadiusMm { get; set; }

        /// <summary>
        /// Uses default System.Text.Json options, so keys must match the property names exactly,
        /// including case. Absent keys leave 0. A missing resource throws RULES_MISSING.
        /// </summary>
        public static ManufacturingRules Load()
        {
            using (var stream = typeof(ManufacturingRules).Assembly.GetManifestResourceStream(ResourceName))
            {
                if (stream == null) throw new InvalidDataException("RULES_MISSING");
                return JsonSerializer.Deserialize<ManufacturingRules>(stream);
            }
        }
    }
}
