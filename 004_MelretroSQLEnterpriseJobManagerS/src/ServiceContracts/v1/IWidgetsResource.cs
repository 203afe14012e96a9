using System.Collections.Generic;
using System.ComponentModel;
using System.ServiceModel;
using System.ServiceModel.Web;
using Melretro.SQLEnterpriseJobManager.Core.Domain;

namespace Melretro.SQLEnterpriseJobManager.Service.ServiceContracts.v1
{
    /// <summary>
    /// API contract for the widget's resource
    /// </summary>
    [ServiceContract]
    public interface IWidgetsResource
    {
        /// <summary>
        /// Gets all instance alerts count
        /// </summary>
        /// <returns></returns>
        [Description("Get all alerts by severity type")]
        [OperationContract]
        [WebInvoke(Method = "GET", UriTemplate = "/widgets/totalAlerts",  RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        WidgetsAlertStatus GetAlertsCount();

        /// <summary>
        /// Gets failed jobs with a count limit
        /// </summary>
        /// <param name="limit">Count limit</param>
        /// <returns></returns>
        [OperationContract]
        [WebInvoke(Method = "GET", UriTemplate = "/widgets/failedJobs?limit={limit}", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        [Description("Get all failed jobs")]
        IList<WidgetsFailedJobs> GetFailedJobs(string limit);

        /// <summary>
        /// Gets all instance statuses
        /// </summary>
        /// <returns></returns>
        [OperationContract]
        [WebInvoke(Method = "GET", UriTemplate = "/widgets/totalInstances", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        [Description("Get the statuses of the Instances available")]
        WidgetsInstanceStatus GetInstanceStatus();

        /// <summary>
        /// Gets top instance with greatest alert count
        /// </summary>
        /// <param name="limit"></param>
        /// <returns></returns>
        [OperationContract]
        [WebInvoke(Method = "GET", UriTemplate = "/widgets/topInstanceByAlertCount?limit={limit}", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        [Description("Get top instances by alerts count")]
        IList<WidgetsTopInstanceByAlertCount> GetInstanceAlertCount(string limit);

        /// <summary>
        /// Maps HTTP GET on /widgets/scheduleOverview to the list of every schedule's overview. It
        /// takes no query parameters, so nothing here limits the size of the list. Unlike the
        /// failed-jobs and top-instance operations, there is no limit to parse. RequestFormat has
        /// no effect because a GET carries no body. Changing the UriTemplate changes the public URL
        /// that widgets call.
        /// </summary>
        [Description("Get the overview of all schedules")]
        [OperationContract]
        [WebInvoke(Method = "GET", UriTemplate = "/widgets/scheduleOverview", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        IList<WidgetsScheduleOverview> GetScheduleOverview();
    }
}
