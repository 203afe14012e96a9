/*
 * Links a user to a job chain with an edit status. AlertId is nullable, so a subscription can
 * exist with no alert set.
 */
using System.Runtime.Serialization;

namespace Melretro.SQLEnterpriseJobManager.Core.Domain
{
    [DataContract]
    public class JobChainUserSubscription
    {
        [DataMember(Name = "id")]
        public int Id
        { get; set; }

        [DataMember(Name = "alertId")]
        public int? AlertId
        { get; set; }

        [DataMember(Name = "userId")]
        public int UserId
        { get; set; }

        [DataMember(Name = "status")]
        public EditStatus Status
        { get; set; }

        [DataMember(Name = "jobchainId")]
        public int JobchainId
        { get; set; }
    }
}
