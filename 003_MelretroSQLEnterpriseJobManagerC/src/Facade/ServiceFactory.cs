/*
 * Supplies the application's service objects from one process-wide factory, and all of them except
 * the filter service are backed by a single data-access provider. Both are built lazily: the
 * factory on first access to Instance, and the provider on the first service request that needs
 * it. At that point configuration decides whether the provider is a stub or a repository-backed
 * implementation. Every getter creates a new service instance per call, and only the provider is
 * shared among them.
 */
using System;
using Melretro.SQLEnterpriseJobManager.Core.DAO;

namespace Melretro.SQLEnterpriseJobManager.Core.Facade
{
    public class ServiceFactory
    {
        /// <summary>
        /// Holds the one provider handed to services. Its delegate runs once, so configuration is
        /// read at first use, and later configuration changes are not seen by this instance.
        /// </summary>
        private readonly Lazy<IDAOProvider> provider;

        /// <summary>
        /// A Lazy built from a delegate alone uses thread-safe execution-and-publication mode, so
        /// concurrent first calls to Instance still yield one factory.
        /// </summary>
        private static readonly Lazy<ServiceFactory> instance = new Lazy<ServiceFactory>(() => { return new ServiceFactory(); });

        public static ServiceFactory Instance { get { return instance.Value; } }

        private IDAOProvider Provider { get { return provider.Value; } }

        private ServiceFactory()
        {
            // Deferring this keeps the private constructor free of configuration reads. If the
            // delegate throws, Lazy caches the exception and every later Provider access rethrows
            // it.
            provider = new Lazy<IDAOProvider>(() =>
            {
                IDAOProvider provider;
                // A true IsStub selects the stub provider, which takes no connection settings.
                // Otherwise the five repository settings configure the real provider.
                if (!ConfigurationFacade.Instance.IsStub)
                {
                    provider = new DAO.Impl.DAOProvider(ConfigurationFacade.Instance.RepositoryHost,
                        ConfigurationFacade.Instance.RepositoryDataBase,
                        ConfigurationFacade.Instance.RepositoryUser,
                        ConfigurationFacade.Instance.RepositoryPassword,
                        ConfigurationFacade.Instance.RepositoryAuthentication);
                   
                }
                else
                {
                    provider = new DAO.Stub.StubDAOProvider();
                }
                return provider;
            });
        }

        /// <summary>
        /// Like the getters below, this wraps the shared provider in a new service, and the first
        /// such call triggers provider creation.
        /// </summary>
        public Services.JobService GetJobService()
        {
            return new Services.JobService(Provider);
        }

        public Services.TaskService GetTaskService()
        {
            return new Services.TaskService(Provider);
        }

        public Services.WidgetService GetWidgetService()
        {
            return new Services.WidgetService(Provider);
        }

        public Services.JobPerformanceService GetJobPerformanceService()
        {
            return new Services.JobPerformanceService(Provider);
        }

        public Services.JobTrendService GetJobTrendService()
        {
            return new Services.JobTrendService(Provider);
        }

        public Services.InstanceService GetInstanceService()
        {
            return new Services.InstanceService(Provider);
        }

        public Services.AlertRuleService GetRuleService()
        {
            return new Services.AlertRuleService(Provider);
        }

        /// <summary>
        /// Unlike the other getters, this passes no provider, so it never forces the provider to be
        /// built.
        /// </summary>
        public Services.FilterService GetFilterService()
        {
            return new Services.FilterService();
        }

        public Services.Digester.ProcesorHandler GetProcesorHandler()
        {
            return new Services.Digester.ProcesorHandler(Provider);
        }

        public Services.CollectorService GetCollectorService()
        {
            return new Services.CollectorService(Provider);
        }

        public Services.Digester.Digester GetDigester()
        {
            return new Services.Digester.Digester(Provider);
        }

        public Services.ProductService GetProductService()
        {
            return new Services.ProductService(Provider);
        }

        public Services.LicenseService GetLicenseService()
        {
            return new Services.LicenseService(Provider);
        }

        public Services.RepositoryService GetRepositoryService()
        {
            return new Services.RepositoryService(Provider);
        }

        public Services.EmailNotificationService GetEmailSuscriptionService()
        {
            return new Services.EmailNotificationService(Provider);
        }

        public Services.JobChainService GetJobChainService()
        {
            return new Services.JobChainService(Provider);
        }

        public Services.JobChainAlertService GetAlertService()
        {
            return new Services.JobChainAlertService(Provider);
        }
        public Services.UserService GetUserService()
        {
            return new Services.UserService(Provider);
        }

        public Services.JobOverlapService GetJobOverlapService()
        {
            return new Services.JobOverlapService(Provider);
        }

        public Services.FilteredViewService GetFilteredViewService()
        {
            return new Services.FilteredViewService(Provider);
        }

        /// <summary>
        /// Shares the provider like the rest, so in stub mode it also works against the stub.
        /// </summary>
        public Services.LogService GetLogService()
        {
            return new Services.LogService(Provider);
        }
    }
}
