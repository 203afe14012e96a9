/*
 * Declares the WCF REST contract for the collector. It has a POST that takes a JSON list of
 * CollectorRequest items and returns a list of requests, and a GET that returns a
 * CollectedVersion.
 */
namespace Melretro.SQLEnterpriseJobManager.Service.ServiceContracts.v1
{
    using System.Collections.Generic;
    using System.ServiceModel;
    using System.ServiceModel.Web;
    using System.ComponentModel;
    using Melretro.SQLEnterpriseJobManager.Core.Domain;

    [ServiceContract]
    public interface ICollectorResource
    {
        /// <summary>
        /// The entire request list is the JSON body. The template ends with a slash, unlike the
        /// version route.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "/collector/requests/",
                    ResponseFormat = WebMessageFormat.Json,
                    RequestFormat = WebMessageFormat.Json)]
        [Description("Creates a collector request and return the status of those requests")]
        IList<CollectorRequest> AddCollectorRequest(IList<CollectorRequest> requests);

        /// <summary>
        /// Takes no input and returns a single CollectedVersion as JSON.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "/collector/version",
                    ResponseFormat = WebMessageFormat.Json,
                    RequestFormat = WebMessageFormat.Json)]
        [Description("Gets the collector request status")]
        CollectedVersion GetCollectedVersion();
    }
}
