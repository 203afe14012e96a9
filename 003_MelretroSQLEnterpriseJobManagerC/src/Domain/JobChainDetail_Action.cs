using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Melretro.SQLEnterpriseJobManager.Core.Domain
{
    /// <summary>
    /// Body of PUT /jobChains/bulkStartStop: the chains to act on and the one action, with key
    /// "execute" = "true" to start or "false" to stop, applied to each of them.
    /// </summary>
    [DataContract]
    public class JobChainDetail_Action
    {
        [DataMember(Name = "jobChains")]
        public IList<JobChain> JobChains { get; set; }

        [DataMember(Name = "jobChainAction")]
        public JobChainAction JobChainAction { get; set; }
    }
}
