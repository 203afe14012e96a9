using System;
using System.Collections.Generic;
using Melretro.SQLEnterpriseJobManager.Core.Domain;

namespace Melretro.SQLEnterpriseJobManager.Service.Web
{
    /// <summary>
    /// The operations of IInstancesResource not implemented yet.
    /// </summary>
    public partial class SjmResources
    {
        public PaginationWrapper<Instance> GetManagedInstances(string offset, string limit, string property) { throw new NotImplementedException(); }
        public PaginationWrapper<Instance> GetFilteredManagedInstances(string offset, string limit, string property, IList<FilterProperty> filterBy) { throw new NotImplementedException(); }
        public IList<string> GetNotManagedInstances() { throw new NotImplementedException(); }
        public SQLInstanceConnectionStatusCollection BulkAddInstances(BulkSQLInstanceAdd instances) { throw new NotImplementedException(); }
        public void RemoveInstances(IList<int> instanceIds) { throw new NotImplementedException(); }
        public InstanceSummary GetSummary() { throw new NotImplementedException(); }
        public SQLInstanceConnectionStatusCollection BulkValidateSQLInstanceConnections(BulkSQLInstanceAdd instances) { throw new NotImplementedException(); }
        public IList<string> GetTimezoneInstances(BulkSQLInstanceAdd instances) { throw new NotImplementedException(); }
        public IList<FilterProperty> GetInstanceFilters() { throw new NotImplementedException(); }
        public SQLInstanceConnectionStatus ChangeSQLServerAgentStatus(string instanceId, AgentAction action) { throw new NotImplementedException(); }
        public void UpdateInstance(Instance instance, string instanceId) { throw new NotImplementedException(); }
        public void UpdateInstancesCredentials(BulkSQLInstanceAdd instances) { throw new NotImplementedException(); }
        public Instance GetInstanceById(string instanceId) { throw new NotImplementedException(); }
        public IList<string> GetJobCategories(string serverType, IList<string> instanceList) { throw new NotImplementedException(); }
        public IList<Owner> GetJobOwner(string instanceId) { throw new NotImplementedException(); }
        public IList<KeyValuePair<string, string>> GetListOfStepTypes(string instanceId) { throw new NotImplementedException(); }
        public string GetWmiNamespace(string instanceId) { throw new NotImplementedException(); }
        public IList<PerformanceName> GetPerformanceObjects(string instanceId) { throw new NotImplementedException(); }
        public PerformanceObject GetPerformanceObject(string instanceId, string objectName) { throw new NotImplementedException(); }
        public IList<JobAlertType> GetJobAlertTypes() { throw new NotImplementedException(); }
        public IList<JobAlertSeverity> GetJobAlertSeverities() { throw new NotImplementedException(); }
        public IList<string> GetDbList(string instanceId) { throw new NotImplementedException(); }
        public IList<string> GetIntersectedDbList(IList<string> instanceList) { throw new NotImplementedException(); }
        public IList<string> GetStepRunAsUser(string instanceId, string stepType) { throw new NotImplementedException(); }
        public Response ParseASqlScript(string instanceId, string sqlScript) { throw new NotImplementedException(); }
        public PathSummary VerifiedIfIsAValidPath(string instanceId, string path) { throw new NotImplementedException(); }
        public IList<SysOperator> GetSysOperators(IList<string> instanceIds) { throw new NotImplementedException(); }
        public IList<ServerTarget> GetServerTargets(string instanceId) { throw new NotImplementedException(); }
        public void BulkEditInstances(BulkSQLInstanceAdd instances) { throw new NotImplementedException(); }
        public bool CheckJobChainBeforeDeleting(string instanceId) { throw new NotImplementedException(); }
        public InstanceMaintMode GetInstanceMaintModeTime(InstanceMaintMode maintmodeduration) { throw new NotImplementedException(); }
    }
}
