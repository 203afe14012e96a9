/*
 * A List of ApplicationInstance given a collection data contract, so it serializes as an
 * ApplicationInstances element holding one ApplicationInstance element per item, in the item
 * type's namespace.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Melretro.SQLEnterpriseJobManager.Core.Domain 
{
    [CollectionDataContract(Name = "ApplicationInstances",
                                 ItemName = "ApplicationInstance",
                                 Namespace = "http://schemas.melretro.com/commonlayer")]
    public class ApplicationInstances : List<ApplicationInstance>
    {
        public ApplicationInstances()
        {

        }

        /// <summary>
        /// Copies the given items in enumeration order; a null sequence throws from the List base
        /// constructor.
        /// </summary>
        public ApplicationInstances(IEnumerable<ApplicationInstance> appinstance)
            : base(appinstance)
        {
        }
    }
}
