/*
 * Reads, writes and switches audit log records in a SQL Server database. Read pages through the
 * p_GetLogRecords stored procedure, turning caller filters into named parameters and mapping each
 * row with GetLogFullFromDataReader, while GetPropertySummary lists the values known for one
 * property. The WriteLog overloads all end in the four-argument version, which fills in the
 * Windows user, checks the call stack and inserts a row either always or only when the
 * IsAuditLogsEnabled row in product_config is 'true'. GetAuditLogs and UpdateAuditLogs read and
 * set that same row. Every database call opens and disposes its own connection built from the
 * constructor's connection info, and SQL errors surface as DAOException.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Globalization;
using System.Security.Principal;
using Melretro.SQLEnterpriseJobManager.Common.Extensions;
using Melretro.SQLEnterpriseJobManager.Common.Helpers;
using Melretro.SQLEnterpriseJobManager.Common.SqlServer;
using Melretro.SQLEnterpriseJobManager.Core.Domain;
using Melretro.SQLEnterpriseJobManager.Core.Exceptions;
using TracerX;

namespace Melretro.SQLEnterpriseJobManager.Core.DAO.Impl
{
    internal class LogRecordDAO : ILogRecordDAO
    {
        // Instance fields.

        public int        logId;
        public LogType    logType;
        public string     logUser;
        public DateTime   eventTime;
        public string     logSqlServer;
        public string     logInfo;
        public string     logTypeString;

        private SqlServerConnectionInfo sqlServerConnectionInfo;
        /// <summary>
        /// Insert template with no flag check: {0} takes the table name and {1} to {4} take
        /// parameter names, so values travel as SQL parameters and the event time comes from the
        /// server clock in UTC.
        /// </summary>
        private readonly string INSERT_DATA_IN_TABLE_AUDIT_CONFIG = "INSERT INTO {0} (eventTime, logType, logUser, logSqlServer, logInfo) VALUES (GETUTCDATE(),{1},{2},{3},{4})";
        /// <summary>
        /// Same insert, but it runs only when product_config holds IsAuditLogsEnabled with value
        /// 'true'; otherwise the batch does nothing and raises no error.
        /// </summary>
        private readonly string INSERT_DATA_IN_TABLE = @"if exists (select 1 from [dbo].[product_config] where name='IsAuditLogsEnabled' and value ='true')
                                                           INSERT INTO {0} (eventTime, logType, logUser, logSqlServer, logInfo) VALUES (GETUTCDATE(),{1},{2},{3},{4})";
        /// <summary>
        /// Returns the stored flag text that GetAuditLogs converts to a bool.
        /// </summary>
        private readonly string READ_FLAG_FROM_TABLE = "SELECT [value] FROM [dbo].[product_config] where name='IsAuditLogsEnabled'";
        /// <summary>
        /// {0} is filled with a parameter name, so the new flag value is passed as a parameter
        /// rather than spliced into the SQL.
        /// </summary>
        private readonly string UPDATE_FLAG_FROM_TABLE = "UPDATE [dbo].[product_config] set value={0} where name='IsAuditLogsEnabled'";
        // Constructors.

        public LogRecordDAO(SqlServerConnectionInfo sqlServerConnectionInfo)
        {
            // Gives the public fields placeholder values: an Unknown type, empty strings and the
            // current UTC time.
            eventTime       = DateTime.UtcNow;
            logUser         = "";
            logType         = LogType.Unknown;
            logSqlServer    = "";
            logInfo         = "";
            logTypeString   = "Unknown";
            this.sqlServerConnectionInfo = sqlServerConnectionInfo;
        }

        //  I N T E R F A C E   M E T H O D S

        public PaginationWrapper<LogRecord> Read(int offset, int limit, Sorter sorter)
        {
            // A null filter list makes the full overload skip all filter parameters.
            return Read(offset, limit, sorter, null);
        }

        public PaginationWrapper<LogRecord> Read(int offset, int limit, Sorter sorter, IList<FilterProperty> filterBy)
        {
            
           
            // The page starts empty with a total of 0, and the total stays 0 if the procedure
            // returns no second result set.
            PaginationWrapper<LogRecord> page = new PaginationWrapper<LogRecord>(new List<LogRecord>(5), 0);
            

            try
            {
             
                

                using (ISqlConnection sqlConnection = SqlServerHelper.OpenConnection(sqlServerConnectionInfo))
                {
                    List<SqlParameter> sqlParameters = new List<SqlParameter>(3);
                    DaoUtils.Instance.AddPaginationParameters(sqlParameters, offset, limit);
                    DaoUtils.Instance.AddSortingParameters(sqlParameters, sorter);
                    if (filterBy != null)
                    {
                        foreach (FilterProperty filterProperty in filterBy)
                        {
                            string name = string.Empty;
                            // Only logtype, loguser and logsqlserver map to a parameter name; any
                            // other property, logdate included, leaves name as the empty string.
                            switch (filterProperty.Property.ToLower())
                            {
                                case "logtype":
                                    name = "@Filter_LogType";
                                    break;
                                case "loguser":
                                    name = "@Filter_LogUser";
                                    break;
                                case "logsqlserver":
                                    name = "@Filter_Server";
                                    break;
                            }

                            // A logdate filter whose first tuple has Value "true" carries a range
                            // in its Key as two MM/dd/yyyy dates joined by '|'; the first becomes
                            // @Filter_LogFromDate and the second @Filter_LogToDate, and ParseExact
                            // throws FormatException on any other layout.
                            if (filterProperty.Property.ToLower() == "logdate" &&
                                filterProperty.Values[0].Value == "true")
                            {
                                string[] dates = filterProperty.Values[0].Key.Split('|');
                                DateTime dt = DateTime.ParseExact(dates[0], "MM/dd/yyyy", CultureInfo.InvariantCulture);
                                sqlParameters.Add(SqlServerHelper.NewParameter("@Filter_LogFromDate", SqlDbType.DateTime, dt));
                                dt = DateTime.ParseExact(dates[1], "MM/dd/yyyy", CultureInfo.InvariantCulture);
                                sqlParameters.Add(SqlServerHelper.NewParameter("@Filter_LogToDate", SqlDbType.DateTime, dt));
                            }
                            else
                            {
                                foreach (FilterTuple ft in filterProperty.Values)
                                {
                                    // Commas in each key and display text are swapped for '♫'
                                    // before AddFilteringParameters sees them, so "a,b" becomes
                                    // "a♫b"; Display may be null, hence ?., but Key is used
                                    // directly.
                                    ft.Display = ft.Display?.Replace(',', '♫');
                                    ft.Key = ft.Key.Replace(',','♫');
                                }
                            }

                            // Runs for every filter, including the date range, with whatever name
                            // the switch chose.
                            DaoUtils.Instance.AddFilteringParameters(sqlParameters, name, filterProperty.Values);
                        }
                    }

                    using (SqlDataReader sqlReader = SqlServerHelper.ExecuteStoredProcedureQueryR(sqlConnection, "p_GetLogRecords", sqlParameters.ToArray()))
                    {
                        // Metadata is set to an empty map whenever the procedure runs, whether or
                        // not it returns rows.
                        page.Metadata = new StringHashMap<string>();

                        // First result set: one LogRecord per row.
                        while (sqlReader.Read())
                            page.Page.Add(GetLogFullFromDataReader(sqlReader));

                        // Second result set holds the total row count in column "total"; if it has
                        // several rows, the last one read wins.
                        if (sqlReader.NextResult())
                            while (sqlReader.Read())
                                page.TotalCount = sqlReader.ReadColumn<Int32>("total");
                    }
                }
            }
            catch (SqlException ex)
            {
                // Only SqlException is wrapped here; parse errors from the date filter pass
                // through unchanged.
                throw new DAOException(ex.Message, ex);
            }

            return page;
        }

        private LogRecord GetLogFullFromDataReader(SqlDataReader sqlReader)
        {


            LogRecord logRecord = new LogRecord
            {
                LogId = sqlReader.ReadColumn<Int32>("logId"),
                EventTime = sqlReader.ReadColumn<DateTime>("eventTime").ToUniversalTime(),
                LogType = sqlReader.ReadColumn<String>("logType"),
                LogUser = sqlReader.ReadColumn<String>("logUser"),
                LogSqlServer = sqlReader.ReadColumn<String>("logSqlServer"),
                LogInfo = sqlReader.ReadColumn<String>("logInfo"),
            };

            return logRecord;
        }

        public void WriteLog(LogType type)
        {
            WriteLog(type, "", "");
        }

        public void WriteLog(LogType type, String info)
        {
            WriteLog(type, "", info);
        }

        /// <summary>
        /// For passing in SQL Server instance name.
        /// </summary>
        /// <param name="type"></param>
        /// <param name="sqlServer"></param>
        /// <param name="info"></param>
        public void WriteLog(LogType type, string sqlServer, String info)
        {
            WindowsIdentity loginUser = WindowsIdentity.GetCurrent();
            string user = "";
            // Server startup and stop entries are written with an empty user; every other type
            // records the current Windows account name.
            if (type != LogType.ServerStartup && type != LogType.ServerStop)
                user = loginUser.Name;
            WriteLog(type, sqlServer, info, user);
        }

        /// <summary>
        /// This overload allows passing in both a SQL Server instance name and a user name. It should be used
        /// for LogType.ServerChange when the server name needs to be passed in, because WriteLog overloads that
        /// do not include the user name get the user name from WindowsIdentity.GetCurrent.
        /// </summary>
        /// <param name="type"></param>
        /// <param name="sqlServer"></param>
        /// <param name="info"></param>
        /// <param name="user"></param>
        public void WriteLog(LogType type, string sqlServer, string info, string user)
        {
           
            // Unknown entries are dropped silently, with no database call.
            if (type == LogType.Unknown)
                return;
            try
            {
                         
                
                // The row is written only when some frame on the current call stack belongs to a
                // type whose full name contains "SjmResources"; without such a caller the method
                // returns without writing.
                var trace = new StackTrace();
                bool isAZEnabled = false;
                // Only log when a caller from SjmResources is on the stack.
                foreach (var frame in trace.GetFrames())
                {
                    isAZEnabled = frame.GetMethod().ReflectedType.FullName.Contains("SjmResources");
                    if (isAZEnabled)
                        break;
                }
                if (isAZEnabled)
                {
                    using (ISqlConnection sqlConnection = SqlServerHelper.OpenConnection(sqlServerConnectionInfo))
                    {
                        // A null or empty sqlServer falls back to the instance name from the
                        // connection info.
                        string instance = string.IsNullOrEmpty(sqlServer) ? sqlServerConnectionInfo.InstanceName : sqlServer;
                        // Entries whose info mentions "Audit Logs" are inserted with no flag
                        // check, so turning audit logging on or off is recorded even while it is
                        // disabled; all other entries go through the flag-gated insert. info must
                        // not be null at this point.
                        if (info.Contains("Audit Logs"))
                        {
                            string SQL_QUERY = string.Format(INSERT_DATA_IN_TABLE_AUDIT_CONFIG, "logRecords", "@logType", "@logUser", "@logSqlServer", "@logInfo");
                            SqlServerHelper.ExecuteQueryR(sqlConnection, SQL_QUERY, GetLogParameters(type, user, instance, info));
                        }
                        else
                        {
                            string SQL_QUERY = string.Format(INSERT_DATA_IN_TABLE, "logRecords", "@logType", "@logUser", "@logSqlServer", "@logInfo");
                            SqlServerHelper.ExecuteQueryR(sqlConnection, SQL_QUERY, GetLogParameters(type, user, instance, info));
                        }
                       
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure, not only SQL errors, is rethrown as DAOException.
                throw new DAOException(ex.Message, ex.InnerException);
            }
        }

        /// <summary>
        /// Builds the four insert parameters, storing the enum name as text (LogType.ServerStop
        /// becomes "ServerStop") and turning null user, instance or info into empty strings.
        /// </summary>
        private SqlParameter[] GetLogParameters(LogType type, string user, string instance, string info)
        {
            return new[]
            {
                SqlServerHelper.NewParameter("@logType", SqlDbType.NVarChar, type.ToString()),
                SqlServerHelper.NewParameter("@logUser", SqlDbType.NVarChar, user ?? ""),
                SqlServerHelper.NewParameter("@logSqlServer", SqlDbType.NVarChar, instance ?? ""),
                SqlServerHelper.NewParameter("@logInfo", SqlDbType.NVarChar, info ?? ""),
            };
        }

        public IList<FilterTuple> GetPropertySummary(string property)
        {
          
            var list = new List<FilterTuple>(5);

            try
            {
                
                using (ISqlConnection sqlConnection = SqlServerHelper.OpenConnection(sqlServerConnectionInfo))
                {
                    SqlParameter[] sqlParameters =
                    {
                        SqlServerHelper.NewParameter("@Field_Name", SqlDbType.NVarChar, 128, property),
                    };

                    using (SqlDataReader sqlReader = SqlServerHelper.ExecuteStoredProcedureQueryR(sqlConnection, "p_GetLogProperty", sqlParameters))
                        while (sqlReader.Read())
                            list.Add(new FilterTuple(sqlReader.ReadColumn<String>("id"), sqlReader.ReadColumn<String>("value")));
                }
            }
            catch (SqlException ex)
            {
                throw new DAOException(ex.Message, ex.InnerException);
            }

            return list;
        }

        public bool GetAuditLogs()
        {
            bool value = false;
            try
            {
                using (ISqlConnection sqlConnection = SqlServerHelper.OpenConnection(sqlServerConnectionInfo))
                {
                    String instance = sqlServerConnectionInfo.InstanceName;
                    string SQL_QUERY = string.Format(READ_FLAG_FROM_TABLE);
                    object x = SqlServerHelper.ExecuteScalar(sqlConnection, SQL_QUERY);
                    // Convert.ToBoolean gives false when no flag row exists (null scalar) and
                    // matches "true" or "false" without regard to case; any other text throws
                    // FormatException, which this catch does not wrap.
                    value = Convert.ToBoolean(x);
                }
            }
            catch (SqlException ex)
            {
                throw new DAOException(ex.Message, ex.InnerException);
            }
            return value;
        }

        public void UpdateAuditLogs(string value)
        {
            try
            {
                using (ISqlConnection sqlConnection = SqlServerHelper.OpenConnection(sqlServerConnectionInfo))
                {
                    string SQL_QUERY = string.Format(UPDATE_FLAG_FROM_TABLE, "@value");
                    // A null value is stored as SQL NULL; only a stored 'true' lets the gated
                    // insert in WriteLog run.
                    SqlServerHelper.ExecuteScalar(sqlConnection, SQL_QUERY, SqlServerHelper.NewParameter("@value", SqlDbType.NVarChar, (object)value ?? DBNull.Value));
                    
                }
               

            }
            catch (SqlException ex)
            {
                throw new DAOException(ex.Message, ex.InnerException);
            }
        }

       
    }
}
