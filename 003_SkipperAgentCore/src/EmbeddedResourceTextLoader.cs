/*
 * Reads a text resource embedded in an assembly, with both methods sharing one path.
 * LoadOptionalText returns null when the manifest has no resource of that name, and
 * LoadRequiredText turns that null into an InvalidOperationException naming the resource.
 */
using System;
using System.IO;
using System.Reflection;

namespace Skipper.Agent.Core
{
    public static class EmbeddedResourceTextLoader
    {
        public static string LoadRequiredText(Assembly assembly, string resourceName)
        {
            var content = LoadOptionalText(assembly, resourceName);
            if (content == null)
            {
                throw new InvalidOperationException("Embedded resource was not found: " + resourceName);
            }

            return content;
        }

        /// <summary>
        /// The argument checks run before the lookup, so a null assembly or a blank name throws
        /// even on the optional path. StreamReader decodes the text using its default UTF-8 and
        /// byte-order-mark detection.
        /// </summary>
        public static string LoadOptionalText(Assembly assembly, string resourceName)
        {
            if (assembly == null)
            {
                throw new ArgumentNullException(nameof(assembly));
            }

            if (string.IsNullOrWhiteSpace(resourceName))
            {
                throw new ArgumentException("Resource name is required.", nameof(resourceName));
            }

            using (var stream = assembly.GetManifestResourceStream(resourceName))
            {
                if (stream == null)
                {
                    return null;
                }

                using (var reader = new StreamReader(stream))
                {
                    return reader.ReadToEnd();
                }
            }
        }
    }
}
