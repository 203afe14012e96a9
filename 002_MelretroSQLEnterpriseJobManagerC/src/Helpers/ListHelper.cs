namespace Melretro.SQLEnterpriseJobManager.Common.Helpers
{
    using System;
    using System.Collections.Generic;

    public static class ListHelper
    {
        /// <summary>
        /// Converts each element of the input, in order, into a new list.
        /// </summary>
        public static List<TOut> Map<TIn, TOut>(IEnumerable<TIn> input, Converter<TIn, TOut> map)
        {
            List<TOut> result = new List<TOut>();
            foreach (TIn item in input)
                result.Add(map(item));
            return result;
        }
    }
}
