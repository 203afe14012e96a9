/*
 * Describes one operator notification in an alert: the operator name and notification method, each
 * serialized and also tagged with an SpArguments name and type, plus an EditStatus that is only
 * serialized.
 */
using System;
using System.Runtime.Serialization;
using Melretro.SQLEnterpriseJobManager.Core.Domain;

namespace Melretro.SQLEnterpriseJobManager.Core.Domain
{
    [DataContract]
    public class AlertNotification
    {
        [SpArguments(Name = "@operator_name ", Type = ArgumentType.nVarChar)]
        [DataMember(Name = "operatorName")]
        public string OperatorName { get; set; }

        [DataMember(Name = "notificationMethod")]
        [SpArguments(Name = "@notification_method  ", Type = ArgumentType.sqlInt)]
        public int NotificationMethod { get; set; }

        [DataMember(Name = "status")]
        public EditStatus Status { get; set; }
    }
}
