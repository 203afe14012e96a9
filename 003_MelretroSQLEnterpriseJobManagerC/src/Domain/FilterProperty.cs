/*
 * Describes one filter: a property name, an operator and the values to match. StubUtils.FilterList
 * reads only Property, FilterOperator and Values. InnerProperty is carried alongside them.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Melretro.SQLEnterpriseJobManager.Core.Domain
{
    [DataContract()]
    public class FilterProperty
    {
        [DataMember(Name = "property")]
        public string Property { get; set; }

        [DataMember(Name = "filterOperator")]
        public FilterOperator FilterOperator { get; set; }

        [DataMember(Name = "values")]
        public IList<FilterTuple> Values { get; set; }

        [DataMember(Name = "innerProperty")]
        public string InnerProperty { get; set; }

        public FilterProperty() {}

        public FilterProperty(string property, FilterOperator filterOperator)
        {
            Property = property;
            FilterOperator = filterOperator;
            // With this constructor InnerProperty repeats Property.
            InnerProperty = property;
            // Both named constructors start Values as an empty list, while the parameterless one
            // leaves it null.
            Values = new List<FilterTuple>();
        }

        public FilterProperty(string property, string innerProperty, FilterOperator filterOperator)
        {
            Property = property;
            FilterOperator = filterOperator;
            InnerProperty = innerProperty;
            Values = new List<FilterTuple>();
        }
    }
}
