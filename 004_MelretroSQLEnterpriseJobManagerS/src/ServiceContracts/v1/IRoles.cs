/*
 * Declares the JSON-over-HTTP WCF operations for managing an application's roles and the roles
 * assigned to its users, all routed beneath /Applications/{applicationid}. Several operations
 * share one URI template and differ only by HTTP verb, so a route change must keep each verb
 * pairing intact.
 */
using System.ComponentModel;
using System.ServiceModel;
using System.ServiceModel.Web;
using Melretro.SQLEnterpriseJobManager.Core.CommonLayer;
using Melretro.SQLEnterpriseJobManager.Core.Domain.Security;

namespace Melretro.SQLEnterpriseJobManager.Service.ServiceContracts.v1
{
    /// <summary>
    /// Routing and serialization come entirely from these attributes. IWebService1 exposes these
    /// operations together with its other contracts.
    /// </summary>
    [ServiceContract]
    public interface IRoles
    {
        /// <summary>
        /// POST selects this operation on a path it shares with the removal below. The ids are
        /// strings because WCF binds UriTemplate path segments only to string parameters, while
        /// roles is read from the JSON body.
        /// </summary>
        [OperationContract(AsyncPattern = false)]
        [WebInvoke(Method = "POST", UriTemplate = "/Applications/{applicationid}/Users/{userid}/Roles",
            RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        [Description("Add a role to a user of an application")]
        ApplicationUser AddRoleToApplicationUser(string applicationid, string userid, Roles roles);
        /// <summary>
        /// This DELETE still reads a JSON Roles body, so clients must send a request body with the
        /// verb.
        /// </summary>
        [OperationContract(AsyncPattern = false)]
        [WebInvoke(Method = "DELETE", UriTemplate = "/Applications/{applicationid}/Users/{userid}/Roles",
            RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        [Description("Remove a role from a user of an application")]
        ApplicationUser RemoveRolesFromApplicationUser(string applicationid, string userid, Roles roles);
        /// <summary>
        /// GET and the POST below share this path and split reading the role list from creating a
        /// role.
        /// </summary>
        [OperationContract(AsyncPattern = false)]
        [WebInvoke(Method = "GET", UriTemplate = "/Applications/{applicationid}/Roles",
            RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        [Description("Get a list of all roles defined for an application")]
        Roles GetApplicationRoles(string applicationid);

        [OperationContract(AsyncPattern = false)]
        [WebInvoke(Method = "POST", UriTemplate = "/Applications/{applicationid}/Roles",
            RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        [Description("Create a new role for an application")]
        ApplicationRole CreateApplicationRole(string applicationid, CreateApplicationRole value);

        /// <summary>
        /// Together with DELETE and PUT below, one path per role id serves reads, deletes and
        /// updates, chosen by verb alone.
        /// </summary>
        [OperationContract(AsyncPattern = false)]
        [WebInvoke(Method = "GET", UriTemplate = "/Applications/{applicationid}/Roles/{roleid}",
            RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        [Description("Get a role for an application")]
        ApplicationRole GetApplicationRole(string applicationid, string roleid);

        [OperationContract(AsyncPattern = false)]
        [WebInvoke(Method = "DELETE", UriTemplate = "/Applications/{applicationid}/Roles/{roleid}",
            RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        [Description("Delete a role for an application")]
        void DeleteApplicationRole(string applicationid, string roleid);

        /// <summary>
        /// The target role comes from the path, and the changes come from the UpdateApplicationRole
        /// body.
        /// </summary>
        [OperationContract(AsyncPattern = false)]
        [WebInvoke(Method = "PUT", UriTemplate = "/Applications/{applicationid}/Roles/{roleid}",
            RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        [Description("Update a role for an application")]
        ApplicationRole UpdateApplicationRole(string applicationid, string roleid, UpdateApplicationRole value);
    }                                    
}
