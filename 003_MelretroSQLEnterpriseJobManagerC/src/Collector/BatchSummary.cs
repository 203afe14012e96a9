/*
 * Accumulates one timing record per collected instance for a single batch. The counts and total
 * seconds are recomputed from that list on every read. Print logs the totals, followed by one line
 * per record with its start, end, duration and status.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TracerX;

namespace Melretro.SQLEnterpriseJobManager.Core.Collector {
    public class BatchSummary {
            private static readonly Logger Logger = Logger.GetLogger(typeof(BatchSummary));

        public BatchSummary() {
            instanceCollectedSummaries = new List<InstanceCollectedSummary>();
        }

        private readonly IList<InstanceCollectedSummary> instanceCollectedSummaries;

        public int BatchId { get; set; }

        public int TotalProcessedInstances => instanceCollectedSummaries.Count;
        public int TotalErrorInstances => instanceCollectedSummaries.Count((InstanceCollectedSummary instance) => instance.CollectionFails);

        /// <summary>
        /// Adds up the per-instance durations rather than measuring the batch span; records of 2.5
        /// s and 1.5 s give 4.0.
        /// </summary>
        public double TotalElapsedSeconds => instanceCollectedSummaries.Sum((InstanceCollectedSummary summary) => summary.GetDuration().TotalSeconds);

        public void AddSummary(InstanceCollectedSummary summary) {
            instanceCollectedSummaries.Add(summary);
        }

        /// <summary>
        /// Matches on InstanceId, so any record with that id, failed or not, counts as processed.
        /// </summary>
        public bool IsInstanceProccessed(int id) {
            return instanceCollectedSummaries.Any((InstanceCollectedSummary summary) => summary.InstanceId == id);
        }

        public void Print() {
            // The using block groups the following log lines under the batch header call.
            using (Logger.InfoCall($"Batch summary Id {BatchId}")) {
                Logger.InfoFormat("Total elapsed seconds {0}", TotalElapsedSeconds);
                Logger.InfoFormat("Total processed instances {0}", TotalProcessedInstances);
                Logger.InfoFormat("Total processed instances with errors {0}", TotalErrorInstances);
                foreach (var instanceDuration in instanceCollectedSummaries) {
                    Logger.InfoFormat("[ Id {0} ] [ Name {1} ] [ Start Time {2} ] [ End Time {3} ] [ Total time {4} ] [ Status {5} ]", instanceDuration.InstanceId, instanceDuration.InstanceName, instanceDuration.StarTime, instanceDuration.EnDateTime, instanceDuration.GetDuration(), instanceDuration.CollectionFails ? "Failed" : "Succeeded");
                }
            }
        }
    }

    
}
