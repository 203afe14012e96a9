/*
 * Principal that wraps another IPrincipal together with a domain user and an extra role list. Its
 * identity is always the wrapped principal's identity.
 */
using System;
using System.Linq;
using System.Security.Principal;
using Melretro.SQLEnterpriseJobManager.Core.Domain.Security;


namespace Melretro.SQLEnterpriseJobManager.Service.Security
{
    public class UserPrincipal : IPrincipal
    {
        private readonly User user;
        private readonly IPrincipal principal;
        private readonly string[] roles;

        public UserPrincipal(User user, IPrincipal principal, string[] roles)
        {
            this.user = user;
            this.principal = principal;
            this.roles = roles;
        }

        public User User => user;

        public IPrincipal WrappedPrincipal => principal;

        public IIdentity Identity => principal.Identity;

        /// <summary>
        /// With no user, every check fails. A role found in the extra list passes, compared
        /// ignoring case under the current culture. Otherwise the wrapped principal decides, so
        /// roles from both sources count.
        /// </summary>
        public bool IsInRole(string role)
        {
            if (user == null)
                return false;
            if (roles != null && roles.Length > 0)
            {
                var currentRole = roles.FirstOrDefault(r => r.Equals(role, StringComparison.CurrentCultureIgnoreCase));
                if (!string.IsNullOrEmpty(currentRole))
                    return true;
            }
            return principal.IsInRole(role);
        }
    }
}
