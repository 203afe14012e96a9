/*
 * Holds one alert filter row: the property it applies to with its display text, the compared
 * value, an enabled flag and the FilterAction and FilterOperator used. It is exchanged through
 * DataContract serialization under lower-camel names.
 */
using System.Runtime.Serialization;

namespace Melretro.SQLEnterpriseJobManager.Core.Domain
{
    [DataContract]
    public class AlertConfiguration
    {
        [DataMember(Name = "id")]
        public int Id { get; set; }

        /// <summary>
        /// AlertRuleId has no DataMember, so DataContract serialization neither writes nor reads
        /// it, and a deserialized row keeps 0.
        /// </summary>
        public int AlertRuleId { get; set; }

        [DataMember(Name = "property")]
        public string Property { get; set; }

        [DataMember(Name = "display")]
        public string Display { get; set; }

        [DataMember(Name = "value")]
        public string Value { get; set; }

        [DataMember(Name = "enabled")]
        public bool Enabled { get; set; }

        [DataMember(Name = "filterAction")]
        public FilterAction FilterAction { get; set; }

        [DataMember(Name = "filterOperator")]
        public FilterOperator FilterOperator { get; set; }
    }
}
