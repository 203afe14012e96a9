/*
 * An alert raised on a target and its optional parent, with its severity and its cleared and
 * enabled state. Only properties with a DataMember form its serialized shape, so Dismissed,
 * AlertRuleId, WasReopened and isTaskAlert are left out by a data-contract serializer.
 */
using System.Runtime.Serialization;

namespace Melretro.SQLEnterpriseJobManager.Core.Domain
{
    [DataContract()]
    public class Alert
    {
        [DataMember(Name = "id")]
        public int Id { get; set; }

        [DataMember(Name = "cleared")]
        public bool Cleared { get; set; }

        public bool Dismissed { get; set; }
        

        /// <summary>
        /// The target and parent ids are nullable, so an alert can exist without either id.
        /// </summary>
        [DataMember(Name = "targetId")]
        public int? TargetId { get; set; }

        [DataMember(Name = "targetName")]
        public string TargetName { get; set; }

        [DataMember(Name = "targetParentId")]
        public int? TargetParentId { get; set; }

        [DataMember(Name = "targetParentName")]
        public string TargetParentName { get; set; }

        public int AlertRuleId { get; set; }

        public bool WasReopened { get; set; }

        [DataMember(Name = "enabled")]
        public bool Enabled { get; set; }
        
        public bool isTaskAlert { get; set; }

        [DataMember(Name = "severityType")]
        public Severity SeverityType { get; set; }
    }
}
