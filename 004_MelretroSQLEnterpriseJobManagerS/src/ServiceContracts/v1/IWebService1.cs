using System.ComponentModel;
using System.ServiceModel;
using System.ServiceModel.Web;
using Melretro.SQLEnterpriseJobManager.Core.CommonLayer;
using Melretro.SQLEnterpriseJobManager.Core.Domain;
using Melretro.SQLEnterpriseJobManager.Service.DataContracts.v1;

namespace Melretro.SQLEnterpriseJobManager.Service.ServiceContracts.v1
{
    /// <summary>
    /// WCF service interface v1.0 definition using webHttp binding
    /// </summary>
    [ServiceContract]
    public interface IWebService1
        : IJobsResource
        , IAlertsResource
        , ICollectorResource
        , IInstancesResource
        , IJobChainResource
        , IJobTrendResource
        , ILicenseResource
        , INotifications
        , IServiceResource
        , ITasksResource
        , IUsers
        , IProduct
        , IRoles
        , IWidgetsResource
        , IFilteredViewResource
        , IJobPerformanceResource
        , IJobOverlapResource
        , ILogResource
    {
        /// <summary>
        /// Returns the version of the service
        /// </summary>
        /// <returns></returns>
        [WebInvoke(UriTemplate = "GetVersion", Method = "GET", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        [Description("Get the current SQL Enterprise Job Manager version")]
        string GetVersion();

        /// <summary>
        /// Gets the core services base url
        /// </summary>
        /// <returns></returns>
        [OperationContract]
        [WebInvoke(UriTemplate = "GetCoreServicesBaseUrl", Method = "GET", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        [Description("Get the url currently being used by SQL Enterprise Job Manager for the Melretro core service")]
        string GetCoreServicesBaseUrl();

        /// <summary>
        /// Sets the core services base url
        /// </summary>
        /// <param name="url"></param>
        /// <returns></returns>
        [OperationContract]
        [WebInvoke(Method = "PUT", UriTemplate = "SetCoreServicesBaseUrl?url={url}", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        [Description("Update the url SQL Enterprise Job Manager will use for the Melretro core service")]
        void SetCoreServicesBaseUrl(string url);

        /// <summary>
        /// Send a test email
        /// </summary>
        /// <param name="EmailConfiguration"></param>
        [WebInvoke(UriTemplate = "SendTestEmail", Method = "PUT", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        [Description("Sends a test email to test the email configuration")]
        void SendTestEmail(EmailConfiguration EmailConfiguration);

        /// <summary>
        /// 
        /// 
        /// Receives notification about a change on a shared resource 
        /// for example, cluster removed, alert configuration updated.
        /// 
        /// Use the id to run a search on the resources.
        /// 
        /// </summary>
        /// <param name="notification">The new notification</param>
        [WebInvoke(UriTemplate = "NotifyChange", Method = "PUT", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        [Description("Notification that a common resource has changed")]
        void ReceiveChangeNotification(ChangeNotification notification);

        /// <summary>
        /// Gets product configuration
        /// </summary>
        /// <returns></returns>
        
        [WebInvoke(UriTemplate = "GetProductConfiguration", Method = "GET", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        [Description("Get product configuration")]
        string GetProductConfiguration();

        /// <summary>
        /// Sets product configuration
        /// </summary>   
        [WebInvoke(UriTemplate = "SetProductConfiguration", Method = "PUT", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        [Description("Set product configuration")]
        void SetProductConfiguration();

            /// <summary>
        /// Update/Adds a user preference
        /// </summary>
        /// <param name="userPreference"></param>
        [WebInvoke(Method = "PUT", UriTemplate = "UserPreferenceUpdate",
            RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        [Description("Update user preference")]
        [OperationContract(AsyncPattern = false)]
        void UpdatePreference(UserPreference userPreference);

        /// <summary>
        /// Gets a user preference for a given key
        /// </summary>
        /// <param name="userPreference"></param>
        /// <returns></returns>
        [OperationContract(AsyncPattern = false)]
        [WebInvoke(Method = "POST", UriTemplate = "UserPreferences",
            RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        [Description("Get user preference list")]
        System.Collections.Generic.List<KeyValue> GetUserPreferences(UserPreference userPreference);
    }
}
