/*
 * Pairs a user id with an email address as a data contract, with a list type for returning several
 * users' settings together.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Melretro.SQLEnterpriseJobManager.Core.CommonLayer
{
    [DataContract]
    public class CoreUserSettings
    {
        [DataMember]
        public int UserId { get; set; }
        [DataMember]
        public string EmailAddress { get; set; }
    }

    [CollectionDataContract]
    public class CoreUserSettingsCollection : List<CoreUserSettings>
    {
        public CoreUserSettingsCollection() : base()
        {}
    }
}
