/*
 * WCF authorization policy that attaches the caller's principal and a name claim to the evaluation
 * context. Evaluate does nothing more when the incoming message carries an
 * IsNoAuthenticationNeeded flag. Otherwise it takes the UserPrincipal stored under the "Principal"
 * message property, publishes it and its identity as context properties, and adds a UserClaimSet.
 * A per-evaluation state object makes later calls for the same context return at once without
 * adding claims twice. A missing principal ends the request with HTTP 403.
 */
using System;
using System.Collections.Generic;
using System.IdentityModel.Claims;
using System.IdentityModel.Policy;
using System.Net;
using System.ServiceModel;
using System.ServiceModel.Web;

namespace Melretro.SQLEnterpriseJobManager.Service.Security
{
    public class CustomAuthorizationPolicy : IAuthorizationPolicy
    {
        public const string CLAIMTYPE_GROUP = "http://schemas.xmlsoap.org/claims/Group";
        public const string CLAIMTYPE_ROLE = "http://schemas.microsoft.com/ws/2008/06/identity/claims/role";

        private readonly string id;

        public CustomAuthorizationPolicy()
        {
            id = Guid.NewGuid().ToString();
        }

        private class CustomAuthState
        {
            public bool ClaimsAdded { get; set; }
        }

        /// <summary>
        /// Returns null instead of throwing when there is no operation context, no "Principal"
        /// property, or a stored value that is not a UserPrincipal, because every exception is
        /// swallowed.
        /// </summary>
        public static UserPrincipal GetCurrentUser()
        {
            try
            {
                object current;
                if (OperationContext.Current.IncomingMessageProperties.TryGetValue("Principal", out current))
                    return current as UserPrincipal;
            }
            catch (Exception) 
            {
            }
            return null;
        }

        public bool Evaluate(EvaluationContext evaluationContext, ref object state)
        {
            // Bypassing authorization
            object value;
            // The flag is parsed from its string form, so a stored true, or "True" as text, skips
            // every later step.
            OperationContext.Current.IncomingMessageProperties.TryGetValue("IsNoAuthenticationNeeded", out value);
            bool noAuthenticationNeeded = Convert.ToBoolean(value.ToString());
            if (noAuthenticationNeeded)
                return true;

            CustomAuthState customState = null;
            // WCF hands this state back on later calls for the same context. Creating it on the
            // first call is what lets the ClaimsAdded check short-circuit repeat calls.
            if (state == null)
            {
                state = new CustomAuthState();
            }

            customState = (CustomAuthState)state;
            if (customState.ClaimsAdded)
                return true;

            // UserNotAuthorized always throws, so the property writes below never run with a null
            // principal.
            UserPrincipal principal = GetCurrentUser();
            if (principal == null)
                UserNotAuthorized();

            evaluationContext.Properties["Principal"] = principal;
            evaluationContext.Properties["Identities"] = new List<System.Security.Principal.IIdentity> { principal.Identity };

            List<Claim> roleClaims = GetRoleClaims(principal);

            customState.ClaimsAdded = true;
            if (roleClaims != null && roleClaims.Count > 0)
                evaluationContext.AddClaimSet(this, new UserClaimSet(principal, Issuer, roleClaims));

            return true;
        }

        private static void UserNotAuthorized()
        {
            WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.Forbidden;
            WebOperationContext.Current.OutgoingResponse.StatusDescription = "User is not authorized to logon.";
            throw new WebFaultException(HttpStatusCode.Forbidden);
        }

        /// <summary>
        /// Yields exactly one NameIdentifier claim, holding the identity name with identity rights.
        /// </summary>
        private List<Claim> GetRoleClaims(UserPrincipal principal)
        {
            string userName = principal.Identity.Name;
            List<Claim> roleClaims = new List<Claim>();

            roleClaims.Add(new Claim(ClaimTypes.NameIdentifier, userName, Rights.Identity));

            return roleClaims;
        }

        public ClaimSet Issuer => ClaimSet.System;

        public string Id => id;
    }
}
