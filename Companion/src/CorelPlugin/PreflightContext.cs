/*
 * Carries the inputs of one preflight run and collects the issues that checks report through Add,
 * stamping each issue with the run's mode.
 */
using System.Collections.Generic;
using System.Globalization;

namespace CYVERIA.CorelPlugin
{
    internal sealed class PreflightContext
    {
        public GeometryDocument Geometry { get; private set; }
        public SelectionSnapshot Selection { get; private set; }
        public ProjectMode Mode { get; private set; }
        public ManufacturingRules Rules { get; private set; }
        public IList<PreflightIssue> Issues { get; private set; }

        public PreflightContext(GeometryDocument geometry, SelectionSnapshot selection, ProjectMode mode, ManufacturingRules rules)
        {
            Geometry = geometry;
            Selection = selection;
            Mode = mode;
            Rules = rules;
            Issues = new List<PreflightIssue>();
        }

        /// <summary>
        /// Ids come from the current issue count, so the third Add yields "issue-3". An explicit
        /// null for values becomes an empty array. Reference and location sequences are copied into
        /// new lists, and a null sequence leaves that issue property untouched.
        /// </summary>
        public PreflightIssue Add(string code, IssueSeverity severity, string messageKey, bool canIgnore = false, IEnumerable<string> geometryRefs = null, IEnumerable<GeometryPoint> locations = null, params object[] values)
        {
            var issue = new PreflightIssue
            {
                Id = "issue-" + (Issues.Count + 1).ToString(CultureInfo.InvariantCulture),
                Code = code,
                Mode = Mode,
                Severity = severity,
                MessageKey = messageKey,
                MessageValues = values ?? new object[0],
                CanIgnore = canIgnore
            };
            if (geometryRefs != null) issue.GeometryRefs = new List<string>(geometryRefs);
            if (locations != null) issue.Locations = new List<GeometryPoint>(locations);
            Issues.Add(issue);
            return issue;
        }
    }
}
