/*
 * Process-wide settings store, exposed as one lazily created object through Instance. The private
 * constructor fills in stub sizing limits and repository, collector, license, product and service
 * defaults, which callers then overwrite through the public setters. CoreServicesBaseUrl is the
 * only setting that notifies: assigning it raises CoreServicesBaseUrlChanged. BaseUrl and
 * SQLEJMLocation are not stored but rebuilt from the host name and ServicePort on every read.
 */
namespace Melretro.SQLEnterpriseJobManager.Core.Facade
{
	using System;	
    using System.Net;
    using Collector;
    using Melretro.SQLEnterpriseJobManager.Common;    
    using Core.Enums;
	

	/// <summary>
	/// Repsoitory for program wide settings
	/// </summary>	
	public class ConfigurationFacade
	{
		/// <summary>
		/// Singleton instance of the ConfigurationFacade.
		/// </summary>
		public static ConfigurationFacade Instance
		{
			// The Lazy uses its default thread-safe mode, so concurrent first reads still run the
			// constructor once and share one object.
			get { return instance.Value; }
		}

		/// <summary>
		/// Singleton instance of config
		/// </summary>
		private static readonly Lazy<ConfigurationFacade> instance = new Lazy<ConfigurationFacade>(() =>
        {
            return new ConfigurationFacade();
        });

		/// <summary>
		/// Raised when the core services base URL is set.
		/// </summary>	
		public event EventHandler<EventArgs> CoreServicesBaseUrlChanged;
		/// <summary>
		/// This default port equals the ServicePort default set in the constructor, but the two are
		/// not linked: changing ServicePort leaves this URL as it is.
		/// </summary>
		private String _coreServicesBaseUrl = "http://localhost:9271";
		public String CoreServicesBaseUrl
		{
			get { return _coreServicesBaseUrl; }
			set 
			{                
				// The value is stored before handlers run, so a handler that reads
				// CoreServicesBaseUrl sees the new value; there is no equality check, so assigning
				// the same value raises the event again.
				_coreServicesBaseUrl = value;
				try
				{
                    // With no subscribers the event field is null, and invoking it would throw
                    // NullReferenceException.
                    if (CoreServicesBaseUrlChanged != null)
					{
                        // EventArgs.Empty is passed as the sender, so handlers get no reference to
                        // this object.
                        CoreServicesBaseUrlChanged(EventArgs.Empty, EventArgs.Empty);    
					}
				}
				catch (Exception e)
				{
                    // Handler exceptions are logged and swallowed, so the setter never throws;
                    // handlers after a throwing one in the invocation list do not run.
                    ExceptionLogger.Log("CoreServicesBaseUrlChanged Exception!", e);
				}
			}
		}
        public bool IsStub { get; set; }

        public int StubInstanceCount { get; set; }
        public int StubCustomAlertRulesCount { get; set; }

        public int StubMaxNumberOfJobsPerInstance { get; set; }
        
        public int StubMaxNumberOfJobchainsPerInstance { get; set; }

        public int StubMaxNumberOfSchedulesPerJob { get; set; }

        public int StubMaxNumberOfAlertsPerRule { get; set; }

        public int StubDelayInstanceConnectionInSeconds { get; set; }

        public String RepositoryHost { get; set; }

        public String RepositoryDataBase { get; set; }

        public String RepositoryUser { get; set; }

        public String RepositoryPassword { get; set; }

        public String RepositoryAuthentication { get; set; }

        public int ServicePort { get; set; }

        public uint CollectorNumberOfBatches { get; set; }

        public uint CollectorInstancesPerBatch { get; set; }

        public int StubMaxNumberOfStepsPerJob { get; set; }

        public int StubMaxNumberOfHistoryJob { get; set; }

        public int ApplicationId { get; set; }

        public int NetworkScanPerMinutes { get; set; }

        public int ProductId { get; set; }

        public string JobManagerRegistryPath { get; set; }

        public string JobManagerRegistryConfigInfo { get; set; }

        public Boolean LicenseExpired { get; set; }

        public int NumberLicensedInstances { get; set; }

        public bool IsCollectorAutomaticConfiguration { get; set; }

        public bool IsSecurityEnabled { get; set; }

        public string TokenSigningKey { get; set; }

        public String BaseUrl
        {
            get
            {
                return String.Format("http://{0}:{1}/SQLEnterpriseJobManager", Dns.GetHostName(), ServicePort);
            }
        }

        public String SQLEJMLocation
        {
            get
            {
                // Same host and port as BaseUrl with /v1 appended, so the two always agree on host
                // and port.
                return String.Format("http://{0}:{1}/SQLEnterpriseJobManager/v1", Dns.GetHostName(), ServicePort);
            }
        }

        public String ServiceAdminPassword { get; set; }

        public String ServiceAdminUser { get; set; }

        public int StubMaxNumberOfTasksPerInstance { get; set; }

        public int StubMaxNumberOfJobTrendPerInstance { get; set; }

        public int StubMaxNumberOfAlerts { get; set; }

        public string Exception_ServerAlreadyRunning { get { return "Another instance of the Service is already running. Only one instance may be run at a time. Aborting service startup."; } }

        public string Exception_ErrorLoadingPreferences { get { return "An error occurred reading the Service settings."; } }

        public string ProductInstance { get; set; }

        public string PRODUCT { get; set; }

        public string Version { get; set; }

        public string ProductName { get; set; }

        public LoggingFlags LoggingFlags { get; set; }

        public int OleContext { get; set; }

        /// <summary>
        /// Constructor, kept private to discourage singleton abuse
        /// </summary>
        private ConfigurationFacade()
        {
            // Stub mode is on by default; StubDelayInstanceConnectionInSeconds and
            // StubMaxNumberOfAlerts are not set here and stay 0.
            IsStub = true;
            StubInstanceCount = 50;
            StubCustomAlertRulesCount = 10;
            StubMaxNumberOfJobsPerInstance = 20;
            StubMaxNumberOfSchedulesPerJob = 20;
            StubMaxNumberOfAlertsPerRule = 20;
            StubMaxNumberOfStepsPerJob = 20;
            StubMaxNumberOfHistoryJob = 20;
            StubMaxNumberOfJobchainsPerInstance = 20;
            StubMaxNumberOfTasksPerInstance = 20;
            StubMaxNumberOfJobTrendPerInstance = 20;
            // Repository connection fields start empty rather than null, so string operations on
            // them before configuration do not throw.
            RepositoryHost = String.Empty;
            RepositoryDataBase = String.Empty;
            RepositoryUser = String.Empty;
            RepositoryPassword = String.Empty;
            RepositoryAuthentication = String.Empty;
            // Collector batching defaults to 3 batches and 2 instances per batch.
            CollectorNumberOfBatches = 3;
            CollectorInstancesPerBatch = 2;
            ApplicationId = 3;
            ProductId = 4100;
            JobManagerRegistryPath = "Software\\Melretro\\SQLEnterpriseJobManager";
            JobManagerRegistryConfigInfo = "ConfigInfo";
            LicenseExpired = false;
            NumberLicensedInstances = -1;
            ServicePort = 9271;
            ServiceAdminUser = "Admin";
            // A new random GUID, written as 32 hex digits without hyphens, is generated at
            // construction, so this default differs on every process run.
            ServiceAdminPassword = Guid.NewGuid().ToString("N");
            ProductInstance = "firstinstance";
            PRODUCT = "SQLEJM";
            Version = "2.1.0.0";
            ProductName = "Melretro SQLEJM";
            LoggingFlags = LoggingFlags.Default;
            OleContext = 5;
        }

		
	}
}
