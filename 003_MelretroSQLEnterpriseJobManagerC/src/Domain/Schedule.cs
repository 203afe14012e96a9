/*
 * Models a job schedule for both the JSON contract and stored-procedure calls. The frequency and
 * active date/time integers carry SpArguments tags. The DateTime pair reaches JSON only through
 * private string properties that format and parse it. Id, InstanceId, DateTimeModified and
 * PickedScheduleId have no DataMember, so they never appear in JSON; RemoteId is what is published
 * as "id".
 */
using System;
using System.Runtime.Serialization;
using System.Globalization;
using Melretro.SQLEnterpriseJobManager.Core.Domain;

namespace Melretro.SQLEnterpriseJobManager.Core.Domain
{
    /// <summary>
    /// class with the attributes of a schedule
    /// </summary>
    [DataContract]
    public class Schedule
    {
        /// <summary>
        /// Local schedule Id
        /// </summary>
        public int Id { get; set; }

        /// <summary>
        /// Remote schedule Id
        /// </summary>
        [DataMember(Name = "id")]
        public int RemoteId { get; set; }
        
        /// <summary>
        /// schedule name
        /// </summary>
        [DataMember(Name = "name")]
        public string Name { get; set; }

        /// <summary>
        /// indicates if the schedule is enable(true)
        /// or disable (false)
        /// </summary>
        [DataMember(Name = "enabled"), SpArguments(Name = "@enabled", Type = ArgumentType.sqlBool)]
        public bool Enabled { get; set; }

        [DataMember(Name = "freqType"), SpArguments(Name = "@freq_type", Type = ArgumentType.sqlInt)]
        public int FreqType { get; set; }

        [DataMember(Name = "freqInterval"), SpArguments(Name = "@freq_interval", Type = ArgumentType.sqlInt)]
        public int FreqInterval { get; set; }

        [DataMember(Name = "freqSubdayType"), SpArguments(Name = "@freq_subday_type", Type = ArgumentType.sqlInt)]
        public int FreqSubdayType { get; set; }

        [DataMember(Name = "freqSubdayInterval"), SpArguments(Name = "@freq_subday_interval", Type = ArgumentType.sqlInt)]
        public int FreqSubdayInterval { get; set; }

        [DataMember(Name = "freqRelativeInterval"), SpArguments(Name = "@freq_relative_interval", Type = ArgumentType.sqlInt)]
        public int FreqRelativeInterval { get; set; }

        [DataMember(Name = "freqRecurrenceFactor"), SpArguments(Name = "@freq_recurrence_factor", Type = ArgumentType.sqlInt)]
        public int FreqRecurrenceFactor { get; set; }

        /// <summary>
        /// Has no DataMember of its own; the private string property below is its only JSON form.
        /// </summary>
        public DateTime ActiveStartDateTime { get; set; }
        /// <summary>
        /// DataContract serializes private members marked DataMember, which keeps the raw DateTime
        /// out of the contract while this string controls the wire format.
        /// </summary>
        [DataMember(Name = "activeStartDateTime")]
        private string FormatedActiveStartDateTime
        {
            // The Z is written as literal text, and ToString does no time-zone conversion, so a
            // local 09:30 goes out as 09:30:00.000Z.
            get { return ActiveStartDateTime.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture); }
            // Parses with the current culture although writing uses the invariant one.
            // AdjustToUniversal converts input carrying an offset to UTC, so 10:00+02:00 becomes
            // 08:00. A string that does not parse, or null, throws here.
            set { ActiveStartDateTime = DateTime.Parse(value, CultureInfo.CurrentCulture, DateTimeStyles.AdjustToUniversal); }
        }


        public DateTime ActiveEndDateTime { get; set; }
        [DataMember(Name = "activeEndDateTime")]
        private string FormatedActiveEndDateTime
        {
            get { return ActiveEndDateTime.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture); }
            set { 
                // Any parse failure is swallowed, leaving ActiveEndDateTime at its previous value,
                // which is DateTime.MinValue on a fresh object, instead of failing
                // deserialization.
                try {
                    ActiveEndDateTime = DateTime.Parse(value, CultureInfo.CurrentCulture, DateTimeStyles.AdjustToUniversal);
                } catch (Exception) { 
                    //do nothing when the value can not be parse
                }
            }
        }

        [DataMember(Name = "jobCount")]
        public int JobCount { get; set; }

        /// <summary>
        /// These four integers describe the active window separately from the DateTime pair;
        /// nothing in this class keeps the two forms in step.
        /// </summary>
        [DataMember(Name = "activeStartDate"), SpArguments(Name = "@active_start_date", Type = ArgumentType.SQLEJMgInt)]
        public int ActiveStartDate { get; set; }

        [DataMember(Name = "activeStartTime"), SpArguments(Name = "@active_start_time", Type = ArgumentType.SQLEJMgInt)]
        public int ActiveStartTime { get; set; }

        [DataMember(Name = "activeEndDate"), SpArguments(Name = "@active_end_date", Type = ArgumentType.SQLEJMgInt)]
        public int ActiveEndDate { get; set; }

        [DataMember(Name = "activeEndTime"), SpArguments(Name = "@active_end_time", Type = ArgumentType.SQLEJMgInt)]
        public int ActiveEndTime { get; set; }

        [DataMember(Name = "description")]
        public string Description { get; set; }

        [DataMember(Name = "updated")]
        public bool Updated { get; set; }

        public int InstanceId { get; set; }

        [DataMember(Name = "status")]
        public EditStatus Status { get; set; }

        /// <summary>
        /// Datetime when the job was last modified.
        /// </summary>
        public DateTime DateTimeModified { get; set; }

        /// <summary>
        /// This variable indicates in a multiple select schedule type what is the item picked.
        /// Example Daily Frequencies - Occurs_Once = 0, Occurs_Mutiple_Per_Day or Hourly = 1
        /// </summary>
        public int PickedScheduleId { get; set; }

        public Schedule() { }

        /// <summary>
        /// Copies every shown member except Id and InstanceId, so the copy starts with local id 0
        /// and instance 0 but keeps RemoteId. A null argument throws NullReferenceException.
        /// </summary>
        public Schedule(Schedule schedule)
        {
            RemoteId = schedule.RemoteId;
            Name = schedule.Name;
            Enabled = schedule.Enabled;
            FreqType = schedule.FreqType;
            FreqInterval = schedule.FreqInterval;
            FreqSubdayType = schedule.FreqSubdayType;
            FreqSubdayInterval = schedule.FreqSubdayInterval;
            FreqRelativeInterval = schedule.FreqRelativeInterval;
            FreqRecurrenceFactor = schedule.FreqRecurrenceFactor;
            // Assigns the DateTime values directly and bypasses the string parsers, so no culture
            // handling or UTC adjustment happens during the copy.
            ActiveStartDateTime = schedule.ActiveStartDateTime;
            ActiveEndDateTime = schedule.ActiveEndDateTime;
            DateTimeModified = schedule.DateTimeModified;
            PickedScheduleId = schedule.PickedScheduleId;
            JobCount = schedule.JobCount;
            ActiveStartDate = schedule.ActiveStartDate;
            ActiveStartTime = schedule.ActiveStartTime;
            ActiveEndDate = schedule.ActiveEndDate;
            ActiveEndTime = schedule.ActiveEndTime;
            Description = schedule.Description;
            Updated = schedule.Updated;
            Status = schedule.Status;
        }
    }
}
