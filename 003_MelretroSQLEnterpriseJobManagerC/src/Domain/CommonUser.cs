/*
 * A user with an id, name and email address, and a List of users marked as a collection contract.
 * The constructor taking a sequence copies its items into the new list, and members are serialized
 * under their property names.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Melretro.SQLEnterpriseJobManager.Core.Domain
{
    [CollectionDataContract]
    public class CommonUserCollection : List<CommonUser>
    {
        public CommonUserCollection() { }

        public CommonUserCollection(IEnumerable<CommonUser> users)
            : base(users)
        {
        }
    }

    [DataContract]
    public class CommonUser
    {
        [DataMember]
        public int Id { get; set; }

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string EmailAddress { get; set; }
    }
}
