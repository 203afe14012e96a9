/*
 * Forwards each dashboard widget request to WidgetService through ServiceFacade.Instance and
 * returns its result unchanged, keeping no state here.
 */
using System;
using System.Collections.Generic;
using Melretro.SQLEnterpriseJobManager.Core.Domain;
using Melretro.SQLEnterpriseJobManager.Core.Facade;

namespace Melretro.SQLEnterpriseJobManager.Service.Web
{
    /// <summary>
    /// The operations of IWidgetsResource: the dashboard widgets (WidgetService).
    /// </summary>
    public partial class SjmResources
    {
        public WidgetsAlertStatus GetAlertsCount()
        {
            return ServiceFacade.Instance.WidgetService.GetAlertsCount();
        }

        /// <summary>
        /// limit stays text and goes to WidgetService unparsed, so this layer sets no default and
        /// rejects no value. GetInstanceAlertCount does the same.
        /// </summary>
        public IList<WidgetsFailedJobs> GetFailedJobs(string limit)
        {
            return ServiceFacade.Instance.WidgetService.GetFailedJobs(limit);
        }

        public WidgetsInstanceStatus GetInstanceStatus()
        {
            return ServiceFacade.Instance.WidgetService.GetInstanceStatus();
        }

        public IList<WidgetsTopInstanceByAlertCount> GetInstanceAlertCount(string limit)
        {
            return ServiceFacade.Instance.WidgetService.GetInstanceAlertCount(limit);
        }

        public IList<WidgetsScheduleOverview> GetScheduleOverview()
        {
            return ServiceFacade.Instance.WidgetService.GetScheduleOverview();
        }
    }
}
