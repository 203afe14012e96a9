/*
 * Describes a job on a remote SQL instance, adding to JobBase the settings and child collections
 * sent to and read from that instance. Properties tagged with SpArguments map to stored-procedure
 * parameters, while untagged ones travel only in the JSON contract. The copy constructor yields a
 * second object that shares nested objects and lists with the first.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Melretro.SQLEnterpriseJobManager.Core.Domain
{
    /// <summary>
    /// JobData Contract for Remote job
    /// </summary>
    [DataContract]
    public class RemoteJob : JobBase
    {
        [DataMember(Name = "description"), SpArguments(Name = "@description", Type = ArgumentType.nVarChar)]
        public string Description { get; set; }

        /// <summary>
        /// Defaults to 0 on a new object, because only the setter below normalizes the value.
        /// </summary>
        private int startStepId;

        /// <summary>
        /// The id of the step where the job begins.
        /// </summary>
        [DataMember(Name = "startStepId"), SpArguments(Name = "@start_step_id", Type = ArgumentType.sqlInt)]
        public int StartStepId
        {
            get
            {
                return startStepId;
            }
            set
            {
                // Any value below 1 is replaced by 1, so this setter never stores 0 or a negative
                // id: -3 and 0 both become 1, while 4 is kept.
                if (value <= 0)
                {
                    startStepId = 1;
                }
                else
                {
                    startStepId = value;
                }
            }
        }

        [DataMember(Name = "notifyConfiguration")]
        public JobNotificationsConfiguration NotifyConfiguration { get; set; }

        /// <summary>
        /// Reads and writes the owner field instead of an auto-property, so every other use of that
        /// field sees the same value.
        /// </summary>
        [DataMember(Name = "owner")]
        public Owner Owner
        {
            get
            {
                return owner;
            }
            set
            {
                owner = value;
            }
        }

        [DataMember(Name = "categoryName"), SpArguments(Name = "@category_name", Type = ArgumentType.nVarChar)]
        public string CategoryName { get; set; }

        [DataMember(Name = "remoteSteps")]
        public IList<Step> RemoteSteps { get; set; }

        [DataMember(Name = "remoteSchedules")]
        public IList<Schedule> RemoteSchedule { get; set; }

        [DataMember(Name = "remoteAlerts")]
        public IList<JobAlert> Alerts { get; set; }

        [DataMember(Name = "newName")]
        public string NewName { get; set; }

        [DataMember(Name = "serverTarget")]
        public IList<ServerTarget> ServerTargets { get; set; }
        
        [DataMember(Name = "localServertarget")]
        public string LocalServertarget { get; set; }

        [DataMember(Name = "operators")]
        public IList<SysOperator> Operators { get; set; }

        [DataMember(Name = "originalSchedule")]
        public List<LinkedSchedule> OriginalSchedule { get; set; }

        public RemoteJob() { }

        /// <summary>
        /// Copies references, not contents: NotifyConfiguration, Owner and every list are shared,
        /// so editing a step in the copy's RemoteSteps also changes the source. A null job throws
        /// NullReferenceException on the first read.
        /// </summary>
        public RemoteJob(RemoteJob job)
        {
            Id = job.Id;
            Name = job.Name;
            NewName = job.NewName;
            Description = job.Description;
            // Goes through the setter again, so a source still holding the field default 0 gives a
            // copy with 1.
            StartStepId = job.StartStepId;
            InstanceId = job.InstanceId;
            NotifyConfiguration = job.NotifyConfiguration;
            Owner = job.Owner;
            CategoryName = job.CategoryName;
            RemoteSchedule = job.RemoteSchedule;
            Alerts = job.Alerts;
            Schedules = job.Schedules;
            CategoryId = job.CategoryId;
            Enabled = job.Enabled;
            LocalServertarget = job.LocalServertarget;
            ServerTargets = job.ServerTargets;
            RemoteSteps = job.RemoteSteps;
            Operators = job.Operators;
            HasMaintenanceMode = job.HasMaintenanceMode;
            UpdatedByUserId = job.UpdatedByUserId;
            UpdatedByUserName = job.UpdatedByUserName;
            OriginalSchedule = job.OriginalSchedule;
        }

    }
}
