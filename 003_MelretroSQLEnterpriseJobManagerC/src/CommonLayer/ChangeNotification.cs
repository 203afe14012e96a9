/*
 * Message describing one resource change, with an optional copy of the changed object, serialized
 * to JSON and sent to other applications.
 */
using System;
using System.Runtime.Serialization;
using Melretro.SQLEnterpriseJobManager.Core.Domain.Security;

namespace Melretro.SQLEnterpriseJobManager.Core.CommonLayer
{
    [DataContract(Name = "ChangeNotification", Namespace = "http://schemas.melretro.com/commonlayer")]
    [KnownType(typeof(User))]
    public class ChangeNotification : IExtensibleDataObject
    {
        [DataMember(Order=1)]
        public int ResourceId { get; set; }
        [DataMember(Order=2)]
        public string ResourceType { get; set; }
        [DataMember(Order=3)]
        public ChangeType ChangeType { get; set; }
        /// <summary>
        /// Typed as object, so only types declared as known, here User, can be serialized in it.
        /// </summary>
        [DataMember(Order=4)]
        public Object ChangedObject { get; set; }
        public ExtensionDataObject ExtensionData { get; set; }
    }
}
