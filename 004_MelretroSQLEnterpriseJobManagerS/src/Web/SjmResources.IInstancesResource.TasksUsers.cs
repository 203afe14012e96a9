/*
 * Passes Windows task requests to InstanceService through ServiceFacade.Instance. Tasks are
 * addressed by the task id alone, converted through ToId and back to text. CreateTask takes the
 * task from the body and returns the service's Response, and the other three return nothing.
 */
using System;
using System.Collections.Generic;
using Melretro.SQLEnterpriseJobManager.Core.Domain;
using Melretro.SQLEnterpriseJobManager.Core.Facade;

namespace Melretro.SQLEnterpriseJobManager.Service.Web
{
    /// <summary>
    /// The operations of IInstancesResource on the Windows tasks of an instance (InstanceService).
    /// </summary>
    public partial class SjmResources
    {
        public Response CreateTask(WindowsTask remoteTask)
        {
            return ServiceFacade.Instance.InstanceService.CreateTask(remoteTask);
        }

        public void ExecuteTask(string taskId, TaskAction taskAction)
        {
            ServiceFacade.Instance.InstanceService.StartOrStopTask(ToId(taskId, "task id").ToString(), taskAction);
        }

        public void EnableOrDisableTask(string taskId, TaskAction taskAction)
        {
            // This is the EnableOrDisable overload that takes a TaskAction.
            ServiceFacade.Instance.InstanceService.EnableOrDisable(ToId(taskId, "task id").ToString(), taskAction);
        }

        public void DeleteTask(string taskId)
        {
            ServiceFacade.Instance.InstanceService.DeleteTask(ToId(taskId, "task id").ToString());
        }
    }
}
