/*
 * Acts as a factory for the repository data-access objects. The constructor turns the repository
 * host, database, credentials and authentication setting into one SQL Server connection
 * description. Every getter then returns a newly constructed DAO or unit of work built from that
 * description. Nothing is cached, so two calls to the same getter yield two separate objects. The
 * connection settings are fixed once the provider is constructed.
 */
using Melretro.SQLEnterpriseJobManager.Common;
using Melretro.SQLEnterpriseJobManager.Common.SqlServer;
using Melretro.SQLEnterpriseJobManager.Common.Helpers;
using System;

namespace Melretro.SQLEnterpriseJobManager.Core.DAO.Impl
{
    public class DAOProvider : IDAOProvider
    {
        /// <summary>
        /// Set once in the constructor and passed to every DAO and unit of work this provider
        /// builds; nothing here reassigns it afterwards.
        /// </summary>
        private SqlServerConnectionInfo sqlServerConnectionInfo;

        /// <summary>
        /// The authentication text is converted to a security model by SqlServerHelper before the
        /// connection description is built, while user and password are passed along unchanged.
        /// </summary>
        public DAOProvider(String repositoryHost, String repositoryDataBase, String repositoryUser, String repositoryPassword, String repositoryAuthentication)
        {
            // The connection timeout is fixed at 60 for every object this provider creates,
            // whatever arguments the caller supplies.
            sqlServerConnectionInfo = new SqlServerConnectionInfo(repositoryHost, repositoryDataBase, SqlServerHelper.GetSecurityModel(repositoryAuthentication), repositoryUser, repositoryPassword)
            {
                ConnectionTimeout = 60
            };
        }

        public IJobDAO GetJobDAO()
        {
            return new JobDAO(sqlServerConnectionInfo);
        }

        public ITaskDAO GetTaskDAO()
        {
            return new TaskDAO(sqlServerConnectionInfo);
        }

        public IRolesDAO GetRolesDAO()
        {
            return new RolesDAO(sqlServerConnectionInfo);
        }

        public IInstanceDAO GetInstanceDAO()
        {
            return new InstanceDAO(sqlServerConnectionInfo);
        }

        public IJobTrendDAO GetJobTrendDAO()
        {
            return new JobTrendDAO(sqlServerConnectionInfo);
        }

        public IJobPerformanceDAO GetJobPerformanceDAO()
        {
            return new JobPerformanceDAO(sqlServerConnectionInfo);
        }

        public IAlertRuleDAO GetAlertRuleDAO()
        {
            return new AlertRuleDAO(sqlServerConnectionInfo);
        }

        public IAlertDAO GetAlertDAO()
        {
            return new AlertDAO(sqlServerConnectionInfo);
        }

        /// <summary>
        /// Receives the same connection settings as the individual DAOs, so it points at the same
        /// repository database.
        /// </summary>
        public IUnitOfWork GetUnitOfWork()
        {
            return new UnitOfWork(sqlServerConnectionInfo);
        }

        public ILicenseDAO GetLicenseDAO()
        {
            return new LicenseDAO(sqlServerConnectionInfo);
        }

        public IRepositoryDAO GetRepositoryDAO()
        {
            return new RepositoryDAO(sqlServerConnectionInfo);
        }

        public INotificationsDAO GetNotificationDAO()
        {
            return new NotificationDAO(sqlServerConnectionInfo);
        }

        public IProductConfigurationDAO GetProductConfigurationDAO()
        {
            return new ProductConfigurationDAO(sqlServerConnectionInfo);
        }

        /// <summary>
        /// Builds exactly what GetAlertDAO builds, an AlertDAO on the same connection settings;
        /// only the method name differs.
        /// </summary>
        public IAlertDAO GetJobChainAlertDAO()
        {
            return new AlertDAO(sqlServerConnectionInfo);
        }

        public IJobChainDAO GetJobChainDAO()
        {
            return new JobChainDAO(sqlServerConnectionInfo);
        }

        public IUsersDAO GetUsersDAO()
        {
            return new UsersDAO(sqlServerConnectionInfo);
        }

        public IWidgetDAO GetWidgetDAO()
        {
            return new WidgetDAO(sqlServerConnectionInfo);
        }

        public IJobOverlapDAO GetJobOverlapDAO()
        {
            return new JobOverlapDAO(sqlServerConnectionInfo);
        }

        public IFilteredViewDAO GetFilteredViewDAO()
        {
            return new FilteredViewDAO(sqlServerConnectionInfo);
        }

        public ILogRecordDAO GetLogRecordDAO()
        {
            return new LogRecordDAO(sqlServerConnectionInfo);
        }
    }
}
