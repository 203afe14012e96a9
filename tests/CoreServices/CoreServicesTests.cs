/*
 * Starts a local HTTP service process for the test class, points the process-wide configuration at
 * it, and checks application registration and instance adding through the requests that process
 * logs. The fixture collects every line the process writes to standard output. TakeRequests sends
 * a numbered marker request and returns the lines logged before the marker shows up, so a test
 * sees exactly the calls made since the last take. Tests that compare requests call TakeRequests
 * first to drop earlier traffic, and Dispose restores the previous base URL and ends the process.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using Melretro.SQLEnterpriseJobManager.Common.Rest;
using Melretro.SQLEnterpriseJobManager.Common.SqlServer;
using Melretro.SQLEnterpriseJobManager.Core.CommonLayer;
using Melretro.SQLEnterpriseJobManager.Core.DAO.Impl;
using Melretro.SQLEnterpriseJobManager.Core.DAO.Stub;
using Melretro.SQLEnterpriseJobManager.Core.Domain;
using Melretro.SQLEnterpriseJobManager.Core.Facade;
using Melretro.SQLEnterpriseJobManager.Service.Web;
using Melretro.SQLEnterpriseJobManager.Tests.Service;
using Xunit;

namespace Melretro.SQLEnterpriseJobManager.Tests.CoreServices
{
    /// <summary>
    /// Runs the Core Services stand-in on a free 127.0.0.1 port, points CoreServicesBaseUrl at it
    /// and reads the requests it logs.
    /// </summary>
    public sealed class CoreServicesFixture : IDisposable
    {
        private readonly Process _process;
        /// <summary>
        /// Output lines are added on the output-reading thread and read by the tests, so every
        /// access takes the lock on this list.
        /// </summary>
        private readonly List<string> _lines = new List<string>();
        /// <summary>
        /// Captured when the fixture is built, so that Dispose can put the setting back.
        /// </summary>
        private readonly string _oldBaseUrl = ConfigurationFacade.Instance.CoreServicesBaseUrl;
        /// <summary>
        /// Counter that makes each marker URL unique, so a marker left from an earlier take cannot
        /// end a later wait.
        /// </summary>
        private int _marks;

        public string BaseUrl { get; }

        public CoreServicesFixture()
        {
            int port = ServiceProcess.FreePort();

            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CoreServicesStub.exe");
            // The executable runs under the mono runtime with the port as its only argument;
            // output is redirected so that it can be read line by line.
            _process = new Process { StartInfo = new ProcessStartInfo("mono", "\"" + exe + "\" " + port) { UseShellExecute = false, RedirectStandardOutput = true } };
            // A null Data marks the end of the output stream and is skipped.
            _process.OutputDataReceived += (s, e) => { if (e.Data != null) lock (_lines) _lines.Add(e.Data); };
            _process.Start();
            _process.BeginOutputReadLine();
            // No request may go out before the process has printed a line containing "listening";
            // the wait is bounded at 20 seconds.
            Assert.True(SpinWait.SpinUntil(() => Logged("listening"), 20000), "The Core Services stand-in did not start.");

            BaseUrl = string.Format("http://127.0.0.1:{0}/MelretroCoreServices", port);
            // From here on, every client that reads this setting talks to the local process, until
            // Dispose restores the old value.
            ConfigurationFacade.Instance.CoreServicesBaseUrl = BaseUrl;
        }

        private bool Logged(string text)
        {
            lock (_lines) return _lines.Any(l => l.Contains(text));
        }

        /// <summary>The requests logged since the last call, read up to a marker request.</summary>
        public List<string> TakeRequests()
        {
            // Each call uses the next number, so the third call sends "/Tags?mark=3".
            string marker = "/Tags?mark=" + (++_marks);
            new RestClient(BaseUrl + marker).MakeRequest();
            Assert.True(SpinWait.SpinUntil(() => Logged(marker), 10000));
            lock (_lines)
            {
                // Keeps the lines before the marker's own line and drops lines of earlier marker
                // requests; the Clear after it also discards anything logged after the marker.
                var taken = _lines.TakeWhile(l => !l.Contains(marker)).Where(l => !l.Contains("/Tags?mark=")).ToList();
                _lines.Clear();
                return taken;
            }
        }

        public void Dispose()
        {
            ConfigurationFacade.Instance.CoreServicesBaseUrl = _oldBaseUrl;
            // Kills the process and then waits up to five seconds for it to exit before releasing
            // it.
            _process.Kill();
            _process.WaitForExit(5000);
            _process.Dispose();
        }
    }

    /// <summary>Shares the process-wide CoreServicesBaseUrl, so it runs alone.</summary>
    [CollectionDefinition("CoreServices", DisableParallelization = true)]
    public class CoreServicesCollection { }

    [Collection("CoreServices")]
    public class CoreServicesTests : IClassFixture<CoreServicesFixture>
    {
        private readonly CoreServicesFixture _stub;

        public CoreServicesTests(CoreServicesFixture stub) { _stub = stub; }

        [Fact]
        public void RegistrationPostsTheApplicationOnceAndThenFindsIt()
        {
            // Drains the earlier requests so that the final comparison only sees this test's
            // traffic.
            _stub.TakeRequests();
            Assert.True(MelretroCoreServices.TryAddApplication());
            Application first = MelretroCoreServices.GetApplication();
            Assert.Equal(ConfigurationFacade.Instance.BaseUrl, first.ServiceBaseUrl);

            ConfigurationFacade.Instance.CoreServicesBaseUrl = _stub.BaseUrl;   // drops the cached application
            Assert.True(MelretroCoreServices.TryAddApplication());
            Assert.Equal(first.Id, MelretroCoreServices.GetApplication().Id);

            string apps = "/MelretroCoreServices/Applications -> 200";
            // The first registration shows up as a GET followed by a POST; the second one shows
            // only a GET, which finds the posted application again.
            Assert.Equal(new[] { "GET " + apps, "POST " + apps, "GET " + apps }, _stub.TakeRequests());
        }

        [Fact]
        public void AddedInstancesKeepTheIdsTheyWereGiven()
        {
            string[] names = { "CORESQL01", "CORESQL02" };
            CreateInstanceResults added = MelretroCoreServices.AddInstances(names);
            // Two names give two results in the same order, each with an instance of its own id.
            Assert.Equal(names, added.Select(r => r.Instance.Name));
            Assert.Equal(2, added.Select(r => r.Instance.Id).Distinct().Count());

            foreach (var r in added)
            {
                Assert.Equal(r.Instance.Name, MelretroCoreServices.GetCommonInstance(r.Instance.Id, true).Name);
                // Each id is read back twice: through the service by id, and through the DAO's
                // lookup by name.
                Assert.Equal(r.Instance.Id, new InstanceDAO(null).GetInstancesFromMelretroCore(r.Instance.Name).Single().Id);
            }
        }

        [Fact]
        public void InstancesAddedOnTheInMemoryLayerAreHandedOnAndRegisteredForTheProduct()
        {
            // The GUID makes the name unique, so the instance is never one that an earlier run
            // added.
            string name = "CORESQL-" + Guid.NewGuid().ToString("N");
            var resources = new SjmResources();
            _stub.TakeRequests();
            resources.BulkAddInstances(new BulkSQLInstanceAdd { InstanceNames = new List<string> { name }, InstanceCredentials = new Credentials { AuthType = SqlServerSecurityModel.Integrated }, ScheduledSeconds = 300 });

            // The id is the one the remote service holds, found by name.
            int id = new InstanceDAO(null).GetInstancesFromMelretroCore(name).Single().Id;
            Assert.Contains(StubDataSource.Instance.ApplicationInstances, link => link.InstanceId == id && link.IsManaged);
            // The product registration goes to a path built from the configured application id.
            Assert.Contains("POST /MelretroCoreServices/Products/" + ConfigurationFacade.Instance.ApplicationId + "/RegisterInstances -> 200", _stub.TakeRequests());
            // The instance is removed again by its id in the in-memory list, which is the same
            // instance found by name there.
            resources.RemoveInstances(new List<int> { StubDataSource.Instance.Instances.Single(i => i.Name == name).Id });
        }
    }
}
