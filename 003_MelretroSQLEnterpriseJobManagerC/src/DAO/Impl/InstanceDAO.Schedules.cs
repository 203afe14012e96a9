/*
 * Reads and changes SQL Server Agent scheduling data and instance records for the job manager,
 * using two kinds of connection: the repository connection in sqlServerConnectionInfo, and
 * per-instance connections that GetConnectionInfo builds for an instance's msdb or master
 * database. Most methods open their own connection, run one or two queries or stored procedures
 * through SqlServerHelper, map the reader's columns into domain objects or scalars, and dispose
 * the reader and connection in using blocks. Most methods turn any failure into a DAOException.
 * GetOriginalScheduleId lets exceptions pass through unwrapped, and one HaveSysAdminPermission
 * overload logs the failure and returns false. Schedule ids given as strings go through
 * FormatScheduleId before they are put into query text.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;
using System.Text;
using Melretro.SQLEnterpriseJobManager.Common;
using Melretro.SQLEnterpriseJobManager.Common.Extensions;
using Melretro.SQLEnterpriseJobManager.Common.Helpers;
using Melretro.SQLEnterpriseJobManager.Common.SqlServer;
using Melretro.SQLEnterpriseJobManager.Core.Domain;
using Melretro.SQLEnterpriseJobManager.Core.Exceptions;

namespace Melretro.SQLEnterpriseJobManager.Core.DAO.Impl
{
    public partial class InstanceDAO : IInstanceDAO
    {
        #region methods from IInstanceDAO

        /// <summary>
        /// Runs the SQL_GROOMING_DATA statement against the repository database. No result is read,
        /// so success means only that the statement ran without an error.
        /// </summary>
        public void GroomingData()
        {
            try
            {
                using (var sqlConnection = SqlServerHelper.OpenConnection(sqlServerConnectionInfo))
                {
                    SqlServerHelper.ExecuteNonQuery(sqlConnection, SQL_GROOMING_DATA);
                }
            }
            catch (Exception ex)
            {
                throw new DAOException(ex.Message, ex.InnerException);
            }
        }

        /// <summary>
        /// Reports whether the repository server is an Express edition by reading the "result"
        /// column of the first row of SQL_CHECK_EXPRESS_EDITION.
        /// </summary>
        public bool IsExpressEdition()
        {
            var result = false;

            try
            {
                using (var sqlConnection = SqlServerHelper.OpenConnection(sqlServerConnectionInfo))
                using (var sqlDataReader = SqlServerHelper.ExecuteQueryR(sqlConnection, SQL_CHECK_EXPRESS_EDITION))
                {
                    // Only the first row counts, because the break leaves the loop after it. With
                    // no rows at all the method returns false.
                    while (sqlDataReader.Read())
                    {
                        result = sqlDataReader.ReadColumn<bool>("result");
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                throw new DAOException(ex.Message, ex.InnerException);
            }

            return result;
        }

        /// <summary>
        /// Lists the schedules stored in the given instance's msdb, one Schedule per row of
        /// GET_SCHEDULE_WITH_DESCRIPTION, in the order the query returns them. An instance with no
        /// schedules gives an empty list.
        /// </summary>
        public IList<Schedule> GetSchedules(InstanceConnection instanceConnection)
        {
            var conInfo = GetConnectionInfo(instanceConnection, "msdb");

            IList<Schedule> remoteSchedules = new List<Schedule>();
            try
            {
                using (var sqlConnection = SqlServerHelper.OpenConnection(conInfo))
                using (var sqlDataReader = SqlServerHelper.ExecuteQueryR(sqlConnection, SQLQueryUtils.GET_SCHEDULE_WITH_DESCRIPTION))
                {
                    while (sqlDataReader.Read())
                    {
                        remoteSchedules.Add(ReadRemoteScheduleFromDataReader(sqlDataReader));
                    }
                }
            }
            catch (Exception ex)
            {
                // Only the message is carried into the DAOException; the original exception is not
                // attached.
                throw new DAOException(ex.Message);
            }

            return remoteSchedules;
        }

        /// <summary>
        /// Maps the current reader row to a Schedule, so the reader must already be positioned on a
        /// row. Id and RemoteId both take schedule_id, so a freshly read remote schedule holds the
        /// same value in both. Description comes from the "schedule" column and JobCount from
        /// "attached_job". The freq_* and active_* columns use SQL Server Agent's encodings, where
        /// dates are yyyyMMdd integers and times are HHmmss integers, and they are copied
        /// unchanged.
        /// </summary>
        private static Schedule ReadRemoteScheduleFromDataReader(SqlDataReader sqlReader)
        {
            return new Schedule
            {
                Id = sqlReader.ReadColumn<int>("schedule_id"),
                RemoteId = sqlReader.ReadColumn<int>("schedule_id"),
                Name = sqlReader.ReadColumn<string>("name"),
                Enabled = sqlReader.ReadColumn<bool>("enabled"),
                FreqType = sqlReader.ReadColumn<int>("freq_type"),
                FreqInterval = sqlReader.ReadColumn<int>("freq_interval"),
                FreqSubdayType = sqlReader.ReadColumn<int>("freq_subday_type"),
                FreqSubdayInterval = sqlReader.ReadColumn<int>("freq_subday_interval"),
                FreqRelativeInterval = sqlReader.ReadColumn<int>("freq_relative_interval"),
                FreqRecurrenceFactor = sqlReader.ReadColumn<int>("freq_recurrence_factor"),
                ActiveStartDate = sqlReader.ReadColumn<int>("active_start_date"),
                ActiveStartTime = sqlReader.ReadColumn<int>("active_start_time"),
                ActiveEndDate = sqlReader.ReadColumn<int>("active_end_date"),
                ActiveEndTime = sqlReader.ReadColumn<int>("active_end_time"),
                Description = sqlReader.ReadColumn<string>("schedule"),
                JobCount = sqlReader.ReadColumn<int>("attached_job"),
            };
        }

        /// <summary>
        /// Counts managed instances through the stored procedure p_CountManagedInstances, taking
        /// instance_count from the first row. An empty result gives 0.
        /// </summary>
        public int GetManagedInstanceCount()
        {
            int result = 0;

            try
            {
                using (var sqlConnection = SqlServerHelper.OpenConnection(sqlServerConnectionInfo))
                using (var sqlDataReader = SqlServerHelper.ExecuteStoredProcedureQueryR(sqlConnection, "p_CountManagedInstances"))
                {
                    while (sqlDataReader.Read())
                    {
                        result = sqlDataReader.ReadColumn<int>("instance_count");
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                throw new DAOException(ex.Message, ex.InnerException);
            }

            return result;
        }

        /// <summary>
        /// Asks the repository's p_GetScheduleDescription for a readable description of the
        /// schedule's frequency settings. The description is stored on the Schedule that was passed
        /// in, and that same object is returned, so the caller's object is changed in place.
        /// </summary>
        public Schedule GetScheduleDescription(InstanceConnection instanceConnection, Schedule schedule)
        {
            try
            {
                using (var sqlConnection = SqlServerHelper.OpenConnection(sqlServerConnectionInfo))
                {
                    // FreqSubdayInterval and ActiveStartDate are sent as NVarChar text of their
                    // integer values (a sub-day interval of 15 goes as "15"), while the other
                    // parameters go as Int.
                    var parameters = new[]
                    {
                        SqlServerHelper.NewParameter("@Freq_type", SqlDbType.Int, schedule.FreqType),
                        SqlServerHelper.NewParameter("@Freq_interval", SqlDbType.Int, schedule.FreqInterval),
                        SqlServerHelper.NewParameter("@Freq_recurrence_factor", SqlDbType.Int, schedule.FreqRecurrenceFactor),
                        SqlServerHelper.NewParameter("@Freq_relative_interval", SqlDbType.Int, schedule.FreqRelativeInterval),
                        SqlServerHelper.NewParameter("@Freq_subday_type", SqlDbType.Int, schedule.FreqSubdayType),
                        SqlServerHelper.NewParameter("@Freq_subday_interval", SqlDbType.NVarChar, schedule.FreqSubdayInterval.ToString()),
                        SqlServerHelper.NewParameter("@Active_start_time", SqlDbType.Int, schedule.ActiveStartTime),
                        SqlServerHelper.NewParameter("@Active_end_time", SqlDbType.Int, schedule.ActiveEndTime),
                        SqlServerHelper.NewParameter("@Active_start_date", SqlDbType.NVarChar, schedule.ActiveStartDate.ToString()),
                    };
                    using (SqlDataReader sqlDataReader = SqlServerHelper.ExecuteStoredProcedureQueryR(sqlConnection, "p_GetScheduleDescription", parameters))
                    {
                        // Every row overwrites Description, so with several rows the last one
                        // wins. With no rows the schedule keeps whatever Description it already
                        // had.
                        while (sqlDataReader.Read())
                        {
                            schedule.Description = sqlDataReader.ReadColumn<string>("Description");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw new DAOException(ex.Message);
            }
            return schedule;
        }

        /// <summary>
        /// Lists the target servers reported by SP_HELP_TARGETSERVER in the instance's msdb. Each
        /// is marked EditStatus.Unknown, because no status is read from the row.
        /// </summary>
        public IList<ServerTarget> GetTarget(InstanceConnection instanceConnection)
        {
            var conInfo = GetConnectionInfo(instanceConnection, "msdb");

            IList<ServerTarget> serverTargets = new List<ServerTarget>();
            try
            {
                using (var sqlConnection = SqlServerHelper.OpenConnection(conInfo))
                using (var sqlDataReader = SqlServerHelper.ExecuteQueryR(sqlConnection, SQLQueryUtils.SP_HELP_TARGETSERVER))
                {
                    while (sqlDataReader.Read())
                    {
                        serverTargets.Add(new ServerTarget { Server = sqlDataReader.ReadColumn<string>("server_name"), status = EditStatus.Unknown });
                    }
                }

                return serverTargets;

            }
            catch (Exception ex)
            {
                throw new DAOException(ex.Message);
            }
        }

        /// <summary>
        /// Fetches one schedule from the instance's msdb by its remote id. The id is normalized
        /// first, so "0042" and "42" produce the same query. A non-numeric id fails inside
        /// FormatScheduleId and reaches the caller as a DAOException.
        /// </summary>
        public Schedule GetRemoteScheduleByRemoteId(InstanceConnection instanceConnection, string remoteScheduleId)
        {
            var conInfo = GetConnectionInfo(instanceConnection, "msdb");

            Schedule remoteSchedule;
            try
            {
                var query = DaoUtils.Instance.CreateGetRemoteScheduleById(FormatScheduleId(remoteScheduleId));
                using (var sqlConnection = SqlServerHelper.OpenConnection(conInfo))
                using (var sqlDataReader = SqlServerHelper.ExecuteQueryR(sqlConnection, query))
                {
                    sqlDataReader.Read();
                    remoteSchedule = ReadRemoteScheduleFromDataReader(sqlDataReader);
                }
            }
            catch (Exception ex)
            {
                throw new DAOException(ex.Message);
            }
            return remoteSchedule;
        }

        /// <summary>
        /// Looks up in the repository the original schedule id that matches a remote schedule id
        /// and returns it as text. There is no try block here, so connection, query or parsing
        /// failures reach the caller as their own exception types, not as DAOException.
        /// </summary>
        public string GetOriginalScheduleId(string remoteScheduleId)
        {
            string scheduleId;
            var query = string.Format(GET_ORIGINAL_SCHEDULE_ID, FormatScheduleId(remoteScheduleId));
            using (var sqlconnection = SqlServerHelper.OpenConnection(sqlServerConnectionInfo))
            using (var sqlReader = SqlServerHelper.ExecuteQueryR(sqlconnection, query))
            {
                sqlReader.Read();
                scheduleId = sqlReader.ReadColumn<int>("original_schedule_id").ToString();
            }
            return scheduleId;
        }

        /// <summary>
        /// Parses and re-prints the id with the invariant culture, so only the canonical text of an
        /// Int32 is placed into query text. NumberStyles.Integer allows surrounding whitespace and
        /// a leading sign, so " +007 " becomes "7". Non-numeric text throws FormatException, and
        /// values beyond Int32 throw OverflowException.
        /// </summary>
        private static string FormatScheduleId(string remoteScheduleId)
        {
            return int.Parse(remoteScheduleId, NumberStyles.Integer, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Checks whether the named job uses the given schedule on the instance. The schedule_id
        /// from the first row decides: any non-zero value means attached, and 0 means not attached.
        /// </summary>
        public bool IsScheduleAttchedToJob(InstanceConnection instanceConnection, string jobName, string remoteScheduleId)
        {
            var conInfo = GetConnectionInfo(instanceConnection, "msdb");

            int id;
            try
            {
                var query = DaoUtils.Instance.CreateVerifiedScheduleIsAttachedToJob(jobName, FormatScheduleId(remoteScheduleId));
                using (var sqlConnection = SqlServerHelper.OpenConnection(conInfo))
                using (var sqlDataReader = SqlServerHelper.ExecuteQueryR(sqlConnection, query))
                {
                    sqlDataReader.Read();
                    id = sqlDataReader.ReadColumn<int>("schedule_id");
                }
            }
            catch (Exception ex)
            {
                throw new DAOException(ex.Message);
            }

            if (id != 0)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Works out a schedule's next run after newStartTime, with the query evaluated on a clock
        /// shifted forward by offSet minutes. For example, with offSet 60 and newStartTime 10:00
        /// the query starts from 11:00, and a returned run_datetime of 11:30 is shifted back to
        /// 10:30.
        /// </summary>
        public NextRun GetNextRunTimeAndDateForRemoteSchedule(Schedule schedule, DateTime newStartTime, int offSet)
        {
            var query = DaoUtils.Instance.CreateGetNextRunTimeForRemoteSchedule(schedule, newStartTime.AddMinutes(offSet));
            NextRun nextRun = default(NextRun);
            DateTime nextRunDateTime;
            try
            {
                using (var sqlConnection = SqlServerHelper.OpenConnection(sqlServerConnectionInfo))
               
                using (var sqlReader = SqlServerHelper.ExecuteQueryR(sqlConnection, query))
                {
                    sqlReader.Read();
                    nextRunDateTime = sqlReader.ReadColumn<DateTime>("run_datetime");
                }
            }
            catch (Exception ex)
            {
                throw new DAOException(ex.Message);
            }
            // Undoing the shift puts the result back on the caller's clock. AddMinutes can also
            // move the date across midnight.
            nextRunDateTime = nextRunDateTime.AddMinutes(-offSet);
            // The TimeSpan format "hhmmss" gives two-digit hours, minutes and seconds, and parsing
            // drops a leading zero. So 09:05:30 becomes 90530 and midnight becomes 0, while Date
            // becomes the yyyyMMdd integer.
            nextRun.Time = Int32.Parse(nextRunDateTime.TimeOfDay.ToString("hhmmss"));
            nextRun.Date = Int32.Parse(nextRunDateTime.Date.ToString("yyyyMMdd"));

            return nextRun;
        }

        public int RemoveInstance(int id)
        {
            var result = 0;
            try
            {
                
                using (var sqlConnection = SqlServerHelper.OpenConnection(this.sqlServerConnectionInfo))
                {
                    var parameters = new[]
                    {
                        SqlServerHelper.NewParameter("@Instance_ID", SqlDbType.Int, id),
                    };

                    // p_DeleteTasksOfInstance runs before p_DeleteInstance, so the instance's
                    // tasks are removed before the instance row itself. Its reader is disposed
                    // without being read, because only its execution matters.
                    using (SqlDataReader sqlDataReader = SqlServerHelper.ExecuteStoredProcedureQueryR(sqlConnection, "p_DeleteTasksOfInstance", parameters))
                    {
                    }

                    using (SqlDataReader sqlDataReader = SqlServerHelper.ExecuteStoredProcedureQueryR(sqlConnection, "p_DeleteInstance", parameters))
                    {
                        while (sqlDataReader.Read())
                        {
                            result = sqlDataReader.ReadColumn<int>("affected_rows");
                            break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Here the whole exception is kept as the inner exception of the DAOException.
                throw new DAOException(ex.Message, ex);
            }
            return result;
        }

        /// <summary>
        /// Returns the SQL Server Agent state of a managed instance, found by id. When
        /// GetInstanceConnectionById yields null, the result is AgentStatus.Unknown and no server
        /// is contacted. Otherwise the value from SqlServerHelper.GetSqlAgentState, read through
        /// the instance's master database, is cast to AgentStatus, and any failure passes through
        /// unwrapped.
        /// </summary>
        public AgentStatus GetSqlAgentInstanceStatus(int id)
        {
            var instanceConnection = GetInstanceConnectionById(id);
            if (instanceConnection != null)
            {
                return (AgentStatus)SqlServerHelper.GetSqlAgentState(GetConnectionInfo(instanceConnection, "master"));
            }

            return AgentStatus.Unknown;
        }

        /// <summary>
        /// Reads every schedule in the repository through p_GetAllSchedules. Rows are mapped by
        /// DaoUtils.Instance.ReadScheduleFromDataReader, not by ReadRemoteScheduleFromDataReader.
        /// </summary>
        public ICollection<Schedule> GetAllSchedules()
        {
            ICollection<Schedule> schedules = new List<Schedule>();
            try
            {
                using (var sqlConnection = SqlServerHelper.OpenConnection(sqlServerConnectionInfo))
                using (SqlDataReader sqlReader = SqlServerHelper.ExecuteStoredProcedureQueryR(sqlConnection, "p_GetAllSchedules"))
                {
                    while (sqlReader.Read())
                    {
                        schedules.Add(DaoUtils.Instance.ReadScheduleFromDataReader(sqlReader));
                    }
                }
            }
            catch (Exception ex)
            {
                throw new DAOException(ex.Message, ex);
            }
            return schedules;
        }

        /// <summary>
        /// Tests whether the login of an already open connection belongs to the sysadmin fixed
        /// server role. The caller owns the connection, which is only used here and never disposed.
        /// IS_SRVROLEMEMBER returns 1 or 0 for a member or non-member, so the first row's result
        /// maps to true or false.
        /// </summary>
        public bool HaveSysAdminPermission(ISqlConnection sqlConnection)
        {
            var result = false;

            try
            {
                using (var sqlDataReader = SqlServerHelper.ExecuteQueryR(sqlConnection, "SELECT IS_SRVROLEMEMBER ('sysadmin') AS result"))
                {
                    while (sqlDataReader.Read())
                    {
                        result = sqlDataReader.ReadColumn<bool>("result");
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                throw new DAOException(ex.Message, ex);
            }

            return result; 
        }

        /// <summary>
        /// Opens the instance's msdb and hands the connection to the overload above. Any failure,
        /// including a failed connection, is logged and reported as false, so the caller cannot
        /// tell missing permission apart from an unreachable server.
        /// </summary>
        public bool HaveSysAdminPermission(InstanceConnection instanceConnection)
        {   
            try
            {
                using (var sqlConnection = SqlServerHelper.OpenConnection(GetConnectionInfo(instanceConnection, "msdb")))
                {
                    return HaveSysAdminPermission(sqlConnection);
                }
            }
            catch (Exception ex)
            {
                ExceptionLogger.Log(logger, "Have sys admins permissions error. ", ex);
                return false;
            }
        }

        /// <summary>
        /// Marks the given instances as unmanaged with a single call to p_UnManageInstances,
        /// passing all the ids as one comma-separated string.
        /// </summary>
        public void UnManageInstances(IList<int> instanceIds)
        {
            try
            {
                var itemIds = new StringBuilder();

                foreach (var item in instanceIds)
                {
                    // The comma is added only once something is already in the builder, so ids 3,
                    // 7 and 12 give "3,7,12". An empty list sends an empty string.
                    itemIds.AppendFormat("{0}{1}", itemIds.Length > 0 ? "," : String.Empty, item);
                }

                using (var sqlConnection = SqlServerHelper.OpenConnection(sqlServerConnectionInfo))
                {
                    var parameters = new List<SqlParameter>();

                    parameters.Add(SqlServerHelper.NewParameter("@List_IDs", SqlDbType.NVarChar, itemIds.ToString()));
                    using (var sqlDataReader = SqlServerHelper.ExecuteStoredProcedureQueryR(sqlConnection, "p_UnManageInstances", parameters.ToArray()))
                    {
                        while (sqlDataReader.Read())
                        {
                            sqlDataReader.ReadColumn<int>("affected_rows");
                            break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures are logged first and then rethrown as a DAOException that carries the
                // original exception.
                ExceptionLogger.Log(logger, "Exception set to unmanaged the instancesin the local repository.", ex);
                throw new DAOException(ex.Message, ex);
            }
        }

        /// <summary>
        /// Reads the integer TimeDifference column from the first row of
        /// SQL_GET_TIMEDIFFERENCE_MINUTES, run on the instance's master database. Failures are
        /// logged and then wrapped with the original as the inner exception.
        /// </summary>
        public int GetOffSetOnMinutes(InstanceConnection connection)
        {
            var offSet = 0;
            try
            {
                using (var sqlConnection = SqlServerHelper.OpenConnection(GetConnectionInfo(connection, "master")))
                using (var sqlDataReader = SqlServerHelper.ExecuteQueryR(sqlConnection, SQL_GET_TIMEDIFFERENCE_MINUTES))
                {
                    sqlDataReader.Read();
                    offSet = sqlDataReader.ReadColumn<int>("TimeDifference");
                }
            }
            catch (Exception ex)
            {
                ExceptionLogger.Log(logger, "Unable to get offset on minutes", ex);
                throw new DAOException(ex.Message, ex);
            }

            return offSet;
        }

        /// <summary>
        /// Runs SQL_GET_TIMEDIFFERENCE on the instance's master database, as GetRemoteInstance does.
        /// </summary>
        public string GetTimeZoneKey(InstanceConnection connection)
        {
            try
            {
                using (var sqlConnection = SqlServerHelper.OpenConnection(GetConnectionInfo(connection, "master")))
                using (var sqlDataReader = SqlServerHelper.ExecuteQueryR(sqlConnection, SQL_GET_TIMEDIFFERENCE))
                {
                    // Only the TimeZoneKey column of the first row is returned. Errors are logged
                    // and wrapped in a DAOException with the original as the inner exception.
                    sqlDataReader.Read();
                    return sqlDataReader.ReadColumn<string>("TimeZoneKey");
                }
            }
            catch (Exception ex)
            {
                ExceptionLogger.Log(logger, "Unable to get the time zone", ex);
                throw new DAOException(ex.Message, ex);
            }
        }

        /// <summary>
        /// Finds a schedule's next run within a window that runs from newDateTime to the end of the
        /// day one month later. It fills GET_NEXT_RUN_SCHEDULE_TIME with the window bounds and the
        /// schedule's frequency fields, then runs the query against the repository.
        /// </summary>
        public NextRun GetNextRunTimeAndDateForRemoteSchedule(Schedule schedule, DateTime newDateTime)
        {
            NextRun nextRun = default(NextRun);
            DateTime nextRunDateTime;

            var newStartTime = newDateTime.ToString("yyyy-MM-dd HH:mm:ss");
            // AddMonths keeps the day of the month but clamps it to the target month's length. A
            // window that starts on the 31st of a month followed by a 30-day month therefore ends
            // on the 30th.
            newDateTime = newDateTime.AddMonths(1);
            var newEndTime = newDateTime.ToString("yyyy-MM-dd 23:59:59");

            // Placeholder order is {0} start, {1} end, {2} start, {3} "1", then {4} to {9}
            // FreqType, FreqInterval, FreqSubdayType, FreqSubdayInterval, FreqRelativeInterval and
            // FreqRecurrenceFactor, then {10} start and {11} end. The format string must use these
            // positions.
            var query = string.Format(GET_NEXT_RUN_SCHEDULE_TIME,
                                       newStartTime,
                                       newEndTime,
                                       newStartTime,
                                       "1", schedule.FreqType,
                                       schedule.FreqInterval,
                                       schedule.FreqSubdayType,
                                       schedule.FreqSubdayInterval,
                                       schedule.FreqRelativeInterval,
                                       schedule.FreqRecurrenceFactor,
                                       newStartTime,
                                       newEndTime);

            try
            {
                using (var sqlConnection = SqlServerHelper.OpenConnection(sqlServerConnectionInfo))
                
                using (var sqlReader = SqlServerHelper.ExecuteQueryR(sqlConnection, query))
                {
                    sqlReader.Read();
                    nextRunDateTime = sqlReader.ReadColumn<DateTime>("next_run");
                }
            }
            catch (Exception ex)
            {

                ExceptionLogger.Log(logger, "Unable to generate next run for the schedules", ex);
                throw new DAOException(ex.Message, ex);
            }

            // The next run is reported ten minutes earlier than the query returned. A next_run of
            // 08:00:00 gives Time 75000, and one of 00:05:00 moves to 23:55:00 of the previous
            // day, which changes Date as well.
            nextRunDateTime = nextRunDateTime - new TimeSpan(0, 10, 0);
            nextRun.Time = Int32.Parse(nextRunDateTime.TimeOfDay.ToString("hhmmss"));
            nextRun.Date = Int32.Parse(nextRunDateTime.Date.ToString("yyyyMMdd"));

            return nextRun;
        }

        #endregion
    }
}
