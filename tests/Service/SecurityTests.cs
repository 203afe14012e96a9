using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Melretro.SQLEnterpriseJobManager.Common.Exceptions;
using Melretro.SQLEnterpriseJobManager.Common.Helpers;
using Melretro.SQLEnterpriseJobManager.Core.Domain.Security;
using Xunit;

namespace Melretro.SQLEnterpriseJobManager.Tests.Service
{
    /// <summary>
    /// The service process with EnabledSecurity, a TokenSigningKey and its own service admin
    /// password, on a free 127.0.0.1 port; the repository can't be reached.
    /// </summary>
    public sealed class SecuredServiceFixture : IDisposable
    {
        public const string AdminPassword = "s3cret-Pw";
        private readonly ServiceProcess _service;

        public SecuredServiceFixture()
        {
            SigningKey = new byte[32];
            using (var random = RandomNumberGenerator.Create())
                random.GetBytes(SigningKey);

            _service = new ServiceProcess(new Dictionary<string, string>
            {
                { "RepositoryHost", "np:127.0.0.1" }, { "EnabledSecurity", "True" }, { "TokenSigningKey", Convert.ToBase64String(SigningKey) },
                { "ServiceAdminPassword", EncryptionHelper.QuickEncrypt(AdminPassword) }
            });
            Assert.True(SpinWait.SpinUntil(() => HttpReply.Send("GET", BaseUrl + "status") != null, 60000), "The service did not answer.");
        }

        public string BaseUrl { get { return _service.BaseUrl; } }

        public byte[] SigningKey { get; private set; }

        public void Dispose()
        {
            _service.Dispose();
        }
    }

    /// <summary>
    /// Every request is authenticated and authorised before it is served. "Served" is told by the
    /// licence check's error (the check comes after the authorization and can't read the licence
    /// here); a refusal is 403. Without EnabledSecurity every caller is served (ServiceStartTests).
    /// </summary>
    public sealed class SecurityTests : IClassFixture<SecuredServiceFixture>
    {
        private readonly SecuredServiceFixture _service;

        public SecurityTests(SecuredServiceFixture service)
        {
            _service = service;
        }

        [Theory]
        [InlineData("none")]
        [InlineData("wrong password")]
        [InlineData("bad signature")]
        public void CallerWithoutValidCredentials_IsRefused(string credentials)
        {
            HttpReply reply = HttpReply.Send("GET", _service.BaseUrl + "status", Authorization(credentials));

            Assert.Equal(403, reply.StatusCode);
        }

        [Theory]
        [InlineData("GET", "status", "service admin")]
        [InlineData("GET", "status", "token")]
        [InlineData("PUT", "NotifyChange", "none")]
        public void AuthenticatedCaller_OrChangeNotification_IsServed(string method, string path, string credentials)
        {
            HttpReply reply = HttpReply.Send(method, _service.BaseUrl + path, Authorization(credentials), method == "GET" ? null : "{}");

            Assert.Equal(500, reply.StatusCode);
            Assert.Contains("named pipes", reply.Read<JsonExceptionWrapper>().Message);
        }

        private string Authorization(string credentials)
        {
            switch (credentials)
            {
                case "service admin":
                    return "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes("Admin:" + SecuredServiceFixture.AdminPassword));
                case "wrong password":
                    return "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes("Admin:wrong"));
                case "token":
                    return Token(_service.SigningKey);
                case "bad signature":
                    return Token(Encoding.UTF8.GetBytes("another key"));
                default:
                    return null;
            }
        }

        /// <summary>Claims naming the user jdoe (ClaimTypes.NameIdentifier, Rights.Identity), signed with the key.</summary>
        private static string Token(byte[] key)
        {
            var claims = new UserApplications { new UserApplication { ApplicationId = 3 } };
            claims[0].Claims.Add(new UserApplicationClaim
            {
                ClaimType = "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/nameidentifier",
                Resource = "jdoe",
                Right = "http://schemas.xmlsoap.org/ws/2005/05/identity/right/identity"
            });
            var user = new AuthenticatedUser(claims, null);
            return "Bearer " + user.GetSerializedClaims() + "." + user.GetSerializedClaimsSignature(key);
        }
    }
}
