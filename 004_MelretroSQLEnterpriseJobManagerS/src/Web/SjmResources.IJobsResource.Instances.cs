using System;
using System.Collections.Generic;
using Melretro.SQLEnterpriseJobManager.Core.Domain;
using Melretro.SQLEnterpriseJobManager.Core.Facade;

namespace Melretro.SQLEnterpriseJobManager.Service.Web
{
    /// <summary>
    /// The operation of IJobsResource that looks up the instances' operators for the alert editor.
    /// </summary>
    public partial class SjmResources
    {
        public List<string> GetAlertNotificationOperators(IList<Job> jobList)
        {
            return ServiceFacade.Instance.JobService.GetAlertNotificationOperators(jobList);
        }
    }
}
