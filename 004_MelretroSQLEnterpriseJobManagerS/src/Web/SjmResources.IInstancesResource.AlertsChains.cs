using System;
using System.Collections.Generic;
using Melretro.SQLEnterpriseJobManager.Core.Domain;
using Melretro.SQLEnterpriseJobManager.Core.Facade;

namespace Melretro.SQLEnterpriseJobManager.Service.Web
{
    /// <summary>
    /// The operations of IInstancesResource on job chains (InstanceService).
    /// </summary>
    public partial class SjmResources
    {
        public JobChain CreateJobChain(JobChain jobChain)
        {
            return ServiceFacade.Instance.InstanceService.CreateJobChain(jobChain);
        }

        public void UpdateJobChain(JobChain jobChain)
        {
            ServiceFacade.Instance.InstanceService.UpdateJobChain(jobChain);
        }

        public void EnableOrDisableJobChain(string jobChainId, JobChainAction jobChainAction)
        {
            ServiceFacade.Instance.InstanceService.EnableOrDisable(ToId(jobChainId, "job chain id").ToString(), jobChainAction);
        }

        /// <summary>
        /// The chain is found by its id alone; the instance id is only checked to be a number.
        /// </summary>
        public void DeleteJobChain(string instanceId, string jobChainId)
        {
            ServiceFacade.Instance.InstanceService.DeleteJobChain(ToId(instanceId, "instance id").ToString(), ToId(jobChainId, "job chain id").ToString());
        }
    }
}
