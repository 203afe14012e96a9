/*
 * Declares the WCF REST contract for job chains. Each method maps an HTTP verb and a URI under
 * /jobChains to an operation, and both requests and responses are JSON. Arguments come from three
 * places: path segments, query-string values and the request body. Reads use GET and return
 * filters, a single chain, detail, status, a summary or a paginated wrapper. Changes use PUT or
 * POST, with a list of chains, a relation or an action object as the body. Identifiers arrive as
 * strings taken from the URI, so converting and checking them falls to the implementing class.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ServiceModel;
using System.ServiceModel.Web;
using Melretro.SQLEnterpriseJobManager.Core.Domain;
using System.Security.Principal;
using Melretro.SQLEnterpriseJobManager.Common.Exceptions;

namespace Melretro.SQLEnterpriseJobManager.Service.ServiceContracts.v1
{
    /// <summary>
    /// Every member is an OperationContract. WebGet members answer only GET, and WebInvoke members
    /// answer the verb set in Method, so two members can share one template if their verbs differ.
    /// </summary>
    [ServiceContract]
    public interface IJobChainResource
    {
        /// <summary>
        /// This method is exposed by WCF through its OperationContract attribute and its WebGet
        /// template.
        /// </summary>
        [OperationContract]
        [Description("Returns the available filters, and posible values for jobs.")]
        [WebGet( UriTemplate = "/jobChains/filters", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        IList<FilterProperty> GetJobChainFilters();

        /// <summary>
        /// The id is the text of the last path segment. WCF matches literal segments before
        /// variables, so GET /jobChains/summary and /jobChains/filters reach their own operations
        /// rather than arriving here with that word as the id.
        /// </summary>
        [OperationContract]
        [Description("Get job chain by id")]
        [WebInvoke(Method = "GET", UriTemplate = "/jobChains/{jobchainid}", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        JobChain GetJobChainById(string jobchainid);

        /// <summary>
        /// The whole JSON body is the list of chains. Unlike the other bulk PUTs, this one sends a
        /// list of chains back in the response.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "PUT", UriTemplate = "/jobChains/bulkRefresh", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        IList<JobChain> BulkRefresh(IList<JobChain> jobChainList);

        /// <summary>
        /// This bulk PUT and the ones below take the same list body and return void, so the
        /// response carries no per-chain result.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "PUT", UriTemplate = "/jobChains/bulkStart", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        void BulkStart(IList<JobChain> jobChainList);

        [OperationContract]
        [WebInvoke(Method = "PUT", UriTemplate = "/jobChains/bulkStop", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        void BulkStop(IList<JobChain> jobChainList);

        [OperationContract]
        [WebInvoke(Method = "PUT", UriTemplate = "/jobChains/bulkEnable", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        void BulkEnable(IList<JobChain> jobChainList);

        [OperationContract]
        [WebInvoke(Method = "PUT", UriTemplate = "/jobChains/bulkDisable", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        void BulkDisable(IList<JobChain> jobChainList);

        /// <summary>
        /// Removal is requested with PUT and the list in the body; no DELETE verb is mapped in this
        /// contract.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "PUT", UriTemplate = "/jobChains/bulkDelete", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        void BulkDelete(IList<JobChain> jobChainList);

        /// <summary>
        /// offset, limit and sort arrive as raw query text, and any value left out of the request
        /// binds as null. Parsing and range checks fall to the implementation.
        /// </summary>
        [Description("Returns managed job chians. Pages of 100 job chian by default.")]
        [OperationContract][WebGet(UriTemplate = "/jobChains/?offset={offset}&limit={limit}&sort={sortProperty}", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        PaginationWrapper<JobChain> GetJobChain(string offset, string limit, string sortProperty);

        /// <summary>
        /// This shares its URI template with the GET above and differs only by verb.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "/jobChains/?offset={offset}&limit={limit}&sort={sortProperty}", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        [Description("Returns managed job chains. Pages of 100 jobs by default. Can be filtered.")]
        PaginationWrapper<JobChain> GetFilteredJobChain(string offset, string limit, string sortProperty, IList<FilterProperty> filterBy);

        /// <summary>
        /// Binds the id the same way as GetJobChainById, but under the extra jobchaindetail
        /// segment, so it never competes with the one-segment templates.
        /// </summary>
        [OperationContract]
        [Description("Get job chain detail by id")]
        [WebInvoke(Method = "GET", UriTemplate = "/jobChains/jobchaindetail/{jobchainid}", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        JobChainDetail GetJobChainDetailById(string jobchainid);

        /// <summary>
        /// jobChainID comes from the path and the list of relations from the JSON body. The
        /// response is also a list of relations.
        /// </summary>
        [Description("Add job to existing job chain")]
        [WebInvoke(Method = "POST", UriTemplate = "/jobChains/addjobtochain/{jobChainID}", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        IList<JobChainRelation> AddJobToJobChain(string jobChainID, IList<JobChainRelation> jobRelationship);

        /// <summary>
        /// PUT on the same template as the POST above. Its body is a single UpdateJobChainRelation
        /// rather than a list.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "PUT", UriTemplate = "/jobChains/addjobtochain/{jobChainID}", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        IList<JobChainRelation> UpdateJobToJobChain(string jobChainID, UpdateJobChainRelation updateRelation);

        /// <summary>
        /// Takes no arguments; the GET reaches this operation because the literal summary segment
        /// wins over the {jobchainid} template.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "GET", UriTemplate = "/jobChains/summary", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        JobChainSummary GetJobChainSummary();

        /// <summary>
        /// The chain is named in the path and the action to apply is read from the JSON body;
        /// nothing is returned.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "PUT", UriTemplate = "/jobChains/ExecuteJobChain/{jobChainId}", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        void ExecuteJobChain(string jobChainId, JobChainAction jobchainAction);

        /// <summary>
        /// Every input comes from the JSON body; no id appears in the URI.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "PUT", UriTemplate = "/jobChains/bulkStartStop", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        void BulkStartStop(JobChainDetail_Action jobChainDetail_Action);

        /// <summary>
        /// A single-segment id under the literal jobchainstatus segment, answered by GET only.
        /// </summary>
        [OperationContract]
        [Description("Return the job chain status")]
        [WebGet(UriTemplate = "/jobChains/jobchainstatus/{jobChainId}", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        JobChainStatus GetJobChainStatus(string jobChainId);

        /// <summary>
        /// The id follows the literal text getJobChain= inside one path segment, so a request looks
        /// like /jobChains/getJobChain=42.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "/jobChains/getJobChain={jobChainId}", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        JobChain GetCompleteJobChain(string jobChainId);

        /// <summary>
        /// Unlike AddJobToJobChain, it takes one relation rather than a list and answers with a
        /// bool instead of the relations.
        /// </summary>
        [Description("Add job to existing job chain")]
        [WebInvoke(Method = "POST", UriTemplate = "/jobChains/addjobchaintochain/{jobChainId}", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        bool AddJobChainToJobChain(string jobChainId, JobChainRelation jobChainRelation);
    }
}
