using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Melretro.SQLEnterpriseJobManager.Common;
using Melretro.SQLEnterpriseJobManager.Core.Domain;
using Melretro.SQLEnterpriseJobManager.Core.Facade;
using Melretro.SQLEnterpriseJobManager.Core.Services.Digester;
using System.Collections.Generic;
using System.Timers;
using System.Data.SqlClient;
using TracerX;
using TaskStatus = System.Threading.Tasks.TaskStatus;

namespace Melretro.SQLEnterpriseJobManager.Core.Collector
{
    /// <summary>
    ///  Implementation of the collector process
    /// </summary>
    public class CollectorDataProcess : ICollectorDataProcess
    {
        #region Constants
        const int MaxDigesterTasksInProgress = 4;
        const int MinDigesterTasksInProgress = 2;
        #endregion
        #region Attributes
        private static readonly Logger logger = Logger.GetLogger(typeof(CollectorDataProcess));
        private static readonly object SyncDeleteDigesterTasks = new object();

        IList<DigesterTask> digesterTasks;
        System.Timers.Timer digesterMonitorTimer;
        #endregion

        #region Events 
        /// <summary>
        /// Event indicating that all digester services in use
        /// </summary>
        public event EventHandler<EventArgs> OnDigesterIsFull;
        /// <summary>
        /// Event indicating that there are free digester services
        /// </summary>
        public event EventHandler<EventArgs> OnDigesterIsFree;

        #endregion

        #region Constructors

        public CollectorDataProcess()
        {
            this.digesterTasks = new List<DigesterTask>();

            // The timer checks every 10 seconds and runs on a thread pool thread, so this handler
            // can overlap with ProcessData.
            digesterMonitorTimer = new System.Timers.Timer() { Interval = 10000.0 };
            digesterMonitorTimer.Elapsed += new ElapsedEventHandler(VerifyDigesterAvailability);
            digesterMonitorTimer.Start();
        }
        #endregion

        #region Methods

        /// <summary>
        /// Method to execute the digester process
        /// </summary>
        /// <param name="data">Instance to process</param>
        public Task ProcessData(Instance data)
        {
            logger.DebugFormat("Call to digest for instance Id = {0} Name = {1} Group Id {2}", data.Id, data.Name, data.ScheduledSeconds);

            InstanceConnection conn;

            try
            {
                conn = ServiceFacade.Instance.InstanceService.GetInstanceConnectionById(data.Id);
                // With no connection nothing is digested and null is returned, so callers must
                // handle a null task.
                if (conn == null)
                {
                    return null;
                }

            }
            catch (Exception ex)
            {
                ExceptionLogger.Log(logger, $"Error getting the instance {data.Id}", ex);
                return null;
            }

            // The full check runs before the new task is added, so up to four running tasks exist
            // when this fires and the new one still starts; the event only signals, it does not
            // block.
            if (digesterTasks.Count(digesterTask => digesterTask.Task.Status == TaskStatus.Running) >= MaxDigesterTasksInProgress)
            {
                OnDigesterIsFull?.Invoke(this, new EventArgs()); 
            }

            // Each task gets its own source, so cancelling one instance leaves the others running.
            var tokenSource = new CancellationTokenSource();

            Services.Digester.Digester digester = ServiceFactory.Instance.GetDigester();

            Task taskBase = digester.DigestInstance(data, tokenSource.Token);

            lock (SyncDeleteDigesterTasks)
            {
                digesterTasks.Add(new DigesterTask()
                {
                    InstanceId = data.Id,
                    Task = taskBase,
                    CancellationSource = tokenSource
                });
            }

            DeleteCompletedTasks();

            return taskBase;
        }

        /// <summary>
        /// Indicates if an instance is in the process of digestion
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public bool IsInstanceInDigesterProcess(int id)
        {
            // Finished tasks stay in the list until the next ProcessData call, so this checks
            // completion rather than only membership.
            return digesterTasks.Any(digesterTask => digesterTask.InstanceId == id && !digesterTask.Task.IsCompleted);
        }

        /// <summary>
        /// Tells the digester to cancel the arrays of instance Ids that are passed. This occurs mostly when the remove instances operation occurs
        /// in the web console
        /// </summary>
        /// <param name="instanceIds"></param>
        public void CancelDigestedInstances(int[] instanceIds)
        {
            try
            {
                lock (SyncDeleteDigesterTasks)
                {
                    foreach (int instanceId in instanceIds)
                    {
                        // While it is possible that the digester could be in the midst of inserting data into the database, it will handle
                        // the cancelled operation and log the error. We may later want to handle preventing the cancellation if it is currently inserting data
                        // but for now we cancel digestion during data insertion
                        foreach (var task in digesterTasks.Where(task => task.InstanceId == instanceId))
                        {
                            logger.WarnFormat("Try to cancel the digester operation for instance {0}", instanceId);
                            // Cancelling a task that has already finished has no effect, so
                            // entries awaiting removal are harmless here.
                            task.CancellationSource.Cancel();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ExceptionLogger.Log(logger, "Error in the cancellation process. " + ex.Message, ex);
            }
        }

        private void DeleteCompletedTasks()
        {
            lock (SyncDeleteDigesterTasks)
            {
                logger.InfoFormat("Number of digester tasks in process {0}", digesterTasks.Count);

                // Every task in the list counts here, including ones started by this call, so a
                // digestion that finishes at once is dropped before the task is returned to the
                // caller.
                while (digesterTasks != null && digesterTasks.Count > 0 && digesterTasks.Count(task => task.Task.IsCompleted || task.Task.IsFaulted || task.Task.IsCanceled) > 0)
                {
                    try
                    {
                        // IsCompleted is also true for faulted and cancelled tasks, so the extra
                        // checks change nothing.
                        DigesterTask task = digesterTasks.First(ts => ts.Task.IsCompleted || ts.Task.IsFaulted || ts.Task.IsCanceled);
                        digesterTasks.Remove(task);
                    }
                    catch (Exception ex)
                    {
                        ExceptionLogger.Log("Error removing cmpleted tasks", ex);
                        // Leaving the loop after a failed remove keeps it from spinning on the
                        // same entry.
                        break;
                    }
                }
            }
        }

        private void VerifyDigesterAvailability(object sender, EventArgs args)
        {
            // Between two and four running tasks neither event fires here, so listeners see a gap:
            // full is raised at four or more, free only at two or fewer.
            if (digesterTasks.Count(digesterTask => digesterTask.Task.Status == TaskStatus.Running) <= MinDigesterTasksInProgress)
            {
                OnDigesterIsFree?.Invoke(this, new EventArgs());
            }
        }


        #endregion
    }
}
