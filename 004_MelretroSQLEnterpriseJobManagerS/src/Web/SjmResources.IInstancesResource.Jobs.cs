using System;
using System.Collections.Generic;
using Melretro.SQLEnterpriseJobManager.Core.Domain;

namespace Melretro.SQLEnterpriseJobManager.Service.Web
{
    /// <summary>
    /// The operations of IInstancesResource not implemented yet (Jobs).
    /// </summary>
    public partial class SjmResources
    {
        public void ExecuteJob(string instanceId, string jobId, JobAction jobAction) { throw new NotImplementedException(); }
        public void EnableOrDisableJob(string instanceId, string jobId, JobAction jobAction) { throw new NotImplementedException(); }
        public void DeleteJob(string instanceId, string jobId) { throw new NotImplementedException(); }
        public Response CreateJob(string instanceId, RemoteJob remoteJob) { throw new NotImplementedException(); }
        public IList<Schedule> GetSchedulesOfAInstance(string instanceId) { throw new NotImplementedException(); }
        public Schedule GetScheduleOfAScheduleDefinition(string instanceId, Schedule schedule) { throw new NotImplementedException(); }
        public RemoteJob GetRemoteJob(string instanceId, string jobName) { throw new NotImplementedException(); }
        public void UpdateJob(string instanceId, RemoteJob remoteJob) { throw new NotImplementedException(); }
        public void UpdateJobSchedule(string instanceId, string remoteScheduleId,JobScheduleItem scheduleToUpdate) { throw new NotImplementedException(); }
        public ICollection<Schedule> GetAllSchedules() { throw new NotImplementedException(); }
        public void BulkEditJob(BulkEditJob jobs) { throw new NotImplementedException(); }
        public IList<JobScheduleItem> GetInstanceSchedulesByRange(System.DateTime start, System.DateTime end, int limit, int slot) { throw new NotImplementedException(); }
        public Response CreateJobOnMultipleInstance(JobOnMultipleInstance remoteInstanceJob) { throw new NotImplementedException(); }
        public void UpdateJobOnMultipleInstance(JobOnMultipleInstance remoteInstanceJob) { throw new NotImplementedException(); }
        public void DeleteAddNewJob(string instanceId, string jobId, RemoteJob remoteJob) { throw new NotImplementedException(); }
    }
}
