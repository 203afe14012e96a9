using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security.Principal;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Text;
using Melretro.SQLEnterpriseJobManager.Common;
using Melretro.SQLEnterpriseJobManager.Core.CommonLayer;
using Melretro.SQLEnterpriseJobManager.Core.Domain.Security;
using Melretro.SQLEnterpriseJobManager.Core.Facade;
using Melretro.SQLEnterpriseJobManager.Core.Services;
using TracerX;
using User = Melretro.SQLEnterpriseJobManager.Core.Domain.Security.User;

namespace Melretro.SQLEnterpriseJobManager.Service.Security
{
    /// <summary>
    /// Runs for every request before CustomAuthorizationPolicy: sets the message property
    /// "IsNoAuthenticationNeeded" and, for a caller it authenticates from the Authorization header,
    /// "Principal" (a UserPrincipal). It refuses nothing itself; the policy refuses a request that
    /// needs authentication and carries no principal.
    /// Credentials taken: "Basic" with the service admin account (what MelretroCoreServices sends),
    /// and "Bearer {claims}.{signature}", the Base64 claims of an AuthenticatedUser and their
    /// HMAC signature made with TokenSigningKey (Base64).
    /// </summary>
    public class CustomAuthorizationManager : ServiceAuthorizationManager
    {
        private static Logger _logX = Logger.GetLogger(typeof(CustomAuthorizationManager));

        /// <summary>
        /// How long validated Basic credentials are kept; a token is kept until its claims expire.
        /// </summary>
        private static readonly TimeSpan BasicCredentialLifetime = TimeSpan.FromMinutes(10);

        /// <summary>
        /// Operations whose callers send no credentials by design (DataSyncHelper.CallNotifyChange).
        /// </summary>
        private static readonly string[] NoAuthenticationOperations = { "NotifyChange" };

        /// <summary>
        /// Validated callers by their Authorization header.
        /// </summary>
        private static readonly Dictionary<string, CachedCredential> _credentials = new Dictionary<string, CachedCredential>();

        /// <summary>
        /// Sets the message properties the policy reads, then lets the policies decide.
        /// </summary>
        protected override bool CheckAccessCore(OperationContext operationContext)
        {
            MessageProperties properties = operationContext.IncomingMessageProperties;
            bool noAuthenticationNeeded = !ConfigurationFacade.Instance.IsSecurityEnabled || IsNoAuthenticationOperation(operationContext);
            properties["IsNoAuthenticationNeeded"] = noAuthenticationNeeded;

            if (!noAuthenticationNeeded)
            {
                object request;
                properties.TryGetValue(HttpRequestMessageProperty.Name, out request);
                UserPrincipal principal = Authenticate((request as HttpRequestMessageProperty)?.Headers[HttpRequestHeader.Authorization]);
                if (principal != null)
                    properties["Principal"] = principal;
            }

            return true;
        }

        private static bool IsNoAuthenticationOperation(OperationContext operationContext)
        {
            Uri to = operationContext.IncomingMessageHeaders.To;
            return to != null && NoAuthenticationOperations.Contains(to.Segments.Last().TrimEnd('/'), StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The principal of the caller that sent this Authorization header, or null.
        /// </summary>
        private static UserPrincipal Authenticate(string authorization)
        {
            if (string.IsNullOrWhiteSpace(authorization))
                return null;

            lock (_credentials)
            {
                CachedCredential cached;
                if (_credentials.TryGetValue(authorization, out cached))
                {
                    if (cached.Expires > DateTime.UtcNow)
                        return (UserPrincipal)cached.Principal;
                    _credentials.Remove(authorization);
                }
            }

            CachedCredential credential = null;
            try
            {
                string[] schemeValue = authorization.Trim().Split(new[] { ' ' }, 2);
                if (schemeValue.Length == 2 && schemeValue[0].Equals("Basic", StringComparison.OrdinalIgnoreCase))
                    credential = AuthenticateServiceAdmin(schemeValue[1].Trim());
                else if (schemeValue.Length == 2 && schemeValue[0].Equals("Bearer", StringComparison.OrdinalIgnoreCase))
                    credential = AuthenticateToken(schemeValue[1].Trim());
            }
            catch (Exception ex)
            {
                ExceptionLogger.Log(_logX, "The credentials of a request could not be read", ex);
            }

            if (credential == null)
            {
                _logX.Warn("A request's credentials are not valid.");
                return null;
            }

            if (credential.Expires > DateTime.UtcNow)
            {
                lock (_credentials)
                    _credentials[authorization] = credential;
            }
            return (UserPrincipal)credential.Principal;
        }

        /// <summary>
        /// Basic credentials: only the configured service admin account.
        /// </summary>
        private static CachedCredential AuthenticateServiceAdmin(string value)
        {
            string[] userPassword = Encoding.UTF8.GetString(Convert.FromBase64String(value)).Split(new[] { ':' }, 2);
            if (userPassword.Length != 2 ||
                !string.Equals(userPassword[0], ConfigurationFacade.Instance.ServiceAdminUser, StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(userPassword[1], ConfigurationFacade.Instance.ServiceAdminPassword, StringComparison.Ordinal))
                return null;

            return CreateCredential(new User { Name = ConfigurationFacade.Instance.ServiceAdminUser }, "Basic", DateTime.UtcNow + BasicCredentialLifetime);
        }

        /// <summary>
        /// A claims token: its claims must name a user and carry a valid signature.
        /// </summary>
        private static CachedCredential AuthenticateToken(string value)
        {
            string signingKey = ConfigurationFacade.Instance.TokenSigningKey;
            string[] claimsSignature = value.Split('.');
            if (string.IsNullOrEmpty(signingKey) || claimsSignature.Length != 2)
                return null;

            UserApplications claims = AuthenticatedUser.GetDeserializedClaims(claimsSignature[0]);
            AuthenticatedUser authenticated = new AuthenticatedUser(claims, claimsSignature[1]);
            if (authenticated.User == null || !authenticated.IsSignatureValid(Convert.FromBase64String(signingKey)))
                return null;

            return CreateCredential(authenticated.User, "Bearer", claims.ValidTo);
        }

        /// <summary>
        /// The principal of an authenticated user, with the User and role names the repository
        /// holds for that name. When the repository can't be read the user keeps only what the
        /// credentials say, has no roles, and is not kept (Expires now).
        /// </summary>
        private static CachedCredential CreateCredential(User user, string authenticationType, DateTime expires)
        {
            User known = null;
            string[] roles = new string[0];
            try
            {
                UserService userService = ServiceFacade.Instance.UserService;
                known = userService.GetUser(user.Name);
                if (known != null)
                {
                    List<ApplicationRole> userRoles = userService.GetUserRoles(known.Id).OfType<ApplicationRole>().ToList();
                    roles = userService.GetApplicationRoles(ConfigurationFacade.Instance.ApplicationId).OfType<ApplicationRole>()
                        .Where(role => userRoles.Any(userRole => userRole.ApplicationId == role.ApplicationId && userRole.RoleId == role.RoleId))
                        .Select(role => role.Name)
                        .ToArray();
                }
            }
            catch (Exception ex)
            {
                ExceptionLogger.Log(_logX, "Could not read the user " + user.Name + " and its roles", ex);
                expires = DateTime.UtcNow;
            }

            IPrincipal principal = new SimplePrincipal(new GenericIdentity(user.Name, authenticationType), roles);
            return new CachedCredential { Principal = new UserPrincipal(known ?? user, principal, roles), Expires = expires };
        }
    }
}
