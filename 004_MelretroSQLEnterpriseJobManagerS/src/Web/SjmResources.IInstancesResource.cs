/*
 * Serves the instance operations: listing, adding, validating, editing and removing monitored SQL
 * Server instances, and the lookups the job and alert editors use, mostly by handing each call to
 * InstanceService through ServiceFacade.Instance. The bulk add and bulk validate calls loop over
 * the names sent and wrap each instance's work in ToConnectionStatus, so one failing instance only
 * marks its own status and the loop goes on. BulkAddInstances then hands the successful ones to
 * Melretro Core Services and recounts the registered instances for the licence. Reads and updates
 * that find nothing become a ResourceException carrying HttpStatusCode.NotFound.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Melretro.SQLEnterpriseJobManager.Common;
using Melretro.SQLEnterpriseJobManager.Common.Exceptions;
using Melretro.SQLEnterpriseJobManager.Core.DAO.Constants;
using Melretro.SQLEnterpriseJobManager.Core.Domain;
using Melretro.SQLEnterpriseJobManager.Core.Facade;

namespace Melretro.SQLEnterpriseJobManager.Service.Web
{
    /// <summary>
    /// The operations of IInstancesResource on the monitored SQL Server instances and the instance
    /// lookups of the job and alert editors (InstanceService).
    /// </summary>
    public partial class SjmResources
    {
        #region Managed instances

        public PaginationWrapper<Instance> GetManagedInstances(string offset, string limit, string property)
        {
            return ServiceFacade.Instance.InstanceService.GetManagedInstances(offset, limit, property);
        }

        public PaginationWrapper<Instance> GetFilteredManagedInstances(string offset, string limit, string property, IList<FilterProperty> filterBy)
        {
            // This is the same service method as GetManagedInstances, with the filter list added.
            return ServiceFacade.Instance.InstanceService.GetManagedInstances(offset, limit, property, filterBy);
        }

        public IList<string> GetNotManagedInstances()
        {
            return ServiceFacade.Instance.InstanceService.GetNotManagedInstances();
        }

        /// <summary>
        /// Adds each named instance with the shared settings; an instance that fails gets its error
        /// in its status and the others are still added.
        /// </summary>
        public SQLInstanceConnectionStatusCollection BulkAddInstances(BulkSQLInstanceAdd instances)
        {
            // There is one status per name in InstanceNames, in the order sent, so a name sent
            // twice gives two entries.
            SQLInstanceConnectionStatusCollection statuses = new SQLInstanceConnectionStatusCollection();
            // AddInstance escapes the maintenance schedule name in place: each instance starts from the name sent.
            string scheduleName = instances.MaintenanceMode?.RemoteSchedule?.Name;
            // A null InstanceNames throws here, before any instance is added or any status is
            // built.
            foreach (string name in instances.InstanceNames)
            {
                // Without this reset the second instance would get the name already escaped once
                // and the third twice, because each call changes the same object.
                if (scheduleName != null)
                    instances.MaintenanceMode.RemoteSchedule.Name = scheduleName;
                // Every instance gets the same settings objects from the request, among them the
                // one MaintenanceMode object, so a change AddInstance makes to them is seen by the
                // next instance. KeepTaskData maps to PersistTaskData and WMIInstanceCredentials
                // to WmiCredentials.
                statuses.Add(ToConnectionStatus(name, () => ServiceFacade.Instance.InstanceService.AddInstance(new Instance
                {
                    Name = name,
                    Credentials = instances.InstanceCredentials,
                    WmiCredentials = instances.WMIInstanceCredentials,
                    UseOleForWmi = instances.UseOleForWmi,
                    Owner = instances.Owner,
                    Location = instances.Location,
                    Comments = instances.Comments,
                    ScheduledSeconds = instances.ScheduledSeconds,
                    GroomingSeconds = instances.GroomingSeconds,
                    MaintenanceMode = instances.MaintenanceMode,
                    MonitoredTask = instances.MonitoredTask,
                    PersistTaskData = instances.KeepTaskData
                })));
            }

            // The instances added are handed on to Melretro Core Services, which keeps the suite's instances.
            MelretroCoreInstances added = new MelretroCoreInstances(statuses.Where(status => status.ErrorCode == (int)ActionResults.Success)
                .Select(status => new MelretroCoreInstance(new Instance { Name = status.InstanceName, Owner = instances.Owner, Location = instances.Location, Comments = instances.Comments })));
            // Only instances whose status is Success are handed on, each with its name and the
            // shared Owner, Location and Comments. For example, with three names of which one
            // failed, two go to Core Services, and when none succeeds no call is made.
            if (added.Count > 0)
            {
                // A failure here is logged and not thrown: the instances are already added, and
                // their statuses still report Success.
                try
                {
                    ServiceFacade.Instance.InstanceService.AddInstanceToMelretroCore(added);
                    // The second call links the added instances to this application's id. It runs
                    // only if the first call did not throw.
                    ServiceFacade.Instance.InstanceService.AddInstanceProductIdsToMelretroCore(added, ConfigurationFacade.Instance.ApplicationId);
                }
                catch (Exception ex)
                {
                    ExceptionLogger.Log(_logX, "Error handing the added instances on to Melretro Core Services", ex);
                }
            }

            // This runs after every bulk add, even when no instance was added or the hand-on to
            // Core Services failed.
            ServiceFacade.Instance.LicenseService.UpdateRegisteredInstanceCount();
            return statuses;
        }

        public void RemoveInstances(IList<int> instanceIds)
        {
            ServiceFacade.Instance.InstanceService.RemoveInstances(instanceIds);
        }

        public InstanceSummary GetSummary()
        {
            return ServiceFacade.Instance.InstanceService.GetSummary();
        }

        public SQLInstanceConnectionStatusCollection BulkValidateSQLInstanceConnections(BulkSQLInstanceAdd instances)
        {
            // Nothing is added here; each name only gets a validation status through
            // ToConnectionStatus.
            SQLInstanceConnectionStatusCollection statuses = new SQLInstanceConnectionStatusCollection();
            foreach (string name in instances.InstanceNames)
            {
                // A request without WMI credentials validates the SQL Server login only.
                statuses.Add(ToConnectionStatus(name, () => ServiceFacade.Instance.InstanceService.ValidateInstanceConnection(new InstanceConnection
                {
                    Name = name,
                    UserCredentials = instances.InstanceCredentials,
                    WMIUserCredentials = instances.WMIInstanceCredentials ?? new WMICredentials()
                })));
            }
            return statuses;
        }

        public IList<string> GetTimezoneInstances(BulkSQLInstanceAdd instances)
        {
            return ServiceFacade.Instance.InstanceService.GetTimezoneInstances(instances);
        }

        public IList<FilterProperty> GetInstanceFilters()
        {
            return ServiceFacade.Instance.InstanceService.GetInstanceFilters();
        }

        public SQLInstanceConnectionStatus ChangeSQLServerAgentStatus(string instanceId, AgentAction action)
        {
            // Unlike most calls here, the int id goes to the service without being turned back
            // into text, and the service's status is returned as it is.
            return ServiceFacade.Instance.InstanceService.ChangeSqlServerAgentStatus(ToId(instanceId, "instance id"), action);
        }

        /// <summary>
        /// The id in the URL names the instance; an id in the body is not used.
        /// </summary>
        public void UpdateInstance(Instance instance, string instanceId)
        {
            instance.Id = ToId(instanceId, "instance id");
            // A false result is the only failure checked here; an exception from the service is
            // not caught by this method.
            if (!ServiceFacade.Instance.InstanceService.UpdateInstace(instance))
                throw new ResourceException(string.Format("The instance {0} does not exist or was not updated.", instance.Id), HttpStatusCode.NotFound);
        }

        public void UpdateInstancesCredentials(BulkSQLInstanceAdd instances)
        {
            // The whole request is one call, so a single false result fails it as a whole, and the
            // 404 does not say which instance failed.
            if (!ServiceFacade.Instance.InstanceService.UpdateInstancesCredentials(instances))
                throw new ResourceException("An instance does not exist or was not updated.", HttpStatusCode.NotFound);
        }

        public Instance GetInstanceById(string instanceId)
        {
            // The 404 message quotes the converted id, not the text as sent.
            int id = ToId(instanceId, "instance id");
            Instance instance = ServiceFacade.Instance.InstanceService.GetInstanceById(id);
            if (instance == null)
                throw new ResourceException(string.Format("The instance {0} does not exist.", id), HttpStatusCode.NotFound);
            return instance;
        }

        public void BulkEditInstances(BulkSQLInstanceAdd instances)
        {
            if (!ServiceFacade.Instance.InstanceService.BulkEditInstances(instances))
                throw new ResourceException("An instance does not exist or was not updated.", HttpStatusCode.NotFound);
        }

        public bool CheckJobChainBeforeDeleting(string instanceId)
        {
            return ServiceFacade.Instance.InstanceService.CheckJobChainBeforeDeleting(ToId(instanceId, "instance id").ToString());
        }

        public InstanceMaintMode GetInstanceMaintModeTime(InstanceMaintMode maintmodeduration)
        {
            return ServiceFacade.Instance.InstanceService.GetInstanceMaintModeTime(maintmodeduration);
        }

        /// <summary>
        /// Runs one instance's action and gives its status: Success, or Failed with the error.
        /// </summary>
        private static SQLInstanceConnectionStatus ToConnectionStatus(string name, Action action)
        {
            // The status starts as Success with an empty message and changes only if the action
            // throws, so an action that returns normally counts as a success whatever it returns;
            // for example, the result of AddInstance is discarded by the Action.
            SQLInstanceConnectionStatus status = new SQLInstanceConnectionStatus { InstanceName = name, ErrorCode = (int)ActionResults.Success, ErrorMsg = string.Empty };
            try
            {
                action();
            }
            catch (Exception ex)
            {
                // Each failure is logged with the instance's name before the status is filled in.
                ExceptionLogger.Log(_logX, string.Format("Error with the instance {0}", name), ex);
                status.ErrorCode = (int)ActionResults.Failed;
                // Both the plain message and the exception wrapped by JsonExceptionWrapper are
                // kept in the status.
                status.ErrorMsg = ex.Message;
                status.Error = new JsonExceptionWrapper(ex);
            }
            return status;
        }

        #endregion

        #region Lookups for the job and alert editors

        public IList<string> GetJobCategories(string serverType, IList<string> instanceList)
        {
            return ServiceFacade.Instance.InstanceService.GetJobCategories(serverType, instanceList);
        }

        public IList<Owner> GetJobOwner(string instanceId)
        {
            return ServiceFacade.Instance.InstanceService.GetJobOwners(ToId(instanceId, "instance id").ToString());
        }

        public IList<KeyValuePair<string, string>> GetListOfStepTypes(string instanceId)
        {
            return ServiceFacade.Instance.InstanceService.GetStepListTypes(ToId(instanceId, "instance id").ToString());
        }

        public string GetWmiNamespace(string instanceId)
        {
            int id = ToId(instanceId, "instance id");
            string wmiNamespace = ServiceFacade.Instance.InstanceService.GetWmiNamespace(id);
            // A null namespace is read as a missing instance, so the lookup gives 404 rather than
            // an empty value.
            if (wmiNamespace == null)
                throw new ResourceException(string.Format("The instance {0} does not exist.", id), HttpStatusCode.NotFound);
            return wmiNamespace;
        }

        public IList<PerformanceName> GetPerformanceObjects(string instanceId)
        {
            return ServiceFacade.Instance.InstanceService.GetPerformaceObjects(ToId(instanceId, "instance id").ToString());
        }

        public PerformanceObject GetPerformanceObject(string instanceId, string objectName)
        {
            return ServiceFacade.Instance.InstanceService.GetPerformaceObject(ToId(instanceId, "instance id").ToString(), objectName);
        }

        /// <summary>
        /// The three alert types SQL Server Agent knows, as JobDAO tells them apart.
        /// </summary>
        public IList<JobAlertType> GetJobAlertTypes()
        {
            // The list is built on each call with the fixed ids 0, 1 and 2 and no call to
            // InstanceService.
            return new List<JobAlertType>
            {
                new JobAlertType { Id = 0, Name = "SQL Server event alert" },
                new JobAlertType { Id = 1, Name = "SQL Server Performance condition alert" },
                new JobAlertType { Id = 2, Name = "WMI event alert" }
            };
        }

        /// <summary>
        /// No Core logic or data names the alert severities.
        /// </summary>
        public IList<JobAlertSeverity> GetJobAlertSeverities()
        {
            throw new ResourceException("The list of alert severities is not implemented.", HttpStatusCode.NotImplemented);
        }

        public IList<string> GetDbList(string instanceId)
        {
            return ServiceFacade.Instance.InstanceService.GetListDb(ToId(instanceId, "instance id").ToString());
        }

        public IList<string> GetIntersectedDbList(IList<string> instanceList)
        {
            // The instance list is passed through without conversion, unlike the single-instance
            // lookups, which use ToId.
            return ServiceFacade.Instance.InstanceService.GetIntersectedDbList(instanceList);
        }

        public IList<string> GetStepRunAsUser(string instanceId, string stepType)
        {
            return ServiceFacade.Instance.InstanceService.GetRunAsUser(ToId(instanceId, "instance id").ToString(), stepType);
        }

        public Response ParseASqlScript(string instanceId, string sqlScript)
        {
            return ServiceFacade.Instance.InstanceService.ValitadedSqlScript(ToId(instanceId, "instance id").ToString(), sqlScript);
        }

        public PathSummary VerifiedIfIsAValidPath(string instanceId, string path)
        {
            return ServiceFacade.Instance.InstanceService.ValidatedPath(ToId(instanceId, "instance id").ToString(), path);
        }

        public IList<SysOperator> GetSysOperators(IList<string> instanceIds)
        {
            // These instance ids arrive as a list of strings and are passed on without ToId.
            return ServiceFacade.Instance.InstanceService.GetSysOperators(instanceIds);
        }

        public IList<ServerTarget> GetServerTargets(string instanceId)
        {
            return ServiceFacade.Instance.InstanceService.GetTargets(ToId(instanceId, "instance id").ToString());
        }

        #endregion
    }
}
