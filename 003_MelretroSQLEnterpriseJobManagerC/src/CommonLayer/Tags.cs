using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Melretro.SQLEnterpriseJobManager.Core.CommonLayer
{
    /// <summary>
    /// The tag names of one instance, sent to core services as a plain list of strings.
    /// </summary>
    [CollectionDataContract(Name = "Tags", ItemName = "Tag", Namespace = "http://schemas.melretro.com/commonlayer")]
    public class Tags : List<string>
    {
        public Tags() : base()
        { }
        public Tags(IEnumerable<string> tags) : base(tags)
        { }
    }
}
