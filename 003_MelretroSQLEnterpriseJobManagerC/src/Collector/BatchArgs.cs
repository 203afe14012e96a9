/*
 * Event data carrying the batch id and, for per-instance events, the collected Instance.
 */
using Melretro.SQLEnterpriseJobManager.Core.Domain;
using System;

namespace Melretro.SQLEnterpriseJobManager.Core.Collector {
    public class BatchArgs : EventArgs {
        public int BatchId {
            get; set;
        }
        public Instance ResultInstance {
            get; set;
        }
    }
}
