/*
 * Reads dashboard widget figures from SQL Server by running stored procedures and mapping their
 * result rows into widget domain objects. Each public method opens its own connection through
 * SqlServerHelper from the connection info given to the constructor, runs one procedure, and reads
 * columns by name with ReadColumn. Leaving the using blocks disposes the reader and the
 * connection. Any exception raised while opening, executing or reading is rethrown as a
 * DAOException that carries the original message and inner exception. Summary methods fill one
 * zeroed object, list methods hand each row to a private mapper, and the schedule overview first
 * computes day, week and month windows to pass as parameters.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using TracerX;
using Melretro.SQLEnterpriseJobManager.Common;
using Melretro.SQLEnterpriseJobManager.Common.Extensions;
using Melretro.SQLEnterpriseJobManager.Common.Helpers;
using Melretro.SQLEnterpriseJobManager.Common.SqlServer;
using Melretro.SQLEnterpriseJobManager.Core.Domain;
using Melretro.SQLEnterpriseJobManager.Core.Exceptions;

namespace Melretro.SQLEnterpriseJobManager.Core.DAO.Impl
{
    public class WidgetDAO : IWidgetDAO
    {
        private static readonly Logger Logger = Logger.GetLogger(typeof(WidgetDAO));

        /// <summary>
        /// Kept for the life of the DAO; every call opens and disposes a fresh connection from it,
        /// so no connection stays open between calls.
        /// </summary>
        private SqlServerConnectionInfo sqlServerConnectionInfo;

        public WidgetDAO(SqlServerConnectionInfo sqlServerConnectionInfo)
        {
            this.sqlServerConnectionInfo = sqlServerConnectionInfo;
        }

        public WidgetsAlertStatus GetAlertsCount()
        {
            // Counts start at zero, so an empty result set yields an all-zero status rather than
            // null.
            WidgetsAlertStatus alert = new WidgetsAlertStatus() { totalalerts = 0, totalcriticalalerts = 0, totalwarningalerts = 0, totalinformationalalerts = 0, totalokalerts = 0 };
            try
            {
                using (var sqlConnection = SqlServerHelper.OpenConnection(sqlServerConnectionInfo))
                { 
                    using (var sqlReader = SqlServerHelper.ExecuteStoredProcedureQueryR(sqlConnection, "p_GetWidgetsAlertsCount"))
                    {
                        // Each row overwrites every field, so if the procedure returns several
                        // rows the last one wins.
                        while (sqlReader.Read())
                        {
                            alert.totalalerts = sqlReader.ReadColumn<int>("total");
                            alert.totalcriticalalerts = sqlReader.ReadColumn<int>("total_critical");
                            alert.totalwarningalerts = sqlReader.ReadColumn<int>("total_warning");
                            alert.totalinformationalalerts = sqlReader.ReadColumn<int>("total_informational");
                            alert.totalokalerts = sqlReader.ReadColumn<int>("total_ok");
                        }

                    }
                }
            }
            catch (Exception e)
            {
                // Callers see only DAOException; the provider's exception stays reachable as
                // InnerException.
                throw new DAOException(e.Message, e);
            }

            return alert;
        }

        public IList<WidgetsFailedJobs> GetFailedJobs(int limit)
        {
            var jobs = new List<WidgetsFailedJobs>();
            try
            {
                using (var sqlConnection = SqlServerHelper.OpenConnection(sqlServerConnectionInfo))
                {
                    var dbParams = new List<SqlParameter>(0);
                    // The limit is sent unchanged as @count; zero or negative values are not
                    // checked here.
                    dbParams.Add(SqlServerHelper.NewParameter("@count", SqlDbType.Int, limit));

                    using (var sqlReader = SqlServerHelper.ExecuteStoredProcedureQueryR(sqlConnection,
                        "p_GetWidgetsFailedJobs", dbParams.ToArray()))
                    {
                        while (sqlReader.Read())
                        {
                            // One object per row, kept in the order the procedure returns them.
                            jobs.Add(GetFailedJobsFromDataReader(sqlReader));
                        }
                    }
                }
            }
            catch (Exception e)
            {
                throw new DAOException(e.Message, e);
            }
            return jobs;
        }

        /// <summary>
        /// Maps the row the reader is currently on, so the caller must already have called Read and
        /// got true.
        /// </summary>
        private WidgetsFailedJobs GetFailedJobsFromDataReader(SqlDataReader sqlReader)
        {
            WidgetsFailedJobs failedJob = new WidgetsFailedJobs()
            {
                instancename = sqlReader.ReadColumn<string>("instance_name"),
                jobname = sqlReader.ReadColumn<string>("job_name"),
                message = sqlReader.ReadColumn<string>("message"),
                LastRun = sqlReader.ReadColumn<DateTime>("last_run")
            };

            return failedJob;
        }

        public WidgetsInstanceStatus GetInstanceStatus()
        {
            // Same zero defaults as the alert summary, with the disabled count added.
            WidgetsInstanceStatus instance = new WidgetsInstanceStatus() { totalMonitoredInstances = 0, totalcriticalalerts = 0, totalwarningalerts = 0, totalinformationalalerts = 0, totalokalerts = 0, totaldisabledalerts = 0 };
            try
            {
                using (var sqlConnection = SqlServerHelper.OpenConnection(sqlServerConnectionInfo))
                {
                    using (var sqlReader = SqlServerHelper.ExecuteStoredProcedureQueryR(sqlConnection, "p_GetWidgetsInstanceStatus"))
                    {
                        // As in GetAlertsCount, a later row replaces the values of an earlier one.
                        while (sqlReader.Read())
                        {
                            instance.totalMonitoredInstances = sqlReader.ReadColumn<int>("total_monitored_instances");
                            instance.totalcriticalalerts = sqlReader.ReadColumn<int>("total_critical");
                            instance.totalwarningalerts = sqlReader.ReadColumn<int>("total_warning");
                            instance.totalinformationalalerts = sqlReader.ReadColumn<int>("total_informational");
                            instance.totalokalerts = sqlReader.ReadColumn<int>("total_ok");
                            instance.totaldisabledalerts = sqlReader.ReadColumn<int>("total_disabled");
                        }

                    }
                }
            }
            catch (Exception e)
            {
                throw new DAOException(e.Message, e);
            }

            return instance;
        }
        /// <summary>
        /// Follows the same pattern as GetFailedJobs, but against the top-instances procedure.
        /// </summary>
        public IList<WidgetsTopInstanceByAlertCount> GetInstanceAlertCount(int limit)
        {
            var alerts = new List<WidgetsTopInstanceByAlertCount>();
            try
            {
                using (var sqlConnection = SqlServerHelper.OpenConnection(sqlServerConnectionInfo))
                {
                    var dbParams = new List<SqlParameter>(0);
                    dbParams.Add(SqlServerHelper.NewParameter("@count", SqlDbType.Int, limit));

                    using (var sqlReader = SqlServerHelper.ExecuteStoredProcedureQueryR(sqlConnection,
                        "p_GetWidgetsTopInstancesByAlerts", dbParams.ToArray()))
                    {
                        while (sqlReader.Read())
                        {
                            alerts.Add(GetInstanceAlertCountFromDataReader(sqlReader));
                        }
                    }
                }
            }
            catch (Exception e)
            {
                throw new DAOException(e.Message, e);
            }
            return alerts;
        }

        /// <summary>
        /// Reads only the instance name and its total alert count from the current row.
        /// </summary>
        private WidgetsTopInstanceByAlertCount GetInstanceAlertCountFromDataReader(SqlDataReader sqlReader)
        {
            WidgetsTopInstanceByAlertCount instance = new WidgetsTopInstanceByAlertCount()
            {
                instancename = sqlReader.ReadColumn<string>("instance_name"),
                alertcount = sqlReader.ReadColumn<int>("total_alerts"),
            };

            return instance;
        }

        public IList<WidgetsScheduleOverview> GetScheduleOverview()
        {
            // The capacity of 5 is only a starting size; the list grows to hold every row
            // returned.
            IList<WidgetsScheduleOverview> overviews = new List<WidgetsScheduleOverview>(5);

            // Month and year come from the UTC clock and feed DaysInMonth for the month-end bound
            // below.
            int month = DateTime.UtcNow.Month;
            int year = DateTime.UtcNow.Year;
            int daysInMonth = DateTime.DaysInMonth(year, month);
            // Local today at 23:59:59 converted to UTC, minus one day plus one second, gives local
            // midnight today in UTC; at UTC+2 on 10 March that is 21:59:59, then 9 March 21:59:59,
            // then 9 March 22:00:00 UTC.
            var dayStart = DateTime.Today.Date.AddHours(23).AddMinutes(59).AddSeconds(59).ToUniversalTime().AddDays(-1).AddSeconds(1);
            // Last second of the local day, expressed in UTC.
            var dayEnd = DateTime.Today.Date.AddHours(23).AddMinutes(59).AddSeconds(59).ToUniversalTime(); ;
            // DayOfWeek counts Sunday as 0, so subtracting it lands on the local Sunday midnight
            // of this week; on a Wednesday (3) it steps back three days.
            var weekStart = DateTime.Today.AddDays(-((int)DateTime.Today.DayOfWeek)).ToUniversalTime(); ;
            // Seven days after that Sunday, less one second, is Saturday 23:59:59 local time,
            // expressed in UTC.
            var weekEnd = DateTime.Today.AddDays(-((int)DateTime.Today.DayOfWeek)).ToUniversalTime().AddDays(7).AddSeconds(-1); ;
            // The constructed DateTime has Unspecified kind, which ToUniversalTime treats as local
            // time, so this is local midnight on the first of the month in UTC.
            var monthStart = new DateTime(year, month, 1).ToUniversalTime();
            // Last second of the month's final day, found via DaysInMonth, also read as local time
            // before conversion.
            var monthEnd = new DateTime(year, month, daysInMonth, 23, 59, 59).ToUniversalTime();
            try
            {
                var dbParams = new List<SqlParameter>();

                // Picks the sized NewParameter overload only when size is positive; every call
                // below passes 0, so the unsized overload is used.
                Action<string, SqlDbType, int, object> addParameter = (name, paramType, size, value) =>
                {
                    dbParams.Add(size > 0 ? SqlServerHelper.NewParameter(name, paramType, size, value) : SqlServerHelper.NewParameter(name, paramType, value));
                };

                using (var sqlConnection = SqlServerHelper.OpenConnection(sqlServerConnectionInfo))
                {
                    // Parameter names must match the procedure's declared names; the six bounds
                    // are inclusive start and end pairs for day, week and month.
                    addParameter("@Start_DateTime_Day", SqlDbType.DateTime, 0, dayStart);
                    addParameter("@End_DateTime_Day", SqlDbType.DateTime, 0, dayEnd);
                    addParameter("@Start_DateTime_Week", SqlDbType.DateTime, 0, weekStart);
                    addParameter("@End_DateTime_Week", SqlDbType.DateTime, 0, weekEnd);
                    addParameter("@Start_DateTime_Month", SqlDbType.DateTime, 0, monthStart);
                    addParameter("@End_DateTime_Month", SqlDbType.DateTime, 0, monthEnd);

                    using (var sqlReader = SqlServerHelper.ExecuteStoredProcedureQueryR(sqlConnection,
                        "p_GetWidgetsScheduleOverview", dbParams.ToArray()))
                    {
                        while (sqlReader.Read())
                        {
                            overviews.Add(GetScheduleOverviewFromDataReader(sqlReader));
                        }
                    }
                }
            }
            catch (Exception e)
            {
                throw new DAOException(e.Message, e);
            }
            return overviews;
        }

        /// <summary>
        /// Reads all nine counters from the current row; each period has successful, failed and
        /// scheduled runs, and the column names must match exactly what the procedure returns.
        /// </summary>
        private WidgetsScheduleOverview GetScheduleOverviewFromDataReader(SqlDataReader sqlReader)
        {
            WidgetsScheduleOverview overview = new WidgetsScheduleOverview()
            {
                successfulRunsMonth = sqlReader.ReadColumn<int>("successful_runs_Month"),
                failedRunsMonth = sqlReader.ReadColumn<int>("failed_runs_Month"),
                scheduledRunsMonth = sqlReader.ReadColumn<int>("scheduled_runs_Month"),
                successfulRunsDay = sqlReader.ReadColumn<int>("successful_runs_DAY"),
                failedRunsDay = sqlReader.ReadColumn<int>("failed_runs_DAY"),
                scheduledRunsDay = sqlReader.ReadColumn<int>("scheduled_runs_DAY"),
                successfulRunsWeek = sqlReader.ReadColumn<int>("successful_runs_Week"),
                failedRunsWeek = sqlReader.ReadColumn<int>("failed_runs_Week"),
                scheduledRunsWeek = sqlReader.ReadColumn<int>("scheduled_runs_Week"),
            };


            return overview;
        }

    }
}
