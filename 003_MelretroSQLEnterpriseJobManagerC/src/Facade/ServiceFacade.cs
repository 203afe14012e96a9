/*
 * Program-wide access point that hands out one shared object per service type. The facade is
 * created lazily on the first Instance read, and its constructor only wraps each ServiceFactory
 * getter in a Lazy, so no service is built until its property is first read. Each property then
 * returns that same object on every later read, and a service whose property is never read is
 * never created. Properties may be read in any order, since no getter here depends on another.
 */
namespace Melretro.SQLEnterpriseJobManager.Core.Facade
{
    using Melretro.SQLEnterpriseJobManager.Core.Services;
    using Melretro.SQLEnterpriseJobManager.Core.Services.Digester;
    using System;

    /// <summary>
    /// Program wide access to the services
    /// </summary>    
    public class ServiceFacade
    {
        /// <summary>
        /// Singleton instance of the ServiceFacade.
        /// </summary>
        public static ServiceFacade Instance
        {
            // The default Lazy mode is thread-safe, so threads racing on the first read all get
            // the same facade.
            get { return instance.Value; }
        }

        /// <summary>
        /// Singleton instance of the facade
        /// </summary>
        private static readonly Lazy<ServiceFacade> instance = new Lazy<ServiceFacade>(() =>
        {
            return new ServiceFacade();
        });

        /// <summary>
        /// Constructor, kept private to discourage singleton abuse
        /// </summary>
        private ServiceFacade()
        {
            // Each Lazy uses the default thread-safe mode: its factory runs at most once, and if
            // it throws, the exception is cached and rethrown on every later read of that property
            // without calling ServiceFactory again.
            this.jobService = new Lazy<JobService>(() => ServiceFactory.Instance.GetJobService());
            this.taskService = new Lazy<TaskService>(() => ServiceFactory.Instance.GetTaskService());
            this.widgetService = new Lazy<WidgetService>(() => ServiceFactory.Instance.GetWidgetService());
            this.jobChainService = new Lazy<JobChainService>(() => ServiceFactory.Instance.GetJobChainService());
            this.jobTrendService = new Lazy<JobTrendService>(() => ServiceFactory.Instance.GetJobTrendService());
            this.jobPerformanceService = new Lazy<JobPerformanceService>(() => ServiceFactory.Instance.GetJobPerformanceService());
            this.instanceService = new Lazy<InstanceService>(() => ServiceFactory.Instance.GetInstanceService());
            // Property and factory names differ here: AlertRuleService is built by GetRuleService.
            this.alertRuleService = new Lazy<AlertRuleService>(() => ServiceFactory.Instance.GetRuleService());
            this.filterService = new Lazy<FilterService>(() => ServiceFactory.Instance.GetFilterService());
            this.procesorHandler = new Lazy<ProcesorHandler>(() => ServiceFactory.Instance.GetProcesorHandler());
            this.collectorService = new Lazy<CollectorService>(() => ServiceFactory.Instance.GetCollectorService());
            this.digester = new Lazy<Digester>(() => ServiceFactory.Instance.GetDigester());
            this.productService = new Lazy<ProductService>(() => ServiceFactory.Instance.GetProductService());
            this.licenseService = new Lazy<LicenseService>(() => ServiceFactory.Instance.GetLicenseService());
            this.repositoryService = new Lazy<RepositoryService>(() => ServiceFactory.Instance.GetRepositoryService());
            // The EmailSuscriptionService property is backed by an EmailNotificationService built
            // by GetEmailSuscriptionService.
            this.emailSuscriptionService = new Lazy<EmailNotificationService>(() => ServiceFactory.Instance.GetEmailSuscriptionService());
            // JobChainAlertService comes from GetAlertService, not from a method named after it.
            this.jobChainAlertService = new Lazy<JobChainAlertService>(() => ServiceFactory.Instance.GetAlertService());
            this.userService = new Lazy<UserService>(() => ServiceFactory.Instance.GetUserService());
            this.jobOverlapService = new Lazy<JobOverlapService>(() => ServiceFactory.Instance.GetJobOverlapService());
            this.filteredViewService = new Lazy<FilteredViewService>(() => ServiceFactory.Instance.GetFilteredViewService());
            this.logService = new Lazy<LogService>(() => ServiceFactory.Instance.GetLogService());
        }

        /// <summary>
        /// job service
        /// </summary>
        public JobService JobService
        {
            get
            {
                // The first read calls GetJobService; every later read returns that same object.
                return this.jobService.Value;
            }
        }
        /// <summary>
        /// user service
        /// </summary>
        public UserService UserService
        {
            get
            {
                // Backed by GetUserService, which is called at most once across all reads.
                return this.userService.Value;
            }
        }

        /// <summary>
        /// task service
        /// </summary>
        public TaskService TaskService
        {
            get
            {
                // The first read builds the task service through ServiceFactory; later reads reuse
                // it.
                return this.taskService.Value;
            }
        }

        /// <summary>
        /// widget service
        /// </summary>
        public WidgetService WidgetService
        {
            get
            {
                // The first read calls GetWidgetService; the result is kept for all later reads.
                return this.widgetService.Value;
            }
        }

        /// <summary>
        /// job trend service
        /// </summary>
        public JobTrendService JobTrendService
        {
            get
            {
                // Built once by GetJobTrendService on the first read, then shared.
                return this.jobTrendService.Value;
            }
        }

        /// <summary>
        /// job performance
        /// </summary>
        public JobPerformanceService JobPerformanceService
        {
            get
            {
                // The first read calls GetJobPerformanceService; later reads return the cached
                // object.
                return this.jobPerformanceService.Value;
            }
        }

        /// <summary>
        /// instance service
        /// </summary>
        public InstanceService InstanceService
        {
            get
            {
                // Backed by GetInstanceService, which is called at most once.
                return this.instanceService.Value;
            }
        }

        /// <summary>
        /// rule service
        /// </summary>
        public AlertRuleService AlertRuleService
        {
            get
            {
                // Returns the object built by GetRuleService on the first read of this property.
                return this.alertRuleService.Value;
            }
        }

        /// <summary>
        /// filter service
        /// </summary>
        public FilterService FilterService
        {
            get
            {
                // The first read calls GetFilterService; later reads reuse the result.
                return this.filterService.Value;
            }
        }

        /// <summary>
        /// procesor service
        /// </summary>
        public ProcesorHandler ProcesorHandler
        {
            get
            {
                // Built once by GetProcesorHandler on first access, then shared by all callers.
                return this.procesorHandler.Value;
            }
        }

        /// <summary>
        /// collector service
        /// </summary>
        public CollectorService CollectorService
        {
            get
            {
                // The first read calls GetCollectorService; every later read returns the same
                // collector service.
                return this.collectorService.Value;
            }
        }

        /// <summary>
        /// digester
        /// </summary>
        public Digester Digester
        {
            get
            {
                // Backed by GetDigester, which is called at most once.
                return this.digester.Value;
            }
        }

        /// <summary>
        /// product service
        /// </summary>
        public ProductService ProductService
        {
            get
            {
                // The first read builds the product service through ServiceFactory; later reads
                // reuse it.
                return this.productService.Value;
            }
        }

        /// <summary>
        /// license service
        /// </summary>
        public LicenseService LicenseService
        {
            get
            {
                // The first read calls GetLicenseService; the result is cached for all later
                // reads.
                return this.licenseService.Value;
            }
        }

        /// <summary>
        /// Repository service
        /// </summary>
        public RepositoryService RepositoryService
        {
            get
            {
                // Built once by GetRepositoryService on the first read, then shared.
                return this.repositoryService.Value;
            }
        }

        public EmailNotificationService EmailSuscriptionService
        {
            get
            {
                // Returns the EmailNotificationService created on the first read by
                // GetEmailSuscriptionService.
                return this.emailSuscriptionService.Value;
            }
        }

        public JobChainService JobChainService
        {
            get
            {
                // The first read calls GetJobChainService; later reads return that object.
                return this.jobChainService.Value;
            }
        }

        public JobChainAlertService JobChainAlertService
        {
            get
            {
                // Returns the object GetAlertService built on the first read of this property.
                return this.jobChainAlertService.Value;
            }
        }

        public JobOverlapService JobOverlapService
        {
            get
            {
                // Backed by GetJobOverlapService, which is called at most once across all reads.
                return this.jobOverlapService.Value;
            }
        }

        public FilteredViewService FilteredViewService
        {
            get
            {
                // The first read calls GetFilteredViewService; later reads reuse the result.
                return this.filteredViewService.Value;
            }
        }

        public LogService LogService
        {
            get
            {
                // Built once by GetLogService on first access, then returned on every read.
                return this.logService.Value;
            }
        }

        /// <summary>
        /// Readonly and assigned only in the constructor, so the Lazy wrappers, and with them the
        /// cached services, never change for the facade's lifetime.
        /// </summary>
        private readonly Lazy<JobService> jobService;
        private readonly Lazy<TaskService> taskService;
        private readonly Lazy<JobChainService> jobChainService;
        private readonly Lazy<JobTrendService> jobTrendService;
        private readonly Lazy<JobPerformanceService> jobPerformanceService;
        private readonly Lazy<InstanceService> instanceService;
        private readonly Lazy<AlertRuleService> alertRuleService;
        private readonly Lazy<FilterService> filterService;
        private readonly Lazy<CollectorService> collectorService;
        private readonly Lazy<ProcesorHandler> procesorHandler;
        private readonly Lazy<Digester> digester;
        private readonly Lazy<ProductService> productService;
        private readonly Lazy<LicenseService> licenseService;
        private readonly Lazy<RepositoryService> repositoryService;
        private readonly Lazy<EmailNotificationService> emailSuscriptionService;
        private readonly Lazy<JobChainAlertService> jobChainAlertService;
        private readonly Lazy<UserService> userService;
        private readonly Lazy<WidgetService> widgetService;
        private readonly Lazy<JobOverlapService> jobOverlapService;
        private readonly Lazy<FilteredViewService> filteredViewService;
        private readonly Lazy<LogService> logService;
	}
}
