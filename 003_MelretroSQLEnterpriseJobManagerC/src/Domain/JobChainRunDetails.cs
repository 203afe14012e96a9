/*
 * Carries a job chain's next and last run times, last run duration and outcome. The two DateTime
 * values are serialized as formatted strings through the *Serializer properties.
 */
using System;
using System.Globalization;
using System.Runtime.Serialization;

namespace Melretro.SQLEnterpriseJobManager.Core.Domain
{
	[DataContract]
	public class JobChainRunDetails
	{
		public DateTime? NextRun
		{ get; set; }

		[DataMember(Name = "nextRun")]
		public string NextRunSerializer
		{
			// Null and DateTime.MinValue both serialize as null. Other values use a millisecond
			// pattern with a trailing Z.
			get { return (NextRun != null && NextRun != DateTime.MinValue) ? NextRun.Value.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture) : null; }
			set
			{
				// If the text is null or cannot be parsed, TryParse leaves MinValue, which the
				// getter above turns back into null.
				DateTime date = new DateTime();
				DateTime.TryParse(value, out date);
				NextRun = date;
			}
		}

		public DateTime? LastRun
		{ get; set; }

		[DataMember(Name = "lastRun")]
		public string LastRunSerializer
		{
			get { return (LastRun != null && LastRun != DateTime.MinValue) ? LastRun.Value.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture) : null; }
			set
			{
				DateTime date = new DateTime();
				DateTime.TryParse(value, out date);
				LastRun = date;
			}
		}

		public DateTime jobLastRun
		{ get; set; }

		[DataMember(Name = "lastRunDuration")]
		public long? RunDuration
		{ get; set; }

		[DataMember(Name = "lastRunOutcome")]
		public RunOutcomeChain LastRunOutcome
		{ get; set; }

		public DateTime? StartTime
		{ get; set; }

		public JobChainRunDetails()
		{
			StartTime = null;
			NextRun = null;
			LastRun = null;
			RunDuration = null;
			LastRunOutcome = RunOutcomeChain.Unknown;
		}

		public JobChainRunDetails(RunOutcomeChain lastRunOutcome)
		{
			LastRunOutcome = lastRunOutcome;
		}
	}
}
