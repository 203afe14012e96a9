/*
 * Tracks sets of work, one per group code, recording which instances in each set have reported
 * completion, and raises OnWorkCompleted once every instance in a set is done. A set is opened
 * with RegisterNewWork; completions arrive by group and instance through RegisterCompletedWork, or
 * by instance id alone through CompleteWorkFor, which first finds the instance's group. A finished
 * set is removed, so the same group code can be registered again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TracerX;

namespace Melretro.SQLEnterpriseJobManager.Core.Collector
{
    public class WorkChecker
    {
        private static Logger logger = Logger.GetLogger(typeof(WorkChecker));

        public event EventHandler<WorkCheckerArgs> OnWorkCompleted;

        /// <summary>
        /// One entry per instance in a registered set; being a class, marking IsCompleted changes
        /// the stored record.
        /// </summary>
        private class InstanceWorkRecord
        {
            public int InstanceId { get; set; }
            public bool IsCompleted { get; set; }
        }

        private readonly object syncRegisterWork = new object();

        /// <summary>
        /// Maps a group code to that group's records; an entry is removed as soon as all its
        /// records are completed.
        /// </summary>
        private Dictionary<ulong, IEnumerable<InstanceWorkRecord>> currentWorkList;

        public WorkChecker()
        {
            currentWorkList = new Dictionary<ulong, IEnumerable<InstanceWorkRecord>>();
        }

        /// <summary>
        /// Number of sets still open.
        /// </summary>
        public int CountWorksInProgress
        {
            get { return currentWorkList.Count; }
        }

        /// <summary>
        /// Returns false without changes when the group already has open work, so a group cannot be
        /// registered twice before it finishes; an empty instance list still opens a set with no
        /// records.
        /// </summary>
        public bool RegisterNewWork(ulong codeGroup, IEnumerable<int> instanceCodes)
        {
            lock (syncRegisterWork)
            {
                if (currentWorkList.ContainsKey(codeGroup))
                {
                    return false;
                }

                logger.InfoFormat("Register new work for group {0}", codeGroup);

                var workRecords = instanceCodes
                    .Select(instanceCode => new InstanceWorkRecord {InstanceId = instanceCode, IsCompleted = false}).ToList();

                currentWorkList.Add(codeGroup, workRecords);
                return true;
            }
        }

        /// <summary>
        /// Example: group 60 registered with instances 1 and 2; completing 1 returns true with one
        /// task left; completing 2 removes the group, raises OnWorkCompleted and returns true;
        /// completing 2 again returns false because the group is gone.
        /// </summary>
        public bool RegisterCompletedWork(ulong codeGroup, int instanceId)
        {
            InstanceWorkRecord workDone;
            bool finishCurrentGoup;
            lock (syncRegisterWork)
            {
                logger.InfoFormat("Try to register complete work for {0} in the group {1}. ", instanceId, codeGroup);

                // Validate if needed worker is already in process or even has been completed to avoid duplicates records
                if (!currentWorkList.ContainsKey(codeGroup))
                {
                    return false;
                }

                var workRecords = currentWorkList[codeGroup];
                // Stored values are lists, so the cast reuses them; the records are shared objects
                // either way, so changes persist.
                var currentWork = workRecords as IList<InstanceWorkRecord> ?? workRecords.ToList();
                // Returns false for an instance not in the set or already marked complete.
                if (currentWork.Count(workRecord => workRecord.InstanceId == instanceId && !workRecord.IsCompleted) <= 0)
                {
                    return false;
                }

                workDone = currentWork.First(workRecord => workRecord.InstanceId == instanceId);
                workDone.IsCompleted = true;

                logger.InfoFormat("Register complete work for {0} in the group {1}. ", instanceId, codeGroup);
                logger.InfoFormat("Remaining work to do in the group {0} is {1} tasks ",
                    codeGroup, currentWork.Count(workRecord => !workRecord.IsCompleted));

                finishCurrentGoup = currentWork.All(singleRecord => singleRecord.IsCompleted);

                if (finishCurrentGoup)
                {
                    currentWorkList.Remove(codeGroup);
                }
            }

            // Raised outside the lock: the handler takes the collector's scheduler lock, which is
            // held while new work is registered.
            if (finishCurrentGoup && OnWorkCompleted != null)
            {
                OnWorkCompleted(this, new WorkCheckerArgs() {GroupId = codeGroup});
            }

            // Always true at this point, since every earlier exit returns false.
            return workDone.IsCompleted;
        }

        /// <summary>
        /// Ids whose group cannot be found are skipped; each lookup and registration takes the lock
        /// separately.
        /// </summary>
        public void CompleteWorkFor(int[] instanceIds)
        {
            foreach (int instanceId in instanceIds)
            {
                ulong instanceScheduleGroup = GetInstanceSchedule(instanceId);
                if (instanceScheduleGroup > 0)
                {
                    RegisterCompletedWork(instanceScheduleGroup, instanceId);
                }
            }
        }

        /// <summary>
        /// Returns the first open set containing the instance, whether or not its record is
        /// completed; 0 when none does.
        /// </summary>
        private ulong GetInstanceSchedule(int instanceId)
        {
            lock (syncRegisterWork)
            {
                foreach (ulong currentWorkGroup in currentWorkList.Keys)
                {
                    var instanceWorkRecord = currentWorkList[currentWorkGroup];
                    if (instanceWorkRecord.Any((record => record.InstanceId == instanceId)))
                    {
                        return currentWorkGroup;
                    }
                }
            }
            return 0;
        }
    }
}
