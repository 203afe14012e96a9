/*
 * Represents one row of raw performance data from the repository: a metric's value and timestamp
 * for an instance and object. Category properties sort the metric into groups by enum range.
 * Equality and hashing use the row ID alone.
 */
using System;
using System.Data.SqlClient;
using Melretro.SQLEnterpriseJobManager.Common.Extensions;
using Melretro.SQLEnterpriseJobManager.Core.Enums;

namespace Melretro.SQLEnterpriseJobManager.Core.Repository
{
    [Serializable]
    class RawPerformanceCounter : ICloneable
    {
        public int ID { get; set; }
        public int InstanceID { get; set; }
        public PerformanceMetric Metric { get; set; }
        public int ObjectID { get; set; }
        public ulong Value { get; set; }
        public ulong Timestamp { get; set; }

        /// <summary>
        /// These range checks depend on each group's PerformanceMetric members being declared next
        /// to each other between the two bounds. A member declared inside a range joins that group.
        /// </summary>
        public bool IsDiskIoCounter
        {
            get { return Metric >= PerformanceMetric.IoOverallDiskBytesPerSec && Metric <= PerformanceMetric.IoWriteCountPerSec; }
        }

        public bool IsNetworkIoCounter
        {
            get { return Metric >= PerformanceMetric.IoOverallNetworkBytesPerSec && Metric <= PerformanceMetric.IoReceivedBytesPerSec; }
        }

        public bool IsInstancePerfCounter
        {
            get { return Metric >= PerformanceMetric.ProcessorTimePercent && Metric <= PerformanceMetric.RedoCachePages; }
        }

        public bool IsDatabasePerfCounter
        {
            get { return Metric == PerformanceMetric.DatabaseTransactionsPerSec; }
        }

        public RawPerformanceCounter()
        {

        }

        /// <summary>
        /// Reads the reader's current row, so the caller must already have advanced it with Read.
        /// </summary>
        public RawPerformanceCounter(SqlDataReader r)
        {
            ID = r.ReadColumn<int>("raw_performance_data_id");
            InstanceID = r.ReadColumn<int>("instance_id");
            Metric = r.ReadColumn<PerformanceMetric>("metric_id");
            ObjectID = r.ReadColumn<int>("object_id");
            // Value and timestamp come from 64-bit signed columns and are converted to ulong.
            Value = (ulong)r.ReadColumn<Int64>("value");
            Timestamp = (ulong)r.ReadColumn<Int64>("timestamp");
        }

        /// <summary>
        /// Every property is a value type, so the memberwise copy shares no state with the
        /// original.
        /// </summary>
        public object Clone()
        {
            return MemberwiseClone() as RawPerformanceCounter;
        }

        public override int GetHashCode()
        {
            return ID.GetHashCode();
        }

        /// <summary>
        /// Counters with the same ID are equal whatever their other fields hold, which matches
        /// GetHashCode. A non-counter argument falls back to object.Equals.
        /// </summary>
        public override bool Equals(object obj)
        {
            RawPerformanceCounter rp = obj as RawPerformanceCounter;
            if (rp == null) return base.Equals(obj);
            return ID == rp.ID;
        }

    }
}
