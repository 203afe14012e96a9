/*
 * Models job trend reports. JobTrendBase holds identity, duration statistics, run counts and trend
 * figures. JobTrend adds lists of measured and forecast JobTrendDataPoint values.
 * JobTrendFrequentlyRun adds a fail count and a duration-to-fail-count map.
 * JobPerformanceDataPoint is the point type used by the performance model. Each nullable DateTime
 * is serialized only through a string property. That property writes null for null or MinValue,
 * and stores MinValue when its text cannot be parsed.
 */
using System;
using System.Globalization;
using System.Runtime.Serialization;
using System.Collections.Generic;

namespace Melretro.SQLEnterpriseJobManager.Core.Domain
{
	[DataContract]
	public class JobTrendBase
	{
		[DataMember(Name = "highestPercent")]
		public double HighestPercent { get; set; }

		[DataMember(Name = "jobId")]
		public int JobId { get; set; }

		[DataMember(Name = "instanceId")]
		public int InstanceId { get; set; }

		[DataMember(Name = "instanceName")]
		public string Instance { get; set; }

		[DataMember(Name = "jobName")]
		public string JobName { get; set; }

		[DataMember(Name = "category")]
		public string Category { get; set; }

		[DataMember(Name = "minimumDuration")]
		public long MinDuration { get; set; }

		[DataMember(Name = "maximumDuration")]
		public long MaxDuration { get; set; }

		[DataMember(Name = "averageDuration")]
		public double AvgDuration { get; set; }

		/// <summary>
		/// Not a DataMember, so it is never serialized. It starts at zero.
		/// </summary>
		public int DurationSum = 0;

		public DateTime? LastRunDate { get; set; }

		[DataMember(Name = "lastRun")]
		public string LastRunSerializer
		{
			get { return (LastRunDate != null && LastRunDate != DateTime.MinValue) ? LastRunDate.Value.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture) : null; }
			set
			{
				DateTime date = new DateTime();
				DateTime.TryParse(value, out date);
				LastRunDate = date;
			}
		}

		[DataMember(Name = "executionCount")]
		public int ExecutionCount { get; set; }

		[DataMember(Name = "trendPercent")]
		public double TrendPercent { get; set; }

		[DataMember(Name = "lastRunDuration")]
		public int RunDuration { get; set; }

		[DataMember(Name = "trendFrequency")]
		public int TrendFrequency { get; set; }

		[DataMember(Name = "trendDuration")]
		public double TrendDuration { get; set; }

		/// <summary>
		/// Outcome has no DataMember attribute, so it is not serialized.
		/// </summary>
		public RunOutcome Outcome { get; set; }
	}

	[DataContract]
	public class JobPerformanceDataPoint
	{
		/// <summary>
		/// The start, mid and end dates each serialize through their own string property below, and
		/// all three share the same null and MinValue handling.
		/// </summary>
		public DateTime? EndPointDate { get; set; }

		public DateTime? StartPointDate { get; set; }

		public DateTime? MidPointDate { get; set; }
		[DataMember(Name = "midPoint")]
		public string MidPointSerializer
		{
			get { return (MidPointDate != null && MidPointDate != DateTime.MinValue) ? MidPointDate.Value.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture) : null; }
			set
			{
				DateTime date = new DateTime();
				DateTime.TryParse(value, out date);
				MidPointDate = date;
			}
		}

		[DataMember(Name = "startPoint")]
		public string StartPointSerializer
		{
			get { return (StartPointDate != null && StartPointDate != DateTime.MinValue) ? StartPointDate.Value.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture) : null; }
			set
			{
				DateTime date = new DateTime();
				DateTime.TryParse(value, out date);
				StartPointDate = date;
			}
		}

		[DataMember(Name = "endPoint")]
		public string EndPointSerializer
		{
			get { return (EndPointDate != null && EndPointDate != DateTime.MinValue) ? EndPointDate.Value.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture) : null; }
			set
			{
				DateTime date = new DateTime();
				DateTime.TryParse(value, out date);
				EndPointDate = date;
			}
		}

		[DataMember(Name = "runOutcome")]
		public JobPerformanceRunOutcome RunStatus { get; set; }

		/// <summary>
		/// The CPU cycle reading is serialized under the generic name value.
		/// </summary>
		[DataMember(Name = "value")]
		public double CPUCycles { get; set; }
	}

	[DataContract]
	public class JobTrendDataPoint
	{
		public DateTime? EndPointDate { get; set; }

		/// <summary>
		/// Together with Count below, this forms a key and value pair: the end date is the key and
		/// the count is the value.
		/// </summary>
		[DataMember(Name = "key")]
		public string EndPointSerializer
		{
			get { return (EndPointDate != null && EndPointDate != DateTime.MinValue) ? EndPointDate.Value.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture) : null; }
			set
			{
				DateTime date = new DateTime();
				DateTime.TryParse(value, out date);
				EndPointDate = date;
			}
		}

		[DataMember(Name = "value")]
		public double Count { get; set; }

		[DataMember(Name = "jobDurationForJob")]
		public double JobDurationForJob { get; set; }
	}

	[DataContract]
	public class JobTrend : JobTrendBase
	{
		/// <summary>
		/// Serialized as totalCount. The data point's Count is a different member, whose contract
		/// name is value.
		/// </summary>
		[DataMember(Name = "totalCount")]
		public int Count { get; set; }

		[DataMember(Name = "jobTrendDataPointList")]
		public IList<JobTrendDataPoint> JobTrendDataPointList { get; set; }

		[DataMember(Name = "jobTrendForecastDataPointList")]
		public IList<JobTrendDataPoint> JobForecastDataPointList { get; set; }

		/// <summary>
		/// Both lists start empty. This constructor does not run when DataContract deserialization
		/// creates the object.
		/// </summary>
		public JobTrend()
		{
			JobTrendDataPointList = new List<JobTrendDataPoint>(1);
			JobForecastDataPointList = new List<JobTrendDataPoint>(1);
		}
	}

	[DataContract]
	public class JobTrendFrequentlyRun : JobTrend
	{
		/// <summary>
		/// The property is named TotalRun, but its contract name is totalFailCount.
		/// </summary>
		[DataMember(Name = "totalFailCount")]
		public int TotalRun { get; set; }

		private Dictionary<string, int> _durationFailCountMap;
		/// <summary>
		/// Get-only: callers add entries through the returned dictionary. The constructor creates
		/// it, so it is not null on a newly built object.
		/// </summary>
		[DataMember(Name = "durationFailCountMap")]
		public Dictionary<string, int> DurationFailCountMap
		{
			get { return _durationFailCountMap; }
		}

		public JobTrendFrequentlyRun()
		{
			_durationFailCountMap = new Dictionary<string, int>();
		}
	}
}
