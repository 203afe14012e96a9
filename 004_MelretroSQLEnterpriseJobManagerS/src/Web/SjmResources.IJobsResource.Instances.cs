using System;
using System.Collections.Generic;
using Melretro.SQLEnterpriseJobManager.Core.Domain;

namespace Melretro.SQLEnterpriseJobManager.Service.Web
{
    /// <summary>
    /// The operations of IJobsResource not implemented yet (Instances).
    /// </summary>
    public partial class SjmResources
    {
        public List<string> GetAlertNotificationOperators(IList<Job> jobList) { throw new NotImplementedException(); }
    }
}
