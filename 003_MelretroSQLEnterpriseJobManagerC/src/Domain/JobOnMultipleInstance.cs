/*
 * Pairs one remote job with the ids of the instances it targets, and keeps those ids as strings.
 */
using System.Runtime.Serialization;
using System.Collections.Generic;

namespace Melretro.SQLEnterpriseJobManager.Core.Domain
{
    [DataContract]
    public class JobOnMultipleInstance
    {
        [DataMember(Name = "remoteJob")]
        public RemoteJob RemoteJob
        { get; set; }

        [DataMember(Name = "instanceIds")]
        public IList<string> InstanceIds
        { get; set; }
    }
}
