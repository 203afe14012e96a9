using Melretro.SQLEnterpriseJobManager.Core.Domain;
using Melretro.SQLEnterpriseJobManager.Core.Exceptions.Collector;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Timers;

namespace Melretro.SQLEnterpriseJobManager.Core.Collector
{
    /// <summary>
    /// Timer for one group of instances that share the same ScheduledSeconds. The interval is used
    /// as the group id.
    /// </summary>
    public class InstanceGroupSchedule
    {
        #region Variables Declaration
        /// <summary>
        /// List of instance to collect in this group
        /// </summary>
        IList<InstanceConnection> instanceConnections;

        /// <summary>
        /// Time to trigger the collection
        /// </summary>
        ulong scheduleSeconds;

        /// <summary>
        /// Thimer to control the process
        /// </summary>
        Timer timer;
        #endregion Variables Declaration

        #region Events Declaration
        /// <summary>
        /// This event will be raised when it need to collect the instances
        /// </summary>
        public event EventHandler<InstanceConnectionsArgs> OnNeedToCollect;

        #endregion Events Declaration

        #region Constructor and Destructor
        public InstanceGroupSchedule(IList<InstanceConnection> instanceConnections)
        {
            this.ConfigureGroup(instanceConnections);
        }

        #endregion Constructor and destructor

        #region Public Methods
        public IList<InstanceConnection> GetConnections()
        {
            return this.instanceConnections;
        }
        /// <summary>
        /// start the process to schedule the tasks
        /// </summary>
        public void Start()
        {
            // The timer stops itself on every tick, so Start must be called again for each cycle.
            this.timer.Start();
        }

        /// <summary>
        /// add a new instance to the group
        /// </summary>
        /// <param name="newInstance">the new instance information</param>
        public void AddNewInstance(InstanceConnection newInstance)
        {
            // ScheduledSeconds is not checked here, unlike in the constructor.
            this.instanceConnections.Add(newInstance);
        }

        /// <summary>
        /// Remove an instance from the schedule
        /// </summary>
        /// <param name="instanceToRemove">the instance to remove</param>
        internal void RemoveInstance(InstanceConnection instanceToRemove)
        {
            // Matches by Id, not by reference, so a different copy of the same instance is still
            // removed.
            if (instanceConnections.Count(instace => instace.Id == instanceToRemove.Id) > 0)
            {
                InstanceConnection connectionToRemove = instanceConnections.First(instace => instace.Id == instanceToRemove.Id);
                this.instanceConnections.Remove(connectionToRemove);
            }
        }

        #endregion Public Methods

        #region Private Methods

        /// <summary>
        /// Create a group of data
        /// </summary>
        /// <param name="instanceConnectionList"></param>
        private void ConfigureGroup(IList<InstanceConnection> instanceConnectionList)
        {
            // A group cannot be empty, because its interval comes from the first element.
            if(instanceConnectionList == null)
            {
                throw new InvalidDataCollectorConfigurationException(
                    Messages.NullGroupSchedulerParameters);
            }
            if(instanceConnectionList.Count == 0)
            {
                throw new InvalidDataCollectorConfigurationException(
                    Messages.EmptyGroupSchedulerParameters);
            }

            this.instanceConnections = instanceConnectionList;
            // For example, 300 seconds gives a 300000 ms interval and a GroupId of 300.
            this.scheduleSeconds = instanceConnectionList[0].ScheduledSeconds;
            if (instanceConnectionList.Any(connection => connection.ScheduledSeconds != scheduleSeconds)){
                throw new InvalidDataCollectorConfigurationException(
                    Messages.AllTheGroupScheduleMustBeTheSame);
            }
            this.timer = new Timer { Interval = scheduleSeconds * 1000};
            this.timer.Elapsed += TimerElapsed;
        }

        #endregion Private Methods

        #region Event Handler
        /// <summary>
        /// the timer is elapsed
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void TimerElapsed(object sender, ElapsedEventArgs e)
        {
            // Stops first, so the next collection waits for an explicit restart instead of firing
            // while the last one is still running.
            timer.Stop();
            if (OnNeedToCollect != null)
            {
                // Only GroupId is set here; Instances stays null.
                OnNeedToCollect(this, new InstanceConnectionsArgs { GroupId = scheduleSeconds});
            }
        }

        #endregion Event Handler
    }
}
