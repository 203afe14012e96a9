/*
 * Change kinds serialized by data contract as the strings Add, Update and Delete; numerically
 * Update is 1 and Delete 2, unlike the Collector enum.
 */
using System.Runtime.Serialization;

namespace Melretro.SQLEnterpriseJobManager.Core.CommonLayer
{
   [DataContract(Name = "ChangeType", Namespace = "http://schemas.melretro.com/commonlayer")]
    public enum ChangeType
    {
        [EnumMember(Value = "Add")]
        Add = 0,
        
        [EnumMember(Value = "Update")]
        Update = 1,
        
        [EnumMember(Value = "Delete")]
        Delete = 2
    }
}
