/*
 * Claim set that keeps the UserPrincipal it was built for next to its claims. Code holding only
 * the claim set, such as the output of the authorization policy, can still reach the user.
 */
using System.Collections.Generic;
using System.IdentityModel.Claims;

namespace Melretro.SQLEnterpriseJobManager.Service.Security
{
    public class UserClaimSet : DefaultClaimSet
    {
        private readonly UserPrincipal principal;

        public UserClaimSet(UserPrincipal principal, ClaimSet issuer, List<Claim> claims) : base(issuer, claims)
        {
            this.principal = principal;
        }

        public UserPrincipal Principal => principal;
    }
}
