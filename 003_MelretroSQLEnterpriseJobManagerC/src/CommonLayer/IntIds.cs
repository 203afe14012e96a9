using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Melretro.SQLEnterpriseJobManager.Core.CommonLayer
{
    /// <summary>
    /// A list of ids, serialized as an "IntIds" element with one "Id" element per item.
    /// </summary>
    [CollectionDataContract(Name = "IntIds", ItemName = "Id", Namespace = "http://schemas.melretro.com/commonlayer")]
    public class IntIds : List<int>
    {
        public IntIds() : base()
        { }
        public IntIds(IEnumerable<int> ids) : base(ids)
        { }
    }
}
