using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceModel.Web;
using Melretro.SQLEnterpriseJobManager.Core.Domain;

namespace Melretro.SQLEnterpriseJobManager.Service.ServiceContracts.v1
{
    /// <summary>
    /// Log resource WCF contract
    /// </summary>
    [ServiceContract]
    public interface ILogResource
    {
        /// <summary>
        /// Gets access to the log history
        /// </summary>
        /// <returns>history records list</returns>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "/logs/history?offset={offset}&limit={limit}&sort={sortProperty}",
            RequestFormat = WebMessageFormat.Json,
            ResponseFormat = WebMessageFormat.Json)]
        PaginationWrapper<LogRecord> GetLogHistory(string offset, string limit, string sortProperty, IList<FilterProperty> filterBy);

        /// <summary>
        /// Gets Log's history filtering options
        /// </summary>
        /// <returns>filters list</returns>
        [WebInvoke(Method = "GET", UriTemplate = "/logs/history/filters",
            RequestFormat = WebMessageFormat.Json,
            ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        IList<FilterProperty> GetLogHistoryProperties();

        /// <summary>
        /// Gets access to the log captured configuration
        /// </summary>
        /// <returns>true if audit logs capture is enabled.</returns>
        [OperationContract]
        [WebInvoke(Method = "GET", UriTemplate = "/logs/history/config",
            RequestFormat = WebMessageFormat.Json,
            ResponseFormat = WebMessageFormat.Json)]
        bool GetAuditLogConfig();

        /// <summary>
        /// update log audit config
        /// </summary>
        /// <returns></returns>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "/logs/history/updateconfig?flag={flag}",
            RequestFormat = WebMessageFormat.Json,
            ResponseFormat = WebMessageFormat.Json)]
        void UpdateAuditLogConfig(string flag);

    }
}
