using System.Collections.Generic;
using System.ComponentModel;
using System.ServiceModel;
using System.ServiceModel.Web;
using Melretro.SQLEnterpriseJobManager.Core.CommonLayer;
using Melretro.SQLEnterpriseJobManager.Core.Domain;
using Melretro.SQLEnterpriseJobManager.Core.Domain.Security;

namespace Melretro.SQLEnterpriseJobManager.Service.ServiceContracts.v1
{
    /// <summary>
    /// WCF service resource to manage users
    /// </summary>
    [ServiceContract]
    public interface IUsers
    {
        /// <summary>
        /// Add a subscription for a given tasks
        /// </summary>
        /// <param name="userid">user id</param>
        /// <param name="userSubscription">user subscription</param>
        /// <returns>the user subscription stored on the repository</returns>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "/users/{userid}/subscriptions", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        [Description("Creates a user subscription")]
        UserSubscription CreateUserSubscription(string userid, UserSubscription userSubscription);

        /// <summary>
        /// Adds and/or removes multiple task subscriptions
        /// </summary>
        /// <param name="userid">user id</param>
        /// <param name="userSubscriptions">list of subscriptions</param>
        /// <returns>the list of user subscription stored on the repository</returns>
        [OperationContract]
        [WebInvoke(Method = "PUT", UriTemplate = "/users/{userid}/subscriptions", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        [Description("Creates or remove a list of user subscription")]
        IList<UserSubscription> UpdateUserSubscriptions(string userid, IList<UserSubscription> userSubscriptions);

        /// <summary>
        /// Deletes the subscriptions for the given user
        /// </summary>
        /// <param name="userid">user id</param>
        /// <param name="subscriptionId">subscription id</param>
        [OperationContract]
        [WebInvoke(Method = "DELETE", UriTemplate = "/users/{userid}/subscriptions/{subscriptionId}", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        [Description("Deletes the subscription id")]
        void DeleteUserSubscription(string userid, string subscriptionId);

        /// <summary>
        /// get the list of available subscriptions for the user
        /// </summary>
        /// <param name="sortProperty">the sort property</param>
        /// <param name="offset">offset</param>
        /// <param name="limit">limit</param>
        /// <param name="filterBy">filter by</param>
        /// <returns></returns>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "/users/subscriptions?sort={sortProperty}&offset={offset}&limit={limit}", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        [Description("Gets the user subscriptions.")]
        PaginationWrapper<UserSubscription> GetUserSubscriptions(string sortProperty, string offset, string limit, IList<FilterProperty> filterBy);

        /// <summary>
        /// WebInvoke with GET behaves like WebGet. The applicationid path segment is passed in as a
        /// string.
        /// </summary>
        [OperationContract(AsyncPattern = false)]
        [WebInvoke(Method = "GET", UriTemplate = "/Applications/{applicationid}/Users",
            RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        [Description("Get a list of all users of an application")]
        ApplicationUsers GetApplicationUsers(string applicationid);

        /// <summary>
        /// "/Users/{userid}" and the "/users/..." templates above differ only in letter case. WCF
        /// template matching ignores case, so this path must stay distinct from them by its
        /// segments and verb.
        /// </summary>
        [OperationContract(AsyncPattern = false)]
        [WebInvoke(Method = "DELETE", UriTemplate = "/Users/{userid}",
            RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        [Description("Delete a user from the system")]
        void DeleteUser(string userid);

        /// <summary>
        /// Query values bind to parameters by name, not by position, so the parameter order may
        /// differ from the template. A query value the client leaves out arrives as null, which
        /// means each of isactive, email and newname can be absent independently. isactive arrives
        /// as a string, not a bool, so parsing it is left to the implementation.
        /// </summary>
        [OperationContract(AsyncPattern = false)]
        [WebInvoke(Method = "PUT", UriTemplate = "/Users/{userid}?isactive={isactive}&email={email}&newname={newname}",
            RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        [Description("Update the active flag for a user")]
        void UpdateUser(string userid, string newname, string isactive, string email);

        /// <summary>
        /// POST on the collection path. The CreateUser body is the only input, and the response
        /// carries the stored User.
        /// </summary>
        [OperationContract(AsyncPattern = false)]
        [WebInvoke(Method = "POST", UriTemplate = "/Users",
            RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        [Description("Add a user to the system")]
        User CreateUser(CreateUser user);
    }
}
