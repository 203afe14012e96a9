namespace Melretro.SQLEnterpriseJobManager.Common.Extensions
{
    using System.Reflection;

    using Melretro.SQLEnterpriseJobManager.Common.Helpers;

    public static class AssemblyExtensions
    {
        /// <summary>
        /// For embedded (not compiled) assembly resources.
        /// Enables retrieving a text file from an assembly as a string.
        /// e.g., string text = Assembly.GetExecutingAssembly().GetEmbeddedResource("ParentNamespace.Folder.text.txt");
        /// Note: embedded resource names are case-sensitive.
        /// </summary>
        /// <param name="assm"></param>
        /// <param name="resourceName">Namespace prefixed name.  e.g., "ParentNamespace.Folder.text.txt" looks for a text file with 
        /// resource name test.txt in the nested Folder namespace under ParentNamespace.</param>
        /// <returns>A file resource's text, or an empty string if the file could not be retrieved.</returns>
        public static string GetEmbeddedResource(this Assembly assm, string resourceName)
        {
            // Delegates to ResourceHelper so the extension and the static helper always return the
            // same text for the same resource name.
            return ResourceHelper.GetEmbeddedResource(assm, resourceName);
        }
    }
}
