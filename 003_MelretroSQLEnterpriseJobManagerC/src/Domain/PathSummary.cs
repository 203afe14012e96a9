/*
 * Serializable result of checking a path: whether it exists, whether it is a directory, and
 * whether its parent directory exists.
 */
using System.Runtime.Serialization;

namespace Melretro.SQLEnterpriseJobManager.Core.Domain
{
    [DataContract]
    public class PathSummary
    {
        [DataMember(Name = "fileExist")]
        public bool FileExist { get; set; }

        [DataMember(Name = "fileIsDirectory")]
        public bool FileIsDirectory { get; set; }

        [DataMember(Name = "parentDirectoryExist")]
        public bool ParentDirectoryExist { get; set; }
    }
}
