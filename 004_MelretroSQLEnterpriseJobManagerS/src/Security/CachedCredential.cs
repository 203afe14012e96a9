/*
 * Defines a minimal principal whose role list is set when it is built, and a holder that pairs a
 * principal with an expiry time. Nothing here checks or enforces that expiry.
 */
using System;
using System.Linq;
using System.Security.Principal;

namespace Melretro.SQLEnterpriseJobManager.Service.Security
{
    internal class SimplePrincipal : IPrincipal
    {
        private IIdentity _identity;

        internal string[] Roles { get; set; }

        internal SimplePrincipal(IIdentity identity, string[] groups)
        {
            _identity = identity;
            Roles = groups;
        }

        public IIdentity Identity => _identity;

        /// <summary>
        /// A null or empty Roles gives false for any role. Otherwise the match ignores case under
        /// invariant-culture rules, so "Admin" matches "admin".
        /// </summary>
        public bool IsInRole(string role)
        {
            if (Roles == null || Roles.Length <= 0)
                return false;
            return Roles.Contains(role, StringComparer.InvariantCultureIgnoreCase);
        }
    }

    internal class CachedCredential
    {
        public IPrincipal Principal { get; set; }

        public DateTime Expires { get; set; }
    }
}
