/*
 * Wraps a CollectorManager created during construction from the configuration facade's batch
 * settings. Start, collect-now and status calls pass through to it, and instance configuration
 * changes are forwarded to it. It also keeps one version counter per kind of collected data: other
 * services, such as the alert handler, bump a counter when that kind of data changes, and
 * GetCollectedVersion hands out all counters at once so a caller can compare snapshots to see what
 * changed. The constructor must run SetupCollectorConfiguration after the DAO fields are set,
 * because the manager is built from the same DAO provider.
 */
using System.Collections.Generic;
using System.Management;
using System.Threading;
using Melretro.SQLEnterpriseJobManager.Common.Helpers;
using Melretro.SQLEnterpriseJobManager.Core.Collector;
using Melretro.SQLEnterpriseJobManager.Core.DAO;
using Melretro.SQLEnterpriseJobManager.Core.Domain;
using Melretro.SQLEnterpriseJobManager.Core.Facade;

namespace Melretro.SQLEnterpriseJobManager.Core.Services
{
    public class CollectorService
    {
        private static readonly TracerX.Logger Logger = TracerX.Logger.GetLogger(typeof(CollectorService));
        private static object SyncCollectedVersion = new object();

        /// <summary>
        /// Each counter starts at zero and only changes through its matching Increase method;
        /// GetCollectedVersion reads them all into one object.
        /// </summary>
        private ulong CollectorVersionAlerts;
        private ulong CollectorVersionInstances;
        private ulong CollectorVersionJobs;
        private ulong CollectorVersionJobHistory;
        private ulong CollectorVersionAlertRules;
        private ulong CollectorVersionTasks;
        private ulong CollectorVersionTaskHistory;
        private ulong CollectorVersionChains;
        private ulong CollectorVersionTrends;
        private ulong CollectorVersionJobOverlap;
        private ulong CollectorVersionJobPerformance;
     
        
        private CollectorManager collectorManager;
        private readonly IDAOProvider daoProvider;
        private readonly IProductConfigurationDAO productConfigurationDAO;
        private IJobChainDAO jobChainDao;
        private System.Timers.Timer timer;

        /// <summary>
        /// Stores the provider and fetches the job chain and product configuration DAOs before
        /// setup, since setup hands the provider to the new CollectorManager.
        /// </summary>
        public CollectorService(IDAOProvider daoProvider)
        {
            this.daoProvider = daoProvider;
            jobChainDao = daoProvider.GetJobChainDAO();
            productConfigurationDAO = daoProvider.GetProductConfigurationDAO();
            SetupCollectorConfiguration();
        }

        public void StartCollector()
        {
            Logger.Info("Start collector");
            collectorManager.Start();
        }

        /// <summary>
        /// Hands the whole request list to the manager and returns that same list reference. When
        /// the manager or the list is null it only logs, so a null list comes back as null.
        /// </summary>
        public IList<CollectorRequest> CollectNow(IList<CollectorRequest> requests)
        {
            if (collectorManager == null || requests == null)
            {
                Logger.Error("The collector manager is null or the list of collector requests. We can't start the collect now");
                return requests;
            }
                
            collectorManager.CollectNow(requests);
            return requests;
        }

        /// <summary>
        /// Parses the id with -1 as the fallback, so a non-numeric, zero or negative id returns
        /// null without asking the manager. For example, "12" looks up instance 12, while "abc"
        /// becomes -1 and yields null.
        /// </summary>
        public CollectorRequest GetCollectorRequestStatus(string instanceId)
        {
            if (collectorManager == null)
            {
                Logger.Error("The collector manager is null. We can't start the collect now");
                return null;
            }
             
            var intInstanceId = ConvertHelper.Instance.ConvertStringToPositiveInteger(instanceId, -1);
            if(intInstanceId <= 0)
                return null;

            return collectorManager.GetCollectNowStatus(intInstanceId);
        }


        /// <summary>
        /// Batch count, instances per batch and the automatic flag are read once here, when the
        /// service is constructed.
        /// </summary>
        private void SetupCollectorConfiguration()
        {
            Logger.Debug("Setup collector configuration");

            var configuration = new CollectorConfiguration
            {
                NumberOfBatches = ConfigurationFacade.Instance.CollectorNumberOfBatches,
                NumberOfInstancesPerBatche = ConfigurationFacade.Instance.CollectorInstancesPerBatch,
                IsAutomaticConfiguration = ConfigurationFacade.Instance.IsCollectorAutomaticConfiguration
            };
            
            collectorManager = new CollectorManager(daoProvider, configuration);
            // Subscribes to instance configuration changes so later edits reach the manager
            // through ConfigurationChanged.
            ServiceFacade.Instance.InstanceService.OnConfigurationChanged += ConfigurationChanged;
           
        }

        /// <summary>
        /// Ignores events with no arguments or no instance changes; only the InstanceChanges list
        /// is passed on to the manager.
        /// </summary>
        private void ConfigurationChanged(object sender, ConfigurationChangeArgs args)
        {
            if (collectorManager == null || args == null)
                return;

            if (args.InstanceChanges == null)
                return;

            Logger.Info("The configuration is going to be updated in the collector.");
            collectorManager.UpdateConfigurationChanges(args.InstanceChanges);
        }

        /// <summary>
        /// Returns a new object on each call holding the current value of every counter, so the
        /// result does not move when the counters later increase.
        /// </summary>
        public  CollectedVersion GetCollectedVersion()
        {

            return new CollectedVersion
            {
                AlertRules = CollectorVersionAlertRules,
                Alerts = CollectorVersionAlerts,
                Instances = CollectorVersionInstances,
                JobHistory = CollectorVersionJobHistory,
                Jobs = CollectorVersionJobs,
                Tasks = CollectorVersionTasks,
                JobChains = CollectorVersionChains,
                TaskHistory = CollectorVersionTaskHistory,
                Trends = CollectorVersionTrends,
                JobOverlap = CollectorVersionJobOverlap,
                JobPerformance = CollectorVersionJobPerformance
            };
        }

        /// <summary>
        /// Each Increase method adds one to a single counter; AlertHandler calls the alert variant
        /// whenever it stores a new or reopened alert.
        /// </summary>
        public void IncreaseCollectedInstanceVersion()
        {
            CollectorVersionInstances++;
        }

        public void IncreaseCollectedAlertVersion()
        {
            CollectorVersionAlerts++;
        }

        public void IncreaseCollectedJobVersion()
        {
            CollectorVersionJobs++;
        }

        public void IncreaseCollectedTaskVersion()
        {
            CollectorVersionTasks++;
        }

        public void IncreaseCollectedTaskHistoryVersion()
        {
            CollectorVersionTaskHistory++;
        }

        public void IncreaseCollectedJobHistoryVersion()
        {
            CollectorVersionJobHistory++;
        }

        public void IncreaseCollectedAlertRulesVersion()
        {
            CollectorVersionAlertRules++;
        }

        public void IncreaseCollectedJobChainVersion()
        {
            CollectorVersionChains++;
        }

        public void IncreaseCollectedJobTrendVersion()
        {
            CollectorVersionTrends++;
        }

        public void IncreaseCollectedJobOverlapVersion()
        {
            CollectorVersionJobOverlap++;
        }
        public void IncreaseCollectedJobPerformanceVersion()
        {
            CollectorVersionJobPerformance++;
        }
    }
}
