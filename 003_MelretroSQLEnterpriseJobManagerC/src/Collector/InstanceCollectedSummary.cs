/*
 * Records the outcome and timing of one instance's collection. GetDuration subtracts StarTime from
 * EnDateTime, so two unset times give zero and an end before the start gives a negative span.
 */
using System;

namespace Melretro.SQLEnterpriseJobManager.Core.Collector
{
    public class InstanceCollectedSummary
    {
        #region Properties

        public int InstanceId { get; set; }

        public string InstanceName { get; set; }

        public bool CollectionFails { get; set; }

        public DateTime StarTime { get; set; }

        public DateTime EnDateTime { get; set; }

        #endregion Properties

        #region Public Method
        public TimeSpan GetDuration()
        {
            return this.EnDateTime - this.StarTime;
        }

        #endregion Public Method
    }
}
