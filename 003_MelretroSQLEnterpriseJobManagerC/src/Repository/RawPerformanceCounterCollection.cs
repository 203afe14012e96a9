/*
 * Loads each remaining row of a SqlDataReader into this list as a RawPerformanceCounter, in reader
 * order.
 */
using Melretro.SQLEnterpriseJobManager.Common.Helpers;
using System.Collections.Generic;
using System.Data.SqlClient;

namespace Melretro.SQLEnterpriseJobManager.Core.Repository
{
    class RawPerformanceCounterCollection : List<RawPerformanceCounter>
    {
        public RawPerformanceCounterCollection() : base() { }

        /// <summary>
        /// Reads the reader to its end but leaves it open.
        /// </summary>
        public RawPerformanceCounterCollection(SqlDataReader r) : this()
        {
            while (r.Read())
            {
                Add(new RawPerformanceCounter(r));
            }
        }

    }

}
