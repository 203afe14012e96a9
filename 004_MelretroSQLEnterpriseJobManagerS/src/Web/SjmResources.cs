using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IdentityModel.Policy;
using System.Linq;
using System.Net;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.ServiceModel.Web;
using Melretro.SQLEnterpriseJobManager.Common;
using Melretro.SQLEnterpriseJobManager.Core.CommonLayer;
using Melretro.SQLEnterpriseJobManager.Core.Domain;
using Melretro.SQLEnterpriseJobManager.Core.Facade;
using Melretro.SQLEnterpriseJobManager.Service.DataContracts.v1;
using Melretro.SQLEnterpriseJobManager.Service.Security;
using Melretro.SQLEnterpriseJobManager.Service.ServiceContracts.v1;
using Melretro.SQLEnterpriseJobManager.Service.Web.Errors;
using Stubs.ServiceModelWeb;
using TracerX;

namespace Melretro.SQLEnterpriseJobManager.Service.Web
{
    /// <summary>
    /// The SQL Enterprise Job Manager REST service (IWebService1) and its web host. Every operation
    /// calls Core on the request thread, so the audit log (LogRecordDAO) finds SjmResources on the
    /// stack. The operations are spread over SjmResources.*.cs, one file per contract.
    /// </summary>
    public partial class SjmResources : IWebService1
    {
        private static Logger _logX = Logger.GetLogger(typeof(SjmResources));

        private static readonly object _hostLock = new object();
        private static WebServiceHost _host;
        private static bool _collectorStarted;

        #region Host

        /// <summary>
        /// Builds the web host (not opened yet). Runs after the configuration is loaded; a second
        /// call keeps the host already built.
        /// </summary>
        public static void Initialize()
        {
            using (_logX.InfoCall())
            {
                lock (_hostLock)
                {
                    if (_host == null)
                        _host = CreateHost();
                }
            }
        }

        /// <summary>
        /// Opens the web host and starts the collector. Returns false (to be retried) on any error.
        /// </summary>
        public static bool Start()
        {
            using (_logX.InfoCall())
            {
                try
                {
                    lock (_hostLock)
                    {
                        // A host that failed to open can't be opened again: build it anew.
                        if (_host == null || _host.State == CommunicationState.Faulted)
                        {
                            _host?.Abort();
                            _host = CreateHost();
                        }

                        if (_host.State == CommunicationState.Created)
                        {
                            _host.Open();
                            _logX.Info("Web service listening at ", string.Join(", ", _host.Description.Endpoints.Select(endpoint => endpoint.ListenUri)));
                        }
                    }

                    // Creating the services also starts the network discovery and the licence monitor.
                    // The licence is checked (and logged) before the collector starts.
                    if (!_collectorStarted)
                    {
                        ServiceFacade.Instance.LicenseService.Log();
                        ServiceFacade.Instance.CollectorService.StartCollector();
                        _collectorStarted = true;
                    }

                    return true;
                }
                catch (Exception ex)
                {
                    ExceptionLogger.Log(_logX, "Failed to start the web service", ex);
                    return false;
                }
            }
        }

        /// <summary>
        /// Registers SQL Enterprise Job Manager with Melretro Core Services. Returns false (to be
        /// retried) when that fails.
        /// </summary>
        public static bool RegisterSQLEJM()
        {
            using (_logX.InfoCall())
            {
                try
                {
                    return MelretroCoreServices.TryAddApplication();
                }
                catch (Exception ex)
                {
                    ExceptionLogger.Log(_logX, "Failed to register with Melretro Core Services", ex);
                    return false;
                }
            }
        }

        /// <summary>
        /// One webHttp endpoint for IWebService1 at SQLEJMLocation, with the error handler
        /// (WebHttpBehaviorEx), the per-request licence check (SjmEndpointBehavior) and the
        /// authorization of every request.
        /// </summary>
        private static WebServiceHost CreateHost()
        {
            WebServiceHost host = new WebServiceHost(typeof(SjmResources));
            WebHttpBinding binding = new WebHttpBinding();
            ServiceEndpoint endpoint = host.AddServiceEndpoint(typeof(IWebService1), binding, ConfigurationFacade.Instance.SQLEJMLocation);
            endpoint.Behaviors.Add(new WebHttpBehaviorEx());
            endpoint.Behaviors.Add(new SjmEndpointBehavior());

            // Every request is authenticated (CustomAuthorizationManager) and authorised
            // (CustomAuthorizationPolicy); the operations run under the caller's UserPrincipal.
            host.Authorization.ServiceAuthorizationManager = new CustomAuthorizationManager();
            host.Authorization.ExternalAuthorizationPolicies = new ReadOnlyCollection<IAuthorizationPolicy>(new IAuthorizationPolicy[] { new CustomAuthorizationPolicy() });
            host.Authorization.PrincipalPermissionMode = PrincipalPermissionMode.Custom;

            if (Type.GetType("Mono.Runtime") != null)
            {
                // Mono's listener binds every address for a host name: listen on the loopback address only.
                binding.HostNameComparisonMode = HostNameComparisonMode.Exact;
                endpoint.ListenUri = new UriBuilder(endpoint.Address.Uri) { Host = IPAddress.Loopback.ToString() }.Uri;
                // Steps of WCF's dispatcher that Mono's lacks.
                endpoint.Behaviors.Add(new MonoDispatchBehavior());
            }

            return host;
        }

        /// <summary>
        /// Reads an id given as text in the URL; text that is not a number is answered 400.
        /// </summary>
        private static int ToId(string value, string name)
        {
            int id;
            if (!int.TryParse(value, out id))
                throw new ResourceException(string.Format("The {0} '{1}' is not a number.", name, value), HttpStatusCode.BadRequest);
            return id;
        }

        #endregion

        #region IServiceResource

        public ServiceStatusWrapper GetServiceStatus()
        {
            List<ServiceStatus> statuses = new List<ServiceStatus>();
            statuses.Add(ServiceFacade.Instance.ProductService.GetRepositoryStatus());
            try
            {
                int managedInstances = ServiceFacade.Instance.InstanceService.GetManagedInstanceCount();
                statuses.Add(new ServiceStatus(ServiceState.Ok) { Message = string.Format("{0} managed instances are monitored.", managedInstances) });
            }
            catch (Exception ex)
            {
                ExceptionLogger.Log(_logX, "Error getting the managed instance count", ex);
                statuses.Add(new ServiceStatus(ServiceState.Error, ex));
            }

            return new ServiceStatusWrapper
            {
                CanRun = statuses.All(status => status.State == (int)ServiceState.Ok),
                Version = ServiceFacade.Instance.ProductService.GetProductVersion(),
                ServiceStatuses = statuses
            };
        }

        #endregion

        #region Melretro Core integration and product configuration

        public ApplicationInstances SetApplicationInstances(string applicationid, SetApplicationInstanceRequests applicationInstanceRequests)
        {
            return ServiceFacade.Instance.InstanceService.SetApplicationInstances(ToId(applicationid, "application id"), applicationInstanceRequests);
        }

        public void SetConfigurationForProduct(string keyConfig, string valueConfig)
        {
            ServiceFacade.Instance.EmailSuscriptionService.SetConfigurationForProduct(keyConfig, valueConfig);
        }

        public IList<string> GetConfigurationForProduct(string keyConfig)
        {
            return ServiceFacade.Instance.EmailSuscriptionService.GetConfigurationForProduct(keyConfig);
        }

        #endregion

        #region IWebService1

        public string GetVersion()
        {
            return ServiceFacade.Instance.ProductService.GetProductVersion();
        }

        public string GetCoreServicesBaseUrl()
        {
            return ConfigurationFacade.Instance.CoreServicesBaseUrl;
        }

        /// <summary>
        /// Takes effect until the service restarts; the setting in the .config is application
        /// scoped and is not written.
        /// </summary>
        public void SetCoreServicesBaseUrl(string url)
        {
            ConfigurationFacade.Instance.CoreServicesBaseUrl = url;
        }

        public void SendTestEmail(EmailConfiguration EmailConfiguration)
        {
            ServiceFacade.Instance.EmailSuscriptionService.TestEmailNotificationConfiguration(EmailConfiguration);
        }

        /// <summary>
        /// Applies a user change sent by another application (the notice DataSyncHelper sends:
        /// resource type "U", the user with an update, the id only with a delete) to the user here,
        /// without notifying the applications again. No Core logic takes other notices.
        /// </summary>
        public void ReceiveChangeNotification(ChangeNotification notification)
        {
            if (notification.ResourceType != "U" || notification.ChangeType == ChangeType.Add)
                throw new ResourceException(string.Format("Change notifications of resource type '{0}' ({1}) are not handled.", notification.ResourceType, notification.ChangeType), HttpStatusCode.NotImplemented);

            if (notification.ChangeType == ChangeType.Delete)
            {
                ServiceFacade.Instance.UserService.DeleteUser(notification.ResourceId);
                return;
            }

            Core.Domain.Security.User user = notification.ChangedObject as Core.Domain.Security.User;
            if (user == null)
                throw new ResourceException("The user change notification carries no user.", HttpStatusCode.BadRequest);
            ServiceFacade.Instance.UserService.UpdateUser(notification.ResourceId, user.Name, user.IsActive, user.EmailAddress);
        }

        /// <summary>
        /// The contract names no configuration (ProductService.GetProductConfiguration needs one).
        /// </summary>
        public string GetProductConfiguration()
        {
            throw new ResourceException("No configuration is named: use GET notifications/getconfigurationforproduct?keyConfig=.", HttpStatusCode.NotImplemented);
        }

        /// <summary>
        /// The contract carries no name and no value (ProductService.SetProductConfiguration needs both).
        /// </summary>
        public void SetProductConfiguration()
        {
            throw new ResourceException("No configuration name or value is given: use PUT notifications/setconfigurationforproduct?keyConfig=&valueConfig=.", HttpStatusCode.NotImplemented);
        }

        public void UpdatePreference(UserPreference userPreference)
        {
            MelretroCoreServices.UpdateUserPreference(userPreference);
        }

        public List<KeyValue> GetUserPreferences(UserPreference userPreference)
        {
            return MelretroCoreServices.GetUserPreferences(userPreference);
        }

        #endregion
    }
}
