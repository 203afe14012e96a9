/*
 * Forwards user and subscription requests to UserService and EmailSuscriptionService, turning path
 * ids into ints with ToId, so an id that is not a number or is out of range is answered 400 first.
 * DeleteUser and UpdateUser call DataSyncHelper only after UserService has made the change.
 */
using System;
using System.Collections.Generic;
using System.Net;
using Melretro.SQLEnterpriseJobManager.Core.CommonLayer;
using Melretro.SQLEnterpriseJobManager.Core.Domain.Security;
using Melretro.SQLEnterpriseJobManager.Core.Domain;
using Melretro.SQLEnterpriseJobManager.Core.Facade;

namespace Melretro.SQLEnterpriseJobManager.Service.Web
{
    /// <summary>
    /// The operations of IUsers: the users (UserService) and their alert subscriptions
    /// (EmailSuscriptionService). A changed or deleted user is announced to the other applications
    /// (DataSyncHelper).
    /// </summary>
    public partial class SjmResources
    {
        /// <summary>
        /// The subscription is stored for the user in the path.
        /// </summary>
        public UserSubscription CreateUserSubscription(string userid, UserSubscription userSubscription)
        {
            // The id from the path overwrites any UserId in the body, so the subscription is
            // stored under the path's user.
            userSubscription.UserId = ToId(userid, "user id");
            return ServiceFacade.Instance.EmailSuscriptionService.CreateUserSubscription(userSubscription);
        }

        public IList<UserSubscription> UpdateUserSubscriptions(string userid, IList<UserSubscription> userSubscriptions)
        {
            return ServiceFacade.Instance.EmailSuscriptionService.UpdateUserSubscriptions(ToId(userid, "user id").ToString(), userSubscriptions);
        }

        /// <summary>
        /// The subscription is found by its id alone.
        /// </summary>
        public void DeleteUserSubscription(string userid, string subscriptionId)
        {
            ToId(userid, "user id");
            ServiceFacade.Instance.EmailSuscriptionService.DeleteUserSubscription(ToId(subscriptionId, "subscription id").ToString());
        }

        public PaginationWrapper<UserSubscription> GetUserSubscriptions(string sortProperty, string offset, string limit, IList<FilterProperty> filterBy)
        {
            // The contract gives sortProperty first, but the call passes offset, limit, then
            // sortProperty.
            return ServiceFacade.Instance.EmailSuscriptionService.GetUserSubscriptions(offset, limit, sortProperty, filterBy);
        }

        public ApplicationUsers GetApplicationUsers(string applicationid)
        {
            return ServiceFacade.Instance.UserService.GetApplicationUsers(ToId(applicationid, "application id"));
        }

        public void DeleteUser(string userid)
        {
            int id = ToId(userid, "user id");
            ServiceFacade.Instance.UserService.DeleteUser(id);
            // Runs only after DeleteUser returns, so a throwing delete sends no notice.
            DataSyncHelper.NotifyUserDeletedA(id);
        }

        /// <summary>
        /// A value left out of the query keeps the user's current one.
        /// </summary>
        public void UpdateUser(string userid, string newname, string isactive, string email)
        {
            int id = ToId(userid, "user id");
            bool enabled = false;
            // bool.TryParse ignores case and surrounding spaces, so "True" gives true, while "yes"
            // is answered 400. A null isactive skips parsing.
            if (isactive != null && !bool.TryParse(isactive, out enabled))
                throw new ResourceException(string.Format("The isactive value '{0}' is neither true nor false.", isactive), HttpStatusCode.BadRequest);
            // The current user is read first so that each null argument keeps its stored value. A
            // missing user is answered 404 and nothing changes.
            User user = ServiceFacade.Instance.UserService.GetUser(id);
            if (user == null)
                throw new ResourceException(string.Format("The user {0} does not exist.", id), HttpStatusCode.NotFound);

            // For example, with only email given, the name and IsActive are copied from the stored
            // user. An empty string is not null, so it does replace the stored value.
            ServiceFacade.Instance.UserService.UpdateUser(id, newname ?? user.Name, isactive == null ? user.IsActive : enabled, email ?? user.EmailAddress);
            // The user is read again so the notice carries what UserService stored, not the
            // arguments.
            DataSyncHelper.NotifyUserChangedA(id, ServiceFacade.Instance.UserService.GetUser(id));
        }

        public User CreateUser(CreateUser user)
        {
            return ServiceFacade.Instance.UserService.CreateUser(user);
        }
    }
}
