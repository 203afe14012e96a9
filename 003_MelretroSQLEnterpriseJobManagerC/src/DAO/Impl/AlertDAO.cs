/*
 * Reads and updates alert rows in SQL Server through stored procedures, opening and disposing a
 * new connection on every call. The paged readers send a filter (rule, rule plus job, rule plus
 * instance, or job-chain alert) followed by pagination parameters. They take the total count from
 * the first row and map each row to an Alert through DaoUtils. The write methods (add, dismiss,
 * clear) change and return the caller's own Alert object once the procedure reports a result, and
 * throw DAOException when no row was affected. Any exception raised while talking to the database
 * is rethrown as a DAOException carrying the caught message and the caught exception's inner
 * exception.
 */
#region

using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using Melretro.SQLEnterpriseJobManager.Common.Extensions;
using Melretro.SQLEnterpriseJobManager.Common.Helpers;
using Melretro.SQLEnterpriseJobManager.Common.SqlServer;
using Melretro.SQLEnterpriseJobManager.Core.Domain;
using Melretro.SQLEnterpriseJobManager.Core.Exceptions;

#endregion

namespace Melretro.SQLEnterpriseJobManager.Core.DAO.Impl
{
    public class AlertDAO : IAlertDAO
    {
        /// <summary>
        /// Holds only the settings each method uses to open its own connection; no connection or
        /// reader outlives a single call.
        /// </summary>
        private readonly SqlServerConnectionInfo sqlServerConnectionInfo;

        public AlertDAO(SqlServerConnectionInfo sqlServerConnectionInfo)
        {
            this.sqlServerConnectionInfo = sqlServerConnectionInfo;
        }

        /// <summary>
        /// Returns one page of active alerts for a rule together with the overall count. If the
        /// procedure returns 10 rows whose first row has total_num_rows 23, the result holds 10
        /// alerts and TotalCount 23. With no rows, Page stays empty and TotalCount stays 0.
        /// </summary>
        public PaginationWrapper<Alert> GetActivesOfRulePaged(int ruleId, int? offset, int? limit)
        {
            // Only the starting capacity of the parameter list; the list grows if the filter and
            // pagination parameters together exceed it.
            const int PARAMETERS_NUMBER = 3;

            // The capacity of 5 only pre-sizes the list, so pages of any length still fit.
            var result = new PaginationWrapper<Alert>(new List<Alert>(5), 0);
            try
            {
                using (var connection = SqlServerHelper.OpenConnection(sqlServerConnectionInfo))
                {
                    IList<SqlParameter> parameters = new List<SqlParameter>(PARAMETERS_NUMBER)
                    {
                        SqlServerHelper.NewParameter("@Rule_Id", SqlDbType.Int, ruleId)
                    };
                    // Pagination parameters are appended after the filter parameter. The values
                    // sent for null offset or limit are decided inside DaoUtils.
                    DaoUtils.Instance.AddPaginationParameters(parameters, offset, limit);

                    using (var reader = SqlServerHelper.ExecuteStoredProcedureQueryR(connection, "p_GetActiveAlertsByRule", parameters.ToArray()))
                    {
                        // The total row count is read once, from the first row only, so later rows
                        // are not re-read for it.
                        var first = true;
                        while (reader.Read())
                        {
                            if (first)
                            {
                                first = false;
                                result.TotalCount = reader.ReadColumn<int>("total_num_rows");
                            }
                            // The requested ruleId is passed to the mapper rather than read from
                            // the row, so every mapped alert is tied to the rule that was asked
                            // for.
                            result.Page.Add(DaoUtils.Instance.GetAlertFromDataReader(ruleId, reader));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Connection, execution and mapping failures all leave this method as
                // DAOException, so callers only need to catch that one type.
                throw new DAOException(ex.Message, ex.InnerException);
            }
            return result;
        }

        /// <summary>
        /// Same flow as GetActivesOfRulePaged, but the procedure is also filtered by job name. With
        /// two filter parameters plus pagination, the list may grow past its initial capacity of 3.
        /// </summary>
        public PaginationWrapper<Alert> GetActivesJobOfRulePaged(int ruleId, string jobName, int? offset, int? limit)
        {
            const int PARAMETERS_NUMBER = 3;

            var result = new PaginationWrapper<Alert>(new List<Alert>(5), 0);
            try
            {
                using (var connection = SqlServerHelper.OpenConnection(sqlServerConnectionInfo))
                {
                    IList<SqlParameter> parameters = new List<SqlParameter>(PARAMETERS_NUMBER)
                    {
                        SqlServerHelper.NewParameter("@Rule_Id", SqlDbType.Int, ruleId),
                        SqlServerHelper.NewParameter("@Job_Name", SqlDbType.NVarChar, jobName)
                    };
                    DaoUtils.Instance.AddPaginationParameters(parameters, offset, limit);

                    // The job-filtered procedure returns rows in the same shape as the rule-only
                    // one, so the same first-row count logic and the same mapper apply.
                    using (var reader = SqlServerHelper.ExecuteStoredProcedureQueryR(connection, "p_GetActiveAlertsJobsByRule", parameters.ToArray()))
                    {
                        var first = true;

                        while (reader.Read())
                        {
                            if (first)
                            {
                                first = false;
                                result.TotalCount = reader.ReadColumn<int>("total_num_rows");
                            }

                            result.Page.Add(DaoUtils.Instance.GetAlertFromDataReader(ruleId, reader));

                        }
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
        /// Same flow as GetActivesOfRulePaged, with the rule filter narrowed by instance name
        /// instead of job name.
        /// </summary>
        public PaginationWrapper<Alert> GetActivesInstanceOfRulePaged(int ruleId, string instanceName, int? offset, int? limit)
        {
            const int PARAMETERS_NUMBER = 3;

            var result = new PaginationWrapper<Alert>(new List<Alert>(5), 0);
            try
            {
                using (var connection = SqlServerHelper.OpenConnection(sqlServerConnectionInfo))
                {
                    IList<SqlParameter> parameters = new List<SqlParameter>(PARAMETERS_NUMBER)
                    {
                        SqlServerHelper.NewParameter("@Rule_Id", SqlDbType.Int, ruleId),
                        SqlServerHelper.NewParameter("@Instance_Name", SqlDbType.NVarChar, instanceName)
                    };
                    DaoUtils.Instance.AddPaginationParameters(parameters, offset, limit);

                    // Rows are mapped with the shared DaoUtils reader, so this procedure's result
                    // columns must match what that mapper expects.
                    using (var reader = SqlServerHelper.ExecuteStoredProcedureQueryR(connection, "p_GetActiveAlertsInstanceByRule", parameters.ToArray()))
                    {
                        var first = true;

                        while (reader.Read())
                        {
                            if (first)
                            {
                                first = false;
                                result.TotalCount = reader.ReadColumn<int>("total_num_rows");
                            }

                            result.Page.Add(DaoUtils.Instance.GetAlertFromDataReader(ruleId, reader));

                        }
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
        /// Passes null offset and limit to the paged reader and discards TotalCount, returning
        /// whatever rows the procedure yields for unbounded paging.
        /// </summary>
        public IList<Alert> GetAllActivesOfRule(int ruleId) => GetActivesOfRulePaged(ruleId, null, null).Page;

        public IList<Alert> GetAllJobActivesOfRule(int ruleId, string jobName) => GetActivesJobOfRulePaged(ruleId, jobName, null, null).Page;

        public IList<Alert> GetAllInstanceActivesOfRule(int ruleId, string instanceName) => GetActivesInstanceOfRulePaged(ruleId, instanceName, null, null).Page;

        /// <summary>
        /// Looks for an existing stored alert matching the type and alert fields. Returns null when
        /// the procedure yields no row. Otherwise it writes alert_id, cleared and dismissed into
        /// the passed object and returns that same reference, so the caller's instance is modified.
        /// </summary>
        public Alert TryGetStoredAlert(AlertType type, Alert alert)
        {
            Alert tmpAlert = null;
            try
            {
                using (var connection = SqlServerHelper.OpenConnection(sqlServerConnectionInfo))
                {
                    var parameters = new List<SqlParameter>(3);
                    // Uses the same parameter builder as AddAlert, so the lookup and the insert
                    // match alerts on the same fields.
                    DaoUtils.Instance.SetAlertParameters(parameters, type, alert);

                    using (var reader = SqlServerHelper.ExecuteStoredProcedureQueryR(connection, "p_TryGetAlert", parameters.ToArray()))
                    {
                        // Only the first row is used; the break ignores any further matches.
                        while (reader.Read())
                        {
                            tmpAlert = alert;
                            tmpAlert.Id = reader.ReadColumn<int>("alert_id");
                            tmpAlert.Cleared = reader.ReadColumn<bool>("cleared");
                            tmpAlert.Dismissed = reader.ReadColumn<bool>("dismissed");
                            break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw new DAOException(ex.Message, ex.InnerException);
            }
            return tmpAlert;
        }

        /// <summary>
        /// Inserts an alert and returns the caller's object with its new Id. For Task alerts, an
        /// existence check runs first, and if it returns any row nothing is inserted and null is
        /// returned. Null is also returned if p_AddAlert yields no row.
        /// </summary>
        public Alert AddAlert(AlertType type, Alert alert)
        {
            Alert tmpAlert = null;
            bool saveAlert = true;
            try
            {
                using (var connection = SqlServerHelper.OpenConnection(sqlServerConnectionInfo))
                {
                    var parameters = new List<SqlParameter>(4);
                    DaoUtils.Instance.SetAlertParameters(parameters, type, alert);

                    if (type == AlertType.Task)
                    {
                        // The check's reader is disposed at the end of this using block, before
                        // p_AddAlert opens a second reader on the same connection. Two readers
                        // open on one SqlConnection would fail unless multiple active result sets
                        // are enabled.
                        using (var reader = SqlServerHelper.ExecuteStoredProcedureQueryR(connection, "p_CheckIfTaskAlertExists", parameters.ToArray()))
                        {
                            while (reader.Read())
                            {
                                // Any returned row counts as "already exists"; its contents are
                                // not read.
                                saveAlert = false;
                                break;

                            }
                        }
                    }

                    if (saveAlert)
                    {
                        // @Cleared is appended only after the existence check, so
                        // p_CheckIfTaskAlertExists receives just the parameters set by
                        // SetAlertParameters.
                        parameters.Add(SqlServerHelper.NewParameter("@Cleared", SqlDbType.Bit, alert.Cleared));

                        using (var reader = SqlServerHelper.ExecuteStoredProcedureQueryR(connection, "p_AddAlert", parameters.ToArray()))
                        {
                            while (reader.Read())
                            {
                                tmpAlert = alert;
                                // The generated id is written into the caller's alert, and that
                                // same instance is returned.
                                tmpAlert.Id = reader.ReadColumn<int>("alert_id");
                                break;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw new DAOException(ex.Message, ex.InnerException);
            }
            return (tmpAlert);
        }

        /// <summary>
        /// Reopening is clearing with false, so it shares SetCleared's not-found behaviour.
        /// </summary>
        public Alert ReopenAlert(Alert alert) => SetCleared(alert, false);

        public AlertRule DismissbyRule(int alertRuleId)
        {
            SetDismissStatus(new Alert { AlertRuleId = alertRuleId, Id = 0 }, true);
            return new AlertRule() { Id = alertRuleId };
        }

        /// <summary>
        /// Sets the dismissed flag either on one alert or by rule, then mirrors the flag onto the
        /// caller's object on success.
        /// </summary>
        public Alert SetDismissStatus(Alert alert, bool dismiss)
        {
            Alert alertResult = null;
            var affectedRows = 0;

            try
            {
                using (var connection = SqlServerHelper.OpenConnection(sqlServerConnectionInfo))
                {
                    IList<SqlParameter> parameters = new List<SqlParameter>()
                    {
                        SqlServerHelper.NewParameter("@Dismiss", SqlDbType.Bit, dismiss)
                    };

                    // The Id selects the target. For example, Id 15 sends @Alert_ID 15, while Id 0
                    // with AlertRuleId 7 sends @AlertRule_ID 7.
                    if (alert.Id > 0)
                        parameters.Add(SqlServerHelper.NewParameter("@Alert_ID", SqlDbType.Int, alert.Id));
                    else
                        parameters.Add(SqlServerHelper.NewParameter("@AlertRule_ID", SqlDbType.Int, alert.AlertRuleId));

                    using (var reader =
                        SqlServerHelper.ExecuteStoredProcedureQueryR(connection,
                            "p_SetAlertDismissed", parameters.ToArray()))
                    {
                        // The procedure reports its result as an affected_rows column; only the
                        // first row is read.
                        while (reader.Read())
                        {
                            affectedRows = reader.ReadColumn<int>("affected_rows");
                            break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw new DAOException(ex.Message, ex.InnerException);
            }

            // This check sits outside the try block, so the "Alert wasn't found" exception is not
            // caught and rewrapped by the catch above.
            if (affectedRows > 0)
            {
                alertResult = alert;
                alertResult.Dismissed = dismiss;
            }
            else
            {
                throw new DAOException("Alert wasn't found");
            }
            return alertResult;
        }

        public Alert ClearAlert(Alert alert) => SetCleared(alert, true);

        /// <summary>
        /// Shared by ClearAlert and ReopenAlert. It always targets a single alert by Id and updates
        /// the object's Cleared flag only when the procedure reports at least one affected row;
        /// otherwise it throws DAOException.
        /// </summary>
        private Alert SetCleared(Alert alert, bool cleared)
        {
            Alert alertResult = null;
            var affectedRows = 0;

            try
            {
                using (var connection = SqlServerHelper.OpenConnection(sqlServerConnectionInfo))
                {
                    var parameters = new[]
                                     {
                                         SqlServerHelper.NewParameter("@Alert_ID", SqlDbType.Int, alert.Id),
                                         SqlServerHelper.NewParameter("@Cleared", SqlDbType.Bit, cleared)
                                     };
                    using (var reader = SqlServerHelper.ExecuteStoredProcedureQueryR(connection, "p_SetAlertCleared", parameters))
                    {
                        while (reader.Read())
                        {
                            affectedRows = reader.ReadColumn<int>("affected_rows");
                            break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw new DAOException(ex.Message, ex.InnerException);
            }

            if (affectedRows > 0)
            {
                alertResult = alert;
                alertResult.Cleared = cleared;
            }
            else
            {
                throw new DAOException("Alert wasn't found");
            }
            return alertResult;
        }

        /// <summary>
        /// Returns one instance id per row for the rule; the list is empty, not null, when the
        /// procedure returns nothing.
        /// </summary>
        public IList<int> GetAffectedInstances(int ruleId)
        {
            var instancesIds = new List<int>();

            try
            {
                using (var connection = SqlServerHelper.OpenConnection(sqlServerConnectionInfo))
                {
                    var parameters = new[]
                    {
                        SqlServerHelper.NewParameter("@AlertRule_ID", SqlDbType.Int, ruleId)
                    };

                    using (var reader = SqlServerHelper.ExecuteStoredProcedureQueryR(connection, "p_GetAffectedInstancesByRule", parameters))
                    {
                        while (reader.Read())
                        {
                            instancesIds.Add(reader.ReadColumn<int>("instance_id"));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw new DAOException(ex.Message, ex.InnerException);
            }

            return instancesIds;
        }

        /// <summary>
        /// Returns null when no row matches. If several rows come back, the loop does not break, so
        /// the last row's name and enabled values win. The Id is taken from the argument, not from
        /// the row.
        /// </summary>
        public JobChainAlert GetById(int alertId)
        {
            JobChainAlert jobChainAlert = null;
            try
            {
                using (var connection = SqlServerHelper.OpenConnection(sqlServerConnectionInfo))
                {
                    var parameters = new[]
                    {
                        SqlServerHelper.NewParameter("@Alert_Id", SqlDbType.Int, alertId)
                    };

                    using (var reader = SqlServerHelper.ExecuteStoredProcedureQueryR(connection, "p_GetJobChainAlertById", parameters))
                    {
                        while (reader.Read())
                        {
                            jobChainAlert = new JobChainAlert();
                            jobChainAlert.Id = alertId;
                            jobChainAlert.Name = reader.ReadColumn<string>("name");
                            // enabled is read as an int, not a bool, unlike the cleared and
                            // dismissed columns read elsewhere in this class.
                            jobChainAlert.Enabled = reader.ReadColumn<int>("enabled");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw new DAOException(ex.Message, ex.InnerException);
            }

            return jobChainAlert;
        }
        /// <summary>
        /// Unbounded counterpart of GetActivesOfAlertPaged; TotalCount is discarded.
        /// </summary>
        public IList<Alert> GetAllActivesOfJobChain(int alertId) => GetActivesOfAlertPaged(alertId, null, null).Page;
        /// <summary>
        /// Same first-row count and mapping pattern as the rule readers. Here alertId is passed to
        /// the mapper in the position where those readers pass ruleId.
        /// </summary>
        public PaginationWrapper<Alert> GetActivesOfAlertPaged(int alertId, int? offset, int? limit)
        {
            const int PARAMETERS_NUMBER = 3;

            var result = new PaginationWrapper<Alert>(new List<Alert>(5), 0);
            try
            {
                using (var connection = SqlServerHelper.OpenConnection(sqlServerConnectionInfo))
                {
                    IList<SqlParameter> parameters = new List<SqlParameter>(PARAMETERS_NUMBER)
                    {
                        SqlServerHelper.NewParameter("@Alert_Id", SqlDbType.Int, alertId)
                    };
                    DaoUtils.Instance.AddPaginationParameters(parameters, offset, limit);

                    using (var reader = SqlServerHelper.ExecuteStoredProcedureQueryR(connection, 
                        "p_GetJobChainActiveAlertsById", parameters.ToArray()))
                    {
                        var first = true;
                        while (reader.Read())
                        {
                            if (first)
                            {
                                first = false;
                                result.TotalCount = reader.ReadColumn<int>("total_num_rows");
                            }
                            result.Page.Add(DaoUtils.Instance.GetAlertFromDataReader(alertId, reader));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw new DAOException(ex.Message, ex.InnerException);
            }
            return result;
        }

        public Alert SetDismissStatusOfJobChain(Alert alert, bool dismiss)
        {
            Alert alertResult = null;

            var affectedRows = 0;

            try
            {
                using (var connection = SqlServerHelper.OpenConnection(sqlServerConnectionInfo))
                {
                    IList<SqlParameter> parameters = new List<SqlParameter>()
                    {
                        SqlServerHelper.NewParameter("@Dismiss", SqlDbType.Bit, dismiss)
                    };

                    if (alert.Id > 0)
                        parameters.Add(SqlServerHelper.NewParameter("@Alert_ID", SqlDbType.Int, alert.Id));

                    using (var reader =
                        SqlServerHelper.ExecuteStoredProcedureQueryR(connection,
                            "p_SetAlertDismissed", parameters.ToArray()))
                    {
                        while (reader.Read())
                        {
                            affectedRows = reader.ReadColumn<int>("affected_rows");
                            break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw new DAOException(ex.Message, ex.InnerException);
            }

            // Checked after the connection is closed and outside the try, so a zero count surfaces
            // as its own DAOException.
            if (affectedRows > 0)
            {
                alertResult = alert;
                alertResult.Dismissed = dismiss;
            }
            else
            {
                throw new DAOException("Alert wasn't found");
            }
            return alertResult;
        }
        /// <summary>
        /// Only clearing is exposed for job chains; the private setter is always called with true
        /// here.
        /// </summary>
        public Alert ClearAlertOfJobChain(Alert alert) => SetClearedOfJobChain(alert, true);
        /// <summary>
        /// Mirrors SetCleared but calls the job-chain-specific procedure. It still needs
        /// affected_rows above zero before the caller's Cleared flag is changed.
        /// </summary>
        private Alert SetClearedOfJobChain(Alert alert, bool cleared)
        {
            Alert alertResult = null;
            var affectedRows = 0;

            try
            {
                using (var connection = SqlServerHelper.OpenConnection(sqlServerConnectionInfo))
                {
                    var parameters = new[]
                                     {
                                         SqlServerHelper.NewParameter("@Alert_ID", SqlDbType.Int, alert.Id),
                                         SqlServerHelper.NewParameter("@Cleared", SqlDbType.Bit, cleared)
            };
                    using (var reader = SqlServerHelper.ExecuteStoredProcedureQueryR(connection, 
                        "p_SetAlertClearedForJobChain", parameters))
                    {
                        while (reader.Read())
                        {
                            affectedRows = reader.ReadColumn<int>("affected_rows");
                            break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw new DAOException(ex.Message, ex.InnerException);
            }

            if (affectedRows > 0)
            {
                alertResult = alert;
                alertResult.Cleared = cleared;
            }
            else
            {
                throw new DAOException("Alert wasn't found");
            }
            return alertResult;
        }
    }
}
