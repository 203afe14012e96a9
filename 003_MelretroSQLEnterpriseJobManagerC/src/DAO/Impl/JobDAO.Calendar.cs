/*
 * Queries and regenerates job calendar schedules through stored procedures. Each call opens its
 * own connection from sqlServerConnectionInfo and disposes it when done. The three read methods
 * share one preparation path. Each returns an empty list when start is after end, adds start and
 * end as DateTime parameters, rewrites commas in every filter tuple, and hands each filter to
 * AddFilteringParametersForSchedule to append more parameters. The two generate methods only run a
 * procedure and return nothing. Only GetJobSchedulePagingCount rethrows failures as DAOException;
 * the others log them and return whatever they have collected.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Text;
using Melretro.SQLEnterpriseJobManager.Common.Extensions;
using Common = Melretro.SQLEnterpriseJobManager.Common;
using Core = Melretro.SQLEnterpriseJobManager.Core;

using TracerX;

namespace Melretro.SQLEnterpriseJobManager.Core.DAO.Impl
{
    public partial class JobDAO : IJobDAO
    {

        /// <summary>
        /// Private object to do log work
        /// </summary>
        private static readonly Logger Logger = Logger.GetLogger(typeof(JobDAO));

        /// <summary>
        /// Get JobSchedule Paging Count
        /// </summary>
        /// <param name="filterBy"></param>
        /// <returns></returns>
        public IList<int> GetJobSchedulePagingCount(DateTime start, DateTime end, IList<Core.Domain.FilterProperty> filterBy, bool isSnapshot)
        {
            // The total comes back as a one-item list, and the list stays empty when start is
            // after end.
            IList<int> result = new List<int>();

            // Equal start and end pass this check, so a zero-length range still reaches the
            // procedure.
            if (start > end)
                return result;

            // The capacity of 5 is only an initial size; the list grows if the filters add more
            // parameters.
            List<SqlParameter> parameters = new List<SqlParameter>(5);

            // add the dates to search it
            parameters.Add(Common.Helpers.SqlServerHelper.NewParameter("@Start_Date_Time", SqlDbType.DateTime, start));
            parameters.Add(Common.Helpers.SqlServerHelper.NewParameter("@End_Date_Time", SqlDbType.DateTime, end));

            // A null filterBy sends only the two date parameters.
            if (filterBy != null)
            {
                foreach (Core.Domain.FilterProperty filter in filterBy)
                {

                    // Commas become '♫' in both Display and Key. The change is made on the
                    // caller's FilterTuple objects, so a Key of "a,b" is still "a♫b" after the
                    // call returns.
                    foreach (Core.Domain.FilterTuple ft in filter.Values)
                    {
                        if (ft.Display != null)
                        {
                            ft.Display = ft.Display.Replace(',', '♫');
                        }
                        // Key is read without a null check, so a null Key throws here, outside the
                        // try block, and the exception reaches the caller without being logged.
                        if (ft.Key.Length > 0)
                        {
                            ft.Key = ft.Key.Replace(',', '♫');
                        }
                    }

                    // This call comes after the rewrite, so the filter it receives already holds
                    // the replaced text.
                    AddFilteringParametersForSchedule(filter, parameters);
                }
            }

            try
            {
                // The using block disposes the connection on both the return path and the
                // exception path.
                using (Common.SqlServer.ISqlConnection connection = Melretro.SQLEnterpriseJobManager.Common.Helpers.SqlServerHelper.OpenConnection(sqlServerConnectionInfo))
                {
                    // isSnapshot.ToString() is "True" exactly when isSnapshot is true, so true
                    // picks the snapshot total procedure and false picks the paging total.
                    string query = isSnapshot.ToString() == "True" ? "p_GetJobSnapshotScheduleTotalCount" : "p_GetJobSchedulePagingTotalCount";


                    object schedules = Common.Helpers.SqlServerHelper.ExecuteScalarStoredProc(connection,
                        query,
                        parameters.ToArray());
                    // The scalar is unboxed straight to int, so a null or non-int result throws
                    // and is handled by the catch below.
                    result.Add((int)schedules);

                    return result;
                }
            }
            catch (Exception ex)
            {
                Logger.ErrorFormat("GetJobSchedulePagingCount: " + ex.Message);
                Logger.ErrorFormat(ex.StackTrace);

                // The message and stack trace are logged first. Then a DAOException is raised from
                // the message and ex.InnerException rather than from ex itself.
                throw new Core.Exceptions.DAOException(ex.Message, ex.InnerException);
            }

        }

        /// <summary>
        /// Get Jobs Count method is used to know totals by type and all the jobs found in the resulted scheduled
        /// </summary>
        /// <param name="start">time to start</param>
        /// <param name="end">time to end</param>
        /// <returns>number of jobs found</returns>
        public IList<int> GetJobSchedulesCountsByRange(DateTime start, DateTime end, IList<Core.Domain.FilterProperty> filterBy, bool isSnapshot)
        {
            // This list stays empty unless the procedure returns at least one row, so callers
            // receive either zero or four items.
            List<int> jobSchedulesCount = new List<int>();
            int jobCount = 0;
            int jobChainCount = 0;
            int taskCount = 0;
            int instanceCount = 0;


            if (start > end)
                return jobSchedulesCount;

            List<SqlParameter> parameters = new List<SqlParameter>(5);

            // add the dates to search it
            parameters.Add(Common.Helpers.SqlServerHelper.NewParameter("@Start_Date_Time", SqlDbType.DateTime, start));
            parameters.Add(Common.Helpers.SqlServerHelper.NewParameter("@End_Date_Time", SqlDbType.DateTime, end));

            if (filterBy != null)
            {
                // These are the same date checks and comma rewrite as in
                // GetJobSchedulePagingCount, again applied to the caller's objects in place.
                foreach (Core.Domain.FilterProperty filter in filterBy)
                {

                    foreach (Core.Domain.FilterTuple ft in filter.Values)
                    {
                        if (ft.Display != null)
                        {
                            ft.Display = ft.Display.Replace(',', '♫');
                        }
                        if (ft.Key.Length > 0)
                        {
                            ft.Key = ft.Key.Replace(',', '♫');
                        }
                    }
                    AddFilteringParametersForSchedule(filter, parameters);
                }
            }

            try
            {
                using (Common.SqlServer.ISqlConnection connection = Melretro.SQLEnterpriseJobManager.Common.Helpers.SqlServerHelper.OpenConnection(sqlServerConnectionInfo))
                {
                    // The snapshot flag selects the procedure the same way as in
                    // GetJobSchedulePagingCount.
                    string query = isSnapshot.ToString() == "True" ? "p_GetJobSnapshotSchedulesCountsByRange" : "p_GetJobSchedulesCountsByRange";


                    // The whole result is loaded into a DataTable, but only its first row is used.
                    DataTable jobSchedules = Common.Helpers.SqlServerHelper.ExecuteStoredProcedureQuery(connection,
                        query,
                        parameters.ToArray());

                    if (jobSchedules != null && jobSchedules.Rows.Count > 0)
                    {
                        DataRow row = jobSchedules.Rows[0];

                        // Field<int> throws if a column is missing or null. That error is caught
                        // below and leaves the list empty, because nothing is added until all four
                        // reads succeed.
                        jobCount = row.Field<int>("job_count");
                        jobChainCount = row.Field<int>("job_chain_count");
                        taskCount = row.Field<int>("task_count");
                        instanceCount = row.Field<int>("instance_count");

                        // The order is fixed as job, job chain, task, instance. A row of 10, 2, 5
                        // and 3 gives [10, 2, 5, 3].
                        jobSchedulesCount.Add(jobCount);
                        jobSchedulesCount.Add(jobChainCount);
                        jobSchedulesCount.Add(taskCount);
                        jobSchedulesCount.Add(instanceCount);
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures are logged and swallowed, and the method then returns the list as it
                // stands.
                Logger.ErrorFormat("GetJobSchedulesCountsByRange: " + ex.Message);
                Logger.ErrorFormat(ex.StackTrace);
            }

            return jobSchedulesCount;
        }

        /// <summary>
        /// Get the instance snapshot by booked windows job schedules
        /// </summary>
        /// <param name="start"></param>
        /// <param name="end"></param>
        /// <param name="filterBy"></param>
        /// <returns></returns>
        public IList<List<string>> GetInstanceSnapshotSchedule(DateTime start, DateTime end, IList<Core.Domain.FilterProperty> filterBy)
        {
            // Each inner list holds one row of the snapshot as strings.
            IList<List<string>> jobSchedules = new List<List<string>>();

            if (start > end)
                return jobSchedules;

            List<SqlParameter> parameters = new List<SqlParameter>(5);

            // add the dates to search it
            parameters.Add(Common.Helpers.SqlServerHelper.NewParameter("@Start_Date_Time", SqlDbType.DateTime, start));
            parameters.Add(Common.Helpers.SqlServerHelper.NewParameter("@End_Date_Time", SqlDbType.DateTime, end));

            if (filterBy != null)
            {
                // This is the same filter preparation as in the two count methods.
                foreach (Core.Domain.FilterProperty filter in filterBy)
                {

                    foreach (Core.Domain.FilterTuple ft in filter.Values)
                    {
                        if (ft.Display != null)
                        {
                            ft.Display = ft.Display.Replace(',', '♫');
                        }
                        if (ft.Key.Length > 0)
                        {
                            ft.Key = ft.Key.Replace(',', '♫');
                        }
                    }
                    AddFilteringParametersForSchedule(filter, parameters);
                }
            }

            // do the select query
            try
            {
                using (Common.SqlServer.ISqlConnection connection = Common.Helpers.SqlServerHelper.OpenConnection(sqlServerConnectionInfo))
                {

                    // A data reader streams the rows one at a time. This is the only call in these
                    // methods that passes extendedTimeOut.
                    using (SqlDataReader dr = Common.Helpers.SqlServerHelper.ExecuteStoredProcedureQueryR(connection,
                        "p_GetInstanceSnapshotSchedule", this.extendedTimeOut,
                        parameters.ToArray()))
                    {

                        while (dr.Read())
                        {
                            // Each row becomes five strings in a fixed order: id, name, start, end
                            // and average runtime.
                            List<string> snapshot = new List<string>();

                            snapshot.Add(dr.ReadColumn<int>("instance_id").ToString());
                            snapshot.Add(dr.ReadColumn<string>("instance_name").ToString());
                            // Both times use the MM/dd/yyyy HH:mm:ss pattern with a 24-hour clock.
                            // average_runtime uses the default float text of the current culture.
                            snapshot.Add(dr.ReadColumn<DateTime>("starts").ToString("MM/dd/yyyy HH:mm:ss"));
                            snapshot.Add(dr.ReadColumn<DateTime>("ends").ToString("MM/dd/yyyy HH:mm:ss"));
                            snapshot.Add(dr.ReadColumn<float>("average_runtime").ToString());

                            jobSchedules.Add(snapshot);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Rows read before a failure stay in jobSchedules, so an error in mid-read returns
                // a partial list rather than an empty one.
                Logger.ErrorFormat("GetInstanceSnapshotSchedule: " + ex.Message);
                Logger.ErrorFormat(ex.StackTrace);
            }

            return jobSchedules;
        }

        /// <summary>
        /// Build Calendar With Given Ids 
        /// </summary>
        /// <param name="start">time to start</param>
        /// <param name="end">time to end</param>
        /// <param name="type">object to view the calendar</param>
        public void BuildCalendarWithIds(DateTime start, DateTime end, string type, IList<int> ids)
        {
            // This method has no start-after-end check, so the dates go to the procedure as given.
            List<SqlParameter> parameters = new List<SqlParameter>(5);

            // add the dates to search it
            parameters.Add(Common.Helpers.SqlServerHelper.NewParameter("@Start_Date_Time", SqlDbType.DateTime, start));
            parameters.Add(Common.Helpers.SqlServerHelper.NewParameter("@End_Date_Time", SqlDbType.DateTime, end));
            // The ids are joined into one comma-separated string, with a comma written only before
            // the second and later ids. For example, [4, 7, 9] becomes "4,7,9", and null or empty
            // ids give an empty string.
            StringBuilder Id = new StringBuilder();
            if (ids != null)
            {
                foreach (int id in ids)
                {
                    Id.AppendFormat("{0}{1}", Id.Length > 0 ? "," : string.Empty, id);
                }

            }
            parameters.Add(Common.Helpers.SqlServerHelper.NewParameter("@Job_ids", SqlDbType.NVarChar, Id.ToString()));


            try
            {
                using (Common.SqlServer.ISqlConnection connection = Melretro.SQLEnterpriseJobManager.Common.Helpers.SqlServerHelper.OpenConnection(sqlServerConnectionInfo))
                {
                    string query = "";
                    // type is matched case-sensitively against job, jobChain and task. Any other
                    // value leaves query empty and nothing runs, although the connection has
                    // already been opened. A null type throws here and is caught below.
                    if (type.Equals("job"))
                    {
                        query = "p_GenerateJobSchedulesByRangeByJobID";
                    }
                    else if (type.Equals("jobChain"))
                    {
                        query = "p_GenerateJobSchedulesByRangeByJobChainID";
                    }
                    else if (type.Equals("task"))
                    {
                        query = "p_GenerateJobSchedulesByRangeByTaskID";
                    }
                    if (!query.Equals(""))
                    {
                        // The returned table is discarded; the procedure is run only for its
                        // effect.
                        Common.Helpers.SqlServerHelper.ExecuteStoredProcedureQuery(connection,
                      query,
                     parameters.ToArray());
                    }

                }
            }
            catch (Exception ex)
            {
                Logger.ErrorFormat("BuildCalendarWithIds: " + ex.Message);
                Logger.ErrorFormat(ex.StackTrace);
            }
        }

        /// <summary>
        /// generates job schedules by id
        /// </summary>
        /// <param name="jobID"></param>
        public void GenerateJobScheduleById(int jobID)
        {
            // This sends only @Job_ID to the same procedure the job type uses above, with no date
            // parameters.
            List<SqlParameter> parameters = new List<SqlParameter>(1);

            parameters.Add(Common.Helpers.SqlServerHelper.NewParameter("@Job_ID", SqlDbType.Int, jobID));         

            try
            {
                using (Common.SqlServer.ISqlConnection connection = Melretro.SQLEnterpriseJobManager.Common.Helpers.SqlServerHelper.OpenConnection(sqlServerConnectionInfo))
                {      
                    Common.Helpers.SqlServerHelper.ExecuteStoredProcedureQuery(connection,
                        "p_GenerateJobSchedulesByRangeByJobID",
                        parameters.ToArray());                    
                }
            }
            catch (Exception ex)
            {
                // Errors are logged under the BuildCalendarWithIds prefix and are not rethrown, so
                // the caller gets no signal that generation failed.
                Logger.ErrorFormat("BuildCalendarWithIds: " + ex.Message);
                Logger.ErrorFormat(ex.StackTrace);
            }
        }

        /// <summary>
        /// Built-in categories
        /// </summary>
        private enum Caterory_type
        {
            /// <summary>
            /// Local
            /// </summary>
            Local = 1,
            /// <summary>
            /// Multiserver
            /// </summary>
            Multiserver = 2,
            /// <summary>
            /// None
            /// </summary>
            None = 3
        }

        /// <summary>
        /// Job actions
        /// </summary>
        private enum DoJobAction
        {
            /// <summary>
            /// Start job
            /// </summary>
            Start = 0,

            /// <summary>
            /// Start job at specific step
            /// </summary>
            StartStep = 1,

            /// <summary>
            /// Stop job
            /// </summary>
            Stop = 2,

            /// <summary>
            /// Delete job
            /// </summary>
            Delete = 3,

            /// <summary>
            /// Enable job
            /// </summary>
            Enable = 4,

            /// <summary>
            /// Disable job
            /// </summary>
            Disable = 5
        }

    }
}
