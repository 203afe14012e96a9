/*
 * Declares the queries behind dashboard widgets: alert counts, failed jobs, instance status,
 * instances ranked by alert count, and a schedule overview.
 */
using System.Collections.Generic;
using Melretro.SQLEnterpriseJobManager.Core.Domain;

namespace Melretro.SQLEnterpriseJobManager.Core.DAO
{
    public interface IWidgetDAO
    {
        WidgetsAlertStatus GetAlertsCount();

        IList<WidgetsFailedJobs> GetFailedJobs(int limit);

        WidgetsInstanceStatus GetInstanceStatus();

        IList<WidgetsTopInstanceByAlertCount> GetInstanceAlertCount(int lmt);

        IList<WidgetsScheduleOverview> GetScheduleOverview();
    }
}
