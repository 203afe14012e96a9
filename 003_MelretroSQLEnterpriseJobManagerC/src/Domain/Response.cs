using System.Runtime.Serialization;

namespace Melretro.SQLEnterpriseJobManager.Core.Domain
{
    /// <summary>
    /// Basic response class with success.
    /// </summary>
    [DataContract]
    public class Response
    {
        /// <summary>
        /// Base reply type that only reports whether the operation succeeded.
        /// </summary>
        [DataMember(Name = "success")]
        public bool Success { get; set; }
    }
}
