/*
 * Reads and writes email notification settings as named product configuration values, and reads or
 * changes alert subscriptions and user lists through SQL Server stored procedures, one plain query
 * and one REST call. The email settings go through ServiceFacade.Instance.ProductService one key
 * at a time, using the key constants below. The database methods map each result row to a domain
 * object. The paged reads expect a page of rows followed by a second result set that holds the
 * total. Every database method except GetUsersFromEJM rethrows failures as DAOException;
 * GetUsersFromEJM logs query errors and returns what it has read.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;

using Melretro.SQLEnterpriseJobManager.Common;
using Melretro.SQLEnterpriseJobManager.Common.Helpers;
using Melretro.SQLEnterpriseJobManager.Common.Rest;
using Melretro.SQLEnterpriseJobManager.Common.SqlServer;
using Melretro.SQLEnterpriseJobManager.Core.Domain;
using Melretro.SQLEnterpriseJobManager.Core.Exceptions;
using Melretro.SQLEnterpriseJobManager.Core.Facade;

using EnumerationExtensions = Melretro.SQLEnterpriseJobManager.Common.Extensions.EnumerationExtensions;
using SqlDataReaderExtensions = Melretro.SQLEnterpriseJobManager.Common.Extensions.SqlDataReaderExtensions;

namespace Melretro.SQLEnterpriseJobManager.Core.DAO.Impl
{
    /// <summary>
    /// Data access for notification settings, alert subscriptions and user lists. Each call opens
    /// its own connection from the stored connection info and disposes it before returning.
    /// </summary>
    public class NotificationDAO : INotificationsDAO
    {
        /// <summary>
        /// Shared by all instances; it is used only to log the user count from the REST call and
        /// query errors in GetUsersFromEJM.
        /// </summary>
        private static TracerX.Logger logger = TracerX.Logger.GetLogger(typeof(NotificationDAO));

        /// <summary>
        /// Keys under which each email setting is stored as a product configuration value. The
        /// getter and the setter below use the same constants, so renaming one would stop a
        /// previously saved value from being found.
        /// </summary>
        private const string NotificationSmtpServerName = "NotificationSmtpServerName";
        private const string NotificationUserName = "NotificationUserName";
        private const string NotificationSmtpServerPort = "NotificationSmtpServerPort";
        private const string NotificationUseSsl = "NotificationUseSsl";
        private const string NotificationReplyToAddr = "NotificationReplyToAddr";
        private const string NotificationFooter = "NotificationFooter";
        private const string NotificationFromAddr = "NotificationFromAddr";
        private const string NotificationEncryptedPassword = "NotificationEncryptedPassword";

        /// <summary>
        /// Set once in the constructor and read by every database method to open a fresh
        /// connection, so the instance keeps no open connection between calls.
        /// </summary>
        private SqlServerConnectionInfo sqlServerConnectionInfo;

        public NotificationDAO(SqlServerConnectionInfo connection)
        {
            sqlServerConnectionInfo = connection;
        }

        /// <see cref="INotificationsDAO#GetEmailNotificationConfiguration()"/>
        public EmailNotificationConfiguration GetEmailNotificationConfiguration()
        {
            // Each property is fetched with its own ProductService call. The port and SSL strings
            // go through NullIfEmpty first, because Convert.ToInt32 and Convert.ToBoolean throw
            // FormatException on an empty string but return 0 and false for null. For example, an
            // unset port yields 0 and a stored "587" yields 587.
            var emailNotificationConfiguration = new EmailNotificationConfiguration
            {
                SmtpServerName = ServiceFacade.Instance.ProductService.GetProductConfiguration(NotificationSmtpServerName),
                UserName = ServiceFacade.Instance.ProductService.GetProductConfiguration(NotificationUserName),
                SmtpServerPort = Convert.ToInt32(NullIfEmpty(ServiceFacade.Instance.ProductService.GetProductConfiguration(NotificationSmtpServerPort))),
                UseSsl = Convert.ToBoolean(NullIfEmpty(ServiceFacade.Instance.ProductService.GetProductConfiguration(NotificationUseSsl))),
                ReplyToAddr = ServiceFacade.Instance.ProductService.GetProductConfiguration(NotificationReplyToAddr),
                Footer = ServiceFacade.Instance.ProductService.GetProductConfiguration(NotificationFooter),
                FromAddr = ServiceFacade.Instance.ProductService.GetProductConfiguration(NotificationFromAddr),
                EncryptedPassword = ServiceFacade.Instance.ProductService.GetProductConfiguration(NotificationEncryptedPassword),
            };

            return emailNotificationConfiguration;
        }

        /// <summary>
        /// Maps null and the empty string to null so the Convert calls above fall back to their
        /// defaults instead of throwing; any other string is returned unchanged.
        /// </summary>
        private static string NullIfEmpty(string value)
        {
            return string.IsNullOrEmpty(value) ? null : value;
        }

        /// <see cref="INotificationsDAO#setEmailNotificationConfiguration()"/>
        public void SetEmailNotificationConfiguration(EmailNotificationConfiguration emailNotificationConfiguration)
        {
            // Writes each setting under its key, passing the port as an int and the SSL flag as a
            // bool rather than as strings. If a later call throws, the earlier calls have already
            // run and nothing here undoes them.
            ServiceFacade.Instance.ProductService.SetProductConfiguration(NotificationSmtpServerName, emailNotificationConfiguration.SmtpServerName);
            ServiceFacade.Instance.ProductService.SetProductConfiguration(NotificationUserName, emailNotificationConfiguration.UserName);
            ServiceFacade.Instance.ProductService.SetProductConfiguration(NotificationSmtpServerPort, emailNotificationConfiguration.SmtpServerPort);
            ServiceFacade.Instance.ProductService.SetProductConfiguration(NotificationUseSsl, emailNotificationConfiguration.UseSsl);
            ServiceFacade.Instance.ProductService.SetProductConfiguration(NotificationReplyToAddr, emailNotificationConfiguration.ReplyToAddr);
            ServiceFacade.Instance.ProductService.SetProductConfiguration(NotificationFooter, emailNotificationConfiguration.Footer);
            ServiceFacade.Instance.ProductService.SetProductConfiguration(NotificationFromAddr, emailNotificationConfiguration.FromAddr);
            ServiceFacade.Instance.ProductService.SetProductConfiguration(NotificationEncryptedPassword, emailNotificationConfiguration.EncryptedPassword);
        }

        /// ReSharper disable once InconsistentNaming
        private readonly string GET_ALL_EJM_USERS = "SELECT * FROM [dbo].[Users]";

        /// <see cref="INotificationsDAO#GetSubscriptionsByRuleId()"/>
        public IList<UserSubscription> GetSubscriptionsByRuleId(int alertRuleId)
        {
            // Each row that p_GetNotificationsUsersById returns for the rule becomes one
            // UserSubscription; when no rows match, the empty list is returned.
            var userSubscriptions = new List<UserSubscription>();
            try
            {
                using (var connection = SqlServerHelper.OpenConnection(sqlServerConnectionInfo))
                {
                    var parameters = new[] { 
                        SqlServerHelper.NewParameter("@Rule_Id", System.Data.SqlDbType.Int, alertRuleId),
                    };
                    // The nested using blocks dispose the reader before the connection, and both
                    // are disposed even when reading throws.
                    using (var reader = SqlServerHelper.ExecuteStoredProcedureQueryR(connection, "p_GetNotificationsUsersById", parameters))
                    {
                        while (reader.Read())
                        {
                            userSubscriptions.Add(new UserSubscription
                            {
                                Id = SqlDataReaderExtensions.ReadColumn<int>(reader, "subscription_id"),
                                UserId = SqlDataReaderExtensions.ReadColumn<int>(reader, "user_id"),
                                Severity = SqlDataReaderExtensions.ReadColumn<Severity>(reader, "severity"),
                                AlertRuleId = SqlDataReaderExtensions.ReadColumn<int>(reader, "alertrule_id")
                            });
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure, including failing to open the connection, becomes a DAOException
                // that carries the caught exception's message and its InnerException, not the
                // caught exception itself.
                throw new DAOException(ex.Message, ex.InnerException);
            }

            return userSubscriptions;
        }


        /// <see cref="INotificationsDAO#GetSubscriptionsBySeverity()"/>
        public IList<UserSubscription> GetSubscriptionsBySeverity(Severity severity)
        {
            // Same row mapping and error handling as GetSubscriptionsByRuleId, but the stored
            // procedure selects by the severity value instead of a rule id.
            var userSubscriptions = new List<UserSubscription>();
            try
            {
                using (var connection = SqlServerHelper.OpenConnection(sqlServerConnectionInfo))
                {
                    var parameters = new[] { 
                        SqlServerHelper.NewParameter("@Severity", System.Data.SqlDbType.Int, severity)
                    };
                    using (var reader = SqlServerHelper.ExecuteStoredProcedureQueryR(connection, "p_GetNotificationsUsersBySeverity", parameters))
                    {
                        while (reader.Read())
                        {
                            userSubscriptions.Add(new UserSubscription
                            {
                                Id = SqlDataReaderExtensions.ReadColumn<int>(reader, "subscription_id"),
                                UserId = SqlDataReaderExtensions.ReadColumn<int>(reader, "user_id"),
                                Severity = SqlDataReaderExtensions.ReadColumn<Severity>(reader, "severity"),
                                AlertRuleId = SqlDataReaderExtensions.ReadColumn<int>(reader, "alertrule_id")
                            });
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw new DAOException(ex.Message, ex.InnerException);
            }

            return userSubscriptions;
        }


        public CommonUserCollection GetUsersFromMelretroCore()
        {
            // No database is used here: the users come from a GET request to the configured core
            // services base URL with "/Users" appended, and the JSON body is deserialized into a
            // CommonUserCollection.
            var url = ConfigurationFacade.Instance.CoreServicesBaseUrl + "/Users";
            var restClient = new RestClient { EndPoint = url, Method = HttpVerb.GET };
            var serializedUsers = restClient.MakeRequest();
            var users = JsonHelper.FromJSON<CommonUserCollection>(serializedUsers);
            // The null check guards only the log line; a null deserialization result is still
            // returned, so callers must handle null.
            if (users != null)
            {
                logger.InfoFormat("There were {0} users returned by the common layer", users.Count);


            }
            return users;
        }

        /// <summary>
        /// Reads every row of the Users table into CommonUser objects from the ID, UserName and
        /// EmailAddress columns; unlike the other database methods, it never throws a DAOException
        /// itself.
        /// </summary>
        public CommonUserCollection GetUsersFromEJM()
        {
            var users = new CommonUserCollection();

            // This connection is opened outside any using block and is disposed in the finally
            // block below.
            var connection = SqlServerHelper.OpenConnection(sqlServerConnectionInfo);

            // Only the query and the reading sit inside this try. A failure to open the connection
            // above goes straight to the caller, while a failure during the query or the reading
            // is logged and the users added before it are returned, possibly none.
            try
            {
                var query = string.Format(GET_ALL_EJM_USERS);
                using (var reader = SqlServerHelper.ExecuteQueryR(connection, query))
                {
                    while (reader.Read())
                    {
                        users.Add(new CommonUser
                        {
                            Id = SqlDataReaderExtensions.ReadColumn<int>(reader, "ID"),
                            Name = SqlDataReaderExtensions.ReadColumn<string>(reader, "UserName"),
                            EmailAddress = SqlDataReaderExtensions.ReadColumn<string>(reader, "EmailAddress"),
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error("Error while getting users from EJM - " + ex.Message);
            }
            finally
            {
                connection.Dispose();
            }

            return users;
        }

        /// <see cref="INotificationsDAO#CreateUserSubscription()"/>
        public UserSubscription CreateUserSubscription(UserSubscription userSubscription)
        {
            // Stays null if the stored procedure returns no row, and in that case null is
            // returned.
            UserSubscription userSubsResult = null;
            try
            {
                using (var connection = SqlServerHelper.OpenConnection(sqlServerConnectionInfo))
                {
                    var parameters = new[] {
                        SqlServerHelper.NewParameter("@User_Id", System.Data.SqlDbType.Int, userSubscription.UserId),
                        SqlServerHelper.NewParameter("@Alert_Rule_Id", System.Data.SqlDbType.Int, userSubscription.AlertRuleId),
                        SqlServerHelper.NewParameter("@Severity", System.Data.SqlDbType.Int, userSubscription.Severity)
                    };
                    using (var reader = SqlServerHelper.ExecuteStoredProcedureQueryR(connection, "p_AddUserSubscription", parameters.ToArray()))
                    {
                        while (reader.Read())
                        {
                            // The caller's own object is returned, with its Id overwritten from
                            // the first row's subscription_id; any later rows are ignored.
                            userSubsResult = userSubscription;
                            userSubsResult.Id = SqlDataReaderExtensions.ReadColumn<int>(reader, "subscription_id");
                            break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw new DAOException(ex.Message, ex.InnerException);
            }

            return userSubsResult;
        }

        /// <see cref="INotificationsDAO#DeleteUserSubscription()"/>
        public UserSubscription DeleteUserSubscription(int subscriptionId)
        {
            // The result carries only the id; no other field is filled in from the database.
            var result = new UserSubscription { Id = subscriptionId };
            var rowsAffected = 0;

            try
            {
                using (var connection = SqlServerHelper.OpenConnection(sqlServerConnectionInfo))
                {
                    var parameters = new[] {
                        SqlServerHelper.NewParameter("@Subscription_ID", System.Data.SqlDbType.Int, subscriptionId)
                    };
                    using (var reader = SqlServerHelper.ExecuteStoredProcedureQueryR(connection, "p_DeleteUserSubscription", parameters))
                    {
                        while (reader.Read())
                        {
                            // Only the first row's affected_rows value is read.
                            rowsAffected = SqlDataReaderExtensions.ReadColumn<int>(reader, "affected_rows");
                            break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw new DAOException(ex.Message, ex.InnerException);
            }

            // This check comes after the try, so its DAOException is not wrapped again by the
            // catch. It fires both when the procedure returns no row, leaving the count at 0, and
            // when it reports zero rows deleted.
            if (rowsAffected <= 0)
            {
                throw new DAOException(string.Format("user subscription {0} was not deleted.", subscriptionId));
            }

            return result;
        }

        /// <see cref="INotificationsDAO#GetPagedUserSubscriptions(int offset, int limit, Sorter sorter, IList<FilterProperty> filterBy)"/>
        public PaginationWrapper<UserSubscription> GetPagedUserSubscriptions(int offset, int limit, Sorter sorter, IList<FilterProperty> filterBy)
        {
            // Starts with an empty page and a total of 0, which the caller keeps if the procedure
            // returns no rows or no second result set.
            var result = new PaginationWrapper<UserSubscription>(new List<UserSubscription>(3), 0);

            try
            {
                using (var connection = SqlServerHelper.OpenConnection(sqlServerConnectionInfo))
                {
                    var parameters = new List<SqlParameter>(3);
                    // DaoUtils adds the pagination and sorting parameters before any filter
                    // parameters; the initial capacity of 3 is only a starting size, and the list
                    // grows as filters are added.
                    DaoUtils.Instance.AddPaginationParameters(parameters, offset, limit);
                    DaoUtils.Instance.AddSortingParameters(parameters, sorter);

                    if (filterBy != null)
                    {
                        foreach (var filterProperty in filterBy)
                        {
                            var parameterName = string.Empty;

                            // Property names match case-insensitively; for example, "UserId"
                            // becomes "userid" and maps to @Filter_UserId. A property not listed
                            // leaves parameterName as string.Empty, and AddFilteringParameters is
                            // still called with it.
                            switch (filterProperty.Property.ToLower())
                            {
                                case "severity":
                                    parameterName = "@Filter_Severity";
                                    break;

                                case "userid":
                                    parameterName = "@Filter_UserId";
                                    break;
                                case "alertruleid":
                                    parameterName = "@Filter_AlertRuleId";
                                    break;
                            }

                            // Receives each filter's Values list; two filters on the same property
                            // lead to two calls with the same parameter name.
                            DaoUtils.Instance.AddFilteringParameters(parameters, parameterName, filterProperty.Values);
                        }
                    }

                    using (var reader = SqlServerHelper.ExecuteStoredProcedureQueryR(connection, "p_GetUserSubscriptions", parameters.ToArray()))
                    {
                        // The metadata is replaced with an empty map once the procedure has
                        // returned a reader.
                        result.Metadata = new StringHashMap<string>();
                        while (reader.Read())
                        {
                            // In the first result set, each row becomes one page entry through
                            // DaoUtils.
                            result.Page.Add(DaoUtils.Instance.GetUserSubscriptionFromReader(reader));
                        }

                        // The second result set holds the total; if it has several rows, the last
                        // row's value is kept.
                        if (reader.NextResult())
                        {
                            while (reader.Read())
                            {
                                result.TotalCount = SqlDataReaderExtensions.ReadColumn<int>(reader, "total");
                            }
                        }
                    }

                }
            }
            catch (Exception ex)
            {
                // Here the caught exception itself becomes the inner exception, whereas the other
                // methods pass its InnerException.
                throw new DAOException(ex.Message, ex);
            }

            return result;
        }


        /// <see cref="INotificationsDAO#CreateUserSubscriptionForJobChain()"/>
        public JobChainUserSubscription CreateUserSubscriptionForJobChain(JobChainUserSubscription userSubscription)
        {
            // Follows the same pattern as CreateUserSubscription, but sends the alert and job
            // chain ids instead of a rule id and severity. The caller's object comes back with its
            // Id set from the first row, or null is returned when there is no row.
            JobChainUserSubscription userSubsResult = null;
            try
            {
                using (var connection = SqlServerHelper.OpenConnection(sqlServerConnectionInfo))
                {
                    var parameters = new[] {
                        SqlServerHelper.NewParameter("@User_Id", System.Data.SqlDbType.Int, userSubscription.UserId),
                        SqlServerHelper.NewParameter("@Alert_Id", System.Data.SqlDbType.Int, userSubscription.AlertId),
                        SqlServerHelper.NewParameter("@JobChain_Id", System.Data.SqlDbType.Int, userSubscription.JobchainId)
                    };
                    using (var reader = SqlServerHelper.ExecuteStoredProcedureQueryR(connection, "p_AddUserSubscriptionForJobChainAlert", parameters.ToArray()))
                    {
                        while (reader.Read())
                        {
                            userSubsResult = userSubscription;
                            userSubsResult.Id = SqlDataReaderExtensions.ReadColumn<int>(reader, "subscription_id");
                            break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw new DAOException(ex.Message, ex.InnerException);
            }

            return userSubsResult;
        }

        /// <see cref="INotificationsDAO#GetPagedUserSubscriptionsForJobChain(int offset, int limit, Sorter sorter, IList<FilterProperty> filterBy)"/>
        public PaginationWrapper<JobChainUserSubscription> GetPagedUserSubscriptionsForJobChain(int offset, int limit, Sorter sorter, IList<FilterProperty> filterBy)
        {
            // Mirrors GetPagedUserSubscriptions using p_GetUserSubscriptionsForJobChain and the
            // job chain row reader; the filter switch accepts "alertid" where the other method
            // accepts "alertruleid".
            var result = new PaginationWrapper<JobChainUserSubscription>(new List<JobChainUserSubscription>(3), 0);

            try
            {
                using (var connection = SqlServerHelper.OpenConnection(sqlServerConnectionInfo))
                {
                    var parameters = new List<SqlParameter>(3);
                    DaoUtils.Instance.AddPaginationParameters(parameters, offset, limit);
                    DaoUtils.Instance.AddSortingParameters(parameters, sorter);

                    if (filterBy != null)
                    {
                        foreach (var filterProperty in filterBy)
                        {
                            var parameterName = string.Empty;

                            switch (filterProperty.Property.ToLower())
                            {
                                case "severity":
                                    parameterName = "@Filter_Severity";
                                    break;

                                case "userid":
                                    parameterName = "@Filter_UserId";
                                    break;
                                case "alertid":
                                    parameterName = "@Filter_AlertId";
                                    break;
                            }

                            DaoUtils.Instance.AddFilteringParameters(parameters, parameterName, filterProperty.Values);
                        }
                    }

                    using (var reader = SqlServerHelper.ExecuteStoredProcedureQueryR(connection, "p_GetUserSubscriptionsForJobChain", parameters.ToArray()))
                    {
                        result.Metadata = new StringHashMap<string>();
                        while (reader.Read())
                        {
                            result.Page.Add(DaoUtils.Instance.GetUserSubscriptionForJobChainFromReader(reader));
                        }

                        if (reader.NextResult())
                        {
                            while (reader.Read())
                            {
                                result.TotalCount = SqlDataReaderExtensions.ReadColumn<int>(reader, "total");
                            }
                        }
                    }

                }
            }
            catch (Exception ex)
            {
                throw new DAOException(ex.Message, ex);
            }

            return result;
        }

        /// <see cref="INotificationsDAO#GetSubscriptionsByAlertId()"/>
        public IList<JobChainUserSubscription> GetSubscriptionsByAlertId(int alertId)
        {
            // Rows map to JobChainUserSubscription with only the subscription, user and alert ids;
            // JobchainId is not read from the result.
            var userSubscriptions = new List<JobChainUserSubscription>();
            try
            {
                using (var connection = SqlServerHelper.OpenConnection(sqlServerConnectionInfo))
                {
                    var parameters = new[] { 
                        SqlServerHelper.NewParameter("@Alert_Id", System.Data.SqlDbType.Int, alertId),
                    };
                    using (var reader = SqlServerHelper.ExecuteStoredProcedureQueryR(connection, "p_GetNotificationsUsersByIdForJobChain", parameters))
                    {
                        while (reader.Read())
                        {
                            userSubscriptions.Add(new JobChainUserSubscription
                            {
                                Id = SqlDataReaderExtensions.ReadColumn<int>(reader, "subscription_id"),
                                UserId = SqlDataReaderExtensions.ReadColumn<int>(reader, "user_id"),
                                AlertId = SqlDataReaderExtensions.ReadColumn<int>(reader, "alert_id"),
                            });
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw new DAOException(ex.Message, ex.InnerException);
            }

            return userSubscriptions;
        }

        /// <summary>
        /// Set Edition EJM related
        /// </summary>
        /// <param name="keyConfig"></param>
        /// <param name="valueConfig"></param>
        public void SetConfigurationForProduct(string keyConfig, string valueConfig)
        {
            // Passes the key and value unchanged to ProductService.
            ServiceFacade.Instance.ProductService.SetProductConfiguration(keyConfig, valueConfig);
        }

        /// <summary>
        /// Get Configuration For Product
        /// </summary>
        /// <param name="keyConfig"></param>
        /// <returns></returns>
        public IList<string> GetConfigurationForProduct(string keyConfig)
        {

            // The result is always a list with exactly one element, the value read for the key.
            IList<string> listConfig = new List<string>();
            var result = ServiceFacade.Instance.ProductService.GetProductConfiguration(keyConfig);
            // Only the exact, case-sensitive key "ScheduleProjection" gets a fallback: when its
            // stored value counts as empty by EnumerationExtensions.IsNullOrEmpty, "45" is
            // returned instead. Other keys return their value as stored, which may be empty.
            if ("ScheduleProjection".Equals(keyConfig))
            {
                if (EnumerationExtensions.IsNullOrEmpty(result))
                {
                    result = "45";
                }
            }

            listConfig.Add(result);

            return listConfig;
        }
    }
}
