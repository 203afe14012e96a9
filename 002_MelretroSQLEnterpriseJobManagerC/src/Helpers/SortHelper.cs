using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Melretro.SQLEnterpriseJobManager.Common.Helpers
{
    /// <summary>
    /// Helper class for sorting related methods.
    /// </summary>
    public class SortHelper
    {
        private static readonly Lazy<SortHelper> instance = new Lazy<SortHelper>(() =>
        {
            return new SortHelper();
        });

        public static SortHelper Instance
        {
            get
            {
                return instance.Value;
            }
        }
        private SortHelper()
        {
        }

        /// <summary>
        /// Gets a sorter from the parameters.
        /// </summary>
        /// <param name="propertyAsc">The property to sort by in ascending order.</param>
        /// <param name="propertyDesc">The property to sort by in descending order.</param>
        /// <returns>A sorter from the parameters.</returns>
        public Sorter GetSingleSorter(string propertyAsc, string propertyDesc)
        {
            // Both set is rejected; both empty yields a sorter with a null property and direction
            // None.
            if (!string.IsNullOrEmpty(propertyAsc) && !string.IsNullOrEmpty(propertyDesc))
            {
                throw new ArgumentException("The sorting can only be for one property and in one direction.");
            }

            string property = null;
            SortDirection direction = SortDirection.None;

            if (!string.IsNullOrEmpty(propertyAsc))
            {
                property = propertyAsc;
                direction = SortDirection.Asc;
            }

            if (!string.IsNullOrEmpty(propertyDesc))
            {
                property = propertyDesc;
                direction = SortDirection.Desc;
            }

            return new Sorter(property, direction);
        }

        /// <summary>
        /// Gets a sorter from the sort parameter.
        /// </summary>
        /// <param name="sort">The property to sort by.</param>
        /// <returns>A sorter from the parameter.</returns>
        public Sorter GetSingleSorter(string sort)
        {
            SortDirection direction = SortDirection.None;
            string property = sort;

            // A leading '-' means descending, anything else ascending; e.g. "-name" gives property
            // "name", Desc. A lone "-" leaves an empty property, which SortList ignores.
            if (!string.IsNullOrEmpty(sort))
            {
                if (sort.First().Equals('-'))
                {
                    direction = SortDirection.Desc;
                    property = string.Join("", sort.Skip(1));
                }
                else
                {
                    direction = SortDirection.Asc;
                }
            }

            return new Sorter(property, direction);
        }

        /// <summary>
        /// Sorts a list by a property.
        /// </summary>
        /// <typeparam name="T">The class of the list elements.</typeparam>
        /// <param name="list">The list to be sorted.</param>
        /// <param name="sorter">The sorter with the information to sort.</param>
        /// <returns>An ordered list.</returns>
        public IList<T> SortList<T>(IList<T> list, Sorter sorter)
        {
            // No sorter or no property returns the same list instance, not a copy.
            if (sorter == null || string.IsNullOrEmpty(sorter.Property))
            {
                return list;
            }

            IList<T> orderedResult = list;

            // The property is found whatever the case of its name, so "name" finds "Name" or "name".
            PropertyInfo property = typeof(T).GetProperties().FirstOrDefault(p => p.Name.Equals(sorter.Property, StringComparison.OrdinalIgnoreCase));
            // A direct property on T wins over any nested property of the same name.
            if (property != null)
            {
                switch (sorter.Direction)
                {
                    case SortDirection.Asc:
                        // OrderBy is stable and compares boxed values, so the property type must
                        // be comparable or sorting throws when the list is enumerated.
                        orderedResult = list.OrderBy(element => property.GetValue(element, null)).ToList();
                        break;
                    case SortDirection.Desc:
                        orderedResult = list.OrderByDescending(element => property.GetValue(element, null)).ToList();
                        break;
                    default:
                        break;
                }
            }
            else
            {
                // Fallback: search one level down into class-typed properties of T for the name.
                // String properties are also classes, so they are searched too.
                PropertyInfo[] properties = typeof(T).GetProperties();
                foreach (PropertyInfo propertyInfo in properties)
                {
                    if (propertyInfo.PropertyType.IsClass)
                    {
                        PropertyInfo innerProperty = propertyInfo.PropertyType.GetProperties().FirstOrDefault(p => p.Name.Equals(sorter.Property, StringComparison.OrdinalIgnoreCase));
                        if (innerProperty != null)
                        {
                            switch (sorter.Direction)
                            {
                                case SortDirection.Asc:
                                    // A null nested object makes GetValue throw, so every element
                                    // needs the containing property set.
                                    orderedResult = list.OrderBy(element => innerProperty.GetValue(propertyInfo.GetValue(element, null), null)).ToList();
                                    break;
                                case SortDirection.Desc:
                                    orderedResult = list.OrderByDescending(element => innerProperty.GetValue(propertyInfo.GetValue(element, null), null)).ToList();
                                    break;
                                default:
                                    break;
                            }
                        }
                    }

                    // Reference inequality signals that a sort happened; the first matching nested
                    // property in reflection order is used. If nothing matches, or direction is
                    // None, the input list is returned unsorted.
                    if (orderedResult != list)
                    {
                        break;
                    }
                }
            }

            return orderedResult;
        }
    }
}
