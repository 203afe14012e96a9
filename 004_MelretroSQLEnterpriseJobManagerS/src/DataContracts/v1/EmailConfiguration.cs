using System.Runtime.Serialization;
using Melretro.SQLEnterpriseJobManager.Core.Domain;

namespace Melretro.SQLEnterpriseJobManager.Service.DataContracts.v1
{
    /// <summary>
    /// The e-mail settings a test e-mail is sent with (body of PUT SendTestEmail). It carries the
    /// members of EmailNotificationConfiguration under the same JSON names, so it is handed to the
    /// e-mail notification service as it is.
    /// </summary>
    [DataContract]
    public class EmailConfiguration : EmailNotificationConfiguration
    {
    }
}
