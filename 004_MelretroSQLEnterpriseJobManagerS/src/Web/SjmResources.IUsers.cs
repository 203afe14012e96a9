using System;
using System.Collections.Generic;
using Melretro.SQLEnterpriseJobManager.Core.CommonLayer;
using Melretro.SQLEnterpriseJobManager.Core.Domain.Security;
using Melretro.SQLEnterpriseJobManager.Core.Domain;

namespace Melretro.SQLEnterpriseJobManager.Service.Web
{
    /// <summary>
    /// The operations of IUsers not implemented yet.
    /// </summary>
    public partial class SjmResources
    {
        public UserSubscription CreateUserSubscription(string userid, UserSubscription userSubscription) { throw new NotImplementedException(); }
        public IList<UserSubscription> UpdateUserSubscriptions(string userid, IList<UserSubscription> userSubscriptions) { throw new NotImplementedException(); }
        public void DeleteUserSubscription(string userid, string subscriptionId) { throw new NotImplementedException(); }
        public PaginationWrapper<UserSubscription> GetUserSubscriptions(string sortProperty, string offset, string limit, IList<FilterProperty> filterBy) { throw new NotImplementedException(); }
        public ApplicationUsers GetApplicationUsers(string applicationid) { throw new NotImplementedException(); }
        public void DeleteUser(string userid) { throw new NotImplementedException(); }
        public void UpdateUser(string userid, string newname, string isactive, string email) { throw new NotImplementedException(); }
        public User CreateUser(CreateUser user) { throw new NotImplementedException(); }
    }
}
