using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Melretro.SQLEnterpriseJobManager.Core.CommonLayer
{
    /// <summary>
    /// A tag and the ids of the instances that carry it; an empty Name groups the untagged
    /// instances.
    /// </summary>
    [DataContract(Namespace = "http://schemas.melretro.com/commonlayer")]
    public class TagMembers
    {
        [DataMember(Order = 1)]
        public string Name { get; set; }

        [DataMember(Order = 2)]
        public IntIds Instances { get; set; }
    }

    /// <summary>
    /// Serialized as a "TagMembersList" element with one "TagMembers" element per item.
    /// </summary>
    [CollectionDataContract(Name = "TagMembersList", ItemName = "TagMembers", Namespace = "http://schemas.melretro.com/commonlayer")]
    public class TagMembersList : List<TagMembers>
    {
        public TagMembersList() : base()
        { }
        public TagMembersList(IEnumerable<TagMembers> members) : base(members)
        { }
    }
}
