/*
 * Loads resources embedded in this assembly by matching the end of their manifest names, returning
 * a parsed SVG document, a GDI+ image or raw bytes. Each loader opens its resource stream and
 * closes it before returning.
 */
using Svg;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Skipper.Agent.AddIn.Utils
{
    internal static class ResourceUtils
    {
        public static SvgDocument LoadSvgFromResource(String resourceName)
        {
            var assembly = typeof(ResourceUtils).Assembly;
            // The name is matched as a case-insensitive suffix, so "logo.svg" would find
            // "Skipper.Agent.AddIn.Resources.logo.svg". Single throws if no name matches or if
            // more than one does.
            var resourceFullyQualifiedName = assembly.GetManifestResourceNames().Single(name => name.EndsWith(resourceName, StringComparison.OrdinalIgnoreCase));
            using (var resourceStream = assembly.GetManifestResourceStream(resourceFullyQualifiedName))
            {
                return SvgDocument.Open<SvgDocument>(resourceStream);
            }
        }

        public static Image LoadPngFromResource(String resourceName)
        {
            var assembly = typeof(ResourceUtils).Assembly;
            var resourceFullyQualifiedName = assembly.GetManifestResourceNames().Single(name => name.EndsWith(resourceName, StringComparison.OrdinalIgnoreCase));
            // GDI+ needs the stream of a Bitmap to stay open for the bitmap's lifetime; disposing
            // it here is safe because the returned bitmap is an independent copy.
            using (var resourceStream = assembly.GetManifestResourceStream(resourceFullyQualifiedName))
            using (var streamBitmap = new Bitmap(resourceStream))
            {
                return new Bitmap(streamBitmap);
            }
        }

        public static Byte[] LoadBytesFromResource(String resourceName)
        {
            var assembly = typeof(ResourceUtils).Assembly;
            var resourceFullyQualifiedName = assembly.GetManifestResourceNames().Single(name => name.EndsWith(resourceName, StringComparison.OrdinalIgnoreCase));
            using (var resourceStream = assembly.GetManifestResourceStream(resourceFullyQualifiedName))
            using (var memoryStream = new MemoryStream())
            {
                // The stream is copied into memory so that the returned array stays valid after
                // the stream is closed.
                resourceStream.CopyTo(memoryStream);
                return memoryStream.ToArray();
            }
        }
    }
}
