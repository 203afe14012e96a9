/*
 * Loads job overlap data from SQL Server through stored procedures and turns each result row into
 * domain objects. GetOverlapJobsForTimeFrame builds sorting, pagination and filter parameters,
 * first calls UpdateOverlapJob to run p_GetOverlappingJobs for the job name and time range, then
 * reads p_GetOverlapJobInfo into a paginated list of JobOverlap objects, taking the total from a
 * second result set. GetPropertySummary returns id/value pairs for one field. Each method opens
 * its own connection from the stored connection info, and any failure is rethrown as a
 * DAOException.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using Melretro.SQLEnterpriseJobManager.Common.Extensions;
using Melretro.SQLEnterpriseJobManager.Common.Helpers;
using Melretro.SQLEnterpriseJobManager.Common.SqlServer;
using Melretro.SQLEnterpriseJobManager.Core.DAO;
using Melretro.SQLEnterpriseJobManager.Core.Domain;
using Melretro.SQLEnterpriseJobManager.Core.Exceptions;
using System.Linq;

namespace Melretro.SQLEnterpriseJobManager.Core.DAO.Impl
{
    public class JobOverlapDAO : IJobOverlapDAO
    {
        /// <summary>
        /// The only state the instance keeps; each call opens and disposes its own connection built
        /// from it.
        /// </summary>
        private SqlServerConnectionInfo sqlServerConnectionInfo;
        public JobOverlapDAO(SqlServerConnectionInfo sqlServerConnectionInfo)
        {
            this.sqlServerConnectionInfo = sqlServerConnectionInfo;
        }

        /// <summary>
        /// Passes a null filter list, so only sorting and pagination parameters reach the query.
        /// </summary>
        public PaginationWrapper<JobOverlap> GetOverlapJobsForTimeFrame(DateTime startTime, DateTime endTime, int? offset, int? limit, string jobName, Sorter sorter)
        {
            return GetOverlapJobsForTimeFrame(startTime, endTime, offset, limit, jobName, sorter, null);
        }
        public PaginationWrapper<JobOverlap> GetOverlapJobsForTimeFrame(DateTime startTime, DateTime endTime, int? offset, int? limit, string jobName, Sorter sorter,IList<FilterProperty> filterBy)
        {
            List<JobOverlapViewer> targetJobViewerList = new List<JobOverlapViewer>();
            List<JobOverlapViewer> overlapJobViewerList = new List<JobOverlapViewer>();
            // Starts as an empty page with total 0, which is returned unchanged when the query
            // yields no rows and no second result set.
            PaginationWrapper<JobOverlap> paginationWrapper = new PaginationWrapper<JobOverlap>(new List<JobOverlap>(5), 0);

            try
            {
                using (var connection = SqlServerHelper.OpenConnection(sqlServerConnectionInfo))
                {
                    // The capacity of 3 is only a starting size; the list grows as sorting,
                    // pagination and filter parameters are added.
                    var pars = new List<SqlParameter>(3);
                    DaoUtils.Instance.AddSortingParameters(pars, sorter);
                    DaoUtils.Instance.AddPaginationParameters(pars, offset, limit);
                    if (filterBy != null)
                    {
                        foreach (FilterProperty filter in filterBy)
                        {
                            string paramName = string.Empty;
                            // ToLower makes the match case-insensitive, so "JobName" and "jobname"
                            // both map to @Filter_OverlapJobName; only these three property names
                            // set a parameter name.
                            switch (filter.Property.ToLower())
                            {
                                case "jobname":
                                    paramName = "@Filter_OverlapJobName";
                                    break;
                                case "instancename":
                                    paramName = "@Filter_OverlapInstanceName";
                                    break;
                                case "runduration":
                                    paramName = "@Filter_Duration";
                                    break;
                            }
                            foreach (FilterTuple filterValue in filter.Values)
                            {
                                // Commas become '♫' in every value before filtering, and the
                                // caller's FilterTuple objects are changed in place, so they keep
                                // the substituted character after this call; a null Display stays
                                // null.
                                filterValue.Display = filterValue.Display?.Replace(',', '♫');
                                filterValue.Key = filterValue.Key.Replace(',', '♫');
                            }
                            DaoUtils.Instance.AddFilteringParameters(pars, paramName, filter.Values);
                        }
            }

                    // This runs before the info query and completes on its own connection; the
                    // info procedure gets no job name or time range parameters, so those values
                    // reach the database only through this call.
                    UpdateOverlapJob(jobName, startTime, endTime);
                    using (SqlDataReader reader = SqlServerHelper.ExecuteStoredProcedureQueryR(connection, "p_GetOverlapJobInfo", pars.ToArray()))
                    {
                        while (reader.Read())
                        {
                            // Columns are read by name, so the procedure must return these exact
                            // column names for the target job, its overlapping job and the
                            // conflict time.
                            int targetJob_id = reader.ReadColumn<int>("targetjob_id");
                            string job_Name = reader.ReadColumn<string>("targetjob_name");
                            DateTime targetJob_starttime = reader.ReadColumn<DateTime>("targetjob_starttime");
                            DateTime targetJob_endTime = reader.ReadColumn<DateTime>("targetjob_endtime");
                            int targetJob_duration = reader.ReadColumn<int>("targetjob_duration");
                            int instance_id = reader.ReadColumn<int>("instance_id");
                            string instanceName = reader.ReadColumn<string>("instance_name");

                            int overlapJob_id = reader.ReadColumn<int>("overlapjob_id");
                            string overlapjob_Name = reader.ReadColumn<string>("overlapjob_name");
                            DateTime overlapJob_starttime = reader.ReadColumn<DateTime>("overlapjob_starttime");
                            DateTime overlapJob_endTime = reader.ReadColumn<DateTime>("overlapjob_endtime");
                            int overlapJob_duration = reader.ReadColumn<int>("overlapjob_duration");
                            
                            int conflict_time = reader.ReadColumn<int>("conflict_time");


                            // Fresh lists are created for every row, so each JobOverlap holds
                            // exactly one target viewer and one overlap viewer.
                            targetJobViewerList = new List<JobOverlapViewer>();
                            overlapJobViewerList = new List<JobOverlapViewer>();
                            targetJobViewerList.Add(new JobOverlapViewer { JobId = targetJob_id, JobName = job_Name, Run=targetJob_starttime, endTime=targetJob_endTime,RunDuration= targetJob_duration,InstanceName= instanceName});
                            // Unlike the target viewer, the overlap viewer gets no InstanceName.
                            overlapJobViewerList.Add(new JobOverlapViewer { JobId = overlapJob_id, JobName = overlapjob_Name, Run = overlapJob_starttime, endTime = overlapJob_endTime, RunDuration = overlapJob_duration });
                            // Every JobOverlap receives its own two lists, holding only the
                            // target and overlap viewers of its row.
                            paginationWrapper.Page.Add(new JobOverlap { targetJob = targetJobViewerList, overlapJob = overlapJobViewerList, conflictTime = conflict_time });     
                                                                             
                        }

                        // The second result set carries the total row count for pagination; if it
                        // had several rows, the last one read would win.
                        if (reader.NextResult())
                        {
                            while (reader.Read())
                            {
                                paginationWrapper.TotalCount = reader.ReadColumn<int>("total_count");
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // The new exception keeps the caught exception's message and its inner exception.
                throw new DAOException(e.Message, e.InnerException);
            }

            return paginationWrapper;
        }


        public void UpdateOverlapJob(string jobName, DateTime startTime, DateTime endTime)
        {
            try
            {
                List<SqlParameter> dbParams = new List<SqlParameter>();
                // Chooses the sized NewParameter overload only when size is above zero; the
                // DateTime parameters pass 0 and so are created without a size.
                Action<string, SqlDbType, int, object> AddParameter = (name, paramType, size, value) =>
                {
                    dbParams.Add(size > 0 ?
                        SqlServerHelper.NewParameter(name, paramType, size, value) :
                        SqlServerHelper.NewParameter(name, paramType, value));
                };

                using (var connection = SqlServerHelper.OpenConnection(sqlServerConnectionInfo))
                {
                    // The job name is bound as NVarChar with size 256.
                    AddParameter("@TargetJob_Name", SqlDbType.NVarChar, 256, jobName);
                    AddParameter("@Start_Time_Range", SqlDbType.DateTime, 0, startTime);
                    AddParameter("@End_Time_Range", SqlDbType.DateTime, 0, endTime);

                    // Nothing read from this call is passed back to the caller, and the connection
                    // is disposed when the using block ends.
                    SqlServerHelper.ExecuteStoredProcedureQueryR(connection, "p_GetOverlappingJobs", dbParams.ToArray());
                }
            }
            catch (Exception e)
            {
                // Same wrapping as the other methods: the message and the inner exception of the
                // caught exception are kept.
                throw new DAOException(e.Message, e.InnerException);
            }
        }
        public IList<FilterTuple> GetPropertySummary(string property)
        {
            List<FilterTuple> values = new List<FilterTuple>(5);
            try
            {
                using (var connection = SqlServerHelper.OpenConnection(sqlServerConnectionInfo))
                {
                    SqlParameter[] dbParams = {
                        SqlServerHelper.NewParameter("@Field_Name", SqlDbType.NVarChar, 128, property)
                    };
                    using (SqlDataReader reader = SqlServerHelper.ExecuteStoredProcedureQueryR(connection, "p_GetOverlapJobProperty", dbParams))
                    {
                        while (reader.Read())
                        {
                            // The "id" column is passed first and "value" second to the
                            // FilterTuple constructor.
                            values.Add(new FilterTuple(reader.ReadColumn<string>("id"), reader.ReadColumn<string>("value")));
                        }
                    }
                }
            }
            catch (Exception e)
            {
                throw new DAOException(e.Message, e.InnerException);
            }
            return values;
        }
    }
}
