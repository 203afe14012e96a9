/*
 * Filter operators whose serialized names are the upper-case EnumMember values, such as EQUALS or
 * DATERANGE, not the member names.
 */
using System.Runtime.Serialization;

namespace Melretro.SQLEnterpriseJobManager.Core.Domain
{
    [DataContract]
    public enum FilterOperator
    {
        [EnumMember(Value = "EQUALS")]Equals,
        [EnumMember(Value = "LIKE")]Like,
        [EnumMember(Value = "RANGE")]Range,
        [EnumMember(Value = "RADIO")]radio,
        [EnumMember(Value = "DATERANGE")]DateRange
    }
}
