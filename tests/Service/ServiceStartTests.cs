using System.Collections.Generic;
using System.Threading;
using Melretro.SQLEnterpriseJobManager.Common.Exceptions;
using Xunit;

namespace Melretro.SQLEnterpriseJobManager.Tests.Service
{
    /// <summary>
    /// The service started as the README starts it (ServiceProcess).
    /// </summary>
    public sealed class ServiceStartTests
    {
        [Fact]
        public void Status_WithTheRepositoryUnreachable_IsTheLicenceCheckErrorAsTheErrorHandlerWritesIt()
        {
            // The repository can't be reached: "np:" (named pipes) fails at once under Mono, where
            // a closed TCP port waits for the 60 s connection timeout.
            using (var service = new ServiceProcess(new Dictionary<string, string> { { "RepositoryHost", "np:127.0.0.1" } }))
            {
                HttpReply reply = null;
                Assert.True(SpinWait.SpinUntil(() => (reply = HttpReply.Send("GET", service.BaseUrl + "status")) != null, 60000), "The service did not answer.");

                // The licence check (SjmEndpointBehavior) can't read the licence, and its exception is
                // answered by the ErrorHandler: 500 with the JsonExceptionWrapper body.
                Assert.Equal(500, reply.StatusCode);
                JsonExceptionWrapper error = reply.Read<JsonExceptionWrapper>();
                Assert.Equal(3, error.ApplicationID);
                Assert.Equal((int)SQLEJMErrors.SVC_GENERIC_INSTANCE_ERROR, error.ApplicationErrorCode);
                Assert.Contains("named pipes", error.Message);
                Assert.Null(error.StackTrace);
                Assert.True(SpinWait.SpinUntil(() => service.Logged("SjmEndpointBehavior.ProcessMessage"), 10000));
                Assert.True(service.Logged("LicenseService.IsExpired"));

                // The licence was checked at start (SjmResources.Start logs it before the collector starts).
                Assert.True(SpinWait.SpinUntil(() => service.Logged("LicenseManager.Log() Exception"), 10000));
            }
        }

        [Fact]
        public void PutWithNoBody_IsAnswered_AndTheServiceGoesOnServing()
        {
            using (var service = new ServiceProcess(new Dictionary<string, string> { { "RepositoryHost", "np:127.0.0.1" } }))
            {
                Assert.True(SpinWait.SpinUntil(() => HttpReply.Send("GET", service.BaseUrl + "status") != null, 60000), "The service did not answer.");

                // Content-Length 0 with no content type, then with a JSON content type: both reach the
                // licence check, whose error the ErrorHandler writes.
                Assert.Equal(500, HttpReply.Send("PUT", service.BaseUrl + "License/SetLicense/?licenseKey=ABC")?.StatusCode);
                Assert.Equal(500, HttpReply.Send("PUT", service.BaseUrl + "NotifyChange", json: "")?.StatusCode);
                Assert.NotNull(HttpReply.Send("GET", service.BaseUrl + "status"));
            }
        }
    }
}
