/*
 * Hands job and schedule requests of the instances resource to InstanceService through
 * ServiceFacade.Instance. Each id from the URL goes through ToId, which yields an int, and is
 * turned back into text for the service. Calls that span many instances (GetAllSchedules,
 * BulkEditJob, GetInstanceSchedulesByRange and the multi-instance job calls) take no instance id
 * and pass their body as received. No state is kept here.
 */
using System;
using System.Collections.Generic;
using Melretro.SQLEnterpriseJobManager.Core.Domain;
using Melretro.SQLEnterpriseJobManager.Core.Facade;

namespace Melretro.SQLEnterpriseJobManager.Service.Web
{
    /// <summary>
    /// The operations of IInstancesResource on the SQL Agent jobs and schedules of the instances
    /// (InstanceService). Running, enabling and deleting a job act on every instance that holds
    /// its id (Core finds them by the job id); the instance id in the URL is only checked.
    /// </summary>
    public partial class SjmResources
    {
        public void ExecuteJob(string instanceId, string jobId, JobAction jobAction)
        {
            // jobAction is passed on as received; StartOrStopJob chooses between start and stop
            // from it.
            ServiceFacade.Instance.InstanceService.StartOrStopJob(ToId(instanceId, "instance id").ToString(), ToId(jobId, "job id").ToString(), jobAction);
        }

        public void EnableOrDisableJob(string instanceId, string jobId, JobAction jobAction)
        {
            ServiceFacade.Instance.InstanceService.EnableOrDisable(ToId(instanceId, "instance id").ToString(), ToId(jobId, "job id").ToString(), jobAction);
        }

        public void DeleteJob(string instanceId, string jobId)
        {
            ServiceFacade.Instance.InstanceService.DeleteJob(ToId(instanceId, "instance id").ToString(), ToId(jobId, "job id").ToString());
        }

        public Response CreateJob(string instanceId, RemoteJob remoteJob)
        {
            // CreateJob is always called with false as its third argument here, and the service's
            // Response is the result.
            return ServiceFacade.Instance.InstanceService.CreateJob(ToId(instanceId, "instance id").ToString(), remoteJob, false);
        }

        public IList<Schedule> GetSchedulesOfAInstance(string instanceId)
        {
            return ServiceFacade.Instance.InstanceService.GetSchedules(ToId(instanceId, "instance id").ToString());
        }

        public Schedule GetScheduleOfAScheduleDefinition(string instanceId, Schedule schedule)
        {
            // GetScheduleDescription receives the schedule from the body, and the Schedule it
            // returns is the result.
            return ServiceFacade.Instance.InstanceService.GetScheduleDescription(ToId(instanceId, "instance id").ToString(), schedule);
        }

        public RemoteJob GetRemoteJob(string instanceId, string jobName)
        {
            // The job is given by name, not id, so the name goes on without conversion.
            return ServiceFacade.Instance.InstanceService.GetRemoteJob(ToId(instanceId, "instance id").ToString(), jobName);
        }

        public void UpdateJob(string instanceId, RemoteJob remoteJob)
        {
            ServiceFacade.Instance.InstanceService.UpdateJob(ToId(instanceId, "instance id").ToString(), remoteJob);
        }

        public void UpdateJobSchedule(string instanceId, string remoteScheduleId,JobScheduleItem scheduleToUpdate)
        {
            // Both the instance id and the schedule id pass through ToId, so the schedule id gets
            // the same treatment as the instance id.
            ServiceFacade.Instance.InstanceService.UpdateJobSchedule(ToId(instanceId, "instance id").ToString(), ToId(remoteScheduleId, "schedule id").ToString(), scheduleToUpdate);
        }

        public ICollection<Schedule> GetAllSchedules()
        {
            return ServiceFacade.Instance.InstanceService.GetAllSchedules();
        }

        public void BulkEditJob(BulkEditJob jobs)
        {
            ServiceFacade.Instance.InstanceService.BulkEditJob(jobs);
        }

        public IList<JobScheduleItem> GetInstanceSchedulesByRange(System.DateTime start, System.DateTime end, int limit, int slot)
        {
            // start, end, limit and slot arrive already typed and go to the service unchecked;
            // this operation takes no string ids.
            return ServiceFacade.Instance.InstanceService.GetInstanceSchedulesByRange(start, end, limit, slot);
        }

        public Response CreateJobOnMultipleInstance(JobOnMultipleInstance remoteInstanceJob)
        {
            return ServiceFacade.Instance.InstanceService.CreateJobOnMultipleInstance(remoteInstanceJob);
        }

        public void UpdateJobOnMultipleInstance(JobOnMultipleInstance remoteInstanceJob)
        {
            ServiceFacade.Instance.InstanceService.UpdateJobOnMultipleInstance(remoteInstanceJob);
        }

        public void DeleteAddNewJob(string instanceId, string jobId, RemoteJob remoteJob)
        {
            // DeleteAddNewJob gets both ids and the new job in one call; the order of deleting and
            // adding is left to the service.
            ServiceFacade.Instance.InstanceService.DeleteAddNewJob(ToId(instanceId, "instance id").ToString(), ToId(jobId, "job id").ToString(), remoteJob);
        }
    }
}
