using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.Sql;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Net;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using Melretro.SQLEnterpriseJobManager.Common.Helpers;
using Melretro.SQLEnterpriseJobManager.Common.Scripts;
using Melretro.SQLEnterpriseJobManager.Common.SqlServer;
using Microsoft.Win32;
using System.Management;

namespace Melretro.SQLEnterpriseJobManager.Common.Helpers
{
    /// <summary>
    /// SQL Server Database Helper class.
    /// </summary>
    public static class SqlServerHelper
    {
        /// <summary>
        /// The number of seconds to wait while a statement is being 
        /// executed. Default is 30 seconds. Zero means no limit.
        /// </summary>
        private static volatile int defaultCommandTimeout = 30;

        /// <summary>
        /// The default timeout, in seconds, of SqlCommands.
        /// The value zero is for no timeout.
        /// </summary>
        public static int DefaultCommandTimeout
        {
            get { return defaultCommandTimeout; }
            set
            {
                defaultCommandTimeout = value;
                logX.DebugFormat("Default SQL command timeout is {0:#,0} seconds.", defaultCommandTimeout);
            }
        }

        /// <summary>
        /// A method that converts a SQL Server instance name into a network-resolvable
        /// name, perhaps by adding a DNS suffix.
        /// </summary>
        private static volatile Converter<string, string> networkNameResolver = null;
        /// <summary>
        /// Shared by BuildConnectionString and ResolveNetworkName. null means names are used
        /// exactly as given.
        /// </summary>
        public static Converter<string, string> NetworkNameResolver
        {
            get { return SqlServerHelper.networkNameResolver; }
            set { SqlServerHelper.networkNameResolver = value; }
        }

        #region Microsoft.ApplicationBlocks.Data

        #region LogInstanceVersion
        /// <summary>
        /// Logs version and instance information of the SQL Server.
        /// </summary>
        /// <param name="conn"></param>
        public static void LogInstanceVersion(ISqlConnection conn)
        {
            // Only the xp_msver query is guarded. The later server-property calls can still throw
            // out of this method.
            using (TracerX.CallEnder ender = logX.InfoCall(string.Format("SQLHelper.LogInstanceVersion({0}, {1}, {2})",
                    conn.GetDataSource(), conn.GetDatabase(), conn.GetServerVersion())))
            {
                string tsql = string.Format(@"EXEC master..xp_msver");

                try
                {
                    using (SqlCommand cmd = conn.CreateCommand(tsql))
                    {
                        cmd.CommandType = CommandType.Text;
                        cmd.CommandTimeout = DefaultCommandTimeout;

                        using (SqlDataReader dr = cmd.ExecuteReader())
                        {
                            // Column 1 holds the property name and column 3 its character value.
                            while (dr.Read())
                                logX.Info(string.Format("{0}: {1}", dr[1].ToString(), dr[3].ToString()));
                        }
                    }
                }
                catch (Exception ex)
                {
                    ExceptionLogger.Log(logX, string.Format("{0} Exception: ", tsql), ex);
                }
                
                // log environment machine name
                logX.Info("Environment.MachineName:" + Environment.MachineName);

                // log ComputerNamePhysicalNetBIOS
                logX.Info("GetComputerNamePhysicalNetBIOS:" + SqlServerHelper.GetComputerNamePhysicalNetBIOS(conn));

                // log MachineName
                logX.Info("GetMachineName:" + SqlServerHelper.GetMachineName(conn));


                string serverVersionString = GetSqlVersionString(conn);
                if (!string.IsNullOrEmpty(serverVersionString))
                {
                    // Line breaks and tabs are normalized so the version text reads evenly in the
                    // log.
                    logX.Info("SQLServer Version:\n", serverVersionString.Replace("\r\n", "\n").Replace("\t", "  "));
                }
                SqlServerVersion version;
                // When the version cannot be read, the dump is skipped without error.
                if (SqlServerVersion.TryRead(conn, out version))
                {
                    ObjectLogger.Dump(logX, version, 1);
                }
            }
        }

        /// <summary>
        /// Get the version string returned from <c>SELECT @@VERSION</c> on this
        /// SQL Server instance.
        /// </summary>
        /// <param name="conn">An open connection.</param>
        /// <returns>If successful, the version string, else string.Empty</returns>
        public static string GetSqlVersionString(ISqlConnection conn)
        {
            // Any failure, including a closed connection, gives string.Empty.
            try
            {
                using (SqlCommand cmd = conn.CreateCommand("SELECT @@VERSION"))
                {
                    return cmd.ExecuteScalar() as string;
                }
            }
            catch { }
            return string.Empty;
        }
        #endregion

        #region GetComputerNamePhysicalNetBIOS

        /// <summary>
        /// Returns computer and instance information.
        /// </summary>
        /// <param name="conn">Connection to query.</param>
        /// <returns>Computer name on success, string.Empty otherwise.</returns>
        public static string GetComputerNamePhysicalNetBIOS(ISqlConnection conn)
        {
            string tsql = "select SERVERPROPERTY('ComputerNamePhysicalNetBIOS')";
            using (SqlCommand cmd = conn.CreateCommand(tsql))
            {
                cmd.CommandType = CommandType.Text;
                cmd.CommandTimeout = DefaultCommandTimeout;

                // Convert.ToString turns both null and DBNull into string.Empty, so a server
                // without this property gives "".
                return Convert.ToString(cmd.ExecuteScalar());
            }
        }
        #endregion

        #region GetClusterNodes
        /// <summary>
        /// Run the GetClusterNodes scriptlet.
        /// </summary>
        /// <param name="conn">Connection to query.</param>
        /// <returns>List of all nodes comprising the SQl Server cluster.</returns>
        public static List<string> GetClusterNodes(ISqlConnection conn)
        {
            List<string> clusterNodes = new List<string>();

            try
            {
                // The script goes through String.Format with no arguments, so any literal brace in
                // it must be doubled.
                string tsql = String.Format(ScriptsReader.GetScript("GetClusterNodes"));
                using (SqlCommand cmd = conn.CreateCommand(tsql))
                {
                    cmd.CommandType = CommandType.Text;
                    cmd.CommandTimeout = DefaultCommandTimeout;

                    using (SqlDataReader dr = cmd.ExecuteReader())
                    {
                        // One entry per returned row, taken from the first column. Failures are
                        // logged and rethrown.
                        while (dr.Read())
                            clusterNodes.Add(dr[0].ToString());
                    }
                }
            }
            catch (Exception ex)
            {
                ExceptionLogger.Log("GetClusterNodes() Exception:", ex);
                throw;
            }
            return clusterNodes;
        }
        #endregion

        #region GetComputerName

        /// <summary>
        /// Returns computer name.
        /// </summary>
        /// <param name="conn">Connection to query.</param>
        /// <returns>Computer name on success, string.Empty otherwise.</returns>
        public static string GetMachineName(ISqlConnection conn)
        {
            string tsql = "select SERVERPROPERTY('MachineName')";
            using (SqlCommand cmd = conn.CreateCommand(tsql))
            {
                cmd.CommandType = CommandType.Text;
                cmd.CommandTimeout = DefaultCommandTimeout;

                return Convert.ToString(cmd.ExecuteScalar());
            }
        }
        #endregion

        public static int GetProcessID(ISqlConnection conn)
        {
            string tsql = "select SERVERPROPERTY('ProcessID')";
            using (SqlCommand cmd = conn.CreateCommand(tsql))
            {
                cmd.CommandType = CommandType.Text;
                cmd.CommandTimeout = DefaultCommandTimeout;

                // A null scalar gives 0, while DBNull throws InvalidCastException.
                return Convert.ToInt32(cmd.ExecuteScalar());
            }
        }

        #region Extesion

        #region OpenConnection
        /// <summary>
        /// Opens a <see cref="SqlConnection"/> to the server and instance specified in the <paramref name="connectionInfo"/>.
        /// </summary>
        /// <param name="connectionInfo">Connection information for the server and instance to connect to.</param>
        /// <returns>A open <see cref="ISqlConnection"/>.</returns>
        public static ISqlConnection OpenConnection(SqlServerConnectionInfo connectionInfo)
        {
            return OpenConnection(connectionInfo, true);
        }

        public static ISqlConnection OpenConnection(SqlServerConnectionInfo connectionInfo, bool retry)
        {
            // retry is copied into RetryFailedConnections; the one-argument overload passes true.
            ArgumentHelper.AssertNotNull(connectionInfo, "connectionInfo");

            SqlServerConnection connection = null;

            try
            {
                    connection = new SqlServerConnection(connectionInfo);
                    connection.RetryFailedConnections = retry;
                    connection.Open();
                    return connection;
            }
            catch (Exception)
            {
                // connection is still null when the constructor threw. Otherwise it is disposed so
                // a partly opened connection is not left behind.
                if (connection != null)
                    connection.Dispose();

                throw;
            }
        }
        #endregion

        #region ExecuteScalar
        /// <summary>
        /// Executes a scalar query using a new connection and no transaction.
        /// </summary>
        /// <param name="connectionInfo">The connection to use.</param>
        /// <param name="tsql">The query to execute.</param>
        /// <param name="parameters">The optional parameters to pass to the query.</param>
        /// <returns>The first value of the query.</returns>
        public static object ExecuteScalar(SqlServerConnectionInfo connectionInfo, string tsql, params SqlParameter[] parameters)
        {
            ArgumentHelper.AssertNotNull(connectionInfo, "connectionInfo");
            ArgumentHelper.AssertNotNullOrEmpty(tsql, "tsql");

            using (ISqlConnection conn = OpenConnection(connectionInfo))
            {
                return ExecuteScalar(conn, tsql, parameters);
            }
        }

        /// <summary>
        /// Executes a scalar query using an existing connection and no transaction.
        /// </summary>
        /// <param name="connection">The connection to use.</param>
        /// <param name="tsql">The query to execute.</param>
        /// <param name="parameters">The optional parameters to pass to the query.</param>
        /// <returns>The first value of the query.</returns>
        public static object ExecuteScalar(ISqlConnection connection, string tsql, params SqlParameter[] parameters)
        {
            ArgumentHelper.AssertNotNull(connection, "connection");
            ArgumentHelper.AssertNotNullOrEmpty(tsql, "tsql");

            using (SqlCommand cmd = connection.CreateCommand(tsql))
            {
                cmd.CommandTimeout = DefaultCommandTimeout;
                // parameters must not be null here, because AddRange rejects null; the
                // stored-procedure overloads check for it. The parameters stay attached to this
                // command after disposal, so pass new SqlParameter instances on each call.
                cmd.Parameters.AddRange(parameters);

                return cmd.ExecuteScalar();
            }
        }

        /// <summary>
        /// Executes a scalar query on an existing connection and casts result to a type.
        /// </summary>
        /// <typeparam name="T">The type that the query result is compared to.</typeparam>
        /// <param name="connection">The ISqlConnection to use.</param>
        /// <param name="tsql">The query to execute.</param>
        /// <param name="parameters">The optional parameters to pass to the query.</param>
        /// <returns>The first value of the query cast as some variable type.</returns>
        public static T ExecuteScalar<T>(ISqlConnection connection, string tsql, params SqlParameter[] parameters)
            where T : IConvertible
        {
            try
            {
                // Convert.ChangeType throws InvalidCastException when null or DBNull is converted
                // to a value type, and that case returns default(T), e.g. 0 for int.
                // FormatException and OverflowException are not caught, so a result of "abc" read
                // as int throws.
                return (T)Convert.ChangeType(ExecuteScalar(connection, tsql, parameters), typeof(T));
            }
            catch (InvalidCastException)
            {
                return default(T);
            }
        }

        /// <summary>
        /// Executes a Scalar stored procedure on an existing connection and casts result to a type.
        /// </summary>
        /// <typeparam name="T">The type that the query result is compared to.</typeparam>
        /// <param name="connection">The ISqlConnection to use.</param>
        /// <param name="procName">The name of the stored procedure to execute.</param>
        /// <param name="parameters">The optional parameters to pass to the procName.</param>
        /// <returns>The first value of the query cast as some variable type.</returns>
        public static T ExecuteScalarStoredProc<T>(ISqlConnection connection, string procName, params SqlParameter[] parameters)
            where T : IConvertible
        {
            try
            {
                // Same conversion rule as ExecuteScalar<T>: null or DBNull gives default(T), while
                // unparsable text throws.
                return (T)Convert.ChangeType(ExecuteScalarStoredProc(connection, procName, parameters), typeof(T));
            }
            catch (InvalidCastException)
            {
                return default(T);
            }
        }

        /// <summary>
        /// Executes a scalar storedproc using a new connection and no transaction.
        /// </summary>
        /// <param name="connectionInfo"></param>
        /// <param name="procName"></param>
        /// <param name="parameters"></param>
        /// <returns></returns>
        public static object ExecuteScalarStoredProc(SqlServerConnectionInfo connectionInfo, string procName, params SqlParameter[] parameters)
        {
            ArgumentHelper.AssertNotNull(connectionInfo, "connectionInfo");
            ArgumentHelper.AssertNotNullOrEmpty(procName, "procName");

            using (ISqlConnection conn = OpenConnection(connectionInfo))
            {
                return ExecuteScalarStoredProc(conn, procName, parameters);
            }
        }

        /// <summary>
        /// Executes a scalar storedproc using a new connection and
        /// no transaction.
        /// </summary>
        /// <param name="connectionInfo"></param>
        /// <param name="transaction"></param>
        /// <param name="commandTimeout"></param>
        /// <param name="procName"></param>
        /// <param name="parameters"></param>
        /// <returns></returns>
        public static object ExecuteScalarStoredProc(SqlServerConnectionInfo connectionInfo, SqlTransaction transaction, int commandTimeout, string procName, params SqlParameter[] parameters)
        {
            // SqlClient requires a command's transaction to belong to its connection. Since this
            // opens a new connection, only a null transaction can satisfy that.
            ArgumentHelper.AssertNotNull(connectionInfo, "connectionInfo");
            ArgumentHelper.AssertNotNullOrEmpty(procName, "procName");
            // 0 means no limit; negatives are rejected.
            ArgumentHelper.AssertNotOutOfRange<int>(commandTimeout, 0, int.MaxValue, "commandTimeout");

            using (ISqlConnection conn = OpenConnection(connectionInfo))
            {
                return ExecuteScalarStoredProc(conn, transaction, commandTimeout, procName, parameters);
            }
        }

        /// <summary>
        /// Executes a scalar storedproc using an exising connection
        /// and no transaction.
        /// </summary>
        /// <param name="connection"></param>
        /// <param name="procName"></param>
        /// <param name="parameters"></param>
        /// <returns></returns>
        public static object ExecuteScalarStoredProc(ISqlConnection connection, string procName, params SqlParameter[] parameters)
        {
            ArgumentHelper.AssertNotNull(connection, "connection");
            ArgumentHelper.AssertNotNullOrEmpty(procName, "procName");

            using (SqlCommand command = connection.CreateCommand())
            {
                command.CommandTimeout = DefaultCommandTimeout;
                command.CommandType = CommandType.StoredProcedure;
                command.CommandText = procName;
                // A literal null passed for a params array binds to the array itself, not to a
                // one-element array. So parameters can be null here, and the null-passing
                // overloads rely on this check.
                if (parameters != null)
                {
                    command.Parameters.AddRange(parameters);
                }

                return command.ExecuteScalar();
            }
        }

        /// <summary>
        /// Executes a scalar storedproc using a new connection and
        /// no transaction.
        /// </summary>
        /// <param name="connection"></param>
        /// <param name="transaction"></param>
        /// <param name="commandTimeout"></param>
        /// <param name="procName"></param>
        /// <param name="parameters"></param>
        /// <returns></returns>
        public static object ExecuteScalarStoredProc(ISqlConnection connection, SqlTransaction transaction, int commandTimeout, string procName, params SqlParameter[] parameters)
        {
            ArgumentHelper.AssertNotNull(connection, "connection");
            ArgumentHelper.AssertNotNullOrEmpty(procName, "procName");
            ArgumentHelper.AssertNotOutOfRange<int>(commandTimeout, 0, int.MaxValue, "commandTimeout");

            using (SqlCommand command = connection.CreateCommand())
            {
                command.CommandType = CommandType.StoredProcedure;
                command.CommandTimeout = commandTimeout;
                command.Transaction = transaction;
                command.CommandText = procName;

                if (parameters != null)
                {
                    command.Parameters.AddRange(parameters);
                }

                return command.ExecuteScalar();
            }
        }
        #endregion

        #region ExecuteNonQuery
        /// <summary>
        /// Executes a non-query using a new connection and no transaction.
        /// </summary>
        /// <param name="connectionInfo">The connection to use.</param>
        /// <param name="tsql">The query to execute.</param>
        /// <param name="parameters">Any parameters that the query requires.</param>
        /// <returns>The number of rows affected by the query.</returns>
        public static int ExecuteNonQuery(SqlServerConnectionInfo connectionInfo, string tsql, params SqlParameter[] parameters)
        {
            ArgumentHelper.AssertNotNull(connectionInfo, "connectionInfo");
            ArgumentHelper.AssertNotNullOrEmpty(tsql, "tsql");

            using (ISqlConnection conn = OpenConnection(connectionInfo))
            {
                return ExecuteNonQuery(conn, tsql, parameters);
            }
        }

        /// <summary>
        /// Executes a non-query using an existing connection and no transaction.
        /// </summary>
        /// <param name="connection">The connection to use.</param>
        /// <param name="tsql">The query to execute.</param>
        /// <param name="parameters">Any parameters that the query requires.</param>
        /// <returns>The number of rows affected by the query.</returns>
        public static int ExecuteNonQuery(ISqlConnection connection, string tsql, params SqlParameter[] parameters)
        {
            ArgumentHelper.AssertNotNull(connection, "connection");
            ArgumentHelper.AssertNotNullOrEmpty(tsql, "tsql");

            using (SqlCommand cmd = connection.CreateCommand(tsql))
            {
                cmd.CommandTimeout = DefaultCommandTimeout;
                // As in ExecuteScalar, parameters must be non-null and stay attached to the
                // disposed command. The return value is the affected row count, or -1 for
                // statements that affect no rows.
                cmd.Parameters.AddRange(parameters);
                return cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Executes a non-query using the connectionInfo and commandTimeout provided.
        /// </summary>
        /// <param name="connectionInfo">Database connection information.</param>
        /// <param name="transaction">An SqlTransaction to run as part of or None.</param>
        /// <param name="commandTimeout">The amount of time (in seconds) to wait for the NonQuery to complete.</param>
        /// <param name="tsql">The non-query to execute.</param>
        /// <param name="parameters">The parameters to bind to the non-query.</param>
        /// <returns>The number of rows affected by the query.</returns>
        public static int ExecuteNonQuery(SqlServerConnectionInfo connectionInfo, SqlTransaction transaction, int commandTimeout, string tsql, params SqlParameter[] parameters)
        {
            // A non-null transaction must belong to the connection used, which here is newly
            // opened.
            ArgumentHelper.AssertNotNull(connectionInfo, "connectionInfo");
            ArgumentHelper.AssertNotNullOrEmpty(tsql, "tsql");
            ArgumentHelper.AssertNotOutOfRange<int>(commandTimeout, 0, int.MaxValue, "commandTimeout");

            using (ISqlConnection conn = OpenConnection(connectionInfo))
            {
                return ExecuteNonQuery(conn, transaction, commandTimeout, tsql, parameters);
            }
        }

        /// <summary>
        /// Executes a nonquery using the IDbConnection and commandTimeout
        /// provided.
        /// </summary>
        /// <param name="connection"></param>
        /// <param name="transaction"></param>
        /// <param name="commandTimeout"></param>
        /// <param name="tsql"></param>
        /// <param name="parameters"></param>
        /// <returns></returns>
        public static int ExecuteNonQuery(ISqlConnection connection, SqlTransaction transaction, int commandTimeout, string tsql, params SqlParameter[] parameters)
        {
            ArgumentHelper.AssertNotNull(connection, "connection");
            ArgumentHelper.AssertNotNullOrEmpty(tsql, "tsql");
            ArgumentHelper.AssertNotOutOfRange<int>(commandTimeout, 0, int.MaxValue, "commandTimeout");

            using (SqlCommand cmd = connection.CreateCommand(tsql))
            {
                cmd.CommandTimeout = commandTimeout;
                cmd.Transaction = transaction;
                cmd.Parameters.AddRange(parameters);

                return cmd.ExecuteNonQuery();
            }
        }
        #endregion

        #region ExecuteNonQueryStoredProc
        /// <summary>
        /// Executes a non-query using a new connection and no transaction.
        /// </summary>
        /// <param name="connectionInfo">The connection to use.</param>
        /// <param name="procName">The stored procedure to execute.</param>
        /// <param name="parameters">Any parameters that the stored procedure requires.</param>
        /// <returns>The number of rows affected by the stored procedure.</returns>
        public static int ExecuteNonQueryStoredProc(SqlServerConnectionInfo connectionInfo, string procName, params SqlParameter[] parameters)
        {
            ArgumentHelper.AssertNotNull(connectionInfo, "connectionInfo");

            using (ISqlConnection conn = OpenConnection(connectionInfo))
            {
                return ExecuteNonQueryStoredProc(conn, procName, parameters);
            }
        }

        /// <summary>
        /// Executes a stored procedure non-query using an existing connection, no transaction and the given timeout.
        /// </summary>
        /// <param name="connection">The connection to use.</param>
        /// <param name="commandTimeout">The amount of time to wait for the procName to complete.</param>
        /// <param name="procName">The stored procedure to execute.</param>
        /// <param name="parameters">Any parameters that the stored procedure requires.</param>
        /// <returns>The number of rows affected by the stored procedure.</returns>
        public static int ExecuteNonQueryStoredProc(ISqlConnection connection, int commandTimeout, string procName, params SqlParameter[] parameters)
        {
            // A null transaction runs the procedure outside any transaction.
            return ExecuteNonQueryStoredProc(connection, null, commandTimeout, procName, parameters);
        }

        /// <summary>
        /// Executes a stored procedure non-query using an existing connection, the given transaction and timeout.
        /// </summary>
        /// <param name="connection">Database connection to use.</param>
        /// <param name="transaction">An SqlTransaction to run as part of or None.</param>
        /// <param name="commandTimeout">The amount of time to wait for the procName to complete.</param>
        /// <param name="procName">The stored procedure to execute.</param>
        /// <param name="parameters">Any parameters that the stored procedure requires.</param>
        /// <returns>The number of rows affected by the stored procedure.</returns>
        public static int ExecuteNonQueryStoredProc(ISqlConnection connection, SqlTransaction transaction, int commandTimeout, string procName, params SqlParameter[] parameters)
        {
            ArgumentHelper.AssertNotNull(connection, "connection");
            ArgumentHelper.AssertNotNullOrEmpty(procName, "procName");
            ArgumentHelper.AssertNotOutOfRange<int>(commandTimeout, 0, int.MaxValue, "commandTimeout");

            using (SqlCommand command = connection.CreateCommand(procName))
            {
                command.CommandType = CommandType.StoredProcedure;
                command.CommandTimeout = commandTimeout;
                command.Transaction = transaction;

                if (parameters != null)
                {
                    command.Parameters.AddRange(parameters);
                }

                return command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Executes a non-query using an existing connection and no transaction.
        /// </summary>
        /// <param name="connection">The connection to use.</param>
        /// <param name="procName">The stored procedure to execute.</param>
        /// <param name="parameters">Any parameters that the stored procedure requires.</param>
        /// <returns>The number of rows affected by the stored procedure.</returns>
        public static int ExecuteNonQueryStoredProc(ISqlConnection connection, string procName, params SqlParameter[] parameters)
        {
            // DefaultCommandTimeout is read at call time.
            return ExecuteNonQueryStoredProc(connection, DefaultCommandTimeout, procName, parameters);
        }
        #endregion

        #region ExecuteQuery
        /// <summary>
        /// Executes a query using a new connection and no transaction in a blocking fashion.
        /// </summary>
        /// <param name="connectionInfo">The connection to use.</param>
        /// <param name="tsql">The query to execute.</param>
        /// <param name="parameters">Any parameters that the query requires.</param>
        /// <returns>The resulting DataTable.</returns>
        public static DataTable ExecuteQuery(SqlServerConnectionInfo connectionInfo, string tsql, params SqlParameter[] parameters)
        {
            ArgumentHelper.AssertNotNull(connectionInfo, "connectionInfo");
            ArgumentHelper.AssertNotNullOrEmpty(tsql, "tsql");

            using (ISqlConnection conn = OpenConnection(connectionInfo))
            {
                return ExecuteQuery(conn, tsql, parameters);
            }
        }
        /// <summary>
        /// Executes a query using an existing connection and no transaction in a blocking fashion.
        /// </summary>
        /// <param name="connection">The connection to use.</param>
        /// <param name="tsql">The query to execute.</param>
        /// <param name="parameters">Any parameters that the query requires.</param>
        /// <returns>The resulting DataTable.</returns>
        public static DataTable ExecuteQuery(ISqlConnection connection, string tsql, params SqlParameter[] parameters)
        {
            ArgumentHelper.AssertNotNull(connection, "connection");
            ArgumentHelper.AssertNotNullOrEmpty(tsql, "tsql");

            using (SqlCommand cmd = connection.CreateCommand(tsql))
            {
                cmd.CommandTimeout = DefaultCommandTimeout;

                cmd.Parameters.AddRange(parameters);

                using (SqlDataReader dr = cmd.ExecuteReader())
                {
                    // Returns null, not an empty table, when the first result set has no rows. The
                    // *Exists helpers below treat null as "not found". Only the first result set
                    // is read.
                    if (!dr.HasRows)
                        return null;

                    DataTable t = new DataTable();
                    for (int i = 0; i < dr.FieldCount; i++)
                    {
                        DataColumn c = new DataColumn(dr.GetName(i), dr.GetFieldType(i));

                        // A repeated column name is added only once.
                        if (!t.Columns.Contains(c.ColumnName))
                            t.Columns.Add(c);
                    }

                    // Each row is copied into an object[] array. The table therefore stays usable
                    // after the reader and connection close, which the connectionInfo overloads
                    // rely on.
                    foreach (DbDataRecord record in dr)
                    {
                        object[] values = new object[record.FieldCount];
                        record.GetValues(values);

                        t.Rows.Add(values);
                    }

                    return t;
                }
            }
        }

        /// <summary>
        /// Executes a query, with transaction scope, using an existing connection and no transaction in a blocking fashion.
        /// </summary>
        /// <param name="connectionInfo"></param>
        /// <param name="commandTimeout"></param>
        /// <param name="tsql"></param>
        /// <param name="parameters"></param>
        /// <returns></returns>
        public static DataTable ExecuteQuery(SqlServerConnectionInfo connectionInfo, int commandTimeout, string tsql, params SqlParameter[] parameters)
        {
            ArgumentHelper.AssertNotNull(connectionInfo, "connectionInfo");
            ArgumentHelper.AssertNotNullOrEmpty(tsql, "tsql");
            ArgumentHelper.AssertNotOutOfRange<int>(commandTimeout, 0, int.MaxValue, "commandTimeout");

            using (ISqlConnection conn = OpenConnection(connectionInfo))
            {
                return ExecuteQuery(conn, commandTimeout, tsql, parameters);
            }
        }

        /// <summary>
        /// Executes a query, with transaction scope, using an existing connection and no transaction in a blocking fashion.
        /// </summary>
        /// <param name="connection"></param>
        /// <param name="commandTimeout"></param>
        /// <param name="tsql"></param>
        /// <param name="parameters"></param>
        /// <returns></returns>
        public static DataTable ExecuteQuery(ISqlConnection connection, int commandTimeout, string tsql, params SqlParameter[] parameters)
        {
            ArgumentHelper.AssertNotNull(connection, "connection");
            ArgumentHelper.AssertNotNullOrEmpty(tsql, "tsql");
            ArgumentHelper.AssertNotOutOfRange<int>(commandTimeout, 0, int.MaxValue, "commandTimeout");

            using (SqlCommand cmd = connection.CreateCommand(tsql))
            {
                cmd.CommandTimeout = commandTimeout;

                cmd.Parameters.AddRange(parameters);

                using (SqlDataReader dr = cmd.ExecuteReader())
                {
                    if (!dr.HasRows)
                        return null;

                    DataTable t = new DataTable();
                    for (int i = 0; i < dr.FieldCount; i++)
                    {
                        DataColumn c = new DataColumn(dr.GetName(i), dr.GetFieldType(i));

                        if (!t.Columns.Contains(c.ColumnName))
                            t.Columns.Add(c);
                    }

                    foreach (DbDataRecord record in dr)
                    {
                        object[] values = new object[record.FieldCount];
                        record.GetValues(values);

                        t.Rows.Add(values);
                    }

                    return t;
                }
            }
        }
        #endregion

        #region ExecuteQueryR
        /// <summary>
        /// Executes a query using an existing connection and no transaction and returns a DataReader.
        /// </summary>
        /// <param name="connection">The connection to use.</param>
        /// <param name="tsql">The query to execute.</param>
        /// <param name="parameters">Any parameters that the query requires.</param>
        public static SqlDataReader ExecuteQueryR(ISqlConnection connection, string tsql, params SqlParameter[] parameters)
        {
            ArgumentHelper.AssertNotNull(connection, "connection");
            ArgumentHelper.AssertNotNullOrEmpty(tsql, "tsql");

            using (SqlCommand cmd = connection.CreateCommand(tsql))
            {
                cmd.CommandTimeout = DefaultCommandTimeout;

                cmd.Parameters.AddRange(parameters);

                //the returned reader is disposed by the caller.
                SqlDataReader dr = cmd.ExecuteReader();
                // Detaching the parameters lets the same SqlParameter objects be added to another
                // command, because a SqlParameter can belong to only one collection at a time. The
                // reader stays open after the command is disposed. The caller disposes the reader;
                // the connection stays owned by the caller.
                cmd.Parameters.Clear();
                return dr;
            }
        }

        /// <summary>
        /// Executes a query using an existing connection and no transaction and for use with readers and with transaction scopes
        /// </summary>
        /// <param name="connection"> Pass a existing connection</param>
        /// <param name="commandTimeout">Deadlock timeout </param>
        /// <param name="tsql">The query to execute.</param>
        /// <param name="parameters">Any parameters that the query requires.</param>
        public static SqlDataReader ExecuteQueryR(ISqlConnection connection, int commandTimeout, string tsql, params SqlParameter[] parameters)
        {
            ArgumentHelper.AssertNotNull(connection, "connection");
            ArgumentHelper.AssertNotNullOrEmpty(tsql, "tsql");
            ArgumentHelper.AssertNotOutOfRange<int>(commandTimeout, 0, int.MaxValue, "commandTimeout");

            using (SqlCommand cmd = connection.CreateCommand(tsql))
            {
                cmd.CommandTimeout = commandTimeout;

                cmd.Parameters.AddRange(parameters);

                //the returned reader is disposed by the caller.
                SqlDataReader dr = cmd.ExecuteReader();
                // Parameters are detached for reuse, as in the overload above. The caller owns and
                // disposes the reader.
                cmd.Parameters.Clear();
                return dr;
            }
        }
        #endregion

        #region ExecuteStoredProcedureQuery
        /// <summary>
        /// Executes a stored procedure using a new connection and no transaction in a blocking fashion.
        /// </summary>
        /// <param name="connectionInfo">The connection to use.</param>
        /// <param name="procName">The name of the stored procedure to execute.</param>
        /// <returns>The resulting DataTable from the stored procedure.</returns>
        public static DataTable ExecuteStoredProcedureQuery(SqlServerConnectionInfo connectionInfo, string procName)
        {
            ArgumentHelper.AssertNotNull(connectionInfo, "connectionInfo");
            ArgumentHelper.AssertNotNullOrEmpty(procName, "procName");

            using (ISqlConnection conn = OpenConnection(connectionInfo))
            {
                return ExecuteStoredProcedureQuery(conn, procName);
            }
        }

        /// <summary>
        /// Executes a stored procedure using an existing connection and no transaction in a blocking fashion.
        /// </summary>
        /// <param name="connection">The connection to use.</param>
        /// <param name="procName">The name of the stored procedure to execute.</param>
        /// <returns>The resulting DataTable from the stored procedure.</returns>
        public static DataTable ExecuteStoredProcedureQuery(ISqlConnection connection, string procName)
        {
            ArgumentHelper.AssertNotNull(connection, "connection");
            ArgumentHelper.AssertNotNullOrEmpty(procName, "procName");

            // The literal null arrives as a null parameters array, which the called overload
            // checks before AddRange.
            return ExecuteStoredProcedureQuery(connection, procName, null);
        }

        /// <summary>
        /// Executes a stored procedure using a new connection and no transaction in a blocking fashion.
        /// </summary>
        /// <param name="connectionInfo">The connection to use.</param>
        /// <param name="procName">The name of the stored procedure to execute.</param>
        /// <param name="parameters">The parameters to pass to the stored procedure.</param>
        /// <returns>The resulting DataTable from the stored procedure.</returns>
        public static DataTable ExecuteStoredProcedureQuery(SqlServerConnectionInfo connectionInfo, string procName, params SqlParameter[] parameters)
        {
            ArgumentHelper.AssertNotNull(connectionInfo, "connectionInfo");
            ArgumentHelper.AssertNotNullOrEmpty(procName, "procName");

            using (ISqlConnection conn = OpenConnection(connectionInfo))
            {
                return ExecuteStoredProcedureQuery(conn, procName, parameters);
            }
        }

        /// <summary>
        /// Executes a stored procedure using an existing connection and no transaction in a blocking fashion.
        /// </summary>
        /// <param name="connection">The connection to use.</param>
        /// <param name="procName">The name of the stored procedure to execute.</param>
        /// <param name="parameters">The parameters to pass to the stored procedure.</param>
        /// <returns>The resulting DataTable from the stored procedure.</returns>
        public static DataTable ExecuteStoredProcedureQuery(ISqlConnection connection, string procName, params SqlParameter[] parameters)
        {
            ArgumentHelper.AssertNotNull(connection, "connection");
            ArgumentHelper.AssertNotNullOrEmpty(procName, "procName");

            return ExecuteStoredProcedureQuery(connection, null, procName, parameters);
        }

        /// <summary>
        /// Executes a stored procedure using an existing connection and no transaction in a blocking fashion.
        /// </summary>
        /// <param name="connection">The connection to use.</param>
        /// <param name="transaction">The DB transaction to use.</param>
        /// <param name="procName">The name of the stored procedure to execute.</param>
        /// <param name="parameters">The parameters to pass to the stored procedure.</param>
        /// <returns>The resulting DataTable from the stored procedure.</returns>
        public static DataTable ExecuteStoredProcedureQuery(ISqlConnection connection, SqlTransaction transaction, string procName, params SqlParameter[] parameters)
        {
            ArgumentHelper.AssertNotNull(connection, "connection");
            ArgumentHelper.AssertNotNullOrEmpty(procName, "procName");
            
            using (SqlCommand cmd = connection.CreateCommand())
            {
                cmd.CommandTimeout = DefaultCommandTimeout;
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.CommandText = procName;
                cmd.Transaction = transaction;

                if (parameters != null)
                {
                    cmd.Parameters.AddRange(parameters);
                }

                // Parameters are detached on both returns so the caller can reuse them.
                using (SqlDataReader dr = cmd.ExecuteReader())
                {
                    if (!dr.HasRows)
                    {
                        cmd.Parameters.Clear();
                        return null;
                    }

                    DataTable t = new DataTable();
                    for (int i = 0; i < dr.FieldCount; i++)
                    {
                        DataColumn c = new DataColumn(dr.GetName(i), dr.GetFieldType(i));

                        if (!t.Columns.Contains(c.ColumnName))
                            t.Columns.Add(c);
                    }

                    foreach (DbDataRecord record in dr)
                    {
                        object[] values = new object[record.FieldCount];
                        record.GetValues(values);

                        t.Rows.Add(values);
                    }
                    cmd.Parameters.Clear();
                    return t;
                }
            }
        }
        #endregion

        #region ExecuteStoredProcedureQueryR
        /// <summary>
        /// Executes a stored procedure using a existing connection and no transaction and uses cmd.ExecuteReader() to retrieve data.
        /// </summary>
        /// <param name="connection">The connection to use.</param>
        /// <param name="procName">The name of the stored procedure to execute.</param>
        /// <returns>The DataReader set to active or closing as appropriate.</returns>
        public static SqlDataReader ExecuteStoredProcedureQueryR(ISqlConnection connection, string procName)
        {
            ArgumentHelper.AssertNotNull(connection, "connection");
            ArgumentHelper.AssertNotNullOrEmpty(procName, "procName");

            // The literal null becomes a null parameters array; the target overload checks it
            // before AddRange.
            return ExecuteStoredProcedureQueryR(connection, procName, null);
        }

        /// <summary>
        /// Executes a stored procedure using a new connection and no transaction and uses cmd.ExecuteReader() to retrieve data.
        /// </summary>
        /// <param name="connectionInfo">The connection to use.</param>
        /// <param name="procName">The name of the stored procedure to execute.</param>
        /// <param name="parameters">The parameters to pass to the stored procedure.</param>
        /// <returns>The DataReader set to active or closing as appropriate.</returns>
        public static SqlDataReader ExecuteStoredProcedureQueryR(SqlServerConnectionInfo connectionInfo, string procName, params SqlParameter[] parameters)
        {
            ArgumentHelper.AssertNotNull(connectionInfo, "connectionInfo");
            ArgumentHelper.AssertNotNullOrEmpty(procName, "procName");

            // The connection is not in a using block because it must outlive this method.
            // CommandBehavior.CloseConnection makes closing the returned reader close it. It is
            // disposed here only when the reader could not be created.
            ISqlConnection conn = OpenConnection(connectionInfo);
            try
            {
                using (SqlCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandTimeout = DefaultCommandTimeout;
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.CommandText = procName;

                    if (parameters != null)
                    {
                        cmd.Parameters.AddRange(parameters);
                    }

                    //the returned reader is disposed by the caller; closing it closes the connection.
                    SqlDataReader dr = cmd.ExecuteReader(CommandBehavior.CloseConnection);
                    // Parameters are detached so the caller can reuse them. Disposing the command
                    // does not close the reader.
                    cmd.Parameters.Clear();
                    return dr;
                }
            }
            catch
            {
                conn.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Executes a stored procedure using a existing connection and no transaction and uses cmd.ExecuteReader() to retrieve data.
        /// </summary>
        /// <param name="connection">The connection to use.</param>
        /// <param name="procName">The name of the stored procedure to execute.</param>
        /// <param name="parameters">The parameters to pass to the stored procedure.</param>
        /// <returns>The DataReader set to active or closing as appropriate.</returns>
        public static SqlDataReader ExecuteStoredProcedureQueryR(ISqlConnection connection, string procName, params SqlParameter[] parameters)
        {
            ArgumentHelper.AssertNotNull(connection, "connection");
            ArgumentHelper.AssertNotNullOrEmpty(procName, "procName");

            return ExecuteStoredProcedureQueryR(connection, null, procName, parameters);
        }

        /// <summary>
        /// Executes a stored procedure using a existing connection and no transaction and uses cmd.ExecuteReader() to retrieve data with a set timeout value.
        /// </summary>
        /// <param name="connection">The connection to use.</param>
        /// <param name="procName">The name of the stored procedure to execute.</param>
        /// <param name="parameters">The parameters to pass to the stored procedure.</param>
        /// <param name="timeout">timeout value.</param>
        /// <returns>The DataReader set to active or closing as appropriate.</returns>
        public static SqlDataReader ExecuteStoredProcedureQueryR(ISqlConnection connection, string procName, int timeout, params SqlParameter[] parameters)
        {
            ArgumentHelper.AssertNotNull(connection, "connection");
            ArgumentHelper.AssertNotNullOrEmpty(procName, "procName");

            return ExecuteStoredProcedureQueryR(connection, null, procName, timeout, parameters);
        }

        /// <summary>
        /// Executes a stored procedure using a existing connection and no transaction and uses cmd.ExecuteReader() to retrieve data.
        /// </summary>
        /// <param name="connection">The connection to use.</param>
        /// <param name="transaction">The DB transaction to use.</param>
        /// <param name="procName">The name of the stored procedure to execute.</param>
        /// <param name="parameters">The parameters to pass to the stored procedure.</param>
        /// <returns>The DataReader set to active or closing as appropriate.</returns>
        public static SqlDataReader ExecuteStoredProcedureQueryR(ISqlConnection connection, SqlTransaction transaction, string procName, params SqlParameter[] parameters)
        {
            // DefaultCommandTimeout is read at call time.
            return ExecuteStoredProcedureQueryR(connection, transaction, procName, DefaultCommandTimeout, parameters);
        }

        /// <summary>
        /// Executes a stored procedure using a existing connection and no transaction and uses cmd.ExecuteReader() to retrieve data with a set timeout value.
        /// </summary>
        /// <param name="connection">The connection to use.</param>
        /// <param name="transaction">The DB transaction to use.</param>
        /// <param name="procName">The name of the stored procedure to execute.</param>
        /// <param name="timeout">timeout value.</param>
        /// <param name="parameters">The parameters to pass to the stored procedure.</param>
        /// <returns>The DataReader set to active or closing as appropriate.</returns>
        public static SqlDataReader ExecuteStoredProcedureQueryR(ISqlConnection connection, SqlTransaction transaction, string procName, int timeout, params SqlParameter[] parameters)
        {
            ArgumentHelper.AssertNotNull(connection, "connection");
            ArgumentHelper.AssertNotNullOrEmpty(procName, "procName");

            using (SqlCommand cmd = connection.CreateCommand())
            {
                // timeout is not range-checked here; SqlCommand rejects a negative value.
                cmd.CommandTimeout = timeout;
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.CommandText = procName;
                cmd.Transaction = transaction;

                if (parameters != null)
                {
                    cmd.Parameters.AddRange(parameters);
                }

                //the returned reader is disposed by the caller.
                SqlDataReader dr = cmd.ExecuteReader();
                // Parameters are detached so they can be reused. The reader stays open until the
                // caller disposes it, and the connection stays the caller's.
                cmd.Parameters.Clear();
                return dr;
            }
        }
        #endregion


        #endregion
        #endregion

        #region NewParameter
        /// <summary>
        /// Creates a parameter of type SqlParamter, sets the type, name, and
        /// value.
        /// </summary>
        /// <param name="name">The name of the parameter.</param>
        /// <param name="dbType">The data type of the parameter.</param>
        /// <param name="value">The value of the parameter.</param>
        /// <returns></returns>
        public static SqlParameter NewParameter(string name, SqlDbType dbType, object value)
        {
            return new SqlParameter(name, dbType) { Value = value };
        }

        /// <summary>
        /// Creates a parameter of type SqlParameter, sets the direction, type,
        /// name, and value.
        /// </summary>
        /// <param name="name">The name of the parameter.</param>
        /// <param name="dbType">The data type of the parameter.</param>
        /// <param name="value">The value of the parameter.</param>
        /// <param name="direction">The direction that the parameter is to be passed.</param>
        /// <returns></returns>
        public static SqlParameter NewParameter(string name, SqlDbType dbType, object value, ParameterDirection direction)
        {
            return new SqlParameter(name, dbType)
            {
                Direction = direction,
                Value = value,
            };
        }

        /// <summary>
        /// Creates a parameter of type SqlParameter, sets the size, type, name,
        /// and value.
        /// </summary>
        /// <param name="name">The name of the parameter.</param>
        /// <param name="dbType">The data type of the parameter.</param>
        /// <param name="size">The size of the data type of the parameter, used
        /// when the paramter dbType is a char or string.</param>
        /// <param name="value">The value of the parameter.</param>
        /// <returns></returns>
        public static SqlParameter NewParameter(string name, SqlDbType dbType, int size, object value)
        {
            return new SqlParameter(name, dbType, size)
            {
                Value = value,
            };
        }

        /// <summary>
        /// Creates a parameter of type SqlParameter, sets the direction, size,
        /// type, name, and value.
        /// </summary>
        /// <param name="name">The name of the parameter.</param>
        /// <param name="dbType">The data type of the parameter.</param>
        /// <param name="size">The size of the data type of the parameter, used
        /// when the paramter dbType is a char or string.</param>
        /// <param name="value">The value of the parameter.</param>
        /// <param name="direction">The direction that the parameter is to be passed.</param>
        /// <returns></returns>
        public static SqlParameter NewParameter(string name, SqlDbType dbType, int size, object value, ParameterDirection direction)
        {
            return new SqlParameter(name, dbType, size)
            {
                Direction = direction,
                Value = value,
            };
        }
        #endregion

        #region GetColumnValue
        /// <summary>
        /// Gets the value of the column at the given ordinal.  The caller must
        /// know the type of the value ahead of time.  If the value is null
        /// defautlValue will be set to the value.
        /// </summary>
        /// <typeparam name="T">The type of the field.</typeparam>
        /// <param name="ordinal">The index of the column, starting at 0.</param>
        /// <param name="row">The DataReader that has retrieved a value.</param>
static public T GetColumnValue<T>(int ordinal, DataRow row)
{
    ArgumentHelper.AssertNotNull(row, "row");

    // (T) is an unboxing cast, so T must match the stored type exactly. An int column read as long
    // throws InvalidCastException instead of converting. An ordinal outside 0..Count-1, or a
    // DBNull value, gives default(T).
    return (row.Table.Columns.Count > ordinal && ordinal >= 0 && !row.IsNull(ordinal)) ?
            (T)row[ordinal] : default(T);
}

/// <summary>
/// Gets the value of the column at the given ordinal.  The caller must
/// know the type of the value ahead of time.  If the value is null
/// defautlValue will be set to the value.
/// </summary>
/// <typeparam name="T">The type of the field.</typeparam>
/// <param name="ordinal">The index of the column, starting at 0.</param>
/// <param name="row">The DataReader that has retrieved a value.</param>
public static T GetColumnValue<T>(int ordinal, IDataRecord row)
{
    ArgumentHelper.AssertNotNull(row, "row");
    try
    {
        // Only an out-of-range ordinal is caught and turned into default(T). A type mismatch still
        // throws InvalidCastException.
        return (!row.IsDBNull(ordinal)) ?
               (T)row.GetValue(ordinal) : default(T);
    }
    catch (IndexOutOfRangeException)
    {
        return default(T);
    }
}
        /// <summary>
        /// Gets the value of the column at the given ordinal.  The caller must
        /// know the type of the value ahead of time.  If the value is null
        /// defautlValue will be set to the value.
        /// </summary>
        /// <typeparam name="T">The type of the field.</typeparam>
        /// <param name="ordinal">The index of the column, starting at 0.</param>
        /// <param name="reader">The DataReader that has retrieved a value.</param>
public static T GetColumnValue<T>(int ordinal, SqlDataReader reader)
{
    ArgumentHelper.AssertNotNull(reader, "reader");
    try
    {
        // Same rule as the IDataRecord overload: T must match the stored type, and an out-of-range
        // ordinal gives default(T).
        return (!reader.IsDBNull(ordinal)) ?
               (T)reader.GetValue(ordinal) : default(T);
    }
    catch (IndexOutOfRangeException)
    {
        return default(T);
    }
}

        /// <summary>
        /// Gets the value of the given column name.  The caller must know
        /// the type of the value ahead of time.
        /// </summary>
        /// <typeparam name="T">The type of the field.</typeparam>
        /// <param name="columnName">The name of the column to get the value from.</param>
        /// <param name="reader">The DataReader that has retrieved a value.</param>
static public T GetColumnValue<T>(string columnName, DataRow row)
{
    ArgumentHelper.AssertNotNullOrEmpty(columnName, "columnName");
    ArgumentHelper.AssertNotNull(row, "row");
    // A missing column or DBNull gives default(T). T must match the stored type exactly.
    return (row.Table.Columns.Contains(columnName) && !row.IsNull(columnName)) ?
           (T)row[columnName] : default(T);
}

/// <summary>
/// Gets the value of the given column name.  The caller must know
/// the type of the value ahead of time.
/// </summary>
/// <typeparam name="T">The type of the field.</typeparam>
/// <param name="columnName">The name of the column to get the value from.</param>
/// <param name="reader">The DataReader that has retrieved a value.</param>
public static T GetColumnValue<T>(string columnName, IDataRecord reader)
{
    // Passing default(T) makes missing and null columns read the same.
    return GetColumnValue<T>(columnName, reader, default(T));
}

        /// <summary>
        /// Gets the value of the given column name.  The caller must know
        /// the type of the value ahead of time.  If the value is null
        /// defautlValue will be set to the value.
        /// </summary>
        /// <typeparam name="T">The type of the field.</typeparam>
        /// <param name="columnName">The name of the column to get the value from.</param>
        /// <param name="reader">The DataReader that has retrieved a value.</param>
        /// <param name="defaultValue">The value to use if the value in the column is null.</param>
        public static T GetColumnValue<T>(string columnName, IDataRecord reader, T defaultValue)
        {
            ArgumentHelper.AssertNotNullOrEmpty(columnName, "columnName");
            ArgumentHelper.AssertNotNull(reader, "reader");
            try
            {
                // GetOrdinal throws IndexOutOfRangeException for an unknown name. That case
                // returns default(T), while DBNull returns defaultValue.
                int ordinal = reader.GetOrdinal(columnName);
                return reader.IsDBNull(ordinal) ?
                    defaultValue : (T)reader.GetValue(ordinal);
            }
            catch (IndexOutOfRangeException)
            {
                return default(T);
            }
        }

        /// <summary>
		/// Retrieves column index given column name
		/// </summary>
		/// <param name="reader">The database reader object</param>
		/// <param name="name">The column name</param>
		/// <returns>THe index of the column that provided has or -1 if it is not found</returns>
		public static int GetColumnIndex( IDataRecord reader, string name )
		{
			ArgumentHelper.AssertNotNull(reader, "reader");
			ArgumentHelper.AssertNotNullOrEmpty(name, "name");

			// Matches exactly and case-sensitively, and the first match wins. Returns -1 when the
			// name is absent.
			for(int i = 0; i < reader.FieldCount; i++)
			{
				if (name == reader.GetName(i))
				{
					return i;
				}
			}

			return -1;
		}
		#endregion

        #region Ping
        public static bool Ping(SqlServerConnectionInfo connectionInfo)
        {
            ArgumentHelper.AssertNotNull(connectionInfo, "connectionInfo");
            Exception ex;
            return Ping(connectionInfo, out ex);
        }

        public static bool Ping(SqlServerConnectionInfo connectionInfo, out Exception e)
        {
            ArgumentHelper.AssertNotNull(connectionInfo, "connectionInfo");
            // Uses the retrying OpenConnection. e is null on success and holds the failure
            // otherwise.
            try
            {
                // The connection is disposed at once; only whether it opens matters.
                using (OpenConnection(connectionInfo))
                {
                    e = null;
                    return true;
                }
            }
            catch (Exception ex)
            {
                e = ex;
                return false;
            }
        }
        #endregion

        #region IsSqlServerSupported
        public static bool IsSqlServerSupported(SqlServerVersion version, out string message)
        {
            ArgumentHelper.AssertNotNull(version, "version");

            if (version < SqlServerVersion.SQL7)
            {
                message = string.Format("{0} is not supported.", version);
                return false;
            }

            // Check for Windows 2003
            if (version.Platform != string.Empty)
            {
                string pattern = @"Windows NT (\d+)\.(\d+) \(Build (\d+)";
                Match m = Regex.Match(version.Platform, pattern);
                // Every match in Platform is tested. The check fails if any matched version is
                // above 5.1.2600 while version lies in [SQL2000, SQL2000SP3). For example,
                // "Windows NT 6.1 (Build 7601" parses to 6.1.7601, which is above it.
                while (m.Success)
                {
                    GroupCollection collection = m.Groups;
                    Version versionPlatform = new Version(string.Format("{0}.{1}.{2}", collection[1].Value, collection[2].Value, collection[3].Value));

                    // If Windows 2003
                    if (versionPlatform > new Version(5, 1, 2600))
                    {
                        // SQL 2000 pre-SP3 is not supported.
                        if (version >= SqlServerVersion.SQL2000 && version < SqlServerVersion.SQL2000SP3)
                        {
                            message = string.Format(
                                "For Windows Server 2003 and later, {0} must be upgraded to at least {1} or greater.",
                                version,
                                SqlServerVersion.SQL2000SP3.ServiceLevel);
                            return false;
                        }
                    }

                    m = m.NextMatch();
                }
            }

            message = string.Empty;
            return true;
        }

        public static bool IsSqlServerSupported(ISqlConnection connection, out string message)
        {
            ArgumentHelper.AssertNotNull(connection, "connection");
            SqlServerVersion version;
            // A version that cannot be read gives false with a message; no exception is thrown.
            if (SqlServerVersion.TryRead(connection, out version))
            {
                return IsSqlServerSupported(version, out message);
            }

            message = "Cannot determine SQL Server version.";
            return false;
        }
        #endregion

        #region GetLocalServerInstances
        /// <summary>
        /// Gets a list of local SQL Server instances/databases that are installed on the local machine.<br />
        /// NOTE: There does not appear to be an instance level version number, so 
        /// <see cref="SqlServerInstanceInfo"/> will have null version.
        /// </summary>
        /// <returns>An array of <see cref="SqlServerInstanceInfo"/> structures where each element represents a SQL Server instance installed on the local machine.</returns>
        /// <seealso cref="SqlServerInstanceInfo"/>
        public static SqlServerInstanceInfo[] GetLocalServerInstances()
        {
            // Keys compare ignoring case and stay sorted. So the result is in key order, and a
            // name found in both registry views appears once.
            SortedList<string, SqlServerInstanceInfo> instances = new SortedList<string, SqlServerInstanceInfo>(StringComparer.CurrentCultureIgnoreCase);

            // The registry lists the default instance as MSSQLSERVER. Mapping it to "" gives it an
            // empty instance name and the key "", which sorts first.
            Converter<string, string> genericUnmapper = delegate(string input)
            {
                return input.Equals("MSSQLSERVER", StringComparison.CurrentCultureIgnoreCase) ? string.Empty : input;
            };

            // Each probe has its own try, so a missing or unreadable key does not skip the rest.
            // Errors only make the result shorter.
            try
            {
                using (RegistryKey hklmKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Microsoft SQL Server"))
                {
                    if (hklmKey != null)
                    {
                        string[] instList = (string[])hklmKey.GetValue("InstalledInstances");
                        if (instList != null)
                        {
                            foreach (string inst in ListHelper.Map<string, string>(instList, genericUnmapper))
                            {
                                if (!instances.ContainsKey(inst))
                                {
                                    instances.Add(inst, new SqlServerInstanceInfo(Environment.MachineName, inst, false, SqlServerVersion.Unknown));
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
            }

            try
            {
                // Reads the WOW6432Node view too, so installations registered under either bitness
                // are found.
                using (RegistryKey hklmKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Wow6432Node\Microsoft\Microsoft SQL Server"))
                {
                    if (hklmKey != null)
                    {
                        string[] instList = (string[])hklmKey.GetValue("InstalledInstances");
                        if (instList != null)
                        {
                            foreach (string inst in ListHelper.Map<string, string>(instList, genericUnmapper))
                            {
                                if (!instances.ContainsKey(inst))
                                {
                                    instances.Add(inst, new SqlServerInstanceInfo(Environment.MachineName, inst, false, SqlServerVersion.Unknown));
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
            }

            try
            {
                // The Setup\SQLPath fallbacks run only when no instance was found yet. They add
                // the default instance under the key "MSSQLSERVER" with an empty instance name. A
                // missing key leaves k null, and the catch absorbs the resulting exception.
                if (instances.Count == 0)
                {
                    using (RegistryKey k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\MSSQLServer\Setup"))
                    {
                        String s = k.GetValue("SQLPath") as string;
                        if (s != null && s.Length > 0)
                        {
                            if (!instances.ContainsKey("MSSQLSERVER"))
                            {
                                instances.Add("MSSQLSERVER", new SqlServerInstanceInfo(Environment.MachineName, string.Empty, false, SqlServerVersion.Unknown));
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
            }

            try
            {
                if (instances.Count == 0)
                {
                    using (RegistryKey k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Wow6432Node\Microsoft\MSSQLServer\Setup"))
                    {
                        String s = k.GetValue("SQLPath") as string;
                        if (s != null && s.Length > 0)
                        {
                            if (!instances.ContainsKey("MSSQLSERVER"))
                            {
                                instances.Add("MSSQLSERVER", new SqlServerInstanceInfo(Environment.MachineName, string.Empty, false, SqlServerVersion.Unknown));
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
            }

            // transform the internal format in to a public structure array
            SqlServerInstanceInfo[] result = new SqlServerInstanceInfo[instances.Count];
            // SortedList.Values is already in key order.
            for (int i = 0; i < instances.Count; i++)
            {
                result[i] = instances.Values[i];
            }
            return result;
        }
        #endregion

        #region GetServerInstances
        /// <summary>
        /// Gets a list of all the SQL Server instances/databases that are installed on the network.<br />
        /// NOTE: There does not appear to be an instance level version number, so 
        /// <see cref="SqlServerInstanceInfo"/> will have null version.
        /// </summary>
        /// <returns>An array of <see cref="SqlServerInstanceInfo"/> structures where each element represents a SQL Server instance installed on the network.</returns>
        /// <see cref="SqlServerInstanceInfo"/>
        public static SqlServerInstanceInfo[] GetServerInstances()
        {
            List<SqlServerInstanceInfo> instances = new List<SqlServerInstanceInfo>();

            // Queries the network for servers. Columns are read by position: server name, instance
            // name, clustered flag and version. A DBNull version gives Unknown, while a malformed
            // version string throws.
            DataTable table = SqlDataSourceEnumerator.Instance.GetDataSources();

            foreach (DataRow row in table.Rows)
            {
                SqlServerVersion version = (row[3] is DBNull) ? SqlServerVersion.Unknown : SqlServerVersion.FromVersion(new Version((string)row[3]));
                bool isClustered = row[2].ToString().Equals("Yes", StringComparison.CurrentCultureIgnoreCase);
                instances.Add(new SqlServerInstanceInfo(row[0].ToString(), row[1].ToString(), isClustered, version));
            }

            return instances.ToArray();
        }

        /// <summary>
        /// Gets a list of SQL Server instances/databases that are on the specified host.<br />
        /// NOTE: There does not appear to be an instance level version number, so 
        /// <see cref="SqlServerInstanceInfo"/> will have null version.
        /// </summary>
        /// <paramref name="hostname">The hostname of the machine on the network to perform the database lookup on.</paramref>
        /// <returns>An array of <see cref="SqlServerInstanceInfo"/> structures where each element represents a SQL Server instance that is installed on the network.</returns>
        /// <see cref="SqlServerInstanceInfo"/>
        public static SqlServerInstanceInfo[] GetServerInstances(string hostname)
        {
            ArgumentHelper.AssertNotNull(hostname, "hostname");

            List<SqlServerInstanceInfo> instances = new List<SqlServerInstanceInfo>();

            DataTable table = SqlDataSourceEnumerator.Instance.GetDataSources();
            // Only rows whose ServerName equals hostname are kept, so pass a bare host, not
            // host\instance.
            DataRow[] rows = table.Select(string.Format("ServerName = '{0}'", hostname.ToUpper()));
            foreach (DataRow row in rows)
            {
                SqlServerVersion version = (row[3] is DBNull) ? SqlServerVersion.Unknown : SqlServerVersion.FromVersion(new Version((string)row[3]));
                bool isClustered = row[2].ToString().Equals("Yes", StringComparison.CurrentCultureIgnoreCase);
                instances.Add(new SqlServerInstanceInfo(row[0].ToString(), row[1].ToString(), isClustered, version));
            }

            return instances.ToArray();
        }

        /// <summary>
        /// Gets a list of SQL Server instances/databases that are on the specified host.<br />
        /// NOTE: There does not appear to be an instance level version number, so 
        /// <see cref="SqlServerInstanceInfo"/> will have null version.
        /// </summary>
        /// <paramref name="hostname">The hostname of the machine on the network to perform the database lookup on.</paramref>
        /// <returns>An array of <see cref="SqlServerInstanceInfo"/> structures where each element represents a SQL Server instance that is installed on the network.</returns>
        /// <see cref="SqlServerInstanceInfo"/>
        public static SqlServerInstanceInfo[] GetServerInstancesWmi(string hostname)
        {
            // Reads the remote registry through WmiHelper. Unlike GetLocalServerInstances,
            // duplicates are compared case-sensitively and the order follows the registry instead
            // of being sorted.
            WmiHelper wmi = new WmiHelper();
            wmi.Use64BitRegistry = true;

            List<string> instances = new List<string>();
            try
            {
                string[] newList = wmi.GetRegistryMultiStringValue(hostname, RegistryHive.LocalMachine, @"SOFTWARE\Microsoft\Microsoft SQL Server", "InstalledInstances");
                if (newList != null)
                {
                    foreach (string inst in newList)
                    {
                        if (!instances.Contains(inst))
                        {
                            instances.Add(inst);
                        }
                    }
                }

            }
            catch (Exception e)
            {
                Console.WriteLine(e);
            }

            try
            {
                string[] newList = wmi.GetRegistryMultiStringValue(hostname, RegistryHive.LocalMachine, @"SOFTWARE\Wow6432Node\Microsoft\Microsoft SQL Server", "InstalledInstances");
                if (newList != null)
                {
                    foreach (string inst in newList)
                    {
                        if (!instances.Contains(inst))
                        {
                            instances.Add(inst);
                        }
                    }
                }
            }
            catch (Exception)
            {
            }

            try
            {
                // Falls back to Setup\SQLPath only when neither InstalledInstances list produced a
                // name.
                if (instances.Count == 0)
                {
                    String s = wmi.GetRegistryStringValue(hostname, RegistryHive.LocalMachine, @"SOFTWARE\Microsoft\MSSQLServer\Setup", "SQLPath");
                    if (s != null && s.Length > 0)
                    {
                        if (!instances.Contains("MSSQLSERVER"))
                        {
                            instances.Add("MSSQLSERVER");
                        }
                    }
                }
            }
            catch (Exception)
            {
            }

            try
            {
                if (instances.Count == 0)
                {
                    String s = wmi.GetRegistryStringValue(hostname, RegistryHive.LocalMachine, @"SOFTWARE\Wow6432Node\Microsoft\MSSQLServer\Setup", "SQLPath");
                    if (s != null && s.Length > 0)
                    {
                        if (!instances.Contains("MSSQLSERVER"))
                        {
                            instances.Add("MSSQLSERVER");
                        }
                    }
                }
            }
            catch (Exception)
            {
            }

            List<SqlServerInstanceInfo> list = new List<SqlServerInstanceInfo>();
            // "MSSQLSERVER" in any letter case becomes the empty instance name, meaning the
            // default instance on hostname.
            list.AddRange(ListHelper.Map<string, SqlServerInstanceInfo>(instances, delegate(string instance) { return string.Compare(instance, "MSSQLSERVER", true) != 0 ? new SqlServerInstanceInfo(hostname, instance, false, SqlServerVersion.Unknown) : new SqlServerInstanceInfo(hostname, string.Empty, false, SqlServerVersion.Unknown); }));
            return list.ToArray();
        }
        #endregion

        /// <summary>
        /// Gets the host name portion of a SQL Server instance name (server\instance)
        /// </summary>
        /// <param name="sqlServerName">ServerName[\instance]</param>
        /// <returns>Returns host name portion</returns>
        public static string GetHostName(string sqlServerName)
        {
            ArgumentHelper.AssertNotNullOrEmpty(sqlServerName, "sqlServerName");

            // Example: "SRV\INST" gives "SRV". A name without a backslash is returned as is,
            // untrimmed.
            int slash = sqlServerName.IndexOf('\\');
            string result = slash > -1 ? sqlServerName.Substring(0, slash).Trim() : sqlServerName;
            return result;
        }

        /// <summary>
        /// Gets the instance name portion of a SQL Server instance name (server[\instance])
        /// </summary>
        /// <param name="sqlServerName">ServerName[\instance]</param>
        /// <returns>Returns instance name (string.Empty if instance not found)</returns>
        public static string GetInstanceName(string sqlServerName)
        {
            ArgumentHelper.AssertNotNullOrEmpty(sqlServerName, "sqlServerName");

            // Example: "SRV\ INST " gives "INST", while "SRV" and "SRV\" give string.Empty.
            string result = sqlServerName.IndexOf('\\') > -1 ? sqlServerName.Substring(sqlServerName.IndexOf('\\') + 1).Trim() : string.Empty;
            return result.Length > 0 ? result : string.Empty;
        }

        /// <summary>
        /// Returns the value of the 'ServerName' property by querying the database with an open connection.
        /// </summary>
        /// <param name="connection">The open connection to use to determine the server name.</param>
        /// <returns>The servername as returned by SERVERPROPERTY('servername')</returns>
        public static string GetSqlServerName(ISqlConnection connection)
        {
            // A version string like "10.50.1600.1" parses with Major 10. Servers below SQL2000's
            // major use the connection's DataSource instead of SERVERPROPERTY. An empty version
            // string skips that test.
            if (!string.IsNullOrEmpty(connection.GetServerVersion()))
            {
                Version srvVersion = new Version(connection.GetServerVersion());
                if (srvVersion.Major < SqlServerVersion.SQL2000.Version.Major)
                {
                    return connection.GetDataSource();
                }
                return ExecuteScalar(connection, "SELECT SERVERPROPERTY('servername')") as string;
            }
            else
            {
                return ExecuteScalar(connection, "SELECT SERVERPROPERTY('servername')") as string;
            }
        }

        public static string GetSqlServerName(string hostName, string instanceName)
        {
            ArgumentHelper.AssertNotNullOrEmpty(hostName, "hostName");

            // Example: (" SRV ", " ") gives "SRV", and ("SRV", "A") gives "SRV\A".
            return (instanceName == null || instanceName.Trim().Length == 0) ?
                hostName.Trim() : string.Format("{0}\\{1}", hostName.Trim(), instanceName.Trim());
        }

        /// <summary>
        /// Reads the processor count and hyperthread ratio of the server.
        /// </summary>
        /// <returns>success or failuree</returns>
        public static bool GetProcessorInfo(ISqlConnection conn,
            out int cpu_count, out int hyperthread_ratio)
        {
            using (TracerX.CallEnder ender = logX.InfoCall("SQLHelper.GetProcessorInfo"))
            {
                string tsql = string.Format(
                    @"select cpu_count, hyperthread_ratio from master.sys.dm_os_sys_info");

                try
                {
                    using (SqlCommand cmd = conn.CreateCommand(tsql))
                    {
                        cmd.CommandType = CommandType.Text;
                        cmd.CommandTimeout = DefaultCommandTimeout;

                        using (SqlDataReader dr = cmd.ExecuteReader())
                        {
                            if (dr.Read())
                            {
                                cpu_count = SqlServerHelper.GetColumnValue<int>(0, dr);
                                hyperthread_ratio = SqlServerHelper.GetColumnValue<int>(1, dr);
                                return true;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    ExceptionLogger.Log(logX, string.Format("{0} Exception: ", tsql), ex);
                }
                // Reached when the query fails or returns no row: both counts fall back to 1 and
                // the method returns false. NULL columns in a returned row read as 0.
                cpu_count = 1;
                hyperthread_ratio = 1;
                return false;
            }
        }

        #region Create Safe String

        /// <summary>
        /// Returns a string that is wrapped in single quotes with any single quotes escaped
        /// with single quotes.
        /// </summary>
        /// <param name="propName">String to be converted</param>
        /// <returns>Quoted string or the string null if propName==null</returns>
        public static string CreateSafeString(string propName)
        {
            // With int.MaxValue as the limit, the trimming branch is never taken.
            return CreateSafeString(propName, int.MaxValue);
        }

        /// <summary>
        /// returns a string that is wrapped in single quotes with any single quotes escaped
        /// with single quotes.
        /// </summary>
        /// <param name="propName">to convert</param>
        /// <param name="limit">max length of string, 0 if no limit</param>
        /// <returns></returns>
        public static string CreateSafeString(string propName, int limit)
        {
            StringBuilder builder;

            if (propName == null)
            {
                builder = new StringBuilder("null");
            }
            else
            {
                builder = new StringBuilder("'");

                string name = propName.Replace("'", "''");
                // The limit counts characters after quotes are doubled, and it excludes the two
                // wrapping quotes. Trimming never ends halfway through a doubled quote. Example:
                // "ab'c" escapes to "ab''c" (5 chars). With limit 3, name[2] is a quote, so limit
                // drops to 2; name[1] is 'b', so it stays at 2, and the result is 'ab'.
                if (name.Length > limit)
                {
                    if (name[limit - 1] == '\'')
                    {
                        limit--;
                        if (name[limit - 1] == '\'')
                        {
                            limit--;
                        }
                    }
                    name = name.Remove(limit, name.Length - limit);
                }
                builder.Append(name);

                builder.Append("'");
            }
            return builder.ToString();
        }

        #endregion
        #region Escape Quotes

        /// <summary>
        /// Returns the value with the quotes escaped
        /// Null character handlers
        /// </summary>
        public static string EscapeQuotes(string value)
        {
            if (value == null)
                return string.Empty;

            StringBuilder builder = new StringBuilder(value);
            // Quotes are doubled first, then any four in a row collapse back to two. So text that
            // already holds a doubled quote comes out unchanged: "O'Brien" and "O''Brien" both
            // give "O''Brien". Three quotes in a row become six, and the single collapse pass
            // turns that into four.
            builder.Replace(@"'", @"''");
            // Clean up possible over escaped quotes from client
            builder.Replace(@"''''", @"''");
            return builder.ToString();
        }
        #endregion
        #region Reverse Escape Quotes

        /// <summary>
        /// Returns the value with the quotes escaped
        /// </summary>
        public static string ReverseEscapeQuotes(this string value)
        {
            // Each pair of quotes becomes one, e.g. "O''Brien" gives "O'Brien" and four quotes
            // give two. Null gives string.Empty, not null. This is an extension method on string.
            if (value == null)
                return string.Empty;

            StringBuilder builder = new StringBuilder(value);
            builder.Replace(@"''", @"'");

            return builder.ToString();
        }
        #endregion

        /// <summary>
        /// s1 must not be null. Example: "a]b" is appended as "[a]]b]".
        /// </summary>
        public static void AppendBracketed(StringBuilder builder, string s1)
        {
            builder.Append(@"[");
            builder.Append(s1.Replace("]", "]]"));
            builder.Append(@"]");
        }

        /// <summary>
        /// Empty parts are left out, but the dot is always written, so ("", "t") appends ".[t]".
        /// </summary>
        public static void AppendBracketed(StringBuilder builder, string s1, string s2)
        {
            if (!string.IsNullOrEmpty(s1))
            {
                builder.Append(@"[");
                builder.Append(s1.Replace("]", "]]"));
                builder.Append(@"]");
            }

            builder.Append(@".");

            if (!string.IsNullOrEmpty(s2))
            {
                builder.Append(@"[");
                builder.Append(s2.Replace("]", "]]"));
                builder.Append(@"]");
            }
        }

        /// <summary>
        /// Null or empty gives string.Empty instead of "[]".
        /// </summary>
        public static string Bracket(string s)
        {
            return string.IsNullOrEmpty(s) ? string.Empty : CreateBracketedString(s);
        }

        /// <summary>
        /// An empty part leaves its slot blank, so ("db", "", "t") gives "[db]..[t]".
        /// </summary>
        public static string Bracket(string database, string schema, string table)
        {
            return string.Format("{0}.{1}.{2}", Bracket(database), Bracket(schema), Bracket(table));
        }

        /// <summary>
        /// Same output as the two-part AppendBracketed: ("dbo", "") gives "[dbo].".
        /// </summary>
        public static string Bracket(string schema, string table)
        {
            StringBuilder builder = new StringBuilder();

            if (!string.IsNullOrEmpty(schema))
            {
                builder.Append(@"[");
                builder.Append(schema.Replace("]", "]]"));
                builder.Append(@"]");
            }

            builder.Append(@".");

            if (!string.IsNullOrEmpty(table))
            {
                builder.Append(@"[");
                builder.Append(table.Replace("]", "]]"));
                builder.Append(@"]");
            }

            return builder.ToString();
        }

        /// <summary>
        /// dbName must not be null. Example: "a]b" gives "[a]]b]".
        /// </summary>
        public static string CreateBracketedString(string dbName)
        {
            StringBuilder builder = new StringBuilder(@"[");
            builder.Append(dbName.Replace("]", "]]"));
            builder.Append(@"]");
            return builder.ToString();
        }

        /// <summary>
        /// Empty databaseName returns sql unchanged. Otherwise, for example, ("a]b", "SELECT 1")
        /// gives "USE [a]]b]; SELECT 1". The USE stays in effect on the connection after the batch.
        /// </summary>
        public static string PrependUse(string databaseName, string sql)
        {
            if (string.IsNullOrEmpty(databaseName))
                return sql;

            StringBuilder builder = new StringBuilder();
            builder.AppendFormat(@"USE [{0}]; ", databaseName.Replace("]", "]]"));
            builder.Append(sql);
            return builder.ToString();
        }

        /// <summary>
        /// Names are uppercased and duplicates dropped, keeping first-seen order. An entry must not
        /// be null: the single-name overload returns it unchanged and ToUpper would then throw.
        /// </summary>
        public static IEnumerable<string> NormalizeSqlServerInstanceNames(IEnumerable<string> names, bool resolveIPAddress)
        {
            List<string> results = new List<string>();
            string normalized = string.Empty;

            foreach (string name in names)
            {
                normalized = NormalizeSqlServerInstanceName(name, resolveIPAddress).ToUpper();

                if (!results.Contains(normalized))
                    results.Add(normalized);
            }

            return results;
        }

        public static string NormalizeSqlServerInstanceName(string name)
        {
            return NormalizeSqlServerInstanceName(name, false);
        }

        public static string NormalizeSqlServerInstanceName(string name, bool resolveIPAddress)
        {
            if (string.IsNullOrEmpty(name))
                return name;

            string hostName = GetHostName(name);
            string instanceName = GetInstanceName(name);

            IPAddress address;
            // An IP host is replaced by the first label of its reverse DNS name, so a reverse name
            // of a.b.c becomes a. If the lookup fails, the address is kept.
            if (resolveIPAddress && IPAddress.TryParse(hostName, out address))
            {
                try
                {
                    IPHostEntry entry = Dns.GetHostEntry(address);
                    hostName = entry.HostName;
                    int dotIndex = hostName.IndexOf('.');
                    if (dotIndex > -1)
                    {
                        hostName = hostName.Remove(dotIndex);
                    }
                }
                catch (Exception)
                {
                }
            }

            // ".", "(local)" and "localhost" (any case, surrounding spaces allowed) all map to
            // this machine's name.
            if (hostName.Trim().Equals(@".")) hostName = Environment.MachineName;
            if (hostName.Trim().ToLower().Equals(@"(local)")) hostName = Environment.MachineName;
            if (hostName.Trim().ToLower().Equals(@"localhost")) hostName = Environment.MachineName;

            // The instance part comes back trimmed. With no instance, only the host is returned.
            name = (instanceName.Length > 0) ? string.Format(@"{0}\{1}", hostName, instanceName) : hostName;

            return name;
        }

        public static bool IsLocalInstance(string name)
        {
            // A name such as "\INST" has an empty host and gives false. The final compare ignores
            // case.
            string hostName = GetHostName(name);
            if (string.IsNullOrEmpty(hostName))
                return false;

            if (hostName.Trim().Equals(@".")) hostName = Environment.MachineName;
            if (hostName.Trim().ToLower().Equals(@"(local)")) hostName = Environment.MachineName;
            if (hostName.Trim().ToLower().Equals(@"localhost")) hostName = Environment.MachineName;

            return 0 == string.Compare(hostName, Environment.MachineName, true);
        }

        public static string NormalizeSqlServerInstanceName(string name, string machineName)
        {
            // Always tries IP resolution, and maps the local aliases to machineName instead of
            // this process's machine. A null name is returned as is.
            ArgumentHelper.AssertNotNullOrEmpty(machineName, "machineName");
            if (name == null)
            {
                return name;
            }
            string hostName = GetHostName(name);
            string instanceName = GetInstanceName(name);

            IPAddress address;
            if (IPAddress.TryParse(hostName, out address))
            {
                try
                {
                    IPHostEntry entry = Dns.GetHostEntry(address);
                    hostName = entry.HostName;
                    int dotIndex = hostName.IndexOf('.');
                    if (dotIndex > -1)
                    {
                        hostName = hostName.Remove(dotIndex);
                    }
                }
                catch (Exception)
                {
                }
            }

            if (hostName.Trim().Equals(@".")) hostName = machineName;
            if (hostName.Trim().ToLower().Equals(@"(local)")) hostName = machineName;
            if (hostName.Trim().ToLower().Equals(@"localhost")) hostName = machineName;

            return (instanceName.Length > 0) ?
                string.Format(@"{0}\{1}", hostName, instanceName) : hostName;
        }

        public static bool IsAuthError(int number)
        {
            // Membership test against a fixed list; the array is built on every call.
            int[] authErrors = {
                229,
                233,
                3265,
                4019,
                4060,
                4064,
                7413,
                7416,
                14076,
                15067,
                15198,
                15201,
                15202,
                15203,
                15204,
                17832,
                18450,
                18451,
                18452,
                18456,
                18457,
                18458,
                18459,
                18460,
                18461,
                18470,
                21142
            };

            return Array.IndexOf(authErrors, number) > -1;
        }

        public static bool IsAuthException(this SqlException sql)
        {
            ArgumentHelper.AssertNotNull(sql, "sql");
            return IsAuthError(sql.Number);
        }

        public static bool IsTimeoutError(int errorNumber)
        {
            int[] errors = {
                -1,
                2,
                -2,
                53,
                10061
            };

            // 53 is also in the server-not-available list, so such an error answers true to both
            // checks.
            return Array.IndexOf(errors, errorNumber) > -1;
        }
        public static bool IsServerNotAvailableException(SqlException sqlException)
        {
            ArgumentHelper.AssertNotNull(sqlException, "sqlException");
            return IsServerNotAvailableException(sqlException.Number);
        }

        private static bool IsServerNotAvailableException(int errorNumber)
        {
            int[] errors = {
                53
            };

            return Array.IndexOf(errors, errorNumber) > -1;
        }

        public static bool IsTimeoutException(SqlException sqlException)
        {
            ArgumentHelper.AssertNotNull(sqlException, "sqlException");
            return IsTimeoutError(sqlException.Number);
        }

        public static bool IsSuspectDatabaseException(SqlException sqlException)
        {
            ArgumentHelper.AssertNotNull(sqlException, "sqlException");
            // Returns true only for these two error numbers.
            return sqlException.Number == 926 || sqlException.Number == 963;
        }

        public static string BuildConnectionString(SqlServerConnectionInfo connectionInfo)
        {
            ArgumentHelper.AssertNotNull(connectionInfo, "connectionInfo");

            StringBuilder builder = new StringBuilder();

            string instanceName = connectionInfo.InstanceName;
            // Strips everything up to the first hyphen from names with this prefix. For example,
            // "BULKTESTING-SRV1\INST" connects to "SRV1\INST". The prefix test ignores case.
            if (instanceName.StartsWith("BULKTESTING", StringComparison.InvariantCultureIgnoreCase) && instanceName.Contains("-"))
            {
                instanceName = instanceName.Substring(instanceName.IndexOf('-') + 1);
            }

            // DisableNetworkResolution lets one connection bypass the process-wide resolver. The
            // resolver is given the name after the prefix strip above.
            if (networkNameResolver != null && !connectionInfo.DisableNetworkResolution)
            {
                // Every value is wrapped in single quotes and passed through EscapeQuotes, so a
                // quote inside a value is written doubled. InstanceName must not be null, or
                // StartsWith above throws.
                builder.AppendFormat("Data Source = '{0}';", EscapeQuotes(networkNameResolver.Invoke(instanceName)));
            }
            else
            {
                builder.AppendFormat("Data Source = '{0}';", EscapeQuotes(instanceName));
            }

            // DatabaseName must not be null. When it is blank, no Database keyword is written and
            // the login's default database applies.
            if (connectionInfo.DatabaseName.Trim().Length > 0)
            {
                builder.AppendFormat("Database = '{0}';", EscapeQuotes(connectionInfo.DatabaseName));
            }

            // Both integrated models use SSPI. Only User adds credentials; any other model adds
            // none.
            if (connectionInfo.SecurityModel == SqlServerSecurityModel.Integrated || connectionInfo.SecurityModel == SqlServerSecurityModel.IntegratedWindowsImpersonation)
            {
                builder.Append("Integrated Security = 'SSPI';");
            }
            else if (connectionInfo.SecurityModel == SqlServerSecurityModel.User)
            {
                builder.AppendFormat("User ID = '{0}';", EscapeQuotes(connectionInfo.SqlUsername));
                builder.AppendFormat("Password = '{0}';", EscapeQuotes(connectionInfo.SqlPassword));
            }

            builder.AppendFormat("Application Name = '{0}';", EscapeQuotes(connectionInfo.ApplicationName));
            // The bool is written as "True" or "False". Max Pool Size appears only when pooling is
            // on.
            builder.AppendFormat("Pooling = '{0}';", connectionInfo.Pooled);
            if (connectionInfo.Pooled)
            {
                builder.AppendFormat("Max Pool Size = {0};", connectionInfo.MaxPoolSize);
            }
            builder.AppendFormat("Connection Timeout = '{0}';", connectionInfo.ConnectionTimeout);

            return builder.ToString();
        }

        public static int CountUserObjects(SqlServerConnectionInfo connectionInfo)
        {
            using (ISqlConnection conn = OpenConnection(connectionInfo))
                return CountUserObjects(conn);
        }

        public static int CountUserObjects(ISqlConnection connection)
        {
            // COUNT never returns NULL, so the default(T) fallback of ExecuteScalar<int> does not
            // apply here.
            return ExecuteScalar<int>(
                connection,
                "select count(so.object_id) from sys.objects so where so.type = 'U'");
        }

        public static bool ExtendedStoredProcedureExists(ISqlConnection connection, string procName)
        {
            // Any returned row means the object exists; this relies on ExecuteQuery returning null
            // when there are no rows. The lookup runs against sysobjects of the connection's
            // current database.
            DataTable t = ExecuteQuery(connection, string.Format("select name from dbo.sysobjects with (nolock) where type ='X' and name = N'{0}'", EscapeQuotes(procName)));

            return t == null ? false : true;
        }

        public static bool ExtendedStoredProcedureExists(SqlServerConnectionInfo connectionInfo, string procName)
        {
            // A new connection is opened, so the lookup uses the login's default database or the
            // one named in connectionInfo.
            DataTable t = ExecuteQuery(connectionInfo, string.Format("select name from dbo.sysobjects with (nolock) where type ='X' and name = N'{0}'", EscapeQuotes(procName)));

            return t == null ? false : true;
        }

        public static bool StoredProcedureExists(ISqlConnection connection, string procName)
        {
            DataTable t = ExecuteQuery(connection, string.Format("select name from dbo.sysobjects with (nolock) where type ='P' and name = N'{0}'", EscapeQuotes(procName)));

            return t == null ? false : true;
        }

        public static bool StoredProcedureExists(SqlServerConnectionInfo connectionInfo, string procName)
        {
            DataTable t = ExecuteQuery(connectionInfo, string.Format("select name from dbo.sysobjects with (nolock) where type ='P' and name = N'{0}'", EscapeQuotes(procName)));

            return t == null ? false : true;
        }

        public static bool TableExists(ISqlConnection connection, string tableName)
        {
            DataTable t = ExecuteQuery(
                connection,
                "select 1 from dbo.sysobjects with (nolock) where xtype = 'U' AND name = N'" +
                EscapeQuotes(tableName) + "'");
            return t == null ? false : true;
        }

        public static bool TableExists(SqlServerConnectionInfo connectionInfo, string tableName)
        {
            DataTable t = ExecuteQuery(connectionInfo, "select 1 from dbo.sysobjects with (nolock) where xtype = 'U' AND name = N'" +
                EscapeQuotes(tableName) + "'");
            return t == null ? false : true;
        }
        public static bool TableExists(ISqlConnection connection, string tableName, string schemaName)
        {
            // From SQL2005's major version on, sysobjects.uid is matched against
            // sys.schemas.schema_id; on older servers it is matched against sysusers.uid. {0} is
            // the schema and {1} the table.
            Version version = new Version(connection.GetServerVersion());
            if (version.Major >= SqlServerVersion.SQL2005.Version.Major)
            {
                DataTable t = ExecuteQuery(connection, string.Format(@"SELECT * FROM [dbo].[sysobjects] WITH (NOLOCK) WHERE [dbo].[sysobjects].[xtype] = 'U' AND [dbo].[sysobjects].[name] = N'{1}' AND [dbo].[sysobjects].[uid] IN (SELECT [schema_id] FROM [sys].[schemas] WITH (NOLOCK) WHERE [name] = N'{0}')", EscapeQuotes(schemaName), EscapeQuotes(tableName)));
                return t == null ? false : true;
            }
            else
            {
                DataTable t = ExecuteQuery(connection, string.Format(@"SELECT * FROM [dbo].[sysobjects] WITH (NOLOCK) WHERE [dbo].[sysobjects].[xtype] = 'U' AND [dbo].[sysobjects].[name] = N'{1}' AND [dbo].[sysobjects].[uid] IN (SELECT [uid] FROM [dbo].[sysusers] WITH (NOLOCK) WHERE [name] = N'{0}')", EscapeQuotes(schemaName), EscapeQuotes(tableName)));
                return t == null ? false : true;
            }
        }

        public static bool TableExists(SqlServerConnectionInfo connectionInfo, string tableName, string schemaName)
        {
            using (ISqlConnection conn = OpenConnection(connectionInfo))
                return TableExists(conn, tableName, schemaName);
        }

        public static bool DatabaseExists(ISqlConnection connection, string databaseName)
        {
            string tsql = string.Format("SELECT db.name FROM [master].[dbo].[sysdatabases] db WITH (NOLOCK) WHERE db.name = '{0}' ORDER BY db.name",
                EscapeQuotes(databaseName));

            using (SqlCommand cmd = connection.CreateCommand(tsql))
            {
                cmd.CommandTimeout = DefaultCommandTimeout;

                // When no row matches, ExecuteScalar returns null, which gives false.
                return cmd.ExecuteScalar() != null;
            }
        }

        /// <summary>
        /// Gets the database state.
        /// </summary>
        /// <param name="connectionInfo">The connection info.</param>
        /// <param name="databaseName">Name of the database.</param>
        /// <returns></returns>
        public static DatabaseState GetDatabaseState(SqlServerConnectionInfo connectionInfo, string databaseName)
        {
            using (ISqlConnection conn = OpenConnection(connectionInfo))
                return GetDatabaseState(conn, databaseName);
        }

        /// <summary>
        /// Gets the database state.
        /// </summary>
        /// <param name="connection">The connection.</param>
        /// <param name="databaseName">Name of the database.</param>
        /// <returns></returns>
        public static DatabaseState GetDatabaseState(ISqlConnection connection, string databaseName)
        {
            string tsql = string.Format("SELECT db.name, db.state, db.state_desc FROM [master].[sys].[databases] db WITH (NOLOCK) WHERE db.name = '{0}' ORDER BY db.name",
                EscapeQuotes(databaseName));

            using (SqlCommand cmd = connection.CreateCommand(tsql))
            {
                cmd.CommandTimeout = DefaultCommandTimeout;

                using (SqlDataReader dr = cmd.ExecuteReader())
                {
                    // Only the first row is used. null means no database had that name.
                    while (dr.Read())
                    {
                        return new DatabaseState(dr);
                    }
                }
            }

            return null;
        }

        public static bool DatabaseExists(SqlServerConnectionInfo connectionInfo, string databaseName)
        {
            using (ISqlConnection conn = OpenConnection(connectionInfo))
                return DatabaseExists(conn, databaseName);
        }

        /// <summary>
        /// Determines if Ole Automation is enabled on an AutomatedAdministration host.  Uses the value of the Ole_Automation_Procedures 
        /// config option. If the
        /// value is 1, OLE Automation is enabled on the instance. If the value is 0, OLE Automation is disabled on the
        /// instance. 
        /// </summary>
        /// <param name="conn">The AutomatedAdministration Host Connection</param>
        /// <returns>True if Ole_Automation_Procedures = 1, false if Ole_Automation_Procedures = 0</returns>
        public static bool IsOleEnabled(ISqlConnection conn)
        {
            try
            {
                // The script is used as a format string with no arguments. A lone { or } in it
                // makes String.Format throw FormatException, so scripts must double any literal
                // braces.
                string tsql = String.Format(ScriptsReader.GetScript("IsOleEnabled"));
                using (SqlCommand cmd = conn.CreateCommand(tsql))
                {
                    cmd.CommandType = CommandType.Text;
                    cmd.CommandTimeout = DefaultCommandTimeout;

                    // Convert.ToBoolean turns null into false and throws InvalidCastException for
                    // DBNull. Any failure is logged and rethrown.
                    return Convert.ToBoolean(cmd.ExecuteScalar());
                }
            }
            catch (Exception ex)
            {
                ExceptionLogger.Log("IsOleEnabled() Exception:", ex);
                throw;
            }
        }

        /// <summary>
        /// Determines if the login account used by the connection has the
        /// sysadmin role
        /// </summary>
        /// <param name="conn">A Connection to the Server</param>
        /// <returns>true if the Server Login is a Sysadmin, false if not</returns>
        public static bool IsSysAdmin(ISqlConnection conn)
        {
            try
            {
                string tsql = String.Format(ScriptsReader.GetScript("IsSysAdmin"));
                using (SqlCommand cmd = conn.CreateCommand(tsql))
                {
                    cmd.CommandType = CommandType.Text;
                    cmd.CommandTimeout = DefaultCommandTimeout;

                    // null reads as false and DBNull throws. The exception is logged and rethrown.
                    return Convert.ToBoolean(cmd.ExecuteScalar());
                }
            }
            catch (Exception ex)
            {
                ExceptionLogger.Log("IsSysAdmin() Exception:", ex);
                throw;
            }
        }

        public static bool IsSnapshotDatabase(ISqlConnection connection, string databaseName)
        {
            // Servers older than SQL2005 always give false. A non-null source_database_id means
            // the database is a snapshot. An unknown name returns no row, which gives false.
            Version version = new Version(connection.GetServerVersion());
            object result;
            if (version.Major >= SqlServerVersion.SQL2005.Version.Major)
            {
                result = SqlServerHelper.ExecuteScalar(
                    connection,
                    @"SELECT [source_database_id] FROM sys.databases db WHERE db.name = @DATABASE_NAME",
                    NewParameter("@DATABASE_NAME", SqlDbType.NVarChar, databaseName));

                if (result != null && result != DBNull.Value)
                    return true;
            }
            return false;
        }

        public static bool IsDatabaseInSimpleRecoveryMode(ISqlConnection connection, string databaseName)
        {
            Version version = new Version(connection.GetServerVersion());
            string recoveryMode;
            // From SQL2000's major version on, the check compares the Recovery property text to
            // "simple" ignoring case. Older servers read IsTruncLog instead.
            if (version.Major >= SqlServerVersion.SQL2000.Version.Major)
            {
                recoveryMode = ExecuteScalar(
                    connection,
                    string.Format("SELECT DATABASEPROPERTYEX('{0}', 'Recovery')", EscapeQuotes(databaseName))) as string;
                return !string.IsNullOrEmpty(recoveryMode) && recoveryMode.Trim().ToLower().Equals("simple");
            }
            else
            {
                // The scalar is unboxed straight to int, so it must be a non-null int.
                int value = (int)ExecuteScalar(
                    connection,
                    string.Format("SELECT DATABASEPROPERTY('{0}', 'IsTruncLog')", EscapeQuotes(databaseName)));
                return value == 1;
            }
        }

        public static bool IsDatabaseInSimpleRecoveryMode(SqlServerConnectionInfo connectionInfo, string databaseName)
        {
            using (ISqlConnection conn = OpenConnection(connectionInfo))
                return IsDatabaseInSimpleRecoveryMode(conn, databaseName);
        }

        public static bool IsDatabaseAccessible(ISqlConnection connection, string databaseName)
        {
            ArgumentHelper.AssertNotNullOrEmpty(databaseName, "databaseName");

            // HAS_DBACCESS gives NULL for an unknown database. Equals(object, object) handles
            // null, so that case returns false.
            string tsql = string.Format("SELECT CAST(HAS_DBACCESS('{0}') AS BIT)",
                EscapeQuotes(databaseName));

            using (SqlCommand cmd = connection.CreateCommand(tsql))
            {
                cmd.CommandTimeout = DefaultCommandTimeout;

                //return mnemonic
                return Equals(cmd.ExecuteScalar(), true);
            }
        }

        public static bool IsDatabaseOnline(ISqlConnection connection, string databaseName)
        {
            ArgumentHelper.AssertNotNullOrEmpty(databaseName, "databaseName");

            // A server version string starting with "07.00" is refused before DATABASEPROPERTYEX
            // is sent.
            if (!string.IsNullOrEmpty(connection.GetServerVersion()) && connection.GetServerVersion().StartsWith("07.00"))
                throw new InvalidOperationException("This function does not support SQL Server 7.0");

            string tsql = string.Format("SELECT DATABASEPROPERTYEX(N'{0}', 'Status')",
                EscapeQuotes(databaseName));

            using (SqlCommand cmd = connection.CreateCommand(tsql))
            {
                cmd.CommandTimeout = DefaultCommandTimeout;

                //returns mnemonic
                string d = cmd.ExecuteScalar() as string;
                // Only the exact, case-sensitive text "ONLINE" counts as online.
                return d != null && d.Equals("ONLINE");
            }
        }

        public static bool IsDatabaseAccessible(SqlServerConnectionInfo connectionInfo, string databaseName)
        {
            ArgumentHelper.AssertNotNullOrEmpty(databaseName, "databaseName");
            
            using (ISqlConnection conn = OpenConnection(connectionInfo))
            {
                return IsDatabaseAccessible(conn, databaseName);
            }
        }


        public static bool IsSqlServerCaseSensitive(ISqlConnection connection)
        {
            ArgumentHelper.AssertNotNull(connection, "connection");

            // USE [master] leaves this connection in master for every later command on it. The
            // literal comparison then uses master's collation, so the result is 1 only when 'x'
            // and 'X' compare unequal.
            const string tsql = @"USE [master]; SELECT CAST(CASE WHEN 'x' <> 'X' THEN 1 ELSE 0 END AS BIT)";

            using (SqlCommand cmd = connection.CreateCommand(tsql))
            {
                cmd.CommandTimeout = DefaultCommandTimeout;

                return (bool)cmd.ExecuteScalar();
            }
        }

        public static bool IsSqlServerCaseSensitive(SqlServerConnectionInfo connectionInfo)
        {
            using (ISqlConnection conn = OpenConnection(connectionInfo))
            {
                return IsSqlServerCaseSensitive(conn);
            }
        }

        public static DatabaseStatus GetDatabaseStatus(ISqlConnection connection, string databaseName)
        {
            ArgumentHelper.AssertNotNull(connection, "connection");
            ArgumentHelper.AssertNotNullOrEmpty(databaseName, "databaseName");

            const string tsql = @"SELECT db.status FROM [master].[dbo].[sysdatabases] db WHERE db.name = @DATABASE_NAME";

            using (SqlCommand cmd = connection.CreateCommand(tsql))
            {
                cmd.CommandTimeout = DefaultCommandTimeout;
                cmd.Parameters.AddWithValue("@DATABASE_NAME", databaseName);

                // The int status is unboxed straight into DatabaseStatus. The database must exist:
                // no row means a null scalar, and unboxing null throws.
                return (DatabaseStatus)cmd.ExecuteScalar();
            }
        }

        public static DatabaseStatus GetDatabaseStatus(SqlServerConnectionInfo connectionInfo, string databaseName)
        {
            using (ISqlConnection conn = OpenConnection(connectionInfo))
            {
                return GetDatabaseStatus(conn, databaseName);
            }
        }

        public static void SetDatabaseRecoveryModel(ISqlConnection connection, string databaseName, RecoveryModel recoveryModel)
        {
            ArgumentHelper.AssertNotNull(connection, "connection");
            ArgumentHelper.AssertNotNullOrEmpty(databaseName, "databaseName");

            // The name is bracket-escaped because ALTER DATABASE cannot take it as a parameter. An
            // undefined enum value throws before any SQL is sent.
            string tsql = string.Format("ALTER DATABASE [{0}] SET RECOVERY ", databaseName.Replace("]", "]]"));
            switch (recoveryModel)
            {
                case RecoveryModel.Simple:
                    tsql += "SIMPLE";
                    break;
                case RecoveryModel.Full:
                    tsql += "FULL";
                    break;
                case RecoveryModel.BulkLogged:
                    tsql += "BULK_LOGGED";
                    break;
                default:
                    throw new ArgumentOutOfRangeException("recoveryModel");
            }

            using (SqlCommand cmd = connection.CreateCommand(tsql))
            {
                cmd.CommandTimeout = DefaultCommandTimeout;

                cmd.ExecuteNonQuery();
            }
        }

        public static void DropDatabase(ISqlConnection connection, string databaseName)
        {
            ArgumentHelper.AssertNotNull(connection, "connection");
            ArgumentHelper.AssertNotNullOrEmpty(databaseName, "databaseName");

            // The session switches to master first because a session using the database cannot
            // drop it. The connection stays in master afterwards.
            string tsql = string.Format(@"USE [master]; DROP DATABASE [{0}]", databaseName.Replace(@"]", @"]]"));
            ExecuteNonQuery(connection, tsql);
        }

        public static bool IsSqlServerClustered(SqlServerConnectionInfo connectionInfo)
        {
            using (ISqlConnection conn = OpenConnection(connectionInfo))
            {
                return IsSqlServerClustered(conn);
            }
        }

        public static bool IsSqlServerClustered(ISqlConnection connection)
        {
            ArgumentHelper.AssertNotNull(connection, "connection");

            // A server version string starting with "07.00" is refused up front.
            if (!string.IsNullOrEmpty(connection.GetServerVersion()) && connection.GetServerVersion().StartsWith("07.00"))
                throw new InvalidOperationException("This function does not support SQL Server 7.0");

            const string tsql = @"SELECT SERVERPROPERTY('IsClustered')";

            using (SqlCommand cmd = connection.CreateCommand(tsql))
            {
                cmd.CommandTimeout = DefaultCommandTimeout;

                // The property's int value is unboxed directly, so a NULL result throws.
                int result = (int)cmd.ExecuteScalar();
                return result == 1;
            }
        }

        public static void KillDatabaseSpids(ISqlConnection connection, string databaseName)
        {
            // USE [master] leaves the connection in master. Each distinct spid found gets its own
            // KILL.
            const string tsql = @"USE [master]; SELECT DISTINCT req_spid FROM master.dbo.syslockinfo WITH (NOLOCK) WHERE rsc_type = 2 AND rsc_dbid = db_id(@database) AND req_spid > 50";
            using (DataTable table = ExecuteQuery(connection, tsql, NewParameter("@database", SqlDbType.NVarChar, 250, databaseName)))
            {
                if (table != null)
                {
                    foreach (DataRow row in table.Rows)
                    {
                        // KILL takes no parameter, so the spid value returned by the query is
                        // formatted into the statement.
                        ExecuteNonQuery(connection, string.Format("KILL {0}", row[0]));
                    }
                }
            }
        }

        /// <summary>
        /// Runs action on one connection, optionally after forcing the database to SINGLE_USER.
        /// WITH ROLLBACK IMMEDIATE rolls back and disconnects every other session in the database,
        /// so disconnectOthers must only be true when that is acceptable. When the action succeeds,
        /// the database is left in SINGLE_USER. Only the failure path below sets it back to
        /// MULTI_USER.
        /// </summary>
        public static void ExecuteAsSingleUser(SqlServerConnectionInfo connectionInfo, string databaseName, bool disconnectOthers, Action<ISqlConnection> action)
        {
            bool multiUserRequired = false;
            using (ISqlConnection conn = OpenConnection(connectionInfo))
            {
                if (disconnectOthers)
                {
                    Version version = new Version(conn.GetServerVersion());
                    // Servers whose major version is not above SQL7's get no ALTER DATABASE. Their
                    // sessions are killed one by one, and multiUserRequired stays false, so
                    // nothing is reset after a failure.
                    if (version.Major > SqlServerVersion.SQL7.Version.Major)
                    {
                        const string tsql =
                            @"USE [master]; IF (EXISTS (SELECT * FROM master.dbo.sysdatabases WHERE name = @dbname) AND HAS_DBACCESS(@dbname) = 1) " +
                            @"ALTER DATABASE [{0}] SET SINGLE_USER WITH ROLLBACK IMMEDIATE";
                        // ALTER DATABASE cannot take the name as a parameter, so the name is
                        // bracket-escaped into {0} ("a]b" becomes [a]]b]). The existence and
                        // access test uses @dbname instead. The IF skips the ALTER when the
                        // database is missing or inaccessible, but multiUserRequired is set to
                        // true either way.
                        ExecuteNonQuery(conn, string.Format(tsql, databaseName.Replace("]", "]]")),
                            NewParameter("@dbname", SqlDbType.NVarChar, 128, databaseName));
                        multiUserRequired = true;
                    }
                    else
                    {
                        KillDatabaseSpids(conn, databaseName);
                    }
                }

                try
                {
                    action(conn);
                }
                catch (Exception ex)
                {
                    ExceptionLogger.Log(logX, "SqlServerHelper.ExecuteAsSingleUser() Exception", ex);
                    if (multiUserRequired)
                    {
                        try
                        {
                            // The action may have closed or broken conn. In that case a new
                            // connection from connectionInfo issues the reset. A failed reset is
                            // only logged, so the action's own exception is still the one
                            // rethrown.
                            if (conn.GetState() == ConnectionState.Open)
                            {
                                const string tsql =
                                    @"USE [master]; IF (EXISTS (SELECT * FROM master.dbo.sysdatabases WHERE name = @dbname) AND HAS_DBACCESS(@dbname) = 1) " +
                                    @"ALTER DATABASE [{0}] SET MULTI_USER WITH ROLLBACK IMMEDIATE";
                                ExecuteNonQuery(conn, string.Format(tsql, databaseName.Replace("]", "]]")),
                                    NewParameter("@dbname", SqlDbType.NVarChar, 128, databaseName));
                            }
                            else
                            {
                                const string tsql =
                                    @"USE [master]; IF (EXISTS (SELECT * FROM master.dbo.sysdatabases WHERE name = @dbname) AND HAS_DBACCESS(@dbname) = 1) " +
                                    @"ALTER DATABASE [{0}] SET MULTI_USER WITH ROLLBACK IMMEDIATE";
                                ExecuteNonQuery(connectionInfo, string.Format(tsql, databaseName.Replace("]", "]]")),
                                    NewParameter("@dbname", SqlDbType.NVarChar, 128, databaseName));
                            }
                        }
                        catch (Exception inEx)
                        {
                            ExceptionLogger.Log(logX, "SqlServerHelper.ExecuteAsSingleUser() Inner Exception", inEx);
                        }
                    }
                    throw;
                }
            }
        }

        public static void SetDatabaseRecoveryModel(SqlServerConnectionInfo connectionInfo, string databaseName, RecoveryModel recoveryModel)
        {
            using (ISqlConnection conn = OpenConnection(connectionInfo))
            {
                SetDatabaseRecoveryModel(conn, databaseName, recoveryModel);
            }
        }

        public static TimeSpan GetUtcOffset(ISqlConnection connection)
        {
            ArgumentHelper.AssertNotNull(connection, "connection");

            // Local minus UTC in minutes, so it is positive east of UTC. For example, a server at
            // UTC-5 gives -300, which becomes -05:00.
            const string tsql = "SELECT DATEDIFF(minute, GETUTCDATE(), GETDATE())";
            using (SqlCommand cmd = connection.CreateCommand(tsql))
            {
                cmd.CommandTimeout = DefaultCommandTimeout;

                int offset = (int)cmd.ExecuteScalar();
                return TimeSpan.FromMinutes(offset);
            }
        }

        public static TimeSpan GetUtcOffset(SqlServerConnectionInfo connectionInfo)
        {
            using (ISqlConnection conn = OpenConnection(connectionInfo))
            {
                return GetUtcOffset(conn);
            }
        }

        /// <summary>
        /// Checks a identifier to see if it contradicts the rules for valid identifiers.
        /// </summary>
        /// <param name="identifier">The identifier to check.</param>
        /// <returns>True if valid, false otherwise.</returns>
        public static bool IsValidIdentifier(string identifier)
        {
            // Only the first character is examined, so "a-b c" is accepted.
            if (string.IsNullOrEmpty(identifier))
                return false;

            if (char.IsLetter(identifier, 0))
                return true;

            if (identifier[0] == ' '
                || identifier[0] == '!'
                || identifier[0] == '$'
                || identifier[0] == '@'
                || identifier[0] == '_')
                return true;

            return false;
        }

        public static SqlAgentState GetSqlAgentState(SqlServerConnectionInfo connectionInfo)
        {
            ArgumentHelper.AssertNotNull(connectionInfo, "connectionInfo");
            using (ISqlConnection conn = OpenConnection(connectionInfo))
                return GetSqlAgentState(conn);
        }

        public static SqlAgentState GetSqlAgentState(ISqlConnection connection)
        {
            ArgumentHelper.AssertNotNull(connection, "connection");

            try
            {
                string state = ExecuteScalar(
                    connection,
                    "EXEC master.dbo.xp_servicecontrol N'QUERYSTATE', N'SQLSERVERAGENT'")
                    as string;

                // The service state comes back with trailing periods, e.g. "Running.", which are
                // trimmed before the case-insensitive compare. Any failure, including a null
                // result, lands in the catch and gives Unknown.
                state = state.TrimEnd(new char[] { '.' });
                if (string.Compare(state, "Stopped", true) == 0)
                {
                    return SqlAgentState.Stopped;
                }
                else if (string.Compare(state, "Running", true) == 0)
                {
                    return SqlAgentState.Running;
                }
                else if (string.Compare(state, "Stopping", true) == 0)
                {
                    return SqlAgentState.Stopping;
                }
                else if (string.Compare(state, "Starting", true) == 0)
                {
                    return SqlAgentState.Starting;
                }

                return SqlAgentState.Unknown;
            }
            catch (Exception x)
            {
                ExceptionLogger.Log(logX, "Error: Could not determine SQL Agent state on "+ connection.GetDataSource(), x);
                return SqlAgentState.Unknown;
            }
        }

        public static bool StartSqlAgent(SqlServerConnectionInfo connectionInfo, out Exception exception)
        {
            ArgumentHelper.AssertNotNull(connectionInfo, "connectionInfo");

            // The connection is opened outside the try, so a failure to connect throws instead of
            // returning false.
            using (ISqlConnection conn = OpenConnection(connectionInfo))
            {
                try
                {
                    ExecuteNonQuery(conn, "EXEC master.dbo.xp_servicecontrol N'START', N'SQLSERVERAGENT'");
                    exception = null;
                    return true;
                }
                catch (Exception x)
                {
                    ExceptionLogger.Log(logX, "Error: Could not start Sql Agent on " + connectionInfo.InstanceName, x);
                    exception = x;
                    return false;
                }
            }
        }

        public static bool StopSqlAgent(SqlServerConnectionInfo connectionInfo, out Exception exception)
        {
            ArgumentHelper.AssertNotNull(connectionInfo, "connectionInfo");
            // A connection failure throws; only a failure of the stop command returns false.
            using (ISqlConnection conn = OpenConnection(connectionInfo))
            {
                try
                {
                    ExecuteNonQuery(conn, "EXEC master.dbo.xp_servicecontrol N'STOP', N'SQLSERVERAGENT'");
                    exception = null;
                    return true;
                }
                catch (Exception x)
                {
                    ExceptionLogger.Log(logX, "Error: Could not stop Sql Agent on " + connectionInfo.InstanceName, x);
                    exception = x;
                    return false;
                }
            }
        }
        public static List<string> EnumerateDatabases(ISqlConnection connection, Dictionary<string,bool> isDistributionList)
        {
            ArgumentHelper.AssertNotNull(connection, "connection");

            // tempdb is skipped. isDistributionList must not be null and must not already hold any
            // returned name, because Dictionary.Add throws on a duplicate key.
            const string tsql = "SELECT db.name, cast(db.category & 16 as bit) as IsDistribution FROM [master].[dbo].[sysdatabases] db WITH (NOLOCK) ORDER BY db.name";
            List<string> databases = new List<string>();

            using (SqlCommand cmd = connection.CreateCommand(tsql))
            {
                cmd.CommandTimeout = DefaultCommandTimeout;

                using (SqlDataReader dr = cmd.ExecuteReader())
                {
                    while (dr.Read())
                    {
                        string name = dr.GetString(0);

                        if (string.Compare(name, "tempdb", true) != 0)
                        {
                            databases.Add(name);
                            isDistributionList.Add(name, dr.GetBoolean(1));
                        }
                    }
                }
            }
            return databases;
        }

        public static List<string> EnumerateDatabases(SqlServerConnectionInfo connectionInfo)
        {
            ArgumentHelper.AssertNotNull(connectionInfo, "connectionInfo");

            using(ISqlConnection conn = OpenConnection(connectionInfo))
            {
                // The distribution flags are collected only to satisfy the signature, then
                // discarded.
                Dictionary<string, bool> notUsed = new Dictionary<string, bool>();
                return EnumerateDatabases(conn, notUsed);
            }
        }

        public static List<string> EnumerateDatabases(SqlServerConnectionInfo connectionInfo, Dictionary<string,bool> isDistributionList)
        {
            ArgumentHelper.AssertNotNull(connectionInfo, "connectionInfo");

            using (ISqlConnection conn = OpenConnection(connectionInfo))
            {
                return EnumerateDatabases(conn, isDistributionList);
            }
        }

        public static List<string> EnumerateInstances(ISqlConnection connection)
        {
            ArgumentHelper.AssertNotNull(connection, "connection");

            List<string> instances = new List<string>();

            // Reads the servers and instances tables of the connection's current database. Rows
            // whose deleted is NULL are excluded too, because NULL <> 1 is not true. Server "srv"
            // with instance "a" yields "SRV\A".
            string tsql = string.Format("SELECT CASE WHEN LEN(b.name) > 0 THEN a.name + '\\' + b.name ELSE a.name END AS [Instance Name] FROM servers a INNER JOIN instances b ON a.server_id = b.server_id where b.deleted <> 1");
            using (SqlCommand cmd = connection.CreateCommand(tsql))
            {
                cmd.CommandTimeout = DefaultCommandTimeout;

                using (SqlDataReader dr = cmd.ExecuteReader())
                {
                    while (dr.Read())
                    {
                        string name = dr.GetString(0).ToUpper();
                        instances.Add(name);
                    }
                }
            }
            return instances;
        }


        public static int GetObjectId(ISqlConnection conn, string database, string objName)
        {
            ArgumentHelper.AssertNotNull(conn, "connection");
            ArgumentHelper.AssertNotNullOrEmpty(database, "database");
            ArgumentHelper.AssertNotNullOrEmpty(objName, "objName");

            // PrependUse switches the connection to database and leaves it there. An unknown
            // object yields NULL, and Convert.ToInt32 rejects that DBNull with
            // InvalidCastException.
            string tsql = SqlServerHelper.PrependUse(database, @"SELECT OBJECT_ID(N'" + EscapeQuotes(objName) + @"')");
            using (SqlCommand cmd = conn.CreateCommand(tsql))
            {
                cmd.CommandType = CommandType.Text;
                cmd.CommandTimeout = DefaultCommandTimeout;

                return Convert.ToInt32(cmd.ExecuteScalar());
            }
        }

        /// <summary>
        /// Resolve the network name of the specified SQL Server instance name. Uses the DNS suffix if necessary.
        /// </summary>
        /// <param name="sqlServerName">The SQL Server instance name.</param>
        /// <returns>The network resolvable name of the SQL Server instance.</returns>
        public static string ResolveNetworkName(string sqlServerName)
        {
            if (networkNameResolver != null)
            {
                return networkNameResolver.Invoke(sqlServerName);
            }
            else
            {
                return sqlServerName;
            }
        }

        /// <summary>Gets the version of the VDI support DLL installed on this machine.</summary>
        /// <returns>The version if found, else null.</returns>
        public static Version GetSqlVDIVersion()
        {
            try
            {
                // A missing key, a missing file or an unparsable version all land in the catch and
                // give null.
                using (RegistryKey clsid = Registry.ClassesRoot.OpenSubKey(@"CLSID\{40700425-0080-11d2-851f-00c04fc21759}\InprocServer32", false))
                {
                    string path = clsid.GetValue(null) as string;
                    FileVersionInfo fvi = FileVersionInfo.GetVersionInfo(path);
                    // FileVersion may carry trailing text after a space; ignore the rest.
                    return new Version(fvi.FileVersion.Split(new char[] { ' ' })[0]);
                }
            }
            catch (Exception)
            {
                // Missing Registry key or file or unexpected version format.
            }
            return null;
        }

        public static bool IsNonTcpProtocol(string server)
        {
            // Only np:, ipc: and via: prefixes count, case-insensitively. tcp:, lpc: and
            // unprefixed names give false.
            if (!string.IsNullOrEmpty(server))
            {
                return server.StartsWith("np:", StringComparison.CurrentCultureIgnoreCase) ||
                    server.StartsWith("ipc:", StringComparison.CurrentCultureIgnoreCase) ||
                    server.StartsWith("via:", StringComparison.CurrentCultureIgnoreCase);
            }

            return false;
        }

        public static string RemoveProtocolPrefix(string server)
        {
            // Removes one leading np:, tcp:, lpc: or via: prefix; ipc: is left in place. Example:
            // "tcp:SRV,1433" gives "SRV,1433".
            if (!string.IsNullOrEmpty(server))
            {
                int num = server.IndexOf("np:", 0, StringComparison.CurrentCultureIgnoreCase);
                if (num == 0)
                {
                    // remove np:
                    return server.Remove(0, 3);
                }
                num = server.IndexOf("tcp:", 0, StringComparison.CurrentCultureIgnoreCase);
                if (num == 0)
                {
                    // remove tcp
                    return server.Remove(0, 4);
                }
                num = server.IndexOf("lpc:", 0, StringComparison.CurrentCultureIgnoreCase);
                if (num == 0)
                {
                    // remove lpc
                    return server.Remove(0, 4);
                }
                num = server.IndexOf("via:", 0, StringComparison.CurrentCultureIgnoreCase);
                if (num == 0)
                {
                    // remove via
                    return server.Remove(0, 4);
                }
            }
            return server;
        }

        /// <summary>
        /// Splits a dotted, optionally bracketed name into its parts. For example,
        /// "[db].[dbo].[a]]b]" gives "db", "dbo", "a]b", and "dbo.t" gives "dbo", "t". A dot inside
        /// brackets stays part of the name. A null objectName throws on Replace.
        /// </summary>
        public static List<string> ParseSqlObjectName(string objectName)
        {
            // find any two square brackets inside the object
            // name, replace the non-delimiting ones with the
            // null character.

            objectName = objectName.Replace(@"]]", "\0");

            StringBuilder builder = new StringBuilder(objectName.Length);
            List<string> names = new List<string>();

            bool inside = false;
            for (int i = 0; i < objectName.Length; i++)
            {
                char c = objectName[i];
                if (c == '[')
                {
                    if (inside)
                    {
                        builder.Append(c);
                    }
                    else
                    {
                        inside = true;
                    }
                }
                else if (c == ']')
                {
                    if (inside)
                    {
                        inside = false;
                    }
                    else
                    {
                        builder.Append(c);
                    }
                }
                else if (c == '.')
                {
                    if (inside)
                    {
                        builder.Append(c);
                    }
                    else
                    {
                        // Each part turns its \0 placeholders back into a single "]" before it is
                        // stored.
                        builder.Replace('\0', ']');
                        names.Add(builder.ToString());
                        builder.Length = 0;
                    }
                }
                else
                {
                    builder.Append(c);
                }
            }

            // The last part is always added, so "" yields one empty part and "a." yields "a" and
            // "".
            builder.Replace('\0', ']');
            names.Add(builder.ToString());
            builder.Length = 0;

            return names;
        }

        public static SqlServerSecurityModel GetSecurityModel(string securityModel)
        {
            // Any text other than the two integrated names, including unknown values, gives User.
            // A null securityModel throws.
            switch (securityModel.ToLower())
            {
                case @"integrated":
                    return SqlServerSecurityModel.Integrated;
                case @"integratedwindowsimpersonation":
                    return SqlServerSecurityModel.IntegratedWindowsImpersonation;
                default:
                    return SqlServerSecurityModel.User;
            }
        }

        #region Internal Data
        private static TracerX.Logger logX = TracerX.Logger.GetLogger("SqlServerHelper");
        #endregion
    }
}
