/*
 * Holds per-job duration and CPU statistics. JobPerformanceBase carries the job's identity, its
 * minimum, maximum and average durations, and the last run date. JobPerformance adds CPU figures
 * and a list of data points. The last run date is serialized through a string property that maps
 * both null and MinValue to null.
 */
using System;
using System.Globalization;
using System.Runtime.Serialization;
using System.Collections.Generic;

namespace Melretro.SQLEnterpriseJobManager.Core.Domain
{
	[DataContract]
	public class JobPerformanceBase
	{
		[DataMember(Name = "jobId")]
		public int JobId { get; set; }

		[DataMember(Name = "jobHistoryId")]
		public int JobHistoryId { get; set; }

		[DataMember(Name = "instanceId")]
		public int InstanceId { get; set; }

		[DataMember(Name = "instanceName")]
		public string Instance { get; set; }

		[DataMember(Name = "jobName")]
		public string JobName { get; set; }

		[DataMember(Name = "category")]
		public string Category { get; set; }

		[DataMember(Name = "minimumDuration")]
		public int MinDuration { get; set; }

		[DataMember(Name = "maximumDuration")]
		public int MaxDuration { get; set; }

		[DataMember(Name = "averageDuration")]
		public double AvgDuration { get; set; }

		/// <summary>
		/// These public fields have no DataMember, so they stay out of serialized output. Both
		/// start at zero.
		/// </summary>
		public int DurationSum = 0;

		public double PercentageIncDec = 0.00;

		public DateTime? LastRunDate { get; set; }

		[DataMember(Name = "lastRun")]
		public string LastRunSerializer
		{
			get { return (LastRunDate != null && LastRunDate != DateTime.MinValue) ? LastRunDate.Value.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture) : null; }
			set
			{
				DateTime date = new DateTime();
				// A failed parse stores MinValue, which the getter then writes as null.
				DateTime.TryParse(value, out date);
				LastRunDate = date;
			}
		}
	}

	[DataContract]
	public class JobPerformance : JobPerformanceBase
	{
		[DataMember(Name = "jobPerformanceDataPointList")]
		public IList<JobPerformanceDataPoint> JobPerformanceDataPointList { get; set; }

		[DataMember(Name = "cpuCycles")]
		public double CPUCycles { get; set; }

		[DataMember(Name = "minimumCPUCycles")]
		public long MinCPUCycles { get; set; }

		[DataMember(Name = "maximumCPUCycles")]
		public long MaxCPUCycles { get; set; }

		[DataMember(Name = "averageCPUCycles")]
		public double AvgCPUCycles { get; set; }

		[DataMember(Name = "lastRunDuration")]
		public int? RunDuration { get; set; }

		/// <summary>
		/// The list starts empty with capacity one. DataContract deserialization skips
		/// constructors, so a received instance has a null list if the payload omits it.
		/// </summary>
		public JobPerformance()
		{
			JobPerformanceDataPointList = new List<JobPerformanceDataPoint>(1);
		}
	}
}
