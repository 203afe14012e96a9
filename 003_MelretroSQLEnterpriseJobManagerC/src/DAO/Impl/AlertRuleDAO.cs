/*
 * Reads and writes alert rules and their configuration entries in SQL Server through stored
 * procedures, and turns the returned rows into AlertRule and AlertConfiguration objects. Each
 * public method opens its own connection from the stored connection info, builds a parameter
 * array, runs one procedure and reads the result sets through a data reader, so calls share no
 * state beyond that connection info. The list queries go through two private helpers that differ
 * only in their filter parameters. Create, update, enable and disable all call the same
 * add-or-update procedure and check the outcome from the returned row or from an affected_rows
 * count in a second result set. Any failure is rethrown as a DAOException.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.Text;
using Melretro.SQLEnterpriseJobManager.Common.Extensions;
using Melretro.SQLEnterpriseJobManager.Common.Helpers;
using Melretro.SQLEnterpriseJobManager.Common.SqlServer;
using Melretro.SQLEnterpriseJobManager.Core.Domain;
using Melretro.SQLEnterpriseJobManager.Core.Exceptions;

namespace Melretro.SQLEnterpriseJobManager.Core.DAO.Impl
{
    /// <summary>
    /// Data access for alert rules. Every method is self-contained: it opens a connection, runs one
    /// stored procedure, maps the reader and disposes both through using blocks before returning.
    /// </summary>
    public class AlertRuleDAO : IAlertRuleDAO
    {
        /// <summary>
        /// Settings used to open a new connection on every call. No connection is kept open between
        /// calls.
        /// </summary>
        private readonly SqlServerConnectionInfo sqlServerConnectionInfo;

        /// <summary>
        /// Stores the connection info without validating it. Nothing reaches the database until one
        /// of the query methods opens a connection.
        /// </summary>
        public AlertRuleDAO(SqlServerConnectionInfo sqlServerConnectionInfo)
        {
            this.sqlServerConnectionInfo = sqlServerConnectionInfo;
        }

        #region IAlertRuleDAO members

        /// <summary>
        /// Loads every rule without the active alert count. ActiveAlertsCount stays null on each
        /// result, and the result itself is null rather than empty when the procedure returns no
        /// rows.
        /// </summary>
        public IList<AlertRule> GetAll()
        {
            return GetAll(false);
        }

        /// <summary>
        /// Same query as GetAll(), but asks the procedure for active_alerts_count and copies it
        /// into each rule.
        /// </summary>
        public IList<AlertRule> GetAllWithSummary()
        {
            return GetAll(true);
        }

        /// <summary>
        /// Passes filterBy and Name to the filter procedure as they are, always with the alert
        /// count included and with no sort parameters.
        /// </summary>
        public IList<AlertRule> GetAllWithSummaryFilterBy(string filterBy,string Name)
        {
            return GetAllFilterBy(filterBy,true, Name);
        }

        /// <summary>
        /// Returns null when no row matches. If the procedure returns several rows, each one
        /// replaces the previous object, so the last row wins.
        /// </summary>
        public AlertRule GetById(int ruleId)
        {
            AlertRule alertRule = null;
            try
            {
                using (ISqlConnection connection = SqlServerHelper.OpenConnection(sqlServerConnectionInfo))
                {
                    var sqlParameters = new[]
                                            {
                                                SqlServerHelper.NewParameter("@Rule_Id", SqlDbType.Int, ruleId)
                                            };
                    using (SqlDataReader reader = SqlServerHelper.ExecuteStoredProcedureQueryR(connection, "p_GetAlertRuleById", sqlParameters))
                    {
                        while (reader.Read())
                        {
                            alertRule = new AlertRule();
                            // Id is taken from the argument rather than read from the row.
                            alertRule.Id = ruleId;
                            alertRule.Name = SqlDataReaderExtensions.ReadColumn<string>(reader, "name");
                            // A database NULL description is turned into an empty string, so
                            // callers never see null here.
                            alertRule.Description = SqlDataReaderExtensions.IsDBNull(reader, "description") ? string.Empty : SqlDataReaderExtensions.ReadColumn<string>(reader, "description");
                            alertRule.AlertType = (AlertType)SqlDataReaderExtensions.ReadColumn<int>(reader, "alert_type");
                            alertRule.Enabled = SqlDataReaderExtensions.ReadColumn<bool>(reader, "enabled");
                            alertRule.SeverityType = (Severity)SqlDataReaderExtensions.ReadColumn<int>(reader, "severity_type");
                            alertRule.AlertAction = (AlertAction)SqlDataReaderExtensions.ReadColumn<int>(reader, "alert_action");
                            // This query never loads the alert count, so it is explicitly left
                            // null.
                            alertRule.ActiveAlertsCount = null;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // The wrapper keeps the caught exception's message and that exception's own
                // InnerException, not the caught exception itself, so the original stack trace is
                // not attached.
                throw new DAOException(e.Message, e.InnerException);
            }

            return alertRule;
        }

        public IList<AlertRule> GetAllOrderBy(Sorter sorter)
        {
            if (sorter != null)
            {
                return GetAll(false, sorter.Property, sorter.Direction);
            }
            return GetAll(false);
        }

        /// <summary>
        /// Same as GetAllOrderBy, but each rule also carries its active alert count.
        /// </summary>
        public IList<AlertRule> GetAllSummaryOrderBy(Sorter sorter)
        {
            if (sorter != null)
            {
                return GetAll(true, sorter.Property, sorter.Direction);
            }
            return GetAll(true);
        }

        /// <summary>
        /// Sorted variant of the filter query. A null sorter gives the same call as
        /// GetAllWithSummaryFilterBy.
        /// </summary>
        public IList<AlertRule> GetAllSummaryOrderByFilter(string filterBy,string Name, Sorter sorter)
        {
            if (sorter != null)
            {
                return GetAllFilterBy(filterBy,true, Name, sorter.Property, sorter.Direction);
            }
            return GetAllFilterBy(filterBy,true, Name);
        }

        /// <summary>
        /// Returns -1 when no rule exists for the type. When several rows come back, only the first
        /// is read.
        /// </summary>
        public int GetIdByAlertType(AlertType type)
        {
            int id = -1;
            try
            {
                using (ISqlConnection connection = SqlServerHelper.OpenConnection(sqlServerConnectionInfo))
                {
                    var sqlParameters = new[]
                                            {
                                                SqlServerHelper.NewParameter("@Alert_Type", SqlDbType.Int, (int)type)
                                            };
                    using (SqlDataReader reader = SqlServerHelper.ExecuteStoredProcedureQueryR(connection, "p_GetAlertRuleIdByAlertType", sqlParameters))
                    {
                        while (reader.Read())
                        {
                            id = SqlDataReaderExtensions.ReadColumn<int>(reader, "alert_rule_id");
                            break;
                        }                            
                    }
                }
            }
            catch (Exception e)
            {
                throw new DAOException(e.Message, e.InnerException);
            }

            return id;
        }

        public AlertRule CreateAlertRule(AlertRule rule)
        {
            AlertRule alertRule = null;
            try
            {
                using (ISqlConnection connection = SqlServerHelper.OpenConnection(sqlServerConnectionInfo))
                {
                    var sqlParameters = new[]
                                            {
                                                SqlServerHelper.NewParameter("@Name", SqlDbType.NVarChar, rule.Name),
                                                SqlServerHelper.NewParameter("@Description", SqlDbType.NVarChar, rule.Description),
                                                SqlServerHelper.NewParameter("@Enabled", SqlDbType.Bit, rule.Enabled),
                                                SqlServerHelper.NewParameter("@Severity_type", SqlDbType.Int, rule.SeverityType),
                                                SqlServerHelper.NewParameter("@Alert_Type", SqlDbType.Int, rule.AlertType),
                                                SqlServerHelper.NewParameter("@Alert_Action", SqlDbType.Int, rule.AlertAction)
                                            };
                    using (SqlDataReader reader = SqlServerHelper.ExecuteStoredProcedureQueryR(connection, "p_AddUpdateAlertRule", sqlParameters))
                    {
                        // The first flag makes the method reject a result set with more than one
                        // row. On the second row the object has already been replaced, and then
                        // the throw happens.
                        bool first = true;
                        while (reader.Read())
                        {
                            alertRule = DaoUtils.Instance.GetAlertRuleFromReader(reader);
                            if (!first)
                            {
                                // This DAOException is thrown inside the try, so the catch below
                                // wraps it again. The message survives, but the inner exception
                                // becomes this exception's InnerException.
                                throw new DAOException(Messages.SavingAlertRuleFailure);
                            }
                            first = false;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                throw new DAOException(e.Message, e.InnerException);
            }
            // Guards against an empty result or a row without a positive identity. For example, a
            // returned row with Id 0 is treated as a failed save.
            if (alertRule == null || alertRule.Id <= 0)
            {
                throw new DAOException(Messages.SavingAlertRuleFailure);
            }
            return alertRule;
        }

        /// <summary>
        /// Sends the rule's Id along with every field, so the procedure updates instead of
        /// inserting. The first result set supplies the saved rule and the second supplies
        /// affected_rows.
        /// </summary>
        public AlertRule UpdateAlertRule(AlertRule rule)
        {
            AlertRule alertRule = null;
            int affectedRows = 0;
            try
            {
                using (ISqlConnection connection = SqlServerHelper.OpenConnection(sqlServerConnectionInfo))
                {
                    var sqlParameters = new[]
                                            {
                                                SqlServerHelper.NewParameter("@Rule_ID", SqlDbType.Int, rule.Id),
                                                SqlServerHelper.NewParameter("@Name", SqlDbType.NVarChar, rule.Name),
                                                SqlServerHelper.NewParameter("@Description", SqlDbType.NVarChar, rule.Description),
                                                SqlServerHelper.NewParameter("@Enabled", SqlDbType.Bit, rule.Enabled),
                                                SqlServerHelper.NewParameter("@Severity_type", SqlDbType.Int, rule.SeverityType),
                                                SqlServerHelper.NewParameter("@Alert_Type", SqlDbType.Int, rule.AlertType),
                                                SqlServerHelper.NewParameter("@Alert_Action", SqlDbType.Int, rule.AlertAction)
                                            };
                    using (SqlDataReader reader = SqlServerHelper.ExecuteStoredProcedureQueryR(connection, "p_AddUpdateAlertRule", sqlParameters))
                    {
                        // Every row in the first result set overwrites alertRule, so the last row
                        // is kept. There is no single-row check here, unlike in CreateAlertRule.
                        while (reader.Read())
                        {
                            alertRule = DaoUtils.Instance.GetAlertRuleFromReader(reader);
                        }

                        // affected_rows is read only if a second result set exists. If it does
                        // not, affectedRows stays 0 and the method throws below.
                        if (reader.NextResult())
                        {
                            while (reader.Read())
                            {
                                affectedRows = SqlDataReaderExtensions.ReadColumn<int>(reader, "affected_rows");
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                throw new DAOException(e.Message, e.InnerException);
            }
            // Success depends only on affectedRows. A null alertRule is returned as it is if the
            // count is positive.
            if (affectedRows <= 0)
            {
                throw new DAOException(String.Format("Alert rule {0} was not updated.", rule.Id));
            }
            return alertRule;
        }

        

        /// <summary>
        /// The returned object is built from the argument and carries only the Id. None of the
        /// deleted rule's other fields are loaded.
        /// </summary>
        public AlertRule DeleteAlertRule(int ruleId)
        {
            var alertRule = new AlertRule { Id = ruleId };
            int affectedRows = 0;
            try
            {
                using (ISqlConnection connection = SqlServerHelper.OpenConnection(sqlServerConnectionInfo))
                {
                    var sqlParameters = new[]
                                            {
                                                SqlServerHelper.NewParameter("@Rule_ID", SqlDbType.Int, ruleId)
                                            };
                    using (SqlDataReader reader = SqlServerHelper.ExecuteStoredProcedureQueryR(connection, "p_DeleteAlertRule", sqlParameters))
                    {
                        // Only the first row's affected_rows is read. A value of 0 or no row at
                        // all means nothing was deleted, and the method throws below.
                        while (reader.Read())
                        {
                            affectedRows = SqlDataReaderExtensions.ReadColumn<int>(reader, "affected_rows");
                            break;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                throw new DAOException(e.Message, e.InnerException);
            }
            if (affectedRows <= 0)
            {
                throw new DAOException(String.Format("Alert rule {0} was not deleted.", ruleId));
            }

            return alertRule;
        }

        #region AlertRuleConfiguration

        /// <summary>
        /// Returns an empty list, never null, when the rule has no configurations. This differs
        /// from the rule list queries, which return null when nothing is found.
        /// </summary>
        public IList<AlertConfiguration> GetConfigurationById(int ruleId)
        {
            var list = new List<AlertConfiguration>();
            try
            {
                using (ISqlConnection connection = SqlServerHelper.OpenConnection(sqlServerConnectionInfo))
                {
                    var sqlParameters = new[]
                                            {
                                                SqlServerHelper.NewParameter("@Rule_Id", SqlDbType.Int, ruleId),
                                                SqlServerHelper.NewParameter("@Enabled", SqlDbType.Int, 1)
                                            };
                    using (SqlDataReader reader = SqlServerHelper.ExecuteStoredProcedureQueryR(connection, "p_GetAlertRuleConfigurationById", sqlParameters))
                    {
                        while (reader.Read())
                        {
                            var config = new AlertConfiguration
                                             {
                                                 Id = SqlDataReaderExtensions.ReadColumn<int>(reader, "alert_rule_configuration_id"),
                                                 Value = SqlDataReaderExtensions.ReadColumn<string>(reader, "value"),
                                                 Property = SqlDataReaderExtensions.ReadColumn<string>(reader, "property"),
                                                 Display = SqlDataReaderExtensions.ReadColumn<string>(reader, "display"),
                                                 Enabled = SqlDataReaderExtensions.ReadColumn<bool>(reader, "enabled"),
                                                 FilterAction = (FilterAction)SqlDataReaderExtensions.ReadColumn<int>(reader, "filter_action"),
                                                 FilterOperator = (FilterOperator)SqlDataReaderExtensions.ReadColumn<int>(reader, "filter_operator")
                                             };
                            list.Add(config);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                throw new DAOException(e.Message, e.InnerException);
            }
            return list;
        }

        /// <summary>
        /// Insert path of the configuration add-or-update procedure. No configuration Id is sent,
        /// and the rule is identified only by rule.Id.
        /// </summary>
        public AlertConfiguration AddAlertRuleConfiguration(AlertRule rule, AlertConfiguration config)
        {
            AlertConfiguration alertConfiguration = null;
            try
            {
                using (ISqlConnection connection = SqlServerHelper.OpenConnection(sqlServerConnectionInfo))
                {
                    var sqlParameters = new[]
                                            {
                                                SqlServerHelper.NewParameter("@Rule_ID", SqlDbType.Int, rule.Id),
                                                SqlServerHelper.NewParameter("@Value", SqlDbType.NVarChar, config.Value),
                                                SqlServerHelper.NewParameter("@Property", SqlDbType.NVarChar, config.Property),
                                                SqlServerHelper.NewParameter("@Display", SqlDbType.NVarChar, config.Display),
                                                SqlServerHelper.NewParameter("@Enabled", SqlDbType.Bit, config.Enabled),
                                                SqlServerHelper.NewParameter("@FilterAction", SqlDbType.Int, config.FilterAction),
                                                SqlServerHelper.NewParameter("@FilterOperator", SqlDbType.Int, config.FilterOperator)
                                            };
                    using (SqlDataReader reader =
                        SqlServerHelper.ExecuteStoredProcedureQueryR(connection, "p_AddUpdateAlertRuleConfiguration", sqlParameters))
                    {
                        // As in CreateAlertRule, a second returned row triggers the failure
                        // exception, which the catch below wraps again.
                        bool first = true;
                        while (reader.Read())
                        {
                            alertConfiguration = DaoUtils.Instance.GetAlertRuleConfigurationFromReader(reader);
                            if (!first)
                            {
                                throw new DAOException(Messages.SavingAlertRuleConfigurationFailure);
                            }
                            first = false;
                        }
                    }
                }
            }
            catch(Exception e)
            {
                throw new DAOException(e.Message,e.InnerException);
            }
            // A missing row or an Id of 0 or less counts as a failed insert.
            if(alertConfiguration == null || alertConfiguration.Id <= 0)
            {
                throw new DAOException(Messages.SavingAlertRuleConfigurationFailure);
            }
            return alertConfiguration;
        }

        public AlertConfiguration UpdateAlertRuleConfiguration(AlertRule rule, AlertConfiguration config)
        {

            int affectedRows = 0;
            AlertConfiguration alertConfiguration = null;
            try
            {
                using (ISqlConnection connection = SqlServerHelper.OpenConnection(sqlServerConnectionInfo))
                {
                    var sqlParameters = new[]
                                            {
                                                SqlServerHelper.NewParameter("@Rule_ID", SqlDbType.Int, rule.Id),
                                                SqlServerHelper.NewParameter("@Rule_Configuration_ID", SqlDbType.Int, config.Id),
                                                SqlServerHelper.NewParameter("@Value", SqlDbType.NVarChar, config.Value),
                                                SqlServerHelper.NewParameter("@Property", SqlDbType.NVarChar, config.Property),
                                                SqlServerHelper.NewParameter("@Display", SqlDbType.NVarChar, config.Display),
                                                SqlServerHelper.NewParameter("@Enabled", SqlDbType.Bit, config.Enabled),
                                                SqlServerHelper.NewParameter("@FilterAction", SqlDbType.Int, config.FilterAction),
                                                SqlServerHelper.NewParameter("@FilterOperator", SqlDbType.Int, config.FilterOperator)
                                            };
                    using (SqlDataReader reader =
                        SqlServerHelper.ExecuteStoredProcedureQueryR(connection, "p_AddUpdateAlertRuleConfiguration", sqlParameters))
                    {
                        bool first = true;
                        while (reader.Read())
                        {
                            alertConfiguration = DaoUtils.Instance.GetAlertRuleConfigurationFromReader(reader);
                            if (!first)
                            {
                                throw new DAOException(Messages.SavingAlertRuleConfigurationFailure);
                            }
                            first = false;
                        }

                        // The affected row count comes from an optional second result set. Without
                        // it the count stays 0.
                        if (reader.NextResult())
                        {
                            while (reader.Read())
                            {
                                affectedRows = SqlDataReaderExtensions.ReadColumn<int>(reader, "affected_rows");
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                throw new DAOException(e.Message, e.InnerException);
            }
            // The saved-row check runs before the row-count check. An empty first result set is
            // therefore reported with the generic saving message, not the 'not updated' message.
            if(alertConfiguration == null || alertConfiguration.Id <= 0)
            {
                throw new DAOException(Messages.SavingAlertRuleConfigurationFailure);
            }
            if (affectedRows <= 0)
            {
                throw new DAOException(String.Format("Alert rule configuration {0} was not updated.",config.Id));
            }
            return alertConfiguration;
        }

        #endregion

        /// <summary>
        /// Server-side paging. Offset, limit, sorting and filters all become parameters of one
        /// procedure call. The page rows come from the first result set, and the totals come from
        /// the second.
        /// </summary>
        public PaginationWrapper<AlertRule> GetPagedAlertRules(int offset, int limit, Sorter sorter, IList<FilterProperty> filterBy)
        {
            // The wrapper and its page list exist before the query runs, so an empty result still
            // returns a usable, empty page.
            PaginationWrapper<AlertRule> paginationWrapper = new PaginationWrapper<AlertRule>(new List<AlertRule>(3));
            try
            {
                using (ISqlConnection connection = SqlServerHelper.OpenConnection(sqlServerConnectionInfo))
                {
                                
                    var parameters = new List<SqlParameter>(3);
                    DaoUtils.Instance.AddPaginationParameters(parameters, offset, limit);
                    DaoUtils.Instance.AddSortingParameters(parameters,sorter);
                    if(filterBy != null)
                    {
                        
                        // Each filter property is matched case-insensitively by lowercasing it.
                        // For example, "SeverityType" becomes "severitytype" and maps to
                        // @Filter_Severity. A null Property throws here and is wrapped by the
                        // catch.
                        foreach (FilterProperty filterProperty in filterBy)
                        {
                            string filterName = string.Empty;
                            switch(filterProperty.Property.ToLower())
                            {
                                case "severitytype":
                                    filterName = "@Filter_Severity";
                                    break;
                                case "alerttype":
                                    filterName = "@Filter_Type";
                                    break;
                                case "enabled":
                                    filterName = "@Filter_Enabled";
                                    break;
                                case "name":
                                    filterName = "@Filter_Name";
                                    break;
                            }
                            // An unrecognised property leaves filterName as string.Empty, and it
                            // is still passed to AddFilteringParameters together with that
                            // filter's values.
                            DaoUtils.Instance.AddFilteringParameters(parameters, filterName, filterProperty.Values);
                        }
                    }
                
                    using (SqlDataReader reader = SqlServerHelper.ExecuteStoredProcedureQueryR(connection, "p_GetAlertRules", parameters.ToArray()))
                    {
                        // Metadata is set before the rows are read, so it is never null on return,
                        // even when no rows come back.
                        paginationWrapper.Metadata = new StringHashMap<string>();

                        while (reader.Read())
                        {
                            paginationWrapper.Page.Add(DaoUtils.Instance.GetAlertRuleFromReader(reader));
                        }

                        // Totals are in the second result set. If it is missing, TotalCount keeps
                        // the wrapper's initial value and Metadata stays empty.
                        if (reader.NextResult())
                        {
                            while (reader.Read())
                            {
                                // The enabled count is stored as an invariant-culture string under
                                // "Rule.Enabled", so its digits do not depend on the server's
                                // regional settings.
                                paginationWrapper.Metadata.Add("Rule.Enabled", SqlDataReaderExtensions.ReadColumn<int>(reader, "total_enabled").ToString(CultureInfo.InvariantCulture));
                                paginationWrapper.TotalCount = SqlDataReaderExtensions.ReadColumn<int>(reader, "total");
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Unlike the other methods, this one passes the caught exception itself as the
                // inner exception, so the full original error is kept.
                throw new DAOException(e.Message,e);
            }
            return paginationWrapper;
        }

        /// <summary>
        /// Thin wrapper. The shared helper sends only the rule Id and the enabled flag to the
        /// add-or-update procedure.
        /// </summary>
        public AlertRule DisableAlertRule(int ruleId)
        {
            return SetAlertRuleEnabled(ruleId, false);
        }

        public AlertRule EnableAlertRule(int ruleId)
        {
            return SetAlertRuleEnabled(ruleId, true);
        }


        /// <summary>
        /// Removes the rule's configurations whose ids are not in the given list and returns the
        /// deleted count from the first row. A null list returns 0 without touching the database.
        /// </summary>
        public int DeleteAlertRuleConfigurationsNotIn(int ruleId, IList<AlertConfiguration> configurations)
        {
            if (configurations == null)
            {
                return 0;
            }
            int deletedRows = 0;
            try
            {
                using (ISqlConnection connection = SqlServerHelper.OpenConnection(sqlServerConnectionInfo))
                {
                    // The ids are joined into a comma-separated string. For configurations 4, 7
                    // and 9, the first pass sees an empty builder and adds no comma, which gives
                    // "4,7,9".
                    var ids = new StringBuilder();
                    foreach (var config in configurations)
                    {
                        ids.AppendFormat("{0}{1}",ids.Length > 0 ? "," : string.Empty,config.Id);
                    }
                    var sqlParameters = new[]
                                            {
                                                SqlServerHelper.NewParameter("@Rule_ID", SqlDbType.Int, ruleId),
                                                SqlServerHelper.NewParameter("@List_IDs", SqlDbType.NVarChar, ids.ToString())
                                            };
                    using (SqlDataReader reader = SqlServerHelper.ExecuteStoredProcedureQueryR(connection, "p_DeleteAlertConfigurationNotIn", sqlParameters))
                    {
                        // Only the first row is read. If no row comes back, the method returns 0
                        // and does not throw.
                        while (reader.Read())
                        {
                            deletedRows = SqlDataReaderExtensions.ReadColumn<int>(reader, "affected_rows");
                            break;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                throw new DAOException(e.Message, e.InnerException);
            }
            return deletedRows;
        }

        #endregion


        #region Private Methods

        /// <summary>
        /// Shared by EnableAlertRule and DisableAlertRule. It calls the same add-or-update
        /// procedure as UpdateAlertRule but sends only the Id and the flag, then applies the same
        /// affected_rows rule.
        /// </summary>
        private AlertRule SetAlertRuleEnabled(int ruleId, bool enabled)
        {
            AlertRule alertRule = null;
            int affectedRows = 0;
            try
            {
                using (ISqlConnection connection = SqlServerHelper.OpenConnection(sqlServerConnectionInfo))
                {
                    var sqlParameters = new[]
                                            {
                                                SqlServerHelper.NewParameter("@Rule_ID", SqlDbType.Int, ruleId),
                                                SqlServerHelper.NewParameter("@Enabled", SqlDbType.Bit, enabled)
                                            };
                    using (SqlDataReader reader = SqlServerHelper.ExecuteStoredProcedureQueryR(connection, "p_AddUpdateAlertRule", sqlParameters))
                    {
                        // The last row of the first result set becomes the returned rule. It may
                        // be null if that set is empty while the count is positive.
                        while (reader.Read())
                        {
                            alertRule = DaoUtils.Instance.GetAlertRuleFromReader(reader);
                        }

                        if (reader.NextResult())
                        {
                            while (reader.Read())
                            {
                                affectedRows = SqlDataReaderExtensions.ReadColumn<int>(reader, "affected_rows");
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                throw new DAOException(e.Message, e.InnerException);
            }
            // A count of 0, or a missing second result set, means the rule was not changed, and a
            // DAOException is thrown.
            if (affectedRows <= 0)
            {
                throw new DAOException(String.Format("Alert rule {0} was not updated.", ruleId));
            }
            return alertRule;
        }

        private IList<AlertRule> GetAll(bool includeAlertCount, string sortField = "", SortDirection sortDirection = SortDirection.Asc)
        {
            List<AlertRule> list = null;
            try
            {
                using (ISqlConnection connection = SqlServerHelper.OpenConnection(sqlServerConnectionInfo))
                {
                    var sqlParameters = new List<SqlParameter>(3);
                    sqlParameters.Add(SqlServerHelper.NewParameter("@Include_Alert_Count", SqlDbType.Bit, includeAlertCount));
                    // Sort parameters are sent only for a non-empty field name. A null sortField,
                    // possible through a Sorter whose Property is null, throws here and is wrapped
                    // as a DAOException.
                    if (!sortField.Equals(string.Empty))
                    {
                        // The sort field parameter has a fixed size of 50, and the direction enum
                        // is sent as its integer value.
                        sqlParameters.Add(SqlServerHelper.NewParameter("@Sort_Field", SqlDbType.NVarChar, 50, sortField));
                        sqlParameters.Add(SqlServerHelper.NewParameter("@Sort_Direction", SqlDbType.Int, (int)sortDirection));
                    }
                    using (SqlDataReader reader =
                        SqlServerHelper.ExecuteStoredProcedureQueryR(connection, "p_GetAllAlertRules", sqlParameters.ToArray()))
                    {
                        // The list is created only when the first row arrives, so a query that
                        // returns no rows makes the method return null, not an empty list.
                        bool first = true;
                        while (reader.Read())
                        {
                            if (first)
                            {
                                first = false;
                                list = new List<AlertRule>(5);
                            }
                            list.Add(new AlertRule
                                         {
                                             Id = SqlDataReaderExtensions.ReadColumn<int>(reader, "alert_rule_id"),
                                             Name = SqlDataReaderExtensions.ReadColumn<string>(reader, "name"),
                                             Description = SqlDataReaderExtensions.IsDBNull(reader, "description") ? string.Empty : SqlDataReaderExtensions.ReadColumn<string>(reader, "description"),
                                             AlertType = (AlertType)SqlDataReaderExtensions.ReadColumn<int>(reader, "alert_type"),
                                             Enabled = SqlDataReaderExtensions.ReadColumn<bool>(reader, "enabled"),
                                             SeverityType = (Severity)SqlDataReaderExtensions.ReadColumn<int>(reader, "severity_type"),
                                             AlertAction = (AlertAction)SqlDataReaderExtensions.ReadColumn<int>(reader, "alert_action"),
                                             ActiveAlertsCount =  includeAlertCount? SqlDataReaderExtensions.ReadColumn<int>(reader, "active_alerts_count"):(int?)null
                                         });
                        }
                    }
                }
            }
            catch (Exception e)
            {
                throw new DAOException(e.Message, e.InnerException);
            }
            return list;
        }

        private IList<AlertRule> GetAllFilterBy(string filterBy, bool includeAlertCount, string Name,        string sortField = "", SortDirection sortDirection = SortDirection.Asc)
        {
            List<AlertRule> list = null;
            try
            {
                using (ISqlConnection connection = SqlServerHelper.OpenConnection(sqlServerConnectionInfo))
                {
                    var sqlParameters = new List<SqlParameter>(3);
                    sqlParameters.Add(SqlServerHelper.NewParameter("@Include_Alert_Count", SqlDbType.Bit, includeAlertCount));
                    if (!sortField.Equals(string.Empty))
                    {
                        sqlParameters.Add(SqlServerHelper.NewParameter("@Sort_Field", SqlDbType.NVarChar, 50, sortField));
                        sqlParameters.Add(SqlServerHelper.NewParameter("@Sort_Direction", SqlDbType.Int, (int)sortDirection));
                    }
                    // filterBy and Name are sent without checks or trimming. Their meaning is
                    // decided entirely by the procedure.
                    sqlParameters.Add(SqlServerHelper.NewParameter("@FilterBy", SqlDbType.VarChar, filterBy));
                    sqlParameters.Add(SqlServerHelper.NewParameter("@Name", SqlDbType.VarChar, Name));
                    using (SqlDataReader reader =
                        SqlServerHelper.ExecuteStoredProcedureQueryR(connection, "p_GetAllAlertRulesFilterBy", sqlParameters.ToArray()))
                    {
                        bool first = true;
                        // The list is again created lazily on the first row, so callers of the
                        // filter variants must also handle a null result.
                        while (reader.Read())
                        {
                            if (first)
                            {
                                first = false;
                                list = new List<AlertRule>(5);
                            }
                            list.Add(new AlertRule
                                         {
                                             Id = SqlDataReaderExtensions.ReadColumn<int>(reader, "alert_rule_id"),
                                             Name = SqlDataReaderExtensions.ReadColumn<string>(reader, "name"),
                                             Description = SqlDataReaderExtensions.IsDBNull(reader, "description") ? string.Empty : SqlDataReaderExtensions.ReadColumn<string>(reader, "description"),
                                             AlertType = (AlertType)SqlDataReaderExtensions.ReadColumn<int>(reader, "alert_type"),
                                             Enabled = SqlDataReaderExtensions.ReadColumn<bool>(reader, "enabled"),
                                             SeverityType = (Severity)SqlDataReaderExtensions.ReadColumn<int>(reader, "severity_type"),
                                             AlertAction = (AlertAction)SqlDataReaderExtensions.ReadColumn<int>(reader, "alert_action"),
                                             ActiveAlertsCount = includeAlertCount ? SqlDataReaderExtensions.ReadColumn<int>(reader, "active_alerts_count") : (int?)null
                                         });
                        }
                    }
                }
            }
            catch (Exception e)
            {
                throw new DAOException(e.Message, e.InnerException);
            }
            return list;
        }
        #endregion
    }
}
