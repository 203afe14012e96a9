using System.Collections.Generic;
using System.ComponentModel;
using System.ServiceModel;
using System.ServiceModel.Web;
using Melretro.SQLEnterpriseJobManager.Core.Domain;

namespace Melretro.SQLEnterpriseJobManager.Service.ServiceContracts.v1
{
    /// <summary>
    /// WCF ServiceContract for all notifications REST methods
    /// </summary>
    [ServiceContract]
    public interface INotifications
    {
        /// <summary>
        /// gets the email notification configuration
        /// </summary>
        [OperationContract]
        [Description("Get notification configuration")]
        [WebInvoke(Method = "GET", UriTemplate = "/notifications/configuration",
            RequestFormat = WebMessageFormat.Json,
            ResponseFormat = WebMessageFormat.Json)]
        EmailNotificationConfiguration GetEmailNotificationConfiguration();

        /// <summary>
        /// sets the notification configuration
        /// </summary>
        /// <param name="configuration">current configuration</param>
        [WebInvoke(Method = "PUT", UriTemplate = "/notifications/configuration",
            RequestFormat = WebMessageFormat.Json,
            ResponseFormat = WebMessageFormat.Json)]
        [Description(("Set the email configuration"))]
        [OperationContract]
        void SetEmailNotificationConfiguration(EmailNotificationConfiguration configuration);


        /// <summary>
        /// performs a test of the email configuration specified in the body
        /// this functionality sends and email notification
        /// </summary>
        /// <param name="configuration">configuration to be tested</param>
        [WebInvoke(Method = "PUT", UriTemplate = "/notifications/configuration/test",
            RequestFormat = WebMessageFormat.Json,
            ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        [Description("Test the email configuration")]
        void TestEmailNotificationConfiguration(EmailNotificationConfiguration configuration);

        /// <summary>
        /// Set product configuration
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "PUT", UriTemplate = "/notifications/setconfigurationforproduct?keyConfig={keyConfig}&valueConfig={valueConfig}",
            RequestFormat = WebMessageFormat.Json,
            ResponseFormat = WebMessageFormat.Json)]
        [Description("Set product configuration")]
        void SetConfigurationForProduct(string keyConfig, string valueConfig);


        /// <summary>
        /// Get product configuration
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "GET", UriTemplate = "/notifications/getconfigurationforproduct?keyConfig={keyConfig}",
            RequestFormat = WebMessageFormat.Json,
            ResponseFormat = WebMessageFormat.Json)]
        [Description("Get the email configuration")]
        IList<string> GetConfigurationForProduct(string keyConfig);
    }
}
