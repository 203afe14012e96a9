using System;
using System.Collections.Generic;
using Melretro.SQLEnterpriseJobManager.Core.Domain;

namespace Melretro.SQLEnterpriseJobManager.Service.Web
{
    /// <summary>
    /// The operations of IInstancesResource not implemented yet (TasksUsers).
    /// </summary>
    public partial class SjmResources
    {
        public Response CreateTask(WindowsTask remoteTask) { throw new NotImplementedException(); }
        public void ExecuteTask(string taskId, TaskAction taskAction) { throw new NotImplementedException(); }
        public void EnableOrDisableTask(string taskId, TaskAction taskAction) { throw new NotImplementedException(); }
        public void DeleteTask(string taskId) { throw new NotImplementedException(); }
    }
}
