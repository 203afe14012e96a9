/*
 * Reads the repository version once, in the static constructor, from two text resources embedded
 * in the executing assembly: a version string and a revision number. It joins them with a dot and
 * keeps the result in one static field, which every instance's Version property returns.
 */
using System;
using System.Reflection;
using System.IO;

namespace Melretro.SQLEnterpriseJobManager.Core.Repository
{
    public class RepositoryVersion
    {
        private static Version version;
        static RepositoryVersion()
        {
            string versionVal, revisionVal;
            Assembly assembly = Assembly.GetExecutingAssembly();
            using (StreamReader sr = new StreamReader(assembly.GetManifestResourceStream("Melretro.SQLEnterpriseJobManager.Core.Repository.Version.SQLEJM.version")))
            {
                versionVal = sr.ReadToEnd();
            }
            using (StreamReader sr = new StreamReader(assembly.GetManifestResourceStream("Melretro.SQLEnterpriseJobManager.Core.Repository.Version.Revision.txt")))
            {
                revisionVal = sr.ReadToEnd();
            }
            // Both texts are trimmed so surrounding whitespace or newlines do not break parsing;
            // for example "3.2" and "15" give version 3.2.15.
            version = new Version(string.Format("{0}.{1}", versionVal.Trim(), revisionVal.Trim()));
        }

        /// <summary>
        /// Gets the Version of the Repository
        /// </summary>

        public Version Version
        {
            get
            {
                return version;
            }
        }
    }
}
