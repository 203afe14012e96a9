/*
 * Reads a named embedded resource from an assembly and returns its whole content as text. An
 * unknown name raises ApplicationException naming the resource.
 */
using System;
using System.IO;
using System.Reflection;

namespace Melretro.SQLEnterpriseJobManager.Common.Helpers
{
    internal static class ResourceHelper
    {
        /// <summary>
        /// Method to read embedded script from assembly
        /// </summary>
        /// <param name="assembly">Assembly containing the embedded resource</param>
        /// <param name="resourceName">Resource to be retrieved</param>
        /// <returns>The script</returns>
        public static string GetEmbeddedResource(System.Reflection.Assembly assembly, string resourceName)
        {
            using (Stream stream = assembly.GetManifestResourceStream(resourceName))
            {
                // GetManifestResourceStream gives null rather than throwing when no resource has
                // that name.
                if (stream == null)
                {
                    throw new ApplicationException("The embedded resource was not found: " + resourceName);
                }

                // Read failures are rewrapped with the resource name, keeping the original as the
                // inner exception.
                try
                {
                    // StreamReader picks the encoding from a byte-order mark, else UTF-8.
                    using (var reader = new StreamReader(stream))
                    {
                        return reader.ReadToEnd();
                    }
                }
                catch (Exception error)
                {
                    throw new Exception("Unable to read embedded resource " + resourceName, error);
                }
            }
        }
    }
}
