/*
 * A list of Application items serialized under its own collection contract, each element named
 * Application; it can start empty or copy an existing sequence.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Melretro.SQLEnterpriseJobManager.Core.CommonLayer
{
    [CollectionDataContract(Name = "Applications", ItemName = "Application", Namespace = "http://schemas.melretro.com/commonlayer")]
    public class Applications : List<Application>
    {
        public Applications() : base()
        { }
        public Applications(IEnumerable<Application> applications) : base(applications)
        { }
    }
}
