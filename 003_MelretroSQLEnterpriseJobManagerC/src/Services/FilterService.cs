using System;
using System.Collections.Generic;
using System.Reflection;
using Melretro.SQLEnterpriseJobManager.Common.Helpers;
using Melretro.SQLEnterpriseJobManager.Core.Domain;
using Melretro.SQLEnterpriseJobManager.Core.Facade;

namespace Melretro.SQLEnterpriseJobManager.Core.Services
{
    /// <summary>
    /// Builds the list of selectable values for a list filter on a domain property.
    /// </summary>
    public class FilterService
    {
        // NOTE TO CAREFUL: We are using generic for some method. But this method binding a string with object property name? 
        // Some bad idea, right? No, because we are using a magic called reflection, this method give us the ability to manipulate 
        // the object in runtime withouth know the specific kind of object.
        public IList<FilterTuple> GetFiltersOf(Type type, string property, Func<string, IList<FilterTuple>> getFromDao = null)
        {
            // Reflection: the most derived property of that name, which hides any a base type has
            PropertyInfo filtrable = null;
            for (Type declaring = type; filtrable == null && declaring != null; declaring = declaring.BaseType)
                filtrable = declaring.GetProperty(property, BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly);
            // "JobTask" always gets the Job and Task choices, even when the type has no such
            // property.
            List<FilterTuple> toReturn = new List<FilterTuple>();

            // To show the filter for the JOBTASK property, the service create the tuples
            if (property == "JobTask")
            {
                toReturn.Add(new FilterTuple("0", "Job"));
                toReturn.Add(new FilterTuple("1", "Task"));
            }

            // An unknown property returns only the fixed entries, possibly none, and getFromDao is
            // not called.
            if (filtrable == null)
            {
                return toReturn;
            }

            Type filtrableType = filtrable.PropertyType;
            
            // If the type is a Enum, we use a loop for add the tuples.
            if (filtrableType.IsEnum)
            {
                foreach (var entry in filtrableType.GetEnumValues())
                {
                    var enumName = filtrableType.GetEnumName(entry);

                    // The ComHandler enum member is never offered as a filter value.
                    if (!enumName.Equals("ComHandler"))
                    {
                        // Values are the enum's integer code in invariant culture, labels are the
                        // member names.
                        toReturn.Add(new FilterTuple(Convert.ToInt32(entry).ToString(System.Globalization.CultureInfo.InvariantCulture), filtrableType.GetEnumName(entry)));
                    }
                }
            }
            // If the type is a boolean, we fill the data with true and false (boolean case)
            else if (filtrableType == typeof(bool))
            {
                // Booleans map to "1"/"0" with True/False labels.
                toReturn.Add(new FilterTuple("1", bool.TrueString));
                toReturn.Add(new FilterTuple("0", bool.FalseString));
            }
            else if(getFromDao!=null)
            {
                // Any other type asks the caller's callback for values; a null callback leaves the
                // list as it is.
                var itemsFromDao = getFromDao(property);
                toReturn.AddRange(itemsFromDao);
            }

            return toReturn;
        }

        // Magic work again but with less reflection involvement
        public void AddFiltersTo(Type type, IList<FilterProperty> properties, Func<string, IList<FilterTuple>> getFromDao = null)
        {
            // For each FilterProperty we check if the possible values are required
            // For example: a property like the Id or the Job Name are 'like' filters then the possible values and empty,
            // but a property like enabled: it need a set of possible values because needs a concrete value. Then the service return
            // the filter and the possible values.

            foreach (var filter in properties)
            {
                // Like filters take free text, so only other operators get a fixed value list.
                if (filter.FilterOperator != FilterOperator.Like)
                {
                    // Goes through the facade's FilterService instance rather than this one.
                    filter.Values = ServiceFacade.Instance.FilterService.GetFiltersOf(type, filter.InnerProperty, getFromDao);
                }
            }
        }
    }
}
