using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Xml.Linq;
using Melretro.SQLEnterpriseJobManager.Common.Exceptions;
using Xunit;

namespace Melretro.SQLEnterpriseJobManager.Tests.Service
{
    /// <summary>
    /// Starts the service as the README does (mono Melretro.SQLEnterpriseJobManager.Service.exe
    /// -console), from a copy with its shipped .config, on a free 127.0.0.1 port.
    /// </summary>
    public sealed class ServiceStartTests : IDisposable
    {
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "sjm-service-" + Guid.NewGuid().ToString("N"));
        private Process _process;

        [Fact]
        public void Status_WithTheRepositoryUnreachable_IsTheLicenceCheckErrorAsTheErrorHandlerWritesIt()
        {
            int port = FreePort();
            // The repository can't be reached: "np:" (named pipes) fails at once under Mono, where
            // a closed TCP port waits for the 60 s connection timeout.
            StartService(port, "np:127.0.0.1");

            string url = string.Format("http://127.0.0.1:{0}/SQLEnterpriseJobManager/v1/status", port);
            HttpReply reply = null;
            Assert.True(SpinWait.SpinUntil(() => (reply = HttpReply.Send("GET", url)) != null, 60000), "The service did not answer.");

            // The licence check (SjmEndpointBehavior) can't read the licence, and its exception is
            // answered by the ErrorHandler: 500 with the JsonExceptionWrapper body.
            Assert.Equal(500, reply.StatusCode);
            JsonExceptionWrapper error = reply.Read<JsonExceptionWrapper>();
            Assert.Equal(3, error.ApplicationID);
            Assert.Equal((int)SQLEJMErrors.SVC_GENERIC_INSTANCE_ERROR, error.ApplicationErrorCode);
            Assert.Contains("named pipes", error.Message);
            Assert.Contains("LicenseService.IsExpired", error.StackTrace);
            Assert.Contains("SjmEndpointBehavior.ProcessMessage", error.StackTrace);
        }

        private void StartService(int port, string repositoryHost)
        {
            string bin = AppDomain.CurrentDomain.BaseDirectory;
            const string exe = "Melretro.SQLEnterpriseJobManager.Service.exe";
            Directory.CreateDirectory(_folder);
            foreach (string file in Directory.GetFiles(bin, "*.dll").Concat(new[] { Path.Combine(bin, exe) }))
                File.Copy(file, Path.Combine(_folder, Path.GetFileName(file)));

            XDocument config = XDocument.Load(Path.Combine(bin, exe + ".config"));
            SetSetting(config, "ServicePort", port.ToString());
            SetSetting(config, "RepositoryHost", repositoryHost);
            config.Save(Path.Combine(_folder, exe + ".config"));

            _process = new Process
            {
                StartInfo = new ProcessStartInfo("mono", "\"" + Path.Combine(_folder, exe) + "\" -console")
                {
                    UseShellExecute = false,
                    WorkingDirectory = _folder,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true
                }
            };
            _process.OutputDataReceived += (s, e) => { };
            _process.ErrorDataReceived += (s, e) => { };
            _process.Start();
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();
        }

        private static void SetSetting(XDocument config, string name, string value)
        {
            config.Descendants("setting").Single(s => (string)s.Attribute("name") == name).Element("value").Value = value;
        }

        private static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        public void Dispose()
        {
            if (_process != null)
            {
                if (!_process.HasExited)
                    _process.Kill();
                _process.WaitForExit(5000);
                _process.Dispose();
            }
            try { Directory.Delete(_folder, true); } catch (IOException) { }
        }
    }
}
