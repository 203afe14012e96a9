using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Melretro.SQLEnterpriseJobManager.Core.CommonLayer
{
    /// <summary>
    /// A tag and its weight, the number of instances that carry it.
    /// </summary>
    [DataContract(Namespace = "http://schemas.melretro.com/commonlayer")]
    public class WeightedTag
    {
        [DataMember(Order = 1)]
        public string Name { get; set; }

        [DataMember(Order = 2)]
        public int Weight { get; set; }
    }

    /// <summary>
    /// Serialized as a "WeightedTags" element with one "WeightedTag" element per item.
    /// </summary>
    [CollectionDataContract(Name = "WeightedTags", ItemName = "WeightedTag", Namespace = "http://schemas.melretro.com/commonlayer")]
    public class WeightedTags : List<WeightedTag>
    {
        public WeightedTags() : base()
        { }
        public WeightedTags(IEnumerable<WeightedTag> tags) : base(tags)
        { }
    }
}
