/*
 * Carries one property name and direction between SortHelper.GetSingleSorter and SortList; the
 * parameterless form leaves Property null and Direction None, which SortList returns unsorted.
 */
using System.Runtime.CompilerServices;

namespace Melretro.SQLEnterpriseJobManager.Common.Helpers
{
    public class Sorter
    {
        public string Property { get; set; }
        public SortDirection Direction { get; set; }

        public Sorter(string property, SortDirection direction)
        {
            Property = property;
            Direction = direction;
        }

        public Sorter()
        {
            Direction = SortDirection.None;
        }
    }
}
