using System;
using System.Collections.Generic;
using Melretro.SQLEnterpriseJobManager.Core.Domain;

namespace Melretro.SQLEnterpriseJobManager.Service.Web
{
    /// <summary>
    /// The operations of IInstancesResource not implemented yet (AlertsChains).
    /// </summary>
    public partial class SjmResources
    {
        public JobChain CreateJobChain(JobChain jobChain) { throw new NotImplementedException(); }
        public void UpdateJobChain(JobChain jobChain) { throw new NotImplementedException(); }
        public void EnableOrDisableJobChain(string jobChainId, JobChainAction jobChainAction) { throw new NotImplementedException(); }
        public void DeleteJobChain(string instanceId, string jobChainId) { throw new NotImplementedException(); }
    }
}
