/*
 * Exposes three text resources embedded in the assembly. Each property access reads its resource
 * again as UTF-8.
 */
using System.IO;
using System.Text;

namespace GARRODEX.Properties
{
    /// <summary>
    /// Строковые ресурсы библиотеки (файлы этой папки, встроенные в сборку).
    /// </summary>
    internal static class Resources
    {
        internal static string blank => Read("blank");
        internal static string mime => Read("mime");
        internal static string edoc_transform => Read("edoc_transform");

        private static string Read(string name)
        {
            // GetManifestResourceStream gives null when no resource has this exact name, so the
            // StreamReader then throws.
            using (Stream s = typeof(Resources).Assembly.GetManifestResourceStream(name))
            using (StreamReader sr = new StreamReader(s, Encoding.UTF8))
            {
                return sr.ReadToEnd();
            }
        }
    }
}
