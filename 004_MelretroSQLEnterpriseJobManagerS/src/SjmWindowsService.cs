/*
 * Windows service host that starts the job manager's back end on background threads and retries
 * each step until it succeeds or the service stops. OnStart, or RunFromConsole when run
 * interactively, runs Startup under RetryAction. Startup takes a named mutex, loads settings into
 * ConfigurationFacade and applies command-line repository overrides. It then starts the web
 * service, repository initialization and registration, each on its own thread with its own
 * 30-second retry loop. OnStop sets the volatile stopping flag and
 * RepositoryManager.ServiceStopping; the flag ends retry waits and releases the thread OnStart
 * keeps alive. OnStop does not wait for running work to finish.
 */
using System;
using System.ComponentModel;
using System.Configuration.Install;
using System.Reflection;
using System.ServiceProcess;
using System.Threading;
using Melretro.SQLEnterpriseJobManager.Common;
using Melretro.SQLEnterpriseJobManager.Common.Diagnostics;
using Melretro.SQLEnterpriseJobManager.Common.Helpers;
using Melretro.SQLEnterpriseJobManager.Core.Facade;
using Melretro.SQLEnterpriseJobManager.Core.Repository;
using Melretro.SQLEnterpriseJobManager.Service.Web;

using TracerX;


namespace Melretro.SQLEnterpriseJobManager.Service
{
    internal class SjmWindowsService : ServiceBase
    {
        private static Logger logger = Logger.GetLogger("SJMWindowsServices");
        /// <summary>
        /// Written by OnStop and read by background threads, hence volatile. Once it is true, every
        /// RetryAction loop exits at its next check.
        /// </summary>
        private volatile bool stopping = false;
        /// <summary>
        /// Set by the console Ctrl-C handler and polled by RunFromConsole every 100 ms.
        /// </summary>
        private volatile bool ctrlc = false;
        /// <summary>
        /// Keeps the named mutex acquired by Startup referenced for the life of the service object.
        /// </summary>
        private Mutex instanceMutex;

        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        public SjmWindowsService()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Retry contract: return true on success, or false to be called again after the wait.
        /// </summary>
        private delegate bool RetryActionDelegate();

        /// <summary>
        /// Runs the start path without the service control manager, for debugging. It returns at
        /// once because the work runs on a background thread.
        /// </summary>
        public void OnDebug()
        {
            OnStart(null);
        }

        /// <summary>
        /// Console run: starts the same way as the service, blocks until Ctrl-C, then stops.
        /// </summary>
        internal void RunFromConsole()
        {
            OnStart(null);
            Console.WriteLine("\nService is running.  Press Ctrl-C to stop service.");
            Console.CancelKeyPress += (sender, e) =>
            {
                // Cancelling the event keeps the process alive, so OnStop runs instead of the
                // runtime ending the process.
                e.Cancel = true;
                ctrlc = true;
            };

            // wait for Ctrl-C to be pressed
            while (!ctrlc)
                Thread.Sleep(100);

            Console.WriteLine("Ctrl-C pressed, stopping service...please wait.");
            OnStop();
        }

        /// <summary>
        /// This wrapper wraps a retry loop around the action delegate.
        /// The retry loop keeps calling the action method until it returns true.  
        /// The method is called at least once.
        /// The retrywait value determines the wait between retries, in milliseconds.
        /// You may call this from a thread.
        /// If the service is stopped, the loop will exit.
        /// </summary>
        /// <param name="a">The method to call.</param>
        /// <param name="retrywait">The wait time between retries in ms.</param>
        private void RetryAction(RetryActionDelegate a, long retrywait)
        {
            // The method name only labels the log entries.
            string methodname = string.Empty;
            if (null != a.Method && !string.IsNullOrEmpty(a.Method.Name))
                methodname = a.Method.Name;

            using (logger.DebugCall($"RetryAction({methodname})"))
            {
                try
                {
                    while (!a.Invoke() /* "Invoke" calls your method. */)
                    {
                        // The wait is counted in whole seconds, so stopping is noticed within
                        // about a second. For example, 30000 ms gives 30 one-second sleeps, while
                        // any value under 1000 gives 0 and retries at once.
                        long retrywaitinseconds = retrywait / 1000;
                        logger.ErrorFormat("{0} failed!  Waiting {1} seconds to retry...", methodname, retrywaitinseconds);
                        for (int i = 0; i < retrywaitinseconds; i++)
                        {
                            Thread.Sleep(1000);
                            if (stopping)
                                break;
                        }

                        // Leaves the retry loop itself, not just the sleep loop, so a stopping
                        // service makes no further attempt.
                        if (stopping)
                            break;
                        logger.ErrorFormat("Retry {0}...", methodname);
                    }
                }
                catch (Exception ex)
                {
                    // An exception from the action ends retrying entirely; it is logged, not
                    // retried.
                    ExceptionLogger.Log(logger, string.Format("Retry logic failed for {0}", methodname), ex);
                }
            }
        }

        /// <summary>
        /// This method is automatically called by Windows Service API when it is started via 
        /// a system boot or manually by an administrator.
        /// </summary>
        /// <param name="args">arguments from system or user</param>
        protected override void OnStart(string[] args)
        {
            // Startup runs on a background thread so OnStart returns to the service control
            // manager at once. After Startup succeeds or stopping is set, that thread idles until
            // stopping.
            using (logger.InfoCall())
            {
                // Start up on a thread with retry.   Service Control Manager will tell user we started.
                ThreadHelper.StartBackground("WindowsService.Startup()", () => { RetryAction(Startup, 30000); while (!stopping) Thread.Sleep(1000); });
            }
        }
       
        /// <summary>
        /// Copies settings into the ConfigurationFacade singleton. Any exception, for example a
        /// failed decryption or a failed OleContext conversion, is logged and reported as false, so
        /// Startup fails and is retried.
        /// </summary>
        private static bool LoadConfiguration()
        {
            using (logger.InfoCall())
            {
                try
                {
                    Assembly _assembly = Assembly.GetExecutingAssembly();
                    string version = _assembly.GetName().Version.ToString();

                    //Refresh to make sure configuration changes are loaded
                    Properties.Settings.Default.Reload();

                    // Marks the configuration as live rather than stub, although the Stub values
                    // below are set either way.
                    ConfigurationFacade.Instance.IsStub = false;

                    ConfigurationFacade.Instance.ServiceAdminUser = Properties.Settings.Default.ServiceAdminAccount;
                    // The stored admin password is decrypted here, while the repository password
                    // below is copied as stored.
                    ConfigurationFacade.Instance.ServiceAdminPassword = EncryptionHelper.QuickDecrypt(Properties.Settings.Default.ServiceAdminPassword);

                    ConfigurationFacade.Instance.StubInstanceCount = 10;
                    ConfigurationFacade.Instance.StubCustomAlertRulesCount = 10;
                    ConfigurationFacade.Instance.StubMaxNumberOfJobsPerInstance = 20;
                    ConfigurationFacade.Instance.StubMaxNumberOfSchedulesPerJob = 20;
                    ConfigurationFacade.Instance.StubMaxNumberOfAlertsPerRule = 20;
                    ConfigurationFacade.Instance.StubDelayInstanceConnectionInSeconds = 1;

                    ConfigurationFacade.Instance.RepositoryHost = Properties.Settings.Default.RepositoryHost;
                    ConfigurationFacade.Instance.RepositoryDataBase = Properties.Settings.Default.RepositoryDatabase;
                    ConfigurationFacade.Instance.RepositoryUser = Properties.Settings.Default.RepositoryUser;
                    ConfigurationFacade.Instance.RepositoryPassword = Properties.Settings.Default.RepositoryPassword;
                    ConfigurationFacade.Instance.RepositoryAuthentication = Properties.Settings.Default.RepositoryAuthentication;

                    ConfigurationFacade.Instance.ServicePort = Properties.Settings.Default.ServicePort;

                    ConfigurationFacade.Instance.CollectorNumberOfBatches = (uint)Properties.Settings.Default.CollectorNumberOfBatches;
                    ConfigurationFacade.Instance.CollectorInstancesPerBatch = (uint)Properties.Settings.Default.CollectorInstancesPerBatch;

                    ConfigurationFacade.Instance.IsCollectorAutomaticConfiguration = Properties.Settings.Default.IsCollectorAutomaticConfiguration;

                    ConfigurationFacade.Instance.CoreServicesBaseUrl = Properties.Settings.Default.CoreServicesBaseUrl;
                    ConfigurationFacade.Instance.ApplicationId = Properties.Settings.Default.ApplicationId;

                    ConfigurationFacade.Instance.NetworkScanPerMinutes = Properties.Settings.Default.NetworkScanPerMinutes;

                    ConfigurationFacade.Instance.IsSecurityEnabled = Properties.Settings.Default.EnabledSecurity;
                    ConfigurationFacade.Instance.TokenSigningKey = Properties.Settings.Default.TokenSigningKey;

                    // It is Empty in the default SJM install.  Then Instance should be the default, we don't need to know how to get there (standalone, core office, etc.)
                    ConfigurationFacade.Instance.ProductInstance = string.IsNullOrWhiteSpace(Properties.Settings.Default.Instance) ? Constants.DEFAULT_INSTANCE : Properties.Settings.Default.Instance;

                    ConfigurationFacade.Instance.OleContext = Convert.ToInt32(Properties.Settings.Default.OleContext);
                    
                }
                catch (System.Exception ex)
                {
                    ExceptionLogger.Log("Error while loading configuration", ex);
                    return false;
                }

                return true;
            }
        }

        /// <summary>
        /// Returns false to be retried by RetryAction, and true once the background tasks are
        /// launched. It does not wait for those tasks to succeed.
        /// </summary>
        private bool Startup()
        {
            using (logger.InfoCall())
            {
                try
                {
                    // A second holder of the same product name waits up to 30 seconds for the
                    // first to release the mutex. If it is still not released, this attempt gives
                    // up.
                    var mutex = new Mutex(true, ConfigurationFacade.Instance.ProductName, out var grantedInitialOwnership);
                    {
                        logger.Info("grantedInitialOwnership = ", grantedInitialOwnership);

                        if (!grantedInitialOwnership)
                        {
                            if (!mutex.WaitOne(TimeSpan.FromSeconds(30d)))
                            {
                                logger.Error(ConfigurationFacade.Instance.Exception_ServerAlreadyRunning);
                                mutex.Dispose();
                                return false;
                            }
                        }

                        instanceMutex = mutex;

                        // Environment details are logged on their own thread and do not hold up
                        // startup.
                        ThreadHelper.StartBackground("EnvironmentInfoLogger.Log()", () => { EnvironmentInfoLogger.Log(); });

                        // Configuration is loaded before the command-line overrides, so the
                        // overrides win.
                        if (!LoadConfiguration())
                        {
                            return false;
                        }

                        // GetCommandLineArgs puts the executable path first; it matches no case
                        // and is ignored.
                        string[] args = Environment.GetCommandLineArgs();
                        if (args != null)
                        {
                            foreach (string arg in args)
                            {
                                // Arguments take the form name:value, and the name matches
                                // ignoring case, with or without a leading dash. For example,
                                // "-host:db01" sets RepositoryHost to "db01". Only the text
                                // between the first and second colon is used as the value.
                                string[] param = arg.Split(':');
                                switch (param[0].ToUpper())
                                {
                                    case "HOST":
                                    case "-HOST":
                                    case "REPOSITORYHOST":
                                    case "-REPOSITORYHOST":
                                        if (param.Length > 1)
                                        {
                                            ConfigurationFacade.Instance.RepositoryHost = param[1];
                                            logger.InfoFormat("CLI override of RepositoryHost option: {0}", param[1]);
                                        }
                                        break;
                                    case "DATABASE":
                                    case "-DATABASE":
                                    case "REPOSITORYDATABASE":
                                    case "-REPOSITORYDATABASE":
                                        if (param.Length > 1)
                                        {
                                            ConfigurationFacade.Instance.RepositoryDataBase = param[1];
                                            logger.InfoFormat("CLI override of RepositoryDatabase option: {0}", param[1]);
                                        }
                                        break;
                                }
                            }
                        }

                        // Initialized on this thread before the threads below call
                        // SjmResources.Start and RegisterSQLEJM.
                        SjmResources.Initialize();

                        // The three tasks start together and retry independently. Nothing here
                        // orders the web service, repository initialization and registration
                        // relative to one another.
                        ThreadHelper.StartBackground("WebService.Start()", () => { RetryAction(SjmResources.Start, 30000); });

                        ThreadHelper.StartBackground("RepositoryManager.Initialize()", () => { RetryAction(RepositoryManager.Initialize, 30000); });

                        ThreadHelper.StartBackground("WebService.RegisterSQLEJM()", () => { RetryAction(SjmResources.RegisterSQLEJM, 30000); });

                        return true;
                    }
                }
                catch (System.Exception ex)
                {
                    // Any exception returns false, so RetryAction repeats the whole startup after
                    // its wait.
                    ExceptionLogger.Log(logger, "Failed to start service!", ex);
                }
            }
            return false;
        }

        /// <summary>
        /// This method is called when our service is stopped by Windows Service Control Manager.  It should
        /// kick off all logic to stop cleanly all resources and data currently loaded for development or
        /// performance improvements.
        /// </summary>
        protected override void OnStop()
        {
            using (logger.InfoCall())
            {
                // Only signals. RetryAction loops and the OnStart thread see the flag within about
                // a second, and this method returns without waiting for them.
                this.stopping = true;
                // Separately tells repository code that the service is stopping.
                RepositoryManager.ServiceStopping = true;
            }
        }

        /// <summary>
        /// Sets the same service name that the project installer registers.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            this.ServiceName = "Melretro SQL Enterprise Job Manager Service";
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
