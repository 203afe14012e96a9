/*
 * Groups the managed SQL instance connections by their ScheduledSeconds value into
 * InstanceGroupSchedule objects, one per distinct interval, and passes each group's readiness
 * event on to this class's own OnNeedToCollect subscribers. The constructor loads the connections
 * through IInstanceDAO and builds the groups, but they stay idle until Start attaches the
 * forwarding handler and starts each one. Later updates and removals by instance id move
 * connections between groups, create and start a group for a new interval, and drop a group once
 * it holds no connections. All group state lives in the scheduleGroups dictionary that these paths
 * share.
 */
using Melretro.SQLEnterpriseJobManager.Common;
using Melretro.SQLEnterpriseJobManager.Core.Exceptions;
using Melretro.SQLEnterpriseJobManager.Core.DAO;
using Melretro.SQLEnterpriseJobManager.Core.Domain;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace Melretro.SQLEnterpriseJobManager.Core.Collector
{
    public class InstanceScheduler
    {
        /// <summary>
        /// Raised with args.Instances set to the ready group's current connections.
        /// </summary>
        public event EventHandler<InstanceConnectionsArgs> OnNeedToCollect;

        /// <summary>
        /// Serializes the forwarding in GroupScheduleReady, so subscribers receive one group's
        /// event at a time even when several group schedules fire together.
        /// </summary>
        private readonly object syncLock = new object();

        private static readonly TracerX.Logger Logger = TracerX.Logger.GetLogger(typeof(InstanceScheduler));

        /// <summary>
        /// Loaded once in DefineScheduleGroups; later updates change the groups, not this list.
        /// </summary>
        private IList<InstanceConnection> allManagedInstanceConnections;
        private readonly IInstanceDAO instanceDao;

        /// <summary>
        /// Keyed by interval in seconds; the same key is the group id that GroupScheduleReady looks
        /// up from args.GroupId.
        /// </summary>
        private ConcurrentDictionary<ulong, InstanceGroupSchedule> scheduleGroups;

        public InstanceScheduler(IInstanceDAO instanceDao)
        {
            this.instanceDao = instanceDao;
            scheduleGroups = new ConcurrentDictionary<ulong, InstanceGroupSchedule>();

            // Groups built here raise nothing until Start runs.
            DefineScheduleGroups();
        }

        public void Start()
        {
            TracerX.Logger.GetLogger("InstanceScheduler");
            // Each group built at construction gets the forwarding handler and is started; groups
            // created later are started in AddToSchedulerGroups instead.
            foreach (ulong groupScheduleKey in scheduleGroups.Keys)
            {
                InstanceGroupSchedule groupSchedule = scheduleGroups[groupScheduleKey];
                InitializeGroup(groupSchedule);
            }
        }

        /// <summary>
        /// Returns the number of connections in the group for that interval, or 0 when no group
        /// uses the interval.
        /// </summary>
        public int GetInstanceGroupCountBySchedule(ulong scheduleSeconds)
        {
            if (!scheduleGroups.ContainsKey(scheduleSeconds))
            {
                return 0;
            }

            return scheduleGroups[scheduleSeconds].GetConnections().Count;
        }

        /// <summary>
        /// Starts the group directly without attaching GroupScheduleReady; an unknown id is only
        /// logged.
        /// </summary>
        public void StartSchedulingGroup(ulong groupId)
        {
            if (!scheduleGroups.ContainsKey(groupId))
            {
                Logger.Verbose($"The group schedule {groupId} not exists.");
                return;
            }

            Logger.Verbose($"Scheduling group {groupId}");
            scheduleGroups[groupId].Start();
        }

        /// <summary>
        /// Each id is reloaded from the DAO, so group placement follows the stored configuration; a
        /// null result is logged and skipped in UpdateInstanceConnection.
        /// </summary>
        public void UpdateInstanceConfiguration(int[] instanceIds)
        {
            foreach (int instanceId in instanceIds)
            {
                Logger.DebugFormat("Try to update instance configuration for instance id {0}", instanceId);

                UpdateInstanceConnection(instanceDao.GetInstanceConnectionById(instanceId));
            }
        }

        public void RemoveInstanceConfiguration(int[] instanceIds)
        {
            foreach (int instanceId in instanceIds)
            {
                Logger.DebugFormat("Try to remove instance configuration for instance id {0}", instanceId);

                RemoveInstance(instanceId);
            }
        }

        /// <summary>
        /// The handler is attached before Start, so events the group raises once started reach
        /// GroupScheduleReady.
        /// </summary>
        private void InitializeGroup(InstanceGroupSchedule groupSchedule)
        {
            groupSchedule.OnNeedToCollect += GroupScheduleReady;
            groupSchedule.Start();
        }

        private void UpdateInstanceConnection(InstanceConnection updatedInstanceConnection)
        {
            if (updatedInstanceConnection == null)
            {
                Logger.Verbose("The instance to update is null");
                return;
            }

            // Zero means the id is in no group; a known id goes through UpdateInstanceInGroups,
            // which moves it even if its interval is unchanged.
            ulong currentInstanceGroupLocation = GetGroupIfInstanceAlreadyExits(updatedInstanceConnection.Id);

            if (currentInstanceGroupLocation == 0)
            {
                Logger.DebugFormat("Adding the instance {0} to the scheduler.", updatedInstanceConnection.Id);
                AddToSchedulerGroups(updatedInstanceConnection);
                return;
            }

            Logger.DebugFormat("Updating instance {0} in the scheduler.", updatedInstanceConnection.Id);
            UpdateInstanceInGroups(updatedInstanceConnection, currentInstanceGroupLocation);
        }

        /// <summary>
        /// First throws when no group holds the id, and the catch turns that, or any other failure,
        /// into 0; otherwise the key of the first matching group is returned.
        /// </summary>
        private ulong GetGroupIfInstanceAlreadyExits(int instanceId)
        {
            try
            {
                return scheduleGroups.First(pair => pair.Value.GetConnections().Any(instance => instance.Id == instanceId)).Key;
            }
            catch (Exception)
            {
                return 0;
            }
        }

        private void DefineScheduleGroups()
        {
            try
            {
                allManagedInstanceConnections = instanceDao.GetAllInstanceConnections();

                Logger.Verbose($"Retrieved {allManagedInstanceConnections.Count} instance connections");

                // Example: connections with intervals 60, 60 and 300 yield two groups, key 60 with
                // two connections and key 300 with one.
                var groupedConnections = from instance in allManagedInstanceConnections
                    group instance by instance.ScheduledSeconds
                    into instanceGroup
                    select new {ScheduleSeconds = instanceGroup.Key, InstancesConnections = instanceGroup.ToList()};

                foreach (var groupConnection in groupedConnections)
                {
                    Logger.Debug($"Add new group id {groupConnection.ScheduleSeconds} with {groupConnection.InstancesConnections.Count} instances.");

                    var groupSchedule = new InstanceGroupSchedule(groupConnection.InstancesConnections);
                    // Keys are distinct after grouping, so TryAdd fails only if the dictionary
                    // already held that key.
                    if (scheduleGroups.TryAdd(groupConnection.ScheduleSeconds, groupSchedule))
                    {
                        Logger.Debug("A schedule was added successfully to the schedule group");
                    }
                    else
                    {
                        Logger.Debug("A schedule was not added to the schedule group");
                    }
                }
            }
            catch (DAOException dao)
            {
                // The exception is logged and not rethrown, so the constructor still completes; if
                // loading itself failed, no groups exist until instances are added through
                // UpdateInstanceConfiguration.
                Logger.Error("Error getting the instance connections");
                ExceptionLogger.Log(dao);
            }
        }

        private void GroupScheduleReady(object sender, InstanceConnectionsArgs args)
        {
            lock (syncLock)
            {
                if (OnNeedToCollect != null)
                {
                    // A group removed from the dictionary after its last connection left is
                    // ignored here.
                    if (!scheduleGroups.ContainsKey(args.GroupId))
                    {
                        return;
                    }
                    // Connections are read when the event is forwarded, so changes made since the
                    // group started are included.
                    args.Instances = scheduleGroups[args.GroupId].GetConnections();
                    OnNeedToCollect(this, args);
                }
            }
        }

        private void AddToSchedulerGroups(InstanceConnection newInstance)
        {
            // When a group for the interval exists, the connection joins it and that group's
            // schedule keeps running.
            if (scheduleGroups.ContainsKey(newInstance.ScheduledSeconds))
            {
                var groupSchedule = scheduleGroups[newInstance.ScheduledSeconds];
                groupSchedule.AddNewInstance(newInstance);
                Logger.DebugFormat("Add instance {0} to the existing group {1}", newInstance.Id, newInstance.ScheduledSeconds);
            }
            else
            {
                // With no group for the interval yet, one is created holding just this connection
                // and started at once, because Start only covered the groups built at
                // construction.
                var groupSchedule = new InstanceGroupSchedule(new List<InstanceConnection> {newInstance});
                if (scheduleGroups.TryAdd(newInstance.ScheduledSeconds, groupSchedule))
                {
                    Logger.Debug("A schedule was added successfully to the schedule group");
                }
                else
                {
                    Logger.Debug("A schedule was not added to the schedule group");
                }
                Logger.DebugFormat("Add instance {0} to the new group {1}", newInstance.Id, newInstance.ScheduledSeconds);
                InitializeGroup(groupSchedule);
            }
        }

        private void UpdateInstanceInGroups(InstanceConnection newInstance, ulong oldLocationGroup)
        {
            // Example: instance 7 moving from 60 to 300 seconds leaves group 60, which is dropped
            // if now empty, then joins group 300 or creates and starts it.
            var groupSchedule = scheduleGroups[oldLocationGroup];
            groupSchedule.RemoveInstance(newInstance);
            RemoveGroupIfEmpty(oldLocationGroup);
            AddToSchedulerGroups(newInstance);
        }

        private void RemoveInstance(int instanceId)
        {
            ulong instanceLocationGroup = GetGroupIfInstanceAlreadyExits(instanceId);
            // 0 is the not-found value from GetGroupIfInstanceAlreadyExits; unknown ids are logged
            // as errors and skipped.
            if (instanceLocationGroup <= 0)
            {
                Logger.ErrorFormat("We couldn't get the instance {0}", instanceId);
                return;
            }

            var groupSchedule = scheduleGroups[instanceLocationGroup];
            // The group's removal is given a connection carrying only the Id.
            groupSchedule.RemoveInstance(new InstanceConnection {Id = instanceId});

            RemoveGroupIfEmpty(instanceLocationGroup);
        }

        /// <summary>
        /// The key must exist, as the indexer throws otherwise; the entry is taken out of the
        /// dictionary once its connection count reaches zero.
        /// </summary>
        private void RemoveGroupIfEmpty(ulong groupId)
        {
            var groupSchedule = scheduleGroups[groupId];
            if (groupSchedule.GetConnections().Count <= 0)
            {
                scheduleGroups.TryRemove(groupId, out groupSchedule);
                Logger.DebugFormat("The group {0} was removed", groupId);
            }
        }
    }
}
