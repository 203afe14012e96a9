using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using Melretro.SQLEnterpriseJobManager.Common;
using Melretro.SQLEnterpriseJobManager.Common.Extensions;
using Melretro.SQLEnterpriseJobManager.Common.Helpers;
using Melretro.SQLEnterpriseJobManager.Common.SqlServer;
using Melretro.SQLEnterpriseJobManager.Core.Domain;
using Melretro.SQLEnterpriseJobManager.Core.Exceptions;

namespace Melretro.SQLEnterpriseJobManager.Core.DAO.Impl
{
    /// <summary>
    /// Reads job trend summaries, per-job trend points and the runs behind a trend through stored
    /// procedures on the repository connection.
    /// </summary>
    internal class JobTrendDAO : IJobTrendDAO
    {
        private static readonly TracerX.Logger Logger = TracerX.Logger.GetLogger(typeof(JobTrendDAO));

        private SqlServerConnectionInfo sqlServerConnectionInfo;

		public JobTrendDAO(SqlServerConnectionInfo sqlServerConnectionInfo)
        {
            this.sqlServerConnectionInfo = sqlServerConnectionInfo;
        }

		/// <summary>
		/// Returns the id/value pairs p_GetJobTrendProperty gives for one filter field, and yields
		/// an empty list when no rows come back. Any failure is rethrown as DAOException carrying
		/// the original message.
		/// </summary>
		public IList<FilterTuple> GetPropertySummary(string property)
        {
            List<FilterTuple> list = new List<FilterTuple>(5);

            try
            {
                using (ISqlConnection sqlConnection = SqlServerHelper.OpenConnection(sqlServerConnectionInfo))
                {
                    SqlParameter[] cmdParms = new SqlParameter[1];
                    cmdParms[0] = SqlServerHelper.NewParameter("@Field_Name", System.Data.SqlDbType.NVarChar, 128, property);

                    using (SqlDataReader sqlReader = SqlServerHelper.ExecuteStoredProcedureQueryR(sqlConnection, "p_GetJobTrendProperty", cmdParms))
                    {
                        while (sqlReader.Read())
                        {
                            list.Add(new FilterTuple(sqlReader.ReadColumn<string>("id"), sqlReader.ReadColumn<string>("value")));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The new exception gets the caught exception's inner exception, not the caught
                // exception itself, so its stack trace is dropped.
                throw new DAOException(ex.Message, ex.InnerException);
            }

            return list;
        }

        /// <summary>
        /// Builds one JobTrend per job and instance, each with the data points returned for it.
        /// Failures are logged and rethrown as a DAOException.
        /// </summary>
        public PaginationWrapper<JobTrend> GetJobTrendData(int breakType, int trendType, DateTime startDateTime, IList<FilterProperty> filterBy)
        {
            PaginationWrapper<JobTrend> wrapper = new PaginationWrapper<JobTrend>(new List<JobTrend>(5), 0);
            IList<JobTrend> listJobTrend = new List<JobTrend>();
            using ISqlConnection sqlConnection = SqlServerHelper.OpenConnection(sqlServerConnectionInfo);
            // For every break type except 0, the range ends one second before startDateTime. The
            // other types move the start back instead, so for breakType 1 and a start of 10:00 on
            // day 8, the window runs from 10:00 on day 1 to 09:59:59 on day 8.
            DateTime toDateTime = startDateTime.AddSeconds(-1);
                        
            if (breakType == 0)
            {
                // A day break looks forward: a start of 00:00 gives an end of 23:59:59 on the same
                // day.
                toDateTime = startDateTime.AddDays(1).AddSeconds(-1);
            }
            else if (breakType == 1)
            {
                startDateTime = startDateTime.AddDays(-7);
            }
            else if (breakType == 2)
            {
                startDateTime = startDateTime.AddMonths(-1);
            }
            else if (breakType == 3)
            {
                startDateTime = startDateTime.AddYears(-1);
            }

            try
            {
                List<SqlParameter> parmList = new List<SqlParameter>
                    {
                       SqlServerHelper.NewParameter("@Start_Date_Time", System.Data.SqlDbType.DateTime, 0, startDateTime),
                       SqlServerHelper.NewParameter("@End_Date_Time", System.Data.SqlDbType.DateTime, 0, toDateTime),
                       SqlServerHelper.NewParameter("@Trend_Type", System.Data.SqlDbType.Int, 0, trendType),
                       SqlServerHelper.NewParameter("@Break_Type", System.Data.SqlDbType.Int, 0, breakType)  
                    };

                if (filterBy != null)
                {
                    foreach (FilterProperty filterProperty in filterBy)
                    {
                        string property = string.Empty;

                        // Property names are matched without regard to case. An unknown name
                        // leaves the parameter name empty.
                        switch (filterProperty.Property.ToLower())
                        {
                            case "name":
                                property = "@Filter_JobName";
                                break;
                            case "instance":
                                property = "@Filter_Instance";
                                break;
                            case "category":
                                property = "@Filter_Category";
                                break;
                            case "runduration":
                                property = "@Filter_Duration";
                                break;
                        }

                        // Commas in keys and display text are swapped for '♫' before the values
                        // are passed on. The tuples are changed in place, so the caller's filter
                        // list sees the change.
                        foreach (FilterTuple item in filterProperty.Values)
                        {
                            item.Display = item.Display?.Replace(',', '♫');
                            item.Key = item.Key.Replace(',', '♫');
                        }

						DaoUtils.Instance.AddFilteringParameters(parmList, property, filterProperty.Values);
					}
                }

                using (SqlDataReader sqlReader = SqlServerHelper.ExecuteStoredProcedureQueryR(sqlConnection, "p_GetTopJobTrendData", parmList.ToArray()))
                {
                    while (sqlReader.Read())
                    {
                        int jpJobId = sqlReader.ReadColumn<int>("job_id");
                        int jpInstanceId = sqlReader.ReadColumn<int>("instance_id");

                        // Rows for a job and instance already seen add a data point to it, and a
                        // new pair starts a new JobTrend. Rows for one pair need not be adjacent.
                        if (listJobTrend.Where(x => x.JobId == jpJobId && x.InstanceId == jpInstanceId).Count() > 0)
                        {
                            JobTrend jt = listJobTrend.Where(x => x.JobId == jpJobId && x.InstanceId == jpInstanceId).First();

                            jt.JobTrendDataPointList.Add(new JobTrendDataPoint()
                            {
                                EndPointDate = sqlReader.ReadColumn<DateTime>("end_date_data_point"),
                                Count = sqlReader.ReadColumn<int>("break_count"),
                                JobDurationForJob = sqlReader.ReadColumn<double>("break_duration")
                            });
                        }
                        else
                        {
                            JobTrend jobTrend = new JobTrend
                            {
                                Instance = sqlReader.ReadColumn<string>("instance_name"),
                                InstanceId = sqlReader.ReadColumn<int>("instance_id"),
                                JobId = sqlReader.ReadColumn<int>("job_id"),
                                JobName = sqlReader.ReadColumn<string>("jobName"),
                                LastRunDate = sqlReader.ReadColumn<DateTime>("last_run"),
                                Category = sqlReader.ReadColumn<string>("category_name"),
                                MinDuration = sqlReader.ReadColumn<int>("minimum"),
                                MaxDuration = sqlReader.ReadColumn<int>("maximum"),
                                AvgDuration = sqlReader.ReadColumn<double>("average"),
                                Count = sqlReader.ReadColumn<int>("type_count"),
                                ExecutionCount = sqlReader.ReadColumn<int>("totalCount"),
                                TrendPercent = sqlReader.ReadColumn<double>("trendpercent"),
                                TrendFrequency = sqlReader.ReadColumn<int>("trendfrequency"),
                                TrendDuration = sqlReader.ReadColumn<double>("average"),
                                RunDuration = sqlReader.ReadColumn<int>("last_run_duration"),
                                HighestPercent = sqlReader.ReadColumn<double>("percent_decr"),
                                JobTrendDataPointList = new List<JobTrendDataPoint>()
                                {
                                    new JobTrendDataPoint()
                                    {
                                        EndPointDate = sqlReader.ReadColumn<DateTime>("end_date_data_point"),
                                        Count = sqlReader.ReadColumn<int>("break_count"),
                                        JobDurationForJob = sqlReader.ReadColumn<double>("break_duration")
                                    }
                                }
                            };

                            listJobTrend.Add(jobTrend);
                            // Only the first row of each pair adds a trend to the page.
                            wrapper.Page.Add(jobTrend);
                            wrapper.TotalCount = wrapper.Page.Count;
                        }                       
                    }
                }
                                
            }
            catch (Exception ex)
            {
                Logger.ErrorFormat("Error getting the list of jobs Failed");
                ExceptionLogger.Log(Logger, ex.Message, ex);
                throw new DAOException(ex.Message, ex);
            }

            return wrapper;
        }

        /// <summary>
        /// Returns the runs of one job on one instance in a window ending at startDateTimeGrid. A
        /// day window instead starts there and covers the next 24 hours. Failures are logged and
        /// give an empty or partial list.
        /// </summary>
        public IList<JobHistoyRecord> GetJobTrendDuration(Duration duration, DateTime startDateTimeGrid, int jobId, int instanceId, JobTrendType trendType)
        {
            using ISqlConnection sqlConnection = SqlServerHelper.OpenConnection(sqlServerConnectionInfo);
            // An unknown Duration leaves from equal to to, so the window ends one second before it
            // starts.
            DateTime toDateTime = startDateTimeGrid;
            DateTime fromDateTime = toDateTime;
            List<JobHistoyRecord> listResults = new List<JobHistoyRecord>(100);

            switch (duration)
            {
                case Duration.Day:
                    fromDateTime = toDateTime;
                    toDateTime = toDateTime.AddDays(1);
                    break;
                case Duration.Week:
                    fromDateTime = toDateTime.AddDays(-7);
                    break;
                case Duration.Month:
                    fromDateTime = toDateTime.AddMonths(-1);
                    break;
                case Duration.Year:
                    fromDateTime = toDateTime.AddYears(-1);
                    break;
            }

            try
            {
                List<SqlParameter> parmList = new List<SqlParameter>
                    {                       
                        SqlServerHelper.NewParameter("@Start_Date_Time", System.Data.SqlDbType.DateTime, 128, fromDateTime.ToUniversalTime()),
                        SqlServerHelper.NewParameter("@End_Date_Time", System.Data.SqlDbType.DateTime, 128, toDateTime.AddSeconds(-1).ToUniversalTime()),
                        SqlServerHelper.NewParameter("@Job_Id", System.Data.SqlDbType.Int, jobId),
                        SqlServerHelper.NewParameter("@Trend_Type", System.Data.SqlDbType.Int, trendType),
                        SqlServerHelper.NewParameter("@Instance_Id", System.Data.SqlDbType.Int, instanceId)
                    };

                using (SqlDataReader sqlReader = SqlServerHelper.ExecuteStoredProcedureQueryR(sqlConnection, "p_GetJobTrendDuration", parmList.ToArray()))
                {
                    while (sqlReader.Read())
                    {
                        listResults.Add(GetJobHistoryFromDataReaderForTrend(sqlReader));
                    }
                }
                                
            }
            catch (Exception ex)
            {
                Logger.ErrorFormat("Error getting the duration of job");
                ExceptionLogger.Log(Logger, ex.Message, ex);
            }

            return listResults;
        }

        /// <summary>
        /// Maps one history row to a JobHistoyRecord. The caller positions the reader on the row.
        /// </summary>
        public JobHistoyRecord GetJobHistoryFromDataReaderForTrend(SqlDataReader sqlReader)
        {
            return new JobHistoyRecord
            {
                JobHistoryId = sqlReader.ReadColumn<int>("history_id"),
                Message = sqlReader.ReadColumn<string>("message"),
                Run = sqlReader.ReadColumn<DateTime>("run_datetime"),
                RunDuration = sqlReader.ReadColumn<int>("run_duration"),
                RunStatus = sqlReader.ReadColumn<RunOutcome>("run_status")
            };
        }


    }
}
