/*
 * Rewrites an exported SVG in place. It checks the file size, then parses without DTD processing
 * or external resolution. It strips blocked elements, event-handler attributes and href values
 * that are neither local fragments nor inline PNG/JPEG. It then stamps the millimetre size and a
 * source marker on the root and writes the file back. The size limit is checked both before
 * parsing and after saving, because the rewrite adds attributes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;

namespace CYVERIA.CorelPlugin
{
    public static class SvgProcessor
    {
        /// <summary>
        /// 2 MiB, that is 2,097,152 bytes.
        /// </summary>
        public const long MaximumBytes = 2L * 1024L * 1024L;

        public static void NormalizeAndSanitize(string filePath, double widthMm, double heightMm)
        {
            NormalizeAndSanitize(filePath, widthMm, heightMm, "host-selection");
        }

        public static void NormalizeAndSanitize(string filePath, double widthMm, double heightMm, string source)
        {
            var file = new FileInfo(filePath);
            if (!file.Exists) throw new FileNotFoundException("No se encontró el SVG exportado.", filePath);
            // An empty or oversized file is rejected before parsing, so the loader never reads
            // more than MaximumBytes.
            if (file.Length <= 0 || file.Length > MaximumBytes) throw new InvalidDataException("SVG_SIZE_LIMIT");

            // DTDs are ignored and both resolvers are null, so loading fetches no external DTD or
            // entity.
            var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null };
            var document = new XmlDocument { XmlResolver = null };
            using (var reader = XmlReader.Create(filePath, settings))
            {
                document.Load(reader);
            }

            var root = document.DocumentElement;
            // The root must be an svg element by local name, in any case and with any prefix.
            if (root == null || !string.Equals(root.LocalName, "svg", StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("SVG_ROOT_REQUIRED");

            // Blocked elements are collected into a list before removal so removing them cannot
            // disturb the enumeration. Removing an element also removes everything nested inside
            // it.
            foreach (var node in document.SelectNodes("//*").Cast<XmlNode>().Where(node => BlockedElements.Contains(node.LocalName)).ToList())
            {
                if (node.ParentNode != null) node.ParentNode.RemoveChild(node);
            }

            foreach (var element in document.SelectNodes("//*").OfType<XmlElement>())
            {
                // Attributes are copied to a list before any are removed. Any attribute whose
                // local name starts with "on", in any case, is dropped.
                foreach (var attribute in element.Attributes.Cast<XmlAttribute>().ToList())
                {
                    if (attribute.LocalName.StartsWith("on", StringComparison.OrdinalIgnoreCase))
                    {
                        element.RemoveAttributeNode(attribute);
                        continue;
                    }
                    // href is matched by local name, so plain and prefixed forms are both covered.
                    // A value is kept only if it starts with "#" or is inline base64 PNG or JPEG.
                    // Empty values are removed too.
                    if (string.Equals(attribute.LocalName, "href", StringComparison.OrdinalIgnoreCase))
                    {
                        var value = (attribute.Value ?? string.Empty).Trim();
                        if (!value.StartsWith("#", StringComparison.Ordinal)
                            && !value.StartsWith("data:image/png;base64,", StringComparison.OrdinalIgnoreCase)
                            && !value.StartsWith("data:image/jpeg;base64,", StringComparison.OrdinalIgnoreCase))
                        {
                            element.RemoveAttributeNode(attribute);
                        }
                    }
                }
            }

            // Width and height are overwritten in millimetres with up to three decimals, so 210.5
            // becomes "210.5mm" and 100 becomes "100mm".
            root.SetAttribute("width", widthMm.ToString("0.###", CultureInfo.InvariantCulture) + "mm");
            root.SetAttribute("height", heightMm.ToString("0.###", CultureInfo.InvariantCulture) + "mm");
            // A blank source becomes "host-selection"; any other source is trimmed and lowercased.
            var normalizedSource = string.IsNullOrWhiteSpace(source) ? "host-selection" : source.Trim().ToLowerInvariant();
            root.SetAttribute("data-cyveria-source", normalizedSource);
            // An existing viewBox is kept; only a missing one is added, in the same millimetre
            // numbers.
            if (!root.HasAttribute("viewBox"))
                root.SetAttribute("viewBox", "0 0 " + widthMm.ToString("0.###", CultureInfo.InvariantCulture) + " " + heightMm.ToString("0.###", CultureInfo.InvariantCulture));

            // Writes UTF-8 without a byte-order mark, with an XML declaration.
            var writerSettings = new XmlWriterSettings { Encoding = new UTF8Encoding(false), Indent = false, OmitXmlDeclaration = false };
            using (var writer = XmlWriter.Create(filePath, writerSettings))
            {
                document.Save(writer);
            }

            var normalized = new FileInfo(filePath);
            if (normalized.Length > MaximumBytes) throw new InvalidDataException("SVG_SIZE_LIMIT");
        }

        /// <summary>
        /// Local names of elements removed with their whole subtree, matched ignoring case.
        /// </summary>
        private static readonly HashSet<string> BlockedElements = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "script", "foreignObject", "iframe", "object", "embed"
        };
    }
}
