/*
 * Describes run overlaps between jobs. A JobOverlap holds the target job's runs, the runs that
 * overlap them, and a conflict time. Each run is a JobOverlapViewer: a history record plus an end
 * time. Both sides therefore share the history fields and their date-to-string handling.
 */
using System.Runtime.Serialization;
using System.Collections.Generic;

namespace Melretro.SQLEnterpriseJobManager.Core.Domain
{
    [DataContract]
	public class JobOverlap
	{
        [DataMember(Name = "targetJob")]
        public IList<JobOverlapViewer> targetJob
        { get; set; }

        [DataMember(Name = "overlapJob")]
        public IList<JobOverlapViewer> overlapJob
        { get; set; }

        [DataMember(Name = "conflictTime")]
        public int conflictTime
        { get; set; }
    }

    [DataContract]
    public class JobHistoyRecord
    {
        [DataMember(Name = "instanceName")]
        public string InstanceName { get; set; }
        
        [DataMember(Name = "jobName")]
        public string JobName { get; set; }

        /// <summary>
        /// The serialized name jobId carries the history row id, while the job's own id is
        /// serialized as job_Id.
        /// </summary>
        [DataMember(Name = "jobId")]
        public int JobHistoryId { get; set; }

        [DataMember(Name = "job_Id")]
        public int JobId { get; set; }

        [DataMember(Name = "message")]
        public string Message { get; set; }

        [DataMember(Name = "runStatus")]
        public RunOutcome RunStatus { get; set; }

        [DataMember(Name = "runDuration")]
        public int RunDuration { get; set; }

        [DataMember(Name = "averageRuntime")]
        public double AverageRuntime { get; set; }

        public System.DateTime Run { get; set; }
        [DataMember(Name = "run")]
        public string FormateRun
        {
            // Run is not nullable, so an unset value formats as the year-one MinValue instead of
            // null.
            get
            {
                return Run.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", System.Globalization.CultureInfo.InvariantCulture);
            }
            // DateTime.Parse throws on null or unreadable text, unlike the TryParse setters
            // elsewhere, so a bad run value makes deserialization fail.
            set
            {
                Run = System.DateTime.Parse(value);
            }
        }

        [DataMember(Name = "maxDuration")]
        public int MaxDuration { get; set; }
    }

    [DataContract]
    public class JobOverlapViewer : JobHistoyRecord
    {
        public System.DateTime? endTime { get; set; }
        [DataMember(Name = "endTime")]
        public string EndTimeSerializer
        {
            get { return (endTime != null && endTime != System.DateTime.MinValue) ? endTime.Value.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", System.Globalization.CultureInfo.InvariantCulture) : null; }
            set
            {
                System.DateTime date = new System.DateTime();
                System.DateTime.TryParse(value, out date);
                endTime = date;
            }
        }
    }
}
