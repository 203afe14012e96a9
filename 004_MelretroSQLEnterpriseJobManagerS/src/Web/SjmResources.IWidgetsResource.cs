using System;
using System.Collections.Generic;
using Melretro.SQLEnterpriseJobManager.Core.Domain;

namespace Melretro.SQLEnterpriseJobManager.Service.Web
{
    /// <summary>
    /// The operations of IWidgetsResource not implemented yet.
    /// </summary>
    public partial class SjmResources
    {
        public WidgetsAlertStatus GetAlertsCount() { throw new NotImplementedException(); }
        public IList<WidgetsFailedJobs> GetFailedJobs(string limit) { throw new NotImplementedException(); }
        public WidgetsInstanceStatus GetInstanceStatus() { throw new NotImplementedException(); }
        public IList<WidgetsTopInstanceByAlertCount> GetInstanceAlertCount(string limit) { throw new NotImplementedException(); }
        public IList<WidgetsScheduleOverview> GetScheduleOverview() { throw new NotImplementedException(); }
    }
}
