/*
 * Collects data from database instances, both on a schedule and on demand. The scheduler raises
 * groups of instances, which wait in scheduledQueue and are then moved one group at a time into
 * currentQueue. CollectNow requests go to priorityQueue, which is always drained first. Instances
 * are handed to a fixed pool of batches running on tasks, and each result a batch produces is
 * passed to DataProcessor (the digester). isCurrentWorkAddresed stops a new group from being taken
 * until the current one is fully assigned, and isDigesterAvailable pauses assignment while the
 * digester reports it is full. WorkChecker tracks each group to completion so the scheduler can
 * reschedule it, and queue changes are serialized on syncLockBatchCompleted.
 */
using Melretro.SQLEnterpriseJobManager.Common;
using Melretro.SQLEnterpriseJobManager.Core.DAO;
using Melretro.SQLEnterpriseJobManager.Core.Domain;
using Melretro.SQLEnterpriseJobManager.Core.Exceptions;
using Melretro.SQLEnterpriseJobManager.Core.Exceptions.Collector;
using Melretro.SQLEnterpriseJobManager.Core.Facade;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Timers;

namespace Melretro.SQLEnterpriseJobManager.Core.Collector
{
    using Logger = TracerX.Logger;

    public class CollectorManager
    {
        #region Constants
        /// <summary>
        /// Interval of the review timer: 60000 ms, so one retry per minute to pull scheduled work
        /// after the license check blocked collection.
        /// </summary>
        const double DefaultTimeReviewMilliseconds = 60000;
        #endregion

        #region Variables Declaration
        private static readonly Logger Logger = Logger.GetLogger(typeof(CollectorManager));

        /// <summary>
        /// cconfiguration
        /// </summary>
        private CollectorConfiguration configuration;

        /// <summary>
        /// Schedule to execute the collection 
        /// </summary>
        private InstanceScheduler scheduler;

        /// <summary>
        /// check the work for threads
        /// </summary>
        private WorkChecker workChecker;

        /// <summary>
        /// handle the time review
        /// </summary>
        private Timer timerReview = null;

        /// <summary>
        /// queue process schedule
        /// </summary>
        private Queue<IList<InstanceConnection>> scheduledQueue;

        /// <summary>
        /// Instances of the scheduled group being handed out now; filled by ProcessBatchInstances
        /// and drained by RunBatch.
        /// </summary>
        private Queue<InstanceConnection> currentQueue;

        /// <summary>
        /// Filled by CollectNow; RunBatch dequeues from here before currentQueue, so these
        /// instances jump ahead of scheduled work.
        /// </summary>
        private Queue<InstanceConnection> priorityQueue;

        /// <summary>
        /// Tasks started by RunBatch; finished ones are pruned by ClearCompletedTasks when a batch
        /// reports completion.
        /// </summary>
        IList<Task> runningTasks;

        /// <summary>
        /// Pool built once by ConfigureBatches; each BatchId equals its position in the list.
        /// </summary>
        private IList<Batch> batches;

        private IInstanceDAO instanceDao;

        private IDAOProvider daoProvider;

        /// <summary>
        /// True once the group last taken from scheduledQueue has been fully assigned, meaning both
        /// currentQueue and priorityQueue are empty; while false, no further group is dequeued.
        /// </summary>
        private bool isCurrentWorkAddresed;
        
        /// <summary>
        /// Cleared by OnDigesterIsFull and set again by OnDigesterIsFree; while false, no instances
        /// are assigned to batches.
        /// </summary>
        private bool isDigesterAvailable;
        #endregion Variables Declaration

        #region Properties
        /// <summary>
        /// Counts waiting groups, not instances: two pending groups of 10 instances each give 2.
        /// </summary>
        public int CountCurrentQueue { get  { return scheduledQueue.Count; } }

        #endregion

        #region Constructor and Destructor
        /// <summary>
        /// Configuration errors are rethrown to the caller; any other exception is only logged, so
        /// construction still returns.
        /// </summary>
        public CollectorManager(IDAOProvider daoProvider, CollectorConfiguration configuration)
        {
            try
            {
                // Must run first, because it stores daoProvider, instanceDao and configuration,
                // which the scheduler and ConfigureBatches read.
                ValidateConfiguration(daoProvider, configuration);
                InitializeCollectorManager();
                ConfigureBatches();  // *m create a list of batches for collecting data
            }
            catch (InvalidDataCollectorConfigurationException)
            {
                // for now throw the same exeception try to cathc it and id something
                // related to the configuration is wrong maybe we can try it again
                throw;
            }
            catch (Exception ex)
            {
                Logger.Error("Exception starting the collector manager");
                ExceptionLogger.Log(ex);
            }
        }

        #endregion Constructor and destructor

        #region Public Methods
        /// <summary>
        /// InitializeCollectorManager sets this to a CollectorDataProcess and wires its full/free
        /// events; a processor assigned later has no events wired by this class.
        /// </summary>
        public ICollectorDataProcess DataProcessor { get; set; }

        /// <summary>
        /// Start the collector manager
        /// </summary>
        public void Start()
        {
            var logger = Logger.GetLogger("CollectorManager");
            try
            {
                // Both flags start true so the first scheduled group can be dequeued as soon as
                // the scheduler raises OnNeedToCollect.
                isCurrentWorkAddresed = true;
                isDigesterAvailable = true;

                // start schedule process
                scheduler.Start();
            }
            catch (Exception ex)
            {
                ExceptionLogger.Log(ex);
            }
        }

        public bool IsInstanceInTheQueue(int instanceId)
        {
            // Searches only groups still waiting in scheduledQueue; instances already moved to
            // currentQueue, priorityQueue or a batch are not found.
            return scheduledQueue.Count(instanceList => instanceList.Any(instance => instance.Id == instanceId)) > 0;
        }

        public int GetBatchesCount()
        {
            return batches.Count;
        }
        public int GetFreeBatchesCount()
        {
            return batches.Count(batch => !batch.IsBusy);
        }

        public int GetBusyBatchesCount()
        {
            return batches.Count(batch => batch.IsBusy);
        }
        /// <summary>
        /// Perform the collection of information to the instance passed in the request
        /// </summary>
        /// <param name="requests">the instance information to update its collected data</param>
        public void CollectNow(IList<CollectorRequest> requests)
        {
            // The whole loop runs under syncLockBatchCompleted, so batch-completion handlers
            // cannot dequeue while priority requests are being added.
            lock (syncLockBatchCompleted)
            foreach (CollectorRequest request in requests)
            {
                Logger.InfoFormat("Try to collect now for instance {0}", request.InstanceId);
                // An instance that is in a batch, in the priority queue or being digested is
                // reported as AlreadyRequested and is not queued again. Waiting in scheduledQueue
                // or currentQueue is not checked here.
                if (IsInstanceInProcess(request.InstanceId)) // *m  is the instance in the queue for collection?
                {
                    Logger.InfoFormat("The instance {0} is in process we don't need to collect now",request.InstanceId);
                    request.RequestStatus = RequestStatus.AlreadyRequested;  // *m enumeration (already requested)
                    continue;
                }
                // GetInstance returns null both for an unknown id and when the DAO throws, so
                // either case ends as Invalid.
                InstanceConnection instance = GetInstance(request.InstanceId);

                if (instance == null)
                {
                    Logger.ErrorFormat("The instance {0} is not available in the repository",request.InstanceId);
                    request.RequestStatus = RequestStatus.Invalid;
                    continue;
                }
                // *m stick the instance onto the priority queue.  this will cause it to be collected next. 
                AddInstanceToPriorityQueue(instance);
                // Succeeded only means the instance was queued, not that it has been collected.
                request.RequestStatus = RequestStatus.Succeeded;
            }
            // Runs once after all requests are queued, so new priority instances go straight to
            // any free batch; otherwise they wait until BatchIsCompleted refills batches.
            lock (syncLockBatchCompleted) AssignWorkFromCurrentQueue();  // *m  this is the only method called after our loop.  *m encapsulates the background work being done while the collector is running.
        }

        /// <summary>
        /// True if the instance is being collected by a batch, waiting in the priority queue, or
        /// being digested by DataProcessor.
        /// </summary>
        private bool IsInstanceInProcess(int id)
        {
            return IsInstanceRunningInABatch(id) 
                || IsInstanceInThePriotiryQueue(id) 
                || DataProcessor.IsInstanceInDigesterProcess(id);
        }
        
        /// <summary>
        /// *m  If you change the configuration of frequency while the collector is running, when you reset the configuration, 
        /// it picks up the new configuration for each instance. 
        /// It checks: 1) if the instance added, 2) updated, or
        /// 3) removed - and it updates the list of instances.
        /// 
        /// Update the configuration, add instances groups when new instances are added, 
        /// remove instances when they are removed
        /// </summary>
        /// <param name="changes">the configuration changes</param>
        public void UpdateConfigurationChanges(IList<InstanceChange> changes)
        {
            // Added and Updated ids both go to the scheduler's update call; any other ChangeType
            // is ignored.
            List<int> instanceToAdd = new List<int>();
            List<int> instanceToRemove = new List<int>();
            
            foreach (InstanceChange change in changes)
            {
                switch (change.ChangeType)
                {
                    case ChangeType.Added:
                    case ChangeType.Updated:
                        instanceToAdd.Add(change.InstanceId);
                        break;
                    case ChangeType.Removed:
                        instanceToRemove.Add(change.InstanceId);
                        break;
                    default:
                        break;
                }
            }

            // the added or updated instance do the same
            if (instanceToAdd.Count > 0)
            {
                AddOrUpdateInstances(instanceToAdd.ToArray());
            }
            if (instanceToRemove.Count > 0)
            {
                // remove the instances from scheduler and also from the any queue
                RemoveInstances(instanceToRemove.ToArray());
            }
        }

        /// <summary>
        /// Uses the same checks as CollectNow except digester membership. An existing instance that
        /// is neither queued nor running gets Unknow, since finished collections are not tracked
        /// here.
        /// </summary>
        public CollectorRequest GetCollectNowStatus(int instanceId)
        {
            CollectorRequest request = new CollectorRequest{InstanceId = instanceId};
            if (IsInstanceRunningInABatch(instanceId) || IsInstanceInThePriotiryQueue(instanceId))
            {
                request.RequestStatus = RequestStatus.AlreadyRequested;
                return request;
            } 
            InstanceConnection instanceConnection = GetInstance(instanceId);
            if (instanceConnection == null)
            {
                request.RequestStatus = RequestStatus.Invalid;
                return request;
            }
            request.RequestStatus = RequestStatus.Unknow;
            return request;
        }

        #endregion Public Methods

        #region Private Methods

        /// <summary>
        /// Only DAOException is caught, logged and turned into null; other exception types reach
        /// the caller.
        /// </summary>
        private InstanceConnection GetInstance(int instanceId)
        {
            try
            {
                return instanceDao.GetInstanceConnectionById(instanceId);
            }
            catch (DAOException ex)
            {
                ExceptionLogger.Log(ex);
                return null;
            }
        }

        private void InitializeCollectorManager()
        {
            // The queues are created before the scheduler and timer exist, since their handlers
            // enqueue into these queues.
            scheduledQueue = new Queue<IList<InstanceConnection>>();
            runningTasks = new List<Task>();
            currentQueue = new Queue<InstanceConnection>();
            priorityQueue = new Queue<InstanceConnection>();
            DataProcessor = new CollectorDataProcess();
            // These two handlers are what drive isDigesterAvailable.
            DataProcessor.OnDigesterIsFull += OnDigesterIsFull;
            DataProcessor.OnDigesterIsFree += OnDigesterIsFree;
           
            // System.Timers.Timer repeats by default, so once started it retries every minute
            // until TryToGetMoreWorkFromTheScheduledQueue stops it after dequeuing a group.
            timerReview = new Timer(DefaultTimeReviewMilliseconds);
            timerReview.Elapsed += (objectManager, sender) =>
            {
                lock (syncLockBatchCompleted) TryToGetMoreWorkFromTheScheduledQueue();
            };

            // WorkChecker is created before the scheduler because OnNeedToCollectInstances calls
            // RegisterNewWork on it.
            InitializeWorkChecker();
            // start the schedule the instance to collect
            InitializeInstanceScheduler();
            
        }

        private void InitializeWorkChecker()
        {
            // The old checker is unsubscribed before it is replaced, so it can no longer call
            // GroupWorkIsCompleted.
            if(workChecker != null)
            {
                workChecker.OnWorkCompleted -= GroupWorkIsCompleted;
                workChecker = null;
            }
            
            workChecker = new WorkChecker();
            workChecker.OnWorkCompleted += GroupWorkIsCompleted;
        }

        private void InitializeInstanceScheduler()
        {
            if (scheduler != null)
            {
                scheduler.OnNeedToCollect -= OnNeedToCollectInstances;
                scheduler = null;
            }
            // Relies on instanceDao having been set by ValidateConfiguration.
            scheduler = new InstanceScheduler(instanceDao);
        
            // handle the event to collect
            scheduler.OnNeedToCollect += OnNeedToCollectInstances;
        }

        /// <summary>
        /// The checks run in order, and each blocked case is retried later. No waiting group means
        /// return. If the current group is still being assigned, BatchIsCompleted retries. If the
        /// digester is full, OnDigesterIsFree retries. If the license is expired, the review timer
        /// starts. Only when all checks pass is one group dequeued. Callers hold
        /// syncLockBatchCompleted.
        /// </summary>
        private void TryToGetMoreWorkFromTheScheduledQueue()
        {
            if (scheduledQueue.Count == 0) { return;  }

            Logger.Verbose("Work available in the queue");

            if (!isCurrentWorkAddresed) {
                Logger.Verbose("The collector is still working. we need to wait..");
                return;
            }

            if (!isDigesterAvailable) {
                Logger.Info("The digester is busy. we need to wait the schedule collection process");
                return;
            }
                
            if (ConfigurationFacade.Instance.LicenseExpired)
            {
                Logger.Warn("The license is expired. Please add a valid license. The collector is not enabled");
                timerReview.Start();
                return;
            }

            // Work is flowing again, so timed retries stop; later attempts come from batch
            // completion and scheduler events.
            timerReview?.Stop();
            Logger.Verbose("Start processing the work...");

            ProcessBatchInstances(scheduledQueue.Dequeue());
        }

        /// <summary>
        /// Send the information to the queue into the batches to work in parallel
        /// </summary>
        /// <param name="instances"></param>
        private void ProcessBatchInstances(IList<InstanceConnection> instances)
        {
            // Cleared before queuing, so no other group is dequeued until
            // AssignWorkFromCurrentQueue finds both queues empty.
            isCurrentWorkAddresed = false;
            Logger.Verbose($"Processing {instances.Count} instances");
            foreach (InstanceConnection item in instances)
            {
                currentQueue.Enqueue(item);
            }

            AssignWorkFromCurrentQueue();
        }

        /// <summary>
        /// Fills free batches until one of three things happens: both queues are empty (the group
        /// then counts as addressed), the digester is full, or no batch is free. For example, with
        /// 3 free batches of 5 and 12 queued instances, the batches take 5, 5 and 2, and the flag
        /// is set to true.
        /// </summary>
        private void AssignWorkFromCurrentQueue()
        {
            while (true)
            {
                if ((currentQueue.Count == 0) && (priorityQueue.Count == 0))
                {
                    Logger.Debug("No more work in the queue");
                    isCurrentWorkAddresed = true;
                    return;
                }

                if (!isDigesterAvailable)
                {
                    Logger.Info("The digester is not available we need to stop the current collection of data");
                    return;
                }

                Batch freeBatch = GetFreeBatch();
                if (freeBatch == null)
                {
                    Logger.Debug("No free batch to use");
                    return;
                }

                Task task = RunBatch(freeBatch);
                runningTasks.Add(task);
            }
        }

        private Batch GetFreeBatch()
        {
            // Returns the first non-busy batch in list order, or null when all are busy.
            int batchId = GetFreeBatchId();
            if (batchId < 0) {return null; }

            Batch batch = batches.First(batch => batch.BatchId == batchId);
            return batch;
        }

        private int GetFreeBatchId()
        {
            var numberOfFreeBatches = batches.Count(batch => !batch.IsBusy);
            if (numberOfFreeBatches <= 0)
            {
                return - 1;
            }
            
            return batches.First(batch => !batch.IsBusy).BatchId;
        }

        /// <summary>
        /// Takes up to MaxNumberOfInstances instances, priority queue first. An instance already in
        /// process is dropped from the queue but still uses a slot, so with a maximum of 5 and one
        /// duplicate, at most 4 are assigned.
        /// </summary>
        private Task RunBatch(Batch freeBatch)
        {
            List<InstanceConnection> assignedInstances = new List<InstanceConnection>();
            for (int i = 0; i < freeBatch.MaxNumberOfInstances; ++i)
            {
                if ((currentQueue.Count == 0) && (priorityQueue.Count == 0))
                {
                    break;
                }

                var instance = priorityQueue.Count > 0 ? priorityQueue.Dequeue() : currentQueue.Dequeue();
                if (IsInstanceInProcess(instance.Id))
                {
                    Logger.InfoFormat("The instance {0}{1} is already in process. Dismiss batch execution", 
                        instance.Id, instance.Name);
                    continue;
                }
                assignedInstances.Add(instance);
            }
            // The batch is marked busy on the calling thread before its task starts, so the
            // assignment loop's next GetFreeBatch cannot pick it again. This happens even when no
            // instance was assigned.
            freeBatch.IsBusy = true;
            return Task.Factory.StartNew(() =>
            {
                freeBatch.StartCollecting(assignedInstances);
                
            });
        }

        private void ConfigureBatches()
        {
            // Runs before the counts are read, so batch size and number reflect any automatic
            // reconfiguration.
            configuration.ReConfigureIfAutomaticEnabled();
            batches = new List<Batch>();
            for (int i = 0; i < configuration.NumberOfBatches; ++i)
            {
                // Each batch gets its own instance DAO from the provider.
                Batch newBatch = new Batch(daoProvider.GetInstanceDAO())
                {
                    BatchId = i,
                    IsBusy = false,
                    MaxNumberOfInstances = configuration.NumberOfInstancesPerBatche
                };
                // Per-instance results are sent to the digester through ProcessDataToDigest, and
                // the end of a batch triggers refilling through BatchIsCompleted.
                newBatch.OnDataReadyToDigest += ProcessDataToDigest;
                newBatch.OnCompleted += BatchIsCompleted;
                batches.Add(newBatch);
            }
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="config"></param>
        private void ValidateConfiguration(IDAOProvider newDaoProvider, CollectorConfiguration config)
        {
            // Throws InvalidDataCollectorConfigurationException for a null provider, a null
            // configuration, or a non-positive batch count or batch size; the fields are assigned
            // only after every check passes.
            if (newDaoProvider == null)
            {
                throw new InvalidDataCollectorConfigurationException(Messages.NullInstanceDAO);
            }
            if (config == null)
            {
                throw new InvalidDataCollectorConfigurationException(Messages.NullCollectorConfiguration);
            }

            if(config.NumberOfBatches <= 0 || config.NumberOfInstancesPerBatche <= 0)
            {
                throw new InvalidDataCollectorConfigurationException(Messages.CollectorConfigurationInvalid);
            }
            this.daoProvider = newDaoProvider;
            this.instanceDao = newDaoProvider.GetInstanceDAO();
            this.configuration = config;
        }

        
        /// <summary>
        /// Removes one completed task per pass and rescans the list, stopping when no completed
        /// task remains; unfinished tasks stay.
        /// </summary>
        private void ClearCompletedTasks()
        {
            while (true)
            {
                if (runningTasks == null) { return; }
                if (runningTasks.Count <= 0) { return; }
                int completedTskCount = runningTasks.Count(task => task.IsCompleted);
                if (completedTskCount <= 0) { return; }

                Task completeTask = runningTasks.First(task => task.IsCompleted);
                runningTasks.Remove(completeTask);
            }
        }

        private void AddInstanceToPriorityQueue(InstanceConnection instanceConnection)
        {
            priorityQueue.Enqueue(instanceConnection);
        }

        private bool IsInstanceRunningInABatch(int instanceId)
        {
            if (batches == null) { return false;}
            if (batches.Count == 0) { return false; }

            // Asks each batch whether it is currently collecting the given id.
            return batches.Count(batch => batch.IsColletingInstance(instanceId)) > 0;
        }

        private bool IsInstanceInThePriotiryQueue(int instanceId)
        {
            if (priorityQueue == null) { return false; }
            if (priorityQueue.Count == 0) { return false; }

            return priorityQueue.Count(instance => instance.Id == instanceId) > 0;
        }

        /// <summary>
        /// A null scheduler is logged with the same message as null ids.
        /// </summary>
        private void AddOrUpdateInstances(int[] instanceIds)
        {
            if (instanceIds == null || scheduler == null)
            {
                Logger.Error("The list of instances to update is null");
                return;
            }
            scheduler.UpdateInstanceConfiguration(instanceIds);
        }

        private void RemoveInstances(int[] instanceIds)
        {
            if (instanceIds == null || scheduler == null || instanceIds.Length <= 0)
            {
                Logger.Error("The list of instances to update is null");
                return;
            }

            // The ids' work is marked complete first, then they are removed from the scheduler,
            // then pending digestion is cancelled; queues and running batches are not touched
            // here.
            workChecker.CompleteWorkFor(instanceIds);
            scheduler.RemoveInstanceConfiguration(instanceIds);
            DataProcessor.CancelDigestedInstances(instanceIds);
        }

        #endregion Private Methods

        #region Event Handler

        /// <summary>
        /// Serializes digest submissions arriving from the batch tasks.
        /// </summary>
        private readonly object syncLockDigest = new object();

        /// <summary>
        /// each batch have collected one instance, start to digest here
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args"></param>
        private void ProcessDataToDigest(object sender, BatchArgs args)
        {
            lock (syncLockDigest)
            {
                if (args == null)
                {
                    Logger.Error("The arguments to process data is null");
                    return;
                }

                if (args.ResultInstance == null)
                {
                    Logger.Error("The instance to digest is null");
                    return;
                }

                Logger.Debug(string.Format("Digest instance {0} from the batch {1} ",
                    args.ResultInstance.Id, args.BatchId));
                
                // When digestion ends, the instance is registered as done under its
                // ScheduledSeconds, the same value groups use as GroupId. This is what eventually
                // fires GroupWorkIsCompleted; a null task registers nothing.
                Task digesterTask = DataProcessor.ProcessData(args.ResultInstance);
                digesterTask?.ContinueWith(task =>
                {
                    Logger.InfoFormat("Complete digester task for instance {0} schedule group {1}",
                        args.ResultInstance.Id, args.ResultInstance.ScheduledSeconds);
                    workChecker.RegisterCompletedWork(args.ResultInstance.ScheduledSeconds, args.ResultInstance.Id);
                });
            }
        }

        /// <summary>
        /// Guards the three queues, runningTasks and the flag transitions; the paths that dequeue
        /// or assign work take this lock.
        /// </summary>
        private readonly object syncLockBatchCompleted = new object();

        /// <param name="sender">caller object</param>
        /// <param name="args"></param>
        private void BatchIsCompleted(object sender, BatchArgs args)
        {
            // First prunes finished tasks, then refills batches from the current and priority
            // queues; the next scheduled group is tried only if that emptied both queues.
            lock (syncLockBatchCompleted)
            {
                Logger.Verbose($"Batch completed {args.BatchId}");
                ClearCompletedTasks();
                AssignWorkFromCurrentQueue();

                if (!isCurrentWorkAddresed) {
                    Logger.Verbose("The collector is still working. we need to wait..");
                    return;
                }

                TryToGetMoreWorkFromTheScheduledQueue();
            }
        }

        /// <summary>
        /// Serializes new-group handling with group completion so that registering work and
        /// restarting a schedule do not interleave.
        /// </summary>
        private readonly object syncLockScheduler = new object();
        private void OnNeedToCollectInstances(object sender, InstanceConnectionsArgs args)
        {
            lock (syncLockScheduler)
            {
                Logger.InfoFormat("Need to collect for the group schedule time {0} Number of instances {1}", args.GroupId, args.Instances.Count);

                // Lock order here is syncLockScheduler, then syncLockBatchCompleted.
                lock (syncLockBatchCompleted) scheduledQueue.Enqueue(args.Instances);

                var instanceIds = new List<int>();
                foreach (InstanceConnection instance in args.Instances)
                {
                    instanceIds.Add(instance.Id);
                }

                // A false result is only logged; the group stays queued and is still collected.
                if (!workChecker.RegisterNewWork(args.GroupId, instanceIds.ToArray()))
                {
                    Logger.Warn($"We are trying to add work for the group id {args.GroupId} but the previous one is not completed");
                }

                lock (syncLockBatchCompleted) TryToGetMoreWorkFromTheScheduledQueue();
            }
        }

        /// <param name="sender">The caller object. Probably a WorkChecker instance</param>
        /// <param name="args">the result sent by the caller</param>
        private void GroupWorkIsCompleted(object sender, WorkCheckerArgs args)
        {
            lock (syncLockScheduler)
            {
                Logger.InfoFormat("All the work for group {0} is completed. Start schedule again", args.GroupId);
                scheduler.StartSchedulingGroup(args.GroupId);
            }
        }

        /// <summary>
        /// Only clears the flag; the assignment paths check it and stop handing out instances.
        /// </summary>
        private void OnDigesterIsFull(object sender, EventArgs args)
        {
            // pause the collection and wait for the digester free of data
            isDigesterAvailable = false;
            Logger.InfoFormat("Digester is busy we need to stop the collection process");
        }

        /// <summary>
        /// Returns early if the digester was already available. Otherwise it finishes any instances
        /// left in the current or priority queue first, and only when both are empty tries the next
        /// scheduled group.
        /// </summary>
        private void OnDigesterIsFree(object sender, EventArgs args)
        {
            // no need to do anything
            if (isDigesterAvailable) { return; }

            // re-start the schedule
            Logger.InfoFormat("Digester is available again we need to try to collect again");
            isDigesterAvailable = true;

            // look if we still have somore work to do?
            if (currentQueue.Count > 0 || priorityQueue.Count > 0)
            {
                Logger.Info("Continue with the collection of the current queue");
                lock (syncLockBatchCompleted) AssignWorkFromCurrentQueue();
                return;
            }

            // start again the schedule
            Logger.Info("Continue with the schedule queue");
            lock (syncLockBatchCompleted) TryToGetMoreWorkFromTheScheduledQueue();
        }

        #endregion Event Handler
    }
}
