/*
 * Groups a job's notification settings so they travel as one JSON object and can also be mapped,
 * property by property, onto stored-procedure parameters through the SpArguments attributes. The
 * five ActionLevel properties are tagged as sqlInt and the three operator names as nVarChar.
 */
using System;
using System.Runtime.Serialization;
using Melretro.SQLEnterpriseJobManager.Core.Domain;

namespace Melretro.SQLEnterpriseJobManager.Core.Domain
{
    [DataContract]
    public class JobNotificationsConfiguration
    {
        [DataMember(Name = "notifyLevelEventlog"), SpArguments(Name = "@notify_level_eventlog", Type = ArgumentType.sqlInt)]
        public ActionLevel NotifyLevelEventlog { get; set; }

        [DataMember(Name = "notifyLevelEmail"), SpArguments(Name = "@notify_level_email", Type = ArgumentType.sqlInt)]
        public ActionLevel NotifyLevelEmail { get; set; }

        [DataMember(Name = "notifyLevelNetSend"), SpArguments(Name = "@notify_level_netsend", Type = ArgumentType.sqlInt)]
        public ActionLevel NotifyLevelNetSend { get; set; }

        [DataMember(Name = "notifyLevelPage"), SpArguments(Name = "@notify_level_page", Type = ArgumentType.sqlInt)]
        public ActionLevel NotifyLevelPage { get; set; }

        [DataMember(Name = "notifyLevelDelete"), SpArguments(Name = "@delete_level", Type = ArgumentType.sqlInt)]
        public ActionLevel NotifyLevelDelete { get; set; }

        [DataMember(Name = "notifyEmailOperatorName"), SpArguments(Name = "@notify_email_operator_name", Type = ArgumentType.nVarChar)]
        public string NotifyEmailOperatorName { get; set; }

        [DataMember(Name = "notifyNetSendOperatorName"), SpArguments(Name = "@notify_netsend_operator_name", Type = ArgumentType.nVarChar)]
        public string NotifyNetSendOperatorName { get; set; }

        [DataMember(Name = "notifyPageOperatorName"), SpArguments(Name = "@notify_page_operator_name", Type = ArgumentType.nVarChar)]
        public string NotifyPageOperatorName { get; set; }
    }
}
