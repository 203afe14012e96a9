/*
 * Carries one bulk edit request spanning many jobs: the job and instance pairs it targets, the
 * enabled flag and description, notification settings, remote schedules and maintenance mode, plus
 * the id and name of the user who updated it. Every public property is serialized under a
 * lower-camel name, and only Enabled and Description also carry SpArguments tags.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Melretro.SQLEnterpriseJobManager.Common;
using Melretro.SQLEnterpriseJobManager.Common.Helpers;
using Melretro.SQLEnterpriseJobManager.Core.Domain;


namespace Melretro.SQLEnterpriseJobManager.Core.Domain
{
    [DataContract(Name = "bulkEditJob")]
    public class BulkEditJob
    {
        /// <summary>
        /// The protected owner field has no DataMember, so it is not serialized and is reachable
        /// only from this class or subclasses.
        /// </summary>
        protected Owner owner;

        [DataMember(Name = "id")]
        public int Id { get; set; }

        [DataMember(Name = "jobInstancePair")]
        public IList<JobInstancePair> JobInstancePair { get; set; }

        [DataMember(Name = "enabled")]
        [SpArguments(Name = "@enabled", Type = ArgumentType.sqlBool)]
        public bool Enabled { get; set; }

        [DataMember(Name = "updatedByUserId")]
        public int UpdatedByUserId { get; set; }

        [DataMember(Name = "updatedByUserName")]
        public string UpdatedByUserName { get; set; }

        [DataMember(Name = "notifyConfiguration")]
        public JobNotificationsConfiguration NotifyConfiguration { get; set; }

        [SpArguments(Name = "@description", Type = ArgumentType.nVarChar)]
        [DataMember(Name = "description")]
        public string Description { get; set; }

        /// <summary>
        /// The property is named RemoteSchedule in code but remoteSchedules in serialized data, and
        /// nothing here creates the list, so it can be null.
        /// </summary>
        [DataMember(Name = "remoteSchedules")]
        public IList<Schedule> RemoteSchedule { get; set; }

        [DataMember(Name = "hasMaintenanceMode")]
        public HasMaintenanceMode HasMaintenanceMode { get; set; }

    }
}
