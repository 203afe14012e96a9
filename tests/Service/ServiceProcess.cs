/*
 * Starts the service executable as a separate mono process with the -console argument, from a
 * temporary copy of the test output folder, for tests that speak HTTP to it; it also opens
 * in-process webHttp hosts for a single service type. The constructor picks the port, copies the
 * binaries, writes the .config with the settings given and starts the process. It then collects
 * stderr lines into a locked list, which Logged searches. Dispose kills the process if it is still
 * running and deletes the copy.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.ServiceModel.Web;
using System.Xml.Linq;
using Melretro.SQLEnterpriseJobManager.Service.Web.Errors;
using Stubs.ServiceModelWeb;

namespace Melretro.SQLEnterpriseJobManager.Tests.Service
{
    /// <summary>
    /// The service started as the README does (mono Melretro.SQLEnterpriseJobManager.Service.exe
    /// -console), from a copy with its shipped .config and the settings given, on a free 127.0.0.1
    /// port.
    /// </summary>
    internal sealed class ServiceProcess : IDisposable
    {
        private const string Exe = "Melretro.SQLEnterpriseJobManager.Service.exe";
        /// <summary>
        /// A new folder per instance, so services started side by side never share binaries or a
        /// config file.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "sjm-service-" + Guid.NewGuid().ToString("N"));
        private readonly Process _process;
        /// <summary>
        /// Filled from the stderr event on thread-pool threads and read by Logged, so every access
        /// takes a lock on the list itself.
        /// </summary>
        private readonly List<string> _log = new List<string>();

        public ServiceProcess(IDictionary<string, string> settings)
        {
            Port = FreePort();
            string bin = AppDomain.CurrentDomain.BaseDirectory;
            Directory.CreateDirectory(_folder);
            // Copies every DLL next to the tests plus the executable; the shipped .config is
            // written separately below, edited.
            foreach (string file in Directory.GetFiles(bin, "*.dll").Concat(new[] { Path.Combine(bin, Exe) }))
                File.Copy(file, Path.Combine(_folder, Path.GetFileName(file)));

            XDocument config = XDocument.Load(Path.Combine(bin, Exe + ".config"));
            foreach (var setting in settings.Concat(new[] { new KeyValuePair<string, string>("ServicePort", Port.ToString()) }))
                config.Descendants("setting").Single(s => (string)s.Attribute("name") == setting.Key).Element("value").Value = setting.Value;
            config.Save(Path.Combine(_folder, Exe + ".config"));

            _process = Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(_folder, Exe) + "\" -console")
            {
                UseShellExecute = false,
                WorkingDirectory = _folder,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            });
            _process.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (_log) _log.Add(e.Data); };
            // Stdout is read as well, though its lines are dropped, so the child never blocks on a
            // full output pipe.
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();
        }

        /// <summary>True once a log line of the service (TracerX writes them to stderr) holds the text.</summary>
        public bool Logged(string text)
        {
            lock (_log) return _log.Any(line => line.Contains(text));
        }

        public int Port { get; private set; }

        public string BaseUrl { get { return string.Format("http://127.0.0.1:{0}/SQLEnterpriseJobManager/v1/", Port); } }

        public static int FreePort()
        {
            // Port 0 lets the operating system choose a free loopback port; the listener is
            // stopped at once and only the number is kept.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        /// <summary>
        /// Opens a webHttp host of the service type on a free 127.0.0.1 port with the ErrorHandler
        /// (WebHttpBehaviorEx) and, under Mono, the dispatcher stand-in, as SjmResources adds them.
        /// </summary>
        public static WebServiceHost OpenHost(Type service, Type contract, string path, out string baseUrl)
        {
            baseUrl = string.Format("http://127.0.0.1:{0}/{1}", FreePort(), path);
            var host = new WebServiceHost(service);
            ServiceEndpoint endpoint = host.AddServiceEndpoint(contract, new WebHttpBinding { HostNameComparisonMode = HostNameComparisonMode.Exact }, baseUrl);
            endpoint.Behaviors.Add(new WebHttpBehaviorEx());
            // The Mono.Runtime type exists only when running under Mono, so the extra dispatch
            // behavior is added only there.
            if (Type.GetType("Mono.Runtime") != null)
                endpoint.Behaviors.Add(new MonoDispatchBehavior());
            host.Open();
            return host;
        }

        public void Dispose()
        {
            if (!_process.HasExited)
                _process.Kill();
            // Waits at most 5 seconds for the killed process before releasing it.
            _process.WaitForExit(5000);
            _process.Dispose();
            // An IOException while deleting the folder, such as a file still in use, is ignored so
            // that disposal itself never fails.
            try { Directory.Delete(_folder, true); } catch (IOException) { }
        }
    }
}
