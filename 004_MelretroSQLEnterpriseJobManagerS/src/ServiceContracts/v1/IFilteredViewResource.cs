/*
 * Declares the WCF REST contract for saved filter sets. Each set is identified by a filter name
 * together with a supportedFor value, and both are passed as query variables. Callers list the
 * names for one supportedFor value, save or replace a set of FilterProperty entries under a name,
 * read those entries back, and delete a set.
 */
namespace Melretro.SQLEnterpriseJobManager.Service.ServiceContracts.v1
{
    using System.Collections.Generic;
    using System.ServiceModel.Web;
    using System.ServiceModel;
    using System.ComponentModel;
    using Melretro.SQLEnterpriseJobManager.Core.Domain;
    
    [ServiceContract]
    public interface IFilteredViewResource
    {
        
        /// <summary>
        /// Takes only supportedFor and returns the saved filter names as strings.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "/savefilters/filters?supportedfor={supportedFor}",
                          ResponseFormat = WebMessageFormat.Json,
                          RequestFormat = WebMessageFormat.Json)]
        [Description("Get dropdown filter names by page name")]
        IList<string> GetFilterNames(string supportedFor);

        /// <summary>
        /// A single PUT covers both adding and updating under one filterName and supportedFor pair.
        /// filterBy comes from the JSON body, and nothing is returned.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "PUT", UriTemplate = "/savefilters/filters?filtername={filterName}&supportedfor={supportedFor}",
                          ResponseFormat = WebMessageFormat.Json,
                          RequestFormat = WebMessageFormat.Json)]
        [Description("Get dropdown filter names by page name")]
        void AddUpdateFilterDetails(string filterName, string supportedFor, IList<FilterProperty> filterBy);

        /// <summary>
        /// Uses the same name and supportedFor pair as the save operation to return the stored
        /// FilterProperty entries.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "/savefilters/filterdetails?filtername={filterName}&supportedfor={supportedFor}",
                          ResponseFormat = WebMessageFormat.Json,
                          RequestFormat = WebMessageFormat.Json)]
        [Description("Get all the filter details by page name and filter name")]
        IList<FilterProperty> GetAllFilterDetails(string filterName, string supportedFor);

        /// <summary>
        /// Deletion uses its own deletefilter path, not the filters URI used for saving, and is
        /// also keyed by both query variables.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "DELETE", UriTemplate = "/savefilters/deletefilter?filtername={filterName}&supportedfor={supportedFor}",
                         ResponseFormat = WebMessageFormat.Json,
                         RequestFormat = WebMessageFormat.Json)]
        [Description("Delete filter by names and page name")]
        void DeleteFilter(string filterName, string supportedFor);
    }
}
