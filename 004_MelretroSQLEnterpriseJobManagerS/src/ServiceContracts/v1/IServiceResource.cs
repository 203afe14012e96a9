using System.ComponentModel;
using System.ServiceModel;
using System.ServiceModel.Web;
using Melretro.SQLEnterpriseJobManager.Core.Domain;

namespace Melretro.SQLEnterpriseJobManager.Service.ServiceContracts.v1
{
    /// <summary>
    /// WCF service resource to check the status of the service
    /// </summary>
    [ServiceContract]
    public interface IServiceResource
    {
        /// <summary>
        /// Returns the status of the service and indicates if it's ready to accept requests and how many managed instances are being monitored.
        /// </summary>
        /// <returns>ServiceStatusWrapper</returns>
        [OperationContract]
        [WebGet(UriTemplate = "/status", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        [Description("Get the status of this service")]
        ServiceStatusWrapper GetServiceStatus();
    }
}
