/*
 * Runs one fixed SQL text and hands the open reader to the subclass's CommandComplete. RunInternal
 * uses State.Connection when set, or else opens and disposes a connection built from
 * State.ConnectionInfo. On a SqlException, RetryOnError decides between one retry on a fresh
 * connection and recording the exception straight away. A failed retry records the original
 * SqlException. Other exceptions, including those from opening a connection, propagate to
 * BaseCollector.Run, which records them.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using Melretro.SQLEnterpriseJobManager.Common;
using Melretro.SQLEnterpriseJobManager.Common.Helpers;
using Melretro.SQLEnterpriseJobManager.Common.SqlServer;
using TracerX;

namespace Melretro.SQLEnterpriseJobManager.Core.Services.Collectors
{
    internal abstract class BaseSqlCollector : BaseCollector
    {
        #region Object Model

        /// <summary>
        /// When empty, RunCommand returns without running anything and without recording an
        /// exception.
        /// </summary>
        private string _cmdText = string.Empty;
        /// <summary>
        /// Subclasses set this false to record a SqlException at once instead of retrying.
        /// </summary>
        protected bool RetryOnError = true;
        private static Logger _logX = Logger.GetLogger("BaseSqlCollector");
        /// <summary>
        /// Called when the execution is complete
        /// </summary>
        /// <param name="rd">If the query succedded and there is data to return rd will be a valid reader, if an exception occured rd will be null</param>
        /// <param name="ellapsed">The length of time in milliseconds it took to process the execution</param>
        protected abstract void CommandComplete(SqlDataReader rd, long ellapsed);
        /// <summary>
        /// Overridable per collector; both the first attempt and the retry read it.
        /// </summary>
        protected virtual int CommandTimeout => SqlServerHelper.DefaultCommandTimeout;

        #endregion
        #region Constructors

        protected BaseSqlCollector(string cmdText, CollectorState state)
            : base(state)
        {
            this._cmdText = cmdText;
        }

        #endregion
        #region Run methods

        /// <summary>
        /// A null info is logged and returns without recording an exception, so the run still
        /// counts as a clean execution.
        /// </summary>
        private void RunInternal(SqlServerConnectionInfo info)
        {
            if (info == null)
            {
                _logX.DebugFormat("RunInternal(SqlServerConnectionInfo info, {0}) failed to run due to null SqlServerConnectionInfo object", this.InstanceName);
                return;
            }
            // Only a connection opened here is disposed here; a State.Connection passed down the
            // other path is left to its owner.
            using (ISqlConnection conn = SqlServerHelper.OpenConnection(info))
            {
                RunInternal(conn);
            }
        }

        /// <summary>
        /// Only SqlException is caught here; any other exception from RunCommand goes up to
        /// BaseCollector.Run.
        /// </summary>
        private void RunInternal(ISqlConnection conn)
        {
            if (conn == null)
            {
                _logX.DebugFormat("RunInternal(ISqlConnection conn, {0}) failed to run due to null SqlConnection object", this.InstanceName);
                return;
            }

            try
            {
                RunCommand(conn);
            }
            catch (SqlException sqlEx)
            {
                ExceptionLogger.Log(_logX, $"{ClassName}.RunInternal(ISqlConnection conn, {InstanceName}) Exception ", sqlEx);
                if (RetryOnError)
                {
                    // The retry always opens a fresh connection from ConnectionInfo, even if the
                    // failed run used State.Connection. If ConnectionInfo is null, the recovery
                    // step records the exception without running the retry.
                    RecoverFromSqlException(State.ConnectionInfo, sqlEx);
                }
                else
                {
                    AddException(sqlEx);
                }
            }
        }

        /// <summary>
        /// When both State.Connection and State.ConnectionInfo are set, Connection wins.
        /// </summary>
        protected override void RunInternal()
        {
            using (_logX.DebugCall($"{ClassName}.RunInternal({InstanceName})"))
            {
                if (State == null)
                {
                    _logX.Debug("RunInternal() failed to run due to no State object");
                    return;
                }

                if (this.State.Connection != null)
                {
                    RunInternal(State.Connection);
                }
                else
                {
                    RunInternal(State.ConnectionInfo);
                }
            }
        }

        /// <summary>
        /// A connection that is not open, such as a closed State.Connection, is opened here and is
        /// not closed afterwards by this method.
        /// </summary>
        private void RunCommand(ISqlConnection conn)
        {
            if (string.IsNullOrEmpty(_cmdText))
            {
                _logX.DebugFormat("RunCommand(ISqlConnection conn, {0}) failed to run due to no command text", this.InstanceName);
                return;
            }

            if (conn.GetState() != ConnectionState.Open)
            {
                conn.Open();
            }

            using (var cmd = conn.CreateCommand(_cmdText))
            {
                cmd.CommandType = CommandType.Text;
                // GetTimeout returns CommandTimeout, so the first attempt and the recovery
                // attempt use the same timeout.
                cmd.CommandTimeout = GetTimeout();
                using (var rd = cmd.ExecuteReader())
                {
                    try
                    {
                        // The stopwatch is still running, so the duration is the time since Run
                        // started, measured once the reader is ready. Exceptions thrown from
                        // CommandComplete are only logged, not recorded, so they leave
                        // HasException unchanged.
                        CommandComplete(rd, LastExecutionDuration);
                    }
                    catch (Exception ex)
                    {
                        // Really shouldn't see exceptions from CommandComplete() because it is implemented by the collector classes
                        ExceptionLogger.Log($"{ClassName} CommandComplete Exception for: {InstanceName}", ex);
                    }

                }
            }
        }

        protected int GetTimeout()
        {
            return CommandTimeout;
        }
        #endregion
        #region Try to recover from SqlExceptions

        /// <summary>
        /// Runs the same command once more with the same timeout. If anything in the retry fails,
        /// including CommandComplete, the retry's exception is only logged and the original sqlEx
        /// is recorded.
        /// </summary>
        private void RecoverFromSqlException(SqlServerConnectionInfo info, SqlException sqlEx)
        {
            using (_logX.InfoCall($"{ClassName}.RecoverFromSqlException({InstanceName}, {sqlEx.Message})"))
            {
                if (info == null)
                {
                    AddException(sqlEx);
                    return;
                }

                try
                {
                    using (var conn = SqlServerHelper.OpenConnection(info))
                    {
                        _logX.Info(ClassName + " - Recovery connection created to " + InstanceName);
                        using (var cmd = conn.CreateCommand(_cmdText))
                        {
                            cmd.CommandType = CommandType.Text;
                            cmd.CommandTimeout = CommandTimeout;
                            _logX.Info(ClassName + " - Recovery command created for " + InstanceName);
                            using (var rd = cmd.ExecuteReader())
                            {
                                _logX.Info(ClassName + " - Recovery command executed for " + InstanceName);
                                // The duration passed here also includes the time spent on the
                                // failed first attempt.
                                CommandComplete(rd, LastExecutionDuration);
                                _logX.Info(ClassName + " - Recovery success! for " + InstanceName);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    ExceptionLogger.Log(_logX,ClassName + ".RecoverFromSqlException() Exception on " + InstanceName, ex);
                    // Records the first attempt's SqlException, not ex, so GetExceptions shows the
                    // initial failure.
                    AddException(sqlEx);
                    // Logs the failing command text at debug level to help diagnose the retry.
                    _logX.Debug(_cmdText);
                }
            }
        }
        #endregion
    }
}
