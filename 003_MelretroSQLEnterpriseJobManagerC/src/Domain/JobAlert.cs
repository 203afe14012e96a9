/*
 * Holds one alert definition in two mappings. DataMember names set the serialized field names.
 * SpArguments attributes pair some of the properties with a stored-procedure parameter name and a
 * SQL type. Properties without SpArguments, such as the delay split into minutes and seconds, the
 * three notification booleans, Status, NewName and the notification list, appear only in the
 * serialized form. The copy constructor lets a caller build a second instance from an existing
 * one.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Melretro.SQLEnterpriseJobManager.Core.Domain
{
    [DataContract]
    public class JobAlert
    {
        /// <summary>
        /// AlertType serializes as a nested id and name object under "type". It carries no
        /// SpArguments, so it has no parameter mapping.
        /// </summary>
        [DataMember(Name = "type")]
        public JobAlertType AlertType { get; set; }
        
        [SpArguments(Name = "@name", Type = ArgumentType.nVarChar)]
        [DataMember(Name = "name")]
        public string Name { get; set; }

        [SpArguments(Name = "@message_id", Type = ArgumentType.sqlInt)]
        [DataMember(Name = "messageId")]
        public int MessageId { get; set; }

        [SpArguments(Name = "@severity", Type = ArgumentType.sqlInt)]
        [DataMember(Name = "severity")]
        public int Severity { get; set; }

        /// <summary>
        /// Enabled is an int, so it maps to a sqlInt parameter; SysOperator's Enabled is a bool
        /// mapped as sqlBool instead.
        /// </summary>
        [SpArguments(Name = "@enabled", Type = ArgumentType.sqlInt)]
        [DataMember(Name = "enabled")]
        public int Enabled { get; set; }
        
        /// <summary>
        /// DelayBetweenResponses is the only delay value with a parameter mapping; DelayMinutes and
        /// DelaySeconds below are serialized but have none.
        /// </summary>
        [SpArguments(Name = "@delay_between_responses", Type = ArgumentType.sqlInt)]
        [DataMember(Name = "delayBetweenResponses")]
        public int DelayBetweenResponses { get; set; }

        [DataMember(Name = "delayMinutes")]
        public int DelayMinutes { get; set; }

         [DataMember(Name = "delaySeconds")]
        public int DelaySeconds { get; set; }

        /// <summary>
        /// The three booleans are serialized under email, pager and netSend, and none of them has a
        /// parameter mapping.
        /// </summary>
        [DataMember(Name = "email")]
        public bool AlertErrorInEmail { get; set; }

        [DataMember(Name = "pager")]
        public bool AlertErrorInPager { get; set; }

        [DataMember(Name = "netSend")]
        public bool AlertErrorInNetsend { get; set; }

        
        /// <summary>
        /// These are the single-bit values 1, 2 and 4, so any sum of them is unique; for example,
        /// email plus net send gives 5.
        /// </summary>
        public const int AlertErrorEmailOption = 1;
        public const int AlertErrorPagerOption = 2;
        public const int AlertErrorNetsendOption = 4;

        [SpArguments(Name = "@include_event_description_in", Type = ArgumentType.sqlInt)]
        [DataMember(Name = "includeEventDescriptionIn")]
        public int IncludeEventDescriptionIn { get; set; }
        
        [SpArguments(Name = "@notification_message", Type = ArgumentType.nVarChar)]
        [DataMember(Name = "notificationMessage")]
        public string NotificationMessage { get; set; }

        [SpArguments(Name = "@event_description_keyword", Type = ArgumentType.nVarChar)]
        [DataMember(Name = "eventDescriptionKeyword")]
        public string EventDescriptionKeyword { get; set; }

        [SpArguments(Name = "@database_name", Type = ArgumentType.nVarChar)]
        [DataMember(Name = "databaseName")]
        public string DatabaseName { get; set; }

        [SpArguments(Name = "@wmi_namespace", Type = ArgumentType.nVarChar)]
        [DataMember(Name = "wmiNamespace")]
        public string WmiNamespace { get; set; }

        [SpArguments(Name = "@wmi_query", Type = ArgumentType.nVarChar)]
        [DataMember(Name = "wmiQuery")]
        public string WmiQuery { get; set; }

        [SpArguments(Name = "@performance_condition", Type = ArgumentType.nVarChar)]
        [DataMember(Name = "performanceCondition")]
        public string PerformanceCondition { get; set; }

        /// <summary>
        /// Status is serialized but has no parameter mapping.
        /// </summary>
        [DataMember(Name = "status")]
        public EditStatus Status { get; set; }

        /// <summary>
        /// EventId has no DataMember, and the class is a DataContract, so the serializer skips it;
        /// it has no parameter mapping either.
        /// </summary>
        public int? EventId { get; set; }

        [DataMember(Name = "newName")]
        public string NewName { get; set; }

        [DataMember(Name = "notificationsConfiguration")]
        public IList<AlertNotification> AlertNotifications { get; set; }
        /// <summary>
        /// Id has no DataMember either, so it is left out of serialization.
        /// </summary>
        public int Id { get; set; }
        public JobAlert(){}

        /// <summary>
        /// jobAlert must not be null, or the first read throws. Strings, ints and bools are copied
        /// by value. AlertType and AlertNotifications are reference assignments, so both instances
        /// share the same type object and notification list, and a change to that list through one
        /// instance shows in the other.
        /// </summary>
        public JobAlert(JobAlert jobAlert)
        {
            Id = jobAlert.Id;
            AlertType = jobAlert.AlertType;
            Enabled = jobAlert.Enabled;
            Severity = jobAlert.Severity;
            Name = jobAlert.Name;
            NewName = jobAlert.NewName;
            MessageId = jobAlert.MessageId;
            DelayBetweenResponses = jobAlert.DelayBetweenResponses;
            DelayMinutes = jobAlert.DelayMinutes;
            DelaySeconds = jobAlert.DelaySeconds;
            AlertErrorInEmail = jobAlert.AlertErrorInEmail;
            AlertErrorInPager = jobAlert.AlertErrorInPager;
            AlertErrorInNetsend = jobAlert.AlertErrorInNetsend;
            IncludeEventDescriptionIn = jobAlert.IncludeEventDescriptionIn;
            NotificationMessage = jobAlert.NotificationMessage;
            EventDescriptionKeyword = jobAlert.EventDescriptionKeyword;
            DatabaseName = jobAlert.DatabaseName;
            WmiNamespace = jobAlert.WmiNamespace;
            WmiQuery = jobAlert.WmiQuery;
            PerformanceCondition = jobAlert.PerformanceCondition;
            Status = jobAlert.Status;
            AlertNotifications = jobAlert.AlertNotifications;
        }
    }
}
