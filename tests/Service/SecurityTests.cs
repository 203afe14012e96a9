using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Xml.Linq;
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
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "sjm-security-" + Guid.NewGuid().ToString("N"));
        private readonly Process _process;

        public SecuredServiceFixture()
        {
            SigningKey = new byte[32];
            using (var random = RandomNumberGenerator.Create())
                random.GetBytes(SigningKey);

            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            BaseUrl = string.Format("http://127.0.0.1:{0}/SQLEnterpriseJobManager/v1/", port);

            string bin = AppDomain.CurrentDomain.BaseDirectory;
            const string exe = "Melretro.SQLEnterpriseJobManager.Service.exe";
            Directory.CreateDirectory(_folder);
            foreach (string file in Directory.GetFiles(bin, "*.dll").Concat(new[] { Path.Combine(bin, exe) }))
                File.Copy(file, Path.Combine(_folder, Path.GetFileName(file)));
            XDocument config = XDocument.Load(Path.Combine(bin, exe + ".config"));
            foreach (var setting in new[] { Tuple.Create("ServicePort", port.ToString()), Tuple.Create("RepositoryHost", "np:127.0.0.1"),
                Tuple.Create("EnabledSecurity", "True"), Tuple.Create("TokenSigningKey", Convert.ToBase64String(SigningKey)),
                Tuple.Create("ServiceAdminPassword", EncryptionHelper.QuickEncrypt(AdminPassword)) })
                config.Descendants("setting").Single(s => (string)s.Attribute("name") == setting.Item1).Element("value").Value = setting.Item2;
            config.Save(Path.Combine(_folder, exe + ".config"));

            _process = Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(_folder, exe) + "\" -console")
            {
                UseShellExecute = false,
                WorkingDirectory = _folder,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            });
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();
            Assert.True(SpinWait.SpinUntil(() => HttpReply.Send("GET", BaseUrl + "status") != null, 60000), "The service did not answer.");
        }

        public string BaseUrl { get; private set; }

        public byte[] SigningKey { get; private set; }

        public void Dispose()
        {
            if (!_process.HasExited)
                _process.Kill();
            _process.WaitForExit(5000);
            _process.Dispose();
            try { Directory.Delete(_folder, true); } catch (IOException) { }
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
            Assert.Contains("SjmEndpointBehavior.ProcessMessage", reply.Read<JsonExceptionWrapper>().StackTrace);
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
