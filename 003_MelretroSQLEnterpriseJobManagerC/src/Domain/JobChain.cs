/*
 * Defines the data shapes for job chains: WMI credentials that can build an AuthToken, the chain
 * with its counts, schedules and alerts, a string-to-string action map, an alert definition with
 * paired jobchain-level and job-level settings, and a detail view pairing chain relations with
 * jobs. The alert's nullable DateTime values reach serializers only through string properties,
 * which write a fixed Z-suffixed text and parse input back, converting parsed times to UTC.
 * Members without DataMember are not serialized.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Melretro.SQLEnterpriseJobManager.Common;
using Melretro.SQLEnterpriseJobManager.Common.Helpers;
using Melretro.SQLEnterpriseJobManager.Common.Security;
using Melretro.SQLEnterpriseJobManager.Common.SqlServer;
using Melretro.SQLEnterpriseJobManager.Core.Domain;

namespace Melretro.SQLEnterpriseJobManager.Core.Domain
{
    [DataContract]
    public class WMICredentials
    {
        [DataMember(Name = "accountTypes")]
        public SqlServerSecurityModel AuthType { get; set; }

        [DataMember(Name = "login")]
        public string Login { get; set; }

        [DataMember(Name = "authToken")]
        public AuthToken WmiAuthToken { get; set; }

        [DataMember(Name = "password")]
        public string Password { get; set; }

        /// <summary>
        /// Removes every occurrence of enc: from Password, not only a leading one, and passes the
        /// rest to EncryptionHelper.QuickDecrypt. It then stores the new AuthToken in WmiAuthToken,
        /// replacing any earlier one, and returns that same instance. For example a Password of
        /// enc:abc reaches QuickDecrypt as abc. A null Password throws NullReferenceException from
        /// Replace.
        /// </summary>
        public AuthToken CreateAuthToken()
        {
            WmiAuthToken = new AuthToken(Login, EncryptionHelper.QuickDecrypt(Password.Replace("enc:","")));
            return WmiAuthToken;
        }
    }

    /// <summary>
    /// Id, JobID, JobChainID and RootJobID are separate ints, each serialized under its own name;
    /// JobID and JobChainID also carry SpArguments tags.
    /// </summary>
    [DataContract]
    public class JobChain
    {

        [DataMember(Name = "status")]
        public JobChainStatus Status { get; set; }

		/// <summary>
		/// OriginalJobId, HasSchedule, lastTriggeredTime and RunDuration have no DataMember, so a
		/// deserialized chain holds their defaults.
		/// </summary>
		public string OriginalJobId { get; set; }
        [DataMember(Name = "id")]
        public int Id { get; set; }

        [DataMember(Name = "instanceId")]
        public int InstanceId { get; set; }

        public bool HasSchedule { get; set; }

        [SpArguments(Name = "@job_id", Type = ArgumentType.nVarChar)]
        [DataMember(Name = "jobid")]
        public int JobID { get; set; }

        [DataMember(Name = "jobname")]
        [SpArguments(Name = "@job_name", Type = ArgumentType.nVarChar)]
        public string jobName { get; set; }

        [DataMember(Name = "name")]
        [SpArguments(Name = "jobchain_name", Type = ArgumentType.nVarChar)]
        public string Name { get; set; }

        [SpArguments(Name = "@enabled", Type = ArgumentType.sqlBool)]
        [DataMember(Name = "enabled")]
        public bool Enabled { get; set; }

        public DateTime lastTriggeredTime { get; set; }

        [DataMember(Name = "jobChainRunDetails")]
        public JobChainRunDetails JobChainRunDetails { get; set; }

        [DataMember(Name = "instanceName")]
        public string Instance { get; set; }

        [DataMember(Name = "scheduled")]
        public bool Scheduled { get; set; }

        [DataMember(Name = "jobCount")]
        public int JobCount { get; set; }

        [DataMember(Name = "instanceCount")]
        public int InstanceCount { get; set; }

        public int RunDuration { get; set; }

        [DataMember(Name = "rootJobID")]
        public int RootJobID { get; set; }

        [DataMember(Name = "description")]
        public string Description { get; set; }

        /// <summary>
        /// Neither RemoteSchedule nor Alerts is created by this class, so both can be null.
        /// </summary>
        [DataMember(Name = "remoteSchedules")]
        public IList<Schedule> RemoteSchedule { get; set; }

        [DataMember(Name = "remoteAlerts")]
        public IList<JobChainAlert> Alerts { get; set; }

        [DataMember(Name = "newName")]
        public string NewName { get; set; }

        [DataMember(Name = "jobchainid")]
        [SpArguments(Name = "@jobchain_id", Type = ArgumentType.nVarChar)]
        public int JobChainID { get; set; }

        [DataMember(Name = "userId")]
        public int UserId { get; set; }

    }


    [DataContract]
    public class JobChainAction
    {
        [DataMember(Name = "action")]
        public Dictionary<string,string> Action { get; set; }

        /// <summary>
        /// The constructor gives an empty map so keys can be added straight away; deserialization
        /// does not call it and sets Action from the data.
        /// </summary>
        public JobChainAction()
        {
            Action = new Dictionary<string, string>();
        }
    }

    //For JobChain alert
    [DataContract]
    public class JobChainAlert
    {
        /// <summary>
        /// Most settings below are int flags rather than bools, in jobchain-level and job-level
        /// groups that match one to one: execution, duration, average run, frequency, outcome
        /// status, start and end window, average run value, fail frequency, fail count and fail
        /// frequency count. Each of these paired members is both serialized and SpArguments-tagged.
        /// </summary>
        [SpArguments(Name = "@id", Type = ArgumentType.sqlInt)]
        [DataMember(Name = "alertId")]
        public int Id { get; set; }

        /// <summary>
        /// jobChainID has an SpArguments tag but no DataMember, so it never crosses serialization
        /// and is 0 on a deserialized alert.
        /// </summary>
        [SpArguments(Name = "@jobchain_id", Type = ArgumentType.sqlInt)]
        public int jobChainID { get; set; }

        [DataMember(Name = "name")]
        [SpArguments(Name = "@name", Type = ArgumentType.nVarChar)]
        public string Name { get; set; }

        [SpArguments(Name = "@enabled", Type = ArgumentType.sqlInt)]
        [DataMember(Name = "enabled")]
        public int Enabled { get; set; }

        
        [SpArguments(Name = "@status", Type = ArgumentType.sqlInt)]
        [DataMember(Name = "status")]
        public JobChainAlertsStatus Status { get; set; }

        [SpArguments(Name = "@newname", Type = ArgumentType.nVarChar)]
        [DataMember(Name = "newName")]
        public string NewName { get; set; }

        [SpArguments(Name = "@subscribed", Type = ArgumentType.sqlInt)]
        [DataMember(Name = "subscribed")]
        public int Subscribed { get; set; }

        [SpArguments(Name = "@jobchain_execution_alert_enabled", Type = ArgumentType.sqlInt)]
        [DataMember(Name = "jobChainExecution")]
        public int JobChainExecution { get; set; }

        [SpArguments(Name = "@jobchain_duration_alert_enabled", Type = ArgumentType.sqlInt)]
        [DataMember(Name = "jobChainDuration")]
        public int JobChainDuration { get; set; }

        [SpArguments(Name = "@jobchain_average_run_alert_enabled", Type = ArgumentType.sqlInt)]
        [DataMember(Name = "jobChainAverageRun")]
        public int JobChainAverageRun { get; set; }

        [SpArguments(Name = "@jobchain_frequency_alert_enabled", Type = ArgumentType.sqlInt)]
        [DataMember(Name = "jobChainFrequency")]
        public int JobChainFrequency { get; set; }

        [DataMember(Name = "jobExecution")]
        [SpArguments(Name = "@job_execution_alert_enabled", Type = ArgumentType.sqlInt)]
        public int JobExecution { get; set; }

        [SpArguments(Name = "@job_duration_alert_enabled", Type = ArgumentType.sqlInt)]
        [DataMember(Name = "jobDuration")]
        public int JobDuration { get; set; }

        [DataMember(Name = "jobAverageRun")]
        [SpArguments(Name = "@job_average_run_alert_enabled", Type = ArgumentType.sqlInt)]
        public int JobAverageRun { get; set; }

        [DataMember(Name = "jobFrequency")]
        [SpArguments(Name = "@job_frequency_alert_enabled", Type = ArgumentType.sqlInt)]
        public int JobFrequency { get; set; }


        [DataMember(Name = "memory")]
        [SpArguments(Name = "@memory", Type = ArgumentType.sqlInt)]
        public int Memory { get; set; }

        [SpArguments(Name = "@jobchain_alert_for_status", Type = ArgumentType.sqlInt)]
        [DataMember(Name = "jobChainAlertStatus")]
        public JobChainAlertOutcome JobChainExecutionStatus { get; set; }

        /// <summary>
        /// The DateTime itself is never serialized; the string property below is its only
        /// serialized form.
        /// </summary>
        public DateTime? jobChainStartDateTime { get; set; }
        [DataMember(Name = "activeStartDateTimeJobChain")]
        [SpArguments(Name = "@jobchain_start_datetime")]
        public string JobChainStartDateTimeSerializer
        {
            get
            {
                // Null and default(DateTime) both count as unset and give null. Otherwise the
                // stored value is formatted unchanged with Z appended as literal text, so a value
                // assigned straight to jobChainStartDateTime is written by its own clock time, and
                // a stored 08:00:00 with 250 ms ends in T08:00:00.250Z.
                if (jobChainStartDateTime != null && jobChainStartDateTime != new DateTime())
                {
                    return jobChainStartDateTime.Value.ToString("yyyy-MM-ddTHH:mm:ss.fffZ",
                                                   System.Globalization.CultureInfo.InvariantCulture);
                }
                return null;
            }
            // When parsing fails TryParse leaves default(DateTime), which is kept unconverted so
            // the getter still treats it as unset. Input read as local time is shifted to UTC:
            // 10:00 at UTC+2 becomes 08:00.
            set
            {
                DateTime temp = new DateTime();
                // A Z-suffixed string such as the getter's output parses to local time, and
                // ToUniversalTime turns it back, so T08:00:00.250Z reads back as 08:00:00.250 UTC.
                // Null or empty input fails TryParse and stores default.
                DateTime.TryParse(value, out temp);
                jobChainStartDateTime = temp == new DateTime() ? temp : temp.ToUniversalTime();
            }
        }
        public DateTime? jobChainEndDateTime { get; set; }
        [DataMember(Name = "activeEndDateTimeJobChain")]
        [SpArguments(Name = "@jobchain_end_datetime")]
        public string JobChainEndDateTimeSerializer
        {
            get
            {
                if (jobChainEndDateTime != null && jobChainEndDateTime != new DateTime())
                {
                    return jobChainEndDateTime.Value.ToString("yyyy-MM-ddTHH:mm:ss.fffZ",
                                                   System.Globalization.CultureInfo.InvariantCulture);
                }
                return null;
            }
            // Parses like the jobchain start setter, so a null or unparsable value stores
            // default(DateTime), which the getter then reports as null.
            set
            {
                DateTime temp = new DateTime();
                DateTime.TryParse(value, out temp);
                jobChainEndDateTime = temp == new DateTime() ? temp : temp.ToUniversalTime();
            }
        }

        [DataMember(Name = "jobChainAverageRunValue")]
        [SpArguments(Name = "@jobchain_average_run_value", Type = ArgumentType.sqlInt)]
        public int JobChainAverageRunValue { get; set; }

        [SpArguments(Name = "@jobchain_fail_for_frequency", Type = ArgumentType.sqlInt)]
        [DataMember(Name = "jobChainFailFrequency")]
        public ChainFailFrequency JobChainFailFrequency { get; set; }

        [DataMember(Name = "jobChainFailCount")]
        [SpArguments(Name = "@jobchain_fail_count", Type = ArgumentType.sqlInt)]
        public int JobChainFailCount { get; set; }

        [DataMember(Name = "jobChainFailFrequencyCount")]
        [SpArguments(Name = "@jobchain_fail_frequency_count", Type = ArgumentType.sqlInt)]
        public int JobChainFailFrequencyCount { get; set; }

        [DataMember(Name = "jobAlertStatus")]
        [SpArguments(Name = "@job_alert_for_status", Type = ArgumentType.sqlInt)]
        public JobChainAlertOutcome JobExecutionStatus { get; set; }

        public DateTime? jobStartDateTime { get; set; }
        [DataMember(Name = "activeStartDateTimeJob")]
        [SpArguments(Name = "@job_start_datetime")]
        public string JobStartDateTimeSerializer
        {
            get
            {
                if (jobStartDateTime != null && jobStartDateTime != new DateTime())
                {
                    return jobStartDateTime.Value.ToString("yyyy-MM-ddTHH:mm:ss.fffZ",
                                                   System.Globalization.CultureInfo.InvariantCulture);
                }
                return null;
            }
            // The job-level start and end setters follow the same parse-and-convert rule as the
            // jobchain ones.
            set
            {
                DateTime temp = new DateTime();
                DateTime.TryParse(value, out temp);
                jobStartDateTime = temp == new DateTime() ? temp : temp.ToUniversalTime();
            }
        }
        public DateTime? jobEndDateTime { get; set; }
        [DataMember(Name = "activeEndDateTimeJob")]
        [SpArguments(Name = "@job_end_datetime")]
        public string JobEndDateTimeSerializer
        {
            get
            {
                if (jobEndDateTime != null && jobEndDateTime != new DateTime())
                {
                    return jobEndDateTime.Value.ToString("yyyy-MM-ddTHH:mm:ss.fffZ",
                                                   System.Globalization.CultureInfo.InvariantCulture);
                }
                return null;
            }
            set
            {
                DateTime temp = new DateTime();
                DateTime.TryParse(value, out temp);
                jobEndDateTime = temp == new DateTime() ? temp : temp.ToUniversalTime();
            }
        }

        [SpArguments(Name = "@job_average_run_value", Type = ArgumentType.sqlInt)]
        [DataMember(Name = "jobAverageRunValue")]
        public int JobAverageRunValue { get; set; }

        [DataMember(Name = "jobFailFrequency")]
        [SpArguments(Name = "@job_fail_for_frequency", Type = ArgumentType.sqlInt)]
        public ChainFailFrequency JobFailFrequency { get; set; }

        [DataMember(Name = "jobFailCount")]
        [SpArguments(Name = "@job_fail_count", Type = ArgumentType.sqlInt)]
        public int JobFailCount { get; set; }

        [SpArguments(Name = "@job_fail_frequency_count", Type = ArgumentType.sqlInt)]
        [DataMember(Name = "jobFailFrequencyCount")]
        public int JobFailFrequencyCount { get; set; }

        /// <summary>
        /// Alerts and setAllAlerts have no DataMember. DataContractSerializer runs neither the
        /// field initializer nor the constructor, so both are null on a deserialized alert, and
        /// only instances made with new start with empty collections.
        /// </summary>
        public IList<Alert> Alerts { get; set; }

        public Dictionary<string,string> setAllAlerts= new Dictionary<string, string>();

        public JobChainAlert()
        {
            Alerts = new List<Alert>();
        }
    }


    [DataContract]
    public class JobChainDetail
    {
        [DataMember(Name = "jobChainRelations")]
        public IList<JobChainRelation> JobRelationship { get; set; }

        [DataMember(Name = "jobs")]
        public IList<Job> JobDetail { get; set; }

        /// <summary>
        /// Keeps the two lists by reference without copying, so later changes to the caller's lists
        /// show here; null arguments stay null.
        /// </summary>
        public JobChainDetail(List<JobChainRelation> jobChainRelations, List<Job> jobs)
        {
            JobRelationship = jobChainRelations;
            JobDetail = jobs;
        }
    }
}
