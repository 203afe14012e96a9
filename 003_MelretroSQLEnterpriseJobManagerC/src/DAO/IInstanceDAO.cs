using System;
using System.Collections.Generic;
using Melretro.SQLEnterpriseJobManager.Core.Domain;
using Melretro.SQLEnterpriseJobManager.Common.Helpers;

namespace Melretro.SQLEnterpriseJobManager.Core.DAO
{
    /// <summary>
    /// A contract for accessing instance data, providing Create, Read, Update and Delete operations, CRUD.
    /// </summary>
    public interface IInstanceDAO
    {
        /// <summary>
        /// Returns the ManagedInstanceJobSummary list
        /// </summary>
        /// <returns>ManagedInstanceJobSummary</returns>
        IList<Instance> GetManagedInstances();

        /// <summary>
        /// Returns the ManagedInstanceJobSummary list
        /// </summary>
        /// <returns>ManagedInstanceJobSummary</returns>
        InstanceSummary GetSummary();

        /// <summary>
        /// Return a list of all instances connections.
        /// </summary>
        /// <returns>IList<object[]></returns>
        IList<InstanceConnection> GetAllInstanceConnections();

        /// <summary>
        /// Return a instance connection associated to the instance id.
        /// </summary>
        /// <param name="instanceId">int</param>
        /// <returns>object[]</returns>
        InstanceConnection GetInstanceConnectionById(int instanceId);

        /// <summary>
        /// Return instance data by its id.
        /// </summary>
        /// <param name="instanceId">int</param>
        /// <returns>Instance</returns>
        Instance GetInstanceById(int instanceId);

        /// <summary>
        /// Return instance data from a remote instance.
        /// </summary>
        /// <param name="connection">InstanceConnection</param>
        /// <returns>Instance</returns>
        Instance GetRemoteInstanceData(InstanceConnection connection);

        /// <summary>
        /// Return DATEDIFF between Monitored SQL Server  and CMS
        /// </summary>
        /// <param name="connection">connection that will be used..</param>
        /// <returns>offSet</returns>
        int GetOffSetOnMinutes(InstanceConnection connection);

        /// <summary>
        /// The time zone key of the instance, read from it with the connection's credentials.
        /// </summary>
        string GetTimeZoneKey(InstanceConnection connection);

        /// <summary>
        /// Register an instance.
        /// </summary>
        /// <param name="instance">Instance</param>
        /// <returns>Instance</returns>
        Instance AddInstance(Instance instance);

        /// <summary>
        /// Update an instance.
        /// </summary>
        /// <param name="instance">Instance</param>
        /// <returns>Instance</returns>
        Instance UpdateInstance(Instance instance, bool fromRemote); 

        /// <summary>
        /// Return true if instance exists.
        /// </summary>
        /// <param name="id">instance id</param>
        /// <returns>bool</returns>
        bool InstanceExist(int id);

        /// <summary>
        /// Returns the ManagedInstanceJobSummary paginated list
        /// </summary>        
        /// <returns>PaginationWrapperManagedInstanceJobSummary</returns>
        PaginationWrapper<Instance> GetFilteredManagedInstances(int offset, int limit, Sorter sorter, IList<FilterProperty> filterBy);
		
		/// <summary>
        /// Returns the ManagedInstanceJobSummary item list
        /// </summary>
		
		/// <param name="Property">Property</param>
        /// <returns>IList<FilterTuple></returns>
        IList<FilterTuple> GetPropertySummary(string property);

        /// <summary>
        /// Update instance sql agent status
        /// </summary>
        /// <param name="id">Instance id</param>
        /// <param name="status">enabled or disabled</param>
		 
        void UpdateInstanceStatus(int id, InstanceStatus status);

        /// <summary>
        /// Add a sql schedule instance.
        /// </summary>
        /// <param name="schedule">Schedule</param>
        /// <returns>Schedule</returns>
        Schedule AddSchedule(Schedule schedule);

        /// <summary>
        /// Update a sql schedule instance.
        /// </summary>
        /// <param name="schedule">Schedule</param>
        /// <returns>Schedule</returns>
        Schedule UpdateSchedule(Schedule schedule);

        /// <summary>
        /// Returns the schedule by remote id.
        /// </summary>
        /// <param name="instanceId">Instance Id</param>
        /// <param name="scheduleRemoteId">Schedule remote id.</param>
        /// <returns>integer</returns>
        int GetScheduleIdByRemoteId(int instanceId, int scheduleRemoteId);

        /// <summary>
        /// Return an instance by its name.
        /// </summary>
        /// <param name="instanceName">string</param>
        /// <returns>Instance</returns>
        Instance GetInstanceByName(string instanceName);

        /// <summary>
        /// Verifies if there is database permissions to create a connection.
        /// </summary>
        /// <param name="instance">Instance</param>
        void VerifyInstanceConnection(InstanceConnection instance);

        /// <summary>
        /// Verifies if there is WMI permissions (admin)
        /// </summary>
        /// <param name="instance">Instance</param>
        void VerifyWmiConnection(InstanceConnection instance);

        /// <summary>
        /// Add an instance to Core DB                                        
        /// </summary>
        /// <param name="instancesAdded">instancesAdded</param>
        void AddInstanceToMelretroCore(MelretroCoreInstances instancesAdded);

        /// <summary>
        /// Add an instance to Core DB                                        
        /// </summary>
        /// <param name="instancesAdded">instancesAdded</param>
        /// <param name="product_id">product_id</param>
        void AddInstanceProductIdsToMelretroCore(MelretroCoreInstances instancesAdded, int product_id);

        /// <summary>
        /// Returns the category by remote id.
        /// </summary>
        /// <param name="instanceId">Instance Id</param>
        /// <param name="categoryRemoteId">Category remote id.</param>
        /// <returns>integer</returns>
        int GetCategoryIdByRemoteId(int instanceId, int categoryRemoteId);

        /// <summary>
        /// Update a sql schedule instance.
        /// </summary>
        /// <param name="category">Category</param>
        /// <returns>Category</returns>
        Category UpdateCategory(Category category);

        /// <summary>
        /// Add a sql schedule instance.
        /// </summary>
        /// <param name="category">Category</param>
        /// <returns>Category</returns>        
        Category AddCategory(Category category);

        /// <summary>
        /// Change SQL Server Agent Status.
        /// </summary>
        /// <param name="id">Instance Id</param>
        /// <param name="status">New Status</param>
        /// <returns>True or False.</returns>
        bool ChangeSQLServerAgentStatus(int id,bool status);

        /// <summary>
        /// Update an existent instance.
        /// </summary>
        /// <param name="instances">Instances IList</param>
        /// <returns>True or False.</returns>
        bool UpdateInstance(Instance instances);
		
        /// <summary>
        /// Return the number of categories that were removed.
        /// </summary>
        /// <param name="instanceId">int Instance Id</param>
        /// <param name="categories">List of current categories.</param>
        /// <returns>Category count that were removed.</returns>
        int DeleteCategoriesThatAreNotIn(int instanceId, IList<Category> categories);

        /// <summary>
        /// Return the number of schedules that were removed.
        /// </summary>
        /// <param name="instanceId">int Instance Id</param>
        /// <param name="schedules">List of current schedules.</param>
        /// <returns>Schedule count that were removed.</returns>
        int DeleteSchedulesThatAreNotIn(int instanceId, IList<Schedule> schedules);

        /// <summary>
        /// Get the databases that belongs to the current SQL Server instance.
        /// </summary>
        /// <param name="instanceConnection">instance connection</param>
        /// <returns>database list</returns>
        IList<string> GetDbList(InstanceConnection instanceConnection);

        /// <summary>
        /// Get the intersected databases that belongs to the current SQL Server instance.
        /// </summary>
        /// <param name="instanceConnection">instance connection</param>
        /// <returns>database list</returns>
        IList<string> GetIntersectedDbList(InstanceConnection instanceConnection);

        /// <summary>
        /// Parsing a sql script to force a erros from job and obtains the job params.
        /// </summary>
        /// <param name="instanceConnection">Instance instance</param>
        /// <param name="sqlScript">(string) sql script</param>
        /// <returns>(Response) return success or not</returns>
        Domain.Response ParseSqlScript(InstanceConnection instanceConnection, string sqlScript);

        /// <summary>
        /// Verify if the path is valid and if it contains any .sql files.
        /// </summary>
        /// <param name="instanceConnection">instance instance</param>
        /// <param name="path">(string) path folder</param>
        /// <returns>(PathSummary) the summary of execution and files contained in the path folder.</returns>
        PathSummary ValidatedPath(InstanceConnection instanceConnection, string path);

        /// <summary>
        /// This method will call the stored procedures for groomimg the data
        /// </summary>      

        void GroomingData();

        /// <summary>
        /// Returns true if the instance version is a express edition.
        /// </summary>
        /// <returns>bool</returns>
        bool IsExpressEdition();

        /// <summary>
        /// Return a schedule list from a remote instance.
        /// </summary>
        /// <param name="instanceConnection">Instance connection</param>
        /// <returns>Schedule list</returns>
        IList<Schedule> GetSchedules(InstanceConnection instanceConnection);

        /// <summary>
        /// Get the number of managed instance.
        /// </summary>
        /// <returns></returns>
        int GetManagedInstanceCount();

        /// <summary>
        /// Get a schedule detailed summary from a remote instance.
        /// </summary>
        /// <param name="instanceConnection">(InstanceConnection) Connection</param>
        /// <param name="schedule">(Schedule) Empty Schedule, only with its id</param>
        /// <returns>(Schedule) completed data</returns>
        Schedule GetScheduleDescription(InstanceConnection instanceConnection, Schedule schedule);

        /// <summary>
        /// Get remote targets
        /// </summary>
        /// <param name="instanceConnection">instanceConnection</param>
        /// <returns>IList<ITarget></returns>
        IList<ServerTarget> GetTarget(InstanceConnection instanceConnection);

        /// <summary>
        /// Gets a schedule
        /// </summary>
        /// <param name="instanceConnection">instanceConnection</param>
        /// <param name="remoteScheduleId">remoteScheduleId</param>
        /// <returns></returns>
        Schedule GetRemoteScheduleByRemoteId(InstanceConnection instanceConnection, string remoteScheduleId);

        /// <summary>
        /// Gets the original schedule id foo o remote one. V
        /// </summary>
        /// <param name="remoteScheduleId">remote schedule id 00000009-0000-0000-0000-000000000000</param>
        /// <returns>9 </returns>
        string GetOriginalScheduleId(string remoteScheduleId);

        /// <summary>
        /// Return true if a schedule is attach to the job.
        /// </summary>
        /// <param name="instanceConnection">instance</param>
        /// <param name="jobName">job name</param>
        /// <param name="remoteScheduleId">schedule id</param>
        /// <returns>Is schedule attch to job.</returns>
        bool IsScheduleAttchedToJob(InstanceConnection instanceConnection, string jobName, string remoteScheduleId);

        /// <summary>
        /// Return next run time and date for a remote schedule.
        /// </summary>
        /// <param name="schedule">A Schedule</param>
        /// <param name="newDateTime">Timestamp</param>
        /// <returns>NextRun</returns>
        NextRun GetNextRunTimeAndDateForRemoteSchedule(Schedule schedule, DateTime newDateTime, int offSet);

        /// <summary>
        /// Return next run time and date for a remote schedule.
        /// </summary>
        /// <param name="schedule">A Schedule</param>
        /// <param name="newDateTime">Timestamp</param>
        /// <returns>NextRun</returns>
        NextRun GetNextRunTimeAndDateForRemoteSchedule(Schedule schedule, DateTime newDateTime);

        /// <summary>
        /// Removes an instance a the instance was not pooled for 60 minutes
        /// </summary>
        /// <param name="id">Instance Id, int</param>
        int RemoveInstance(int id);

        /// <summary>
        /// Return the SQL Server Agent status for an instance.
        /// </summary>
        /// <param name="id">Instance Id, int</param>
        /// <returns>ResultAgentStatus</returns>
        AgentStatus GetSqlAgentInstanceStatus(int id);

        /// <summary>
        /// Return a list of all schedules.
        /// </summary>
        /// <returns>ICollection<Schedule></returns>
        ICollection<Schedule> GetAllSchedules();

        /// <summary>
        /// Validate if the user has sysadmin permissions in the SQL Server instance.
        /// </summary>
        /// <param name="sqlConnection">SQL Connection to validate sysadmin permissions.</param>
        /// <returns>Returns a boolean value, true/false if the user has sysadmin permissions in the SQL Server instance.</returns>
        bool HaveSysAdminPermission(Melretro.SQLEnterpriseJobManager.Common.SqlServer.ISqlConnection sqlConnection);

        /// <summary>
        ///  Check if the user has sysadmin permissions.
        /// </summary>
        /// <param name="instanceConnection">instance connection</param>
        /// <returns>True/False if the user has sysadmin permission.</returns>
        bool HaveSysAdminPermission(InstanceConnection instanceConnection);

        /// <summary>
        /// Removes management on specified instances.
        /// </summary>
        /// <param name="instanceIds">instances to be un-managed</param>
        void UnManageInstances(IList<int> instanceIds);


        #region SetApplicationInstances
        /// <summary>
        /// Associate a list of instances with an application.
        /// </summary>
        /// <param name="aid"></param>
        /// <param name="applicationInstanceRequests"></param>
        /// <returns></returns>
        ApplicationInstances SetApplicationInstances(int aid, SetApplicationInstanceRequests applicationInstanceRequests);
        #endregion

        /// <summary>
        /// Api to get the LeefDateTime. Idea is to supress the management instance error
        /// (Can not validate until the server is managed)
        /// </summary>
        /// <param name="InstanceDataOffSet">Instance MM offset</param>
        /// <param name="newInstance">Instance</param>
        void UpdateDateTimeForMM(int InstanceDataOffSet, Melretro.SQLEnterpriseJobManager.Core.Domain.Instance newInstance);

        /// <summary>
        /// Checking if there is jobchains when deleting instances
        /// </summary>
        /// <param name="instanceId">Instance Id, int</param>
        /// <returns>bool true/false</returns>
        bool CheckJobChainBeforeDeleting(int instanceId);

        #region InstanceMaintMode
        /// <summary>
        /// Api to set instance in maintenance mode
        /// </summary>
        /// <param name="maintmodeduration">maintenance mode settings of the instance</param>
        /// <returns>InstanceMaintMode</returns>
        InstanceMaintMode GetInstanceMaintModeTime(InstanceMaintMode maintmodeduration);
        #endregion
    }
}
