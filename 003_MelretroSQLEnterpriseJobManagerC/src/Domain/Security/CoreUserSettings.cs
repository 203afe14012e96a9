/*
 * Serializable per-user setting that links a user ID to an email address, written as userId and
 * emailAddress.
 */
using System.Data.SqlClient;
using System.Runtime.Serialization;

namespace Melretro.SQLEnterpriseJobManager.Core.Domain.Security
{
[DataContract()]
    public class CoreUserSettings
    {
        [DataMember(Name = "userId")]
        public int UserId { get; set; }
        [DataMember(Name = "emailAddress")]
        public string EmailAddress { get; set; }
    }
}
