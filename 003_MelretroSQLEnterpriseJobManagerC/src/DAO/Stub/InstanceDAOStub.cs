using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;
using System.Threading;
using Melretro.SQLEnterpriseJobManager.Common.Helpers;
using Melretro.SQLEnterpriseJobManager.Common.SqlServer;
using Melretro.SQLEnterpriseJobManager.Core.DAO.Impl;
using Melretro.SQLEnterpriseJobManager.Core.Domain;
using Melretro.SQLEnterpriseJobManager.Core.Exceptions;
using Melretro.SQLEnterpriseJobManager.Core.Facade;
using TracerX;

namespace Melretro.SQLEnterpriseJobManager.Core.DAO.Stub
{
    /// <summary>
    /// In-memory IInstanceDAO backed by the shared StubDataSource singleton. Every write changes
    /// that shared data directly, so the changes are seen by all later calls in the process.
    /// Nothing here locks, so concurrent callers share unsynchronised lists.
    /// </summary>
    public class InstanceDAOStub : IInstanceDAO
    {
        private static Logger logger = Logger.GetLogger(typeof(InstanceDAOStub));

        #region IInstanceDAO Members

        public IList<Domain.Instance> GetManagedInstances()
        {
            var list = StubDataSource.Instance.Instances;
            return list.Where<Domain.Instance>(instance => instance.Managed).ToList();
        }

        public InstanceSummary GetSummary()
        {
            return new InstanceSummary()
            {
                Registered = StubDataSource.Instance.Instances.Count,
                Jobs = StubDataSource.Instance.Instances.Select(instance => instance.NumberJobs).Sum(),
                Up = StubDataSource.Instance.Instances.Where(instance => instance.Status == InstanceStatus.Online).ToList().Count,
                Down = StubDataSource.Instance.Instances.Where(instance => instance.Status == InstanceStatus.GeneralError).ToList().Count,
                FailedJobs =StubDataSource.Instance.Instances.Select(instance => instance.NumberJobsFailure).Sum()
            };
        }

        public IList<InstanceConnection> GetAllInstanceConnections()
        {
            return StubDataSource.Instance.InstanceConnections.Where<InstanceConnection>(instance => instance.Managed).ToList();
        }

        /// <summary>
        /// Null when no connection has this Id.
        /// </summary>
        public InstanceConnection GetInstanceConnectionById(int instanceId)
        {
            return StubDataSource.Instance.InstanceConnections.FirstOrDefault(instace => instace.Id == instanceId);
        }

        /// <summary>
        /// The stored instance, as collection and updates keep it; null when no instance has this Id.
        /// </summary>
        public Domain.Instance GetInstanceById(int instanceId)
        {
            return StubDataSource.Instance.Instances.FirstOrDefault(instace => instace.Id == instanceId);
        }

        public Domain.Instance GetRemoteInstanceData(InstanceConnection connection)
        {
            // This sleeps for the configured number of seconds to imitate the latency of a real
            // remote call. A value of 0 means no delay.
            Thread.Sleep( 1000 * ConfigurationFacade.Instance.StubDelayInstanceConnectionInSeconds );
            var instance = new Domain.Instance();

            try
            {
                // The returned object is a new Instance filled with copied values, as msdb gives
                // them: the instance's schedules, its categories and those its jobs name, and its
                // jobs, each with its category, the schedules it is attached to by remote id and
                // its own runs on the instance (job and step rows), so callers cannot change the
                // stored data through the result.
                var value = StubDataSource.Instance.Instances.First(i => i.Id == connection.Id);

                StubUtils.Instance.CopyInstance(instance, value, true);

                instance.Schedules = value.Schedules.Select(s => new Schedule(s)).ToList();
                instance.Categories = value.Categories.Select(c => new Category { Name = c.Name, RemoteId = c.RemoteId }).ToList();
                foreach (var name in value.Jobs.Select(j => j.Category).Distinct().Where(n => instance.Categories.All(c => c.Name != n)).ToList())
                {
                    instance.Categories.Add(new Category { Name = name, RemoteId = instance.Categories.Select(c => c.RemoteId).DefaultIfEmpty(0).Max() + 1 });
                }
                instance.Jobs = new List<Job>();

                foreach (var j in value.Jobs)
                {
                    var job = new Job { JobRunDetails = new JobRunDetails(), Schedules = j.Schedules?.Where(s => value.Schedules.Any(v => v.RemoteId == s.ScheduleId)).Select(s => new JobSchedule { RemoteScheduleId = s.ScheduleId, NextRun = s.NextRun }).ToList() };

                    StubUtils.Instance.CopyJob(job, j);

                    job.Histories = StubDataSource.Instance.JobHistories.Where(h => h.JobId == j.Id && (h.Instance == null || h.Instance == value.Name))
                        .Select(h => new JobHistory { RemoteId = h.Id, RemoteJobId = j.RemoteId, RemoteStepId = h.StepId, Name = h.Name, Message = h.Message, RunStatus = h.RunStatus, Run = h.Run, RunDuration = h.RunDuration }).ToList();

                    instance.Jobs.Add(job);
                }
            }
            catch (Exception generalError)
            {
                throw new DAOException(Domain.Messages.UnableToGetInstanceConnection, generalError);
            }

            logger.Verbose(string.Format("Collecting data from instance {0}", connection.Id));

            return instance;
        }

        public Domain.Instance AddInstance(Domain.Instance instance)
        {
            if (instance == null)
            {
                throw new DAOException(Domain.Messages.NotNullInstance);
            }
            
            var instances = StubDataSource.Instance.Instances;

            // The new Id is the largest Id + 1, so an Id is never given twice.
            instance.Id = instances.Select(i => i.Id).DefaultIfEmpty(0).Max() + 1;
            // A new instance has no jobs, categories or schedules yet.
            instance.Jobs = instance.Jobs ?? new List<Job>();
            instance.Categories = instance.Categories ?? new List<Category>();
            instance.Schedules = instance.Schedules ?? new List<Schedule>();

            instances.Add(instance);

            // Each added instance also gets a matching connection. This keeps the lookups on
            // InstanceConnections by Id working for new instances.
            StubDataSource.Instance.InstanceConnections.Add(new InstanceConnection(instance));

            return instance;
        }

        /// <summary>
        /// The stored instance is updated in place and then returned. The fromRemote flag is passed
        /// on to CopyInstance, which decides which fields are copied.
        /// </summary>
        public Domain.Instance UpdateInstance(Domain.Instance instance, bool fromRemote)
        {
            Domain.Instance actualInstance;

            try
            {
                actualInstance = StubDataSource.Instance.Instances.First(i => i.Id == instance.Id);
            }
            catch (Exception nonexistentInstance)
            {
                throw new DAOException(Domain.Messages.NonexistentInstance, nonexistentInstance);
            }

            StubUtils.Instance.CopyInstance(actualInstance, instance, fromRemote);

            return actualInstance;
        }

        public Boolean InstanceExist(int id)
        {
            return StubDataSource.Instance.Instances.Any(i => i.Id == id);
        }

        public SQLInstanceConnectionStatus ValidateSQLInstanceConnection(Domain.Instance instance)
        {
            var status = new SQLInstanceConnectionStatus();

            return status;
        }

        /// <summary>
        /// The total count and the job summary are taken after filtering but before sorting and
        /// paging. A page of 10 out of 37 matches therefore reports a count of 37, and the job sums
        /// cover all 37 instances.
        /// </summary>
        public PaginationWrapper<Domain.Instance> GetFilteredManagedInstances(int offset, int limit, Sorter sorter, IList<FilterProperty> filterBy)
        {
            IList<Domain.Instance> list = StubDataSource.Instance.Instances.Where(i => i.Managed).ToList();
            PaginationWrapper<Domain.Instance> instances = null;

            if (filterBy != null)
            {
                IDictionary<String, Func<object, IEnumerable<FilterTuple>, bool>> dictionary = new Dictionary<String, Func<object, IEnumerable<FilterTuple>, bool>>
                                          {
                                              {"equals", ListElementsAreEqualToInstanceProperty},
                                              {"like", ListElementsContainsInstanceProperty}
                                          };

                foreach (FilterProperty property in filterBy)
                {
                    // A filter on "instancestatus", in any letter case, is matched against the
                    // Status property. The caller's FilterProperty object is renamed in place, so
                    // the caller sees "Status" afterwards.
                    if (property.Property.ToLower().Equals("instancestatus"))
                    {
                        property.Property = "Status";
                    }
                    // Each filter narrows the output of the previous one, so several filters
                    // combine as AND.
                    list = StubUtils.Instance.FilterList(list, property, dictionary);
                }
            }
            int count = list.Count;

            var summary = new StringHashMap<string>();
            summary.Add("Instances.Jobs", list.Select(i => i.NumberJobs).Sum().ToString());
            summary.Add("Instances.Jobs.Failed", list.Select(i => i.NumberJobsFailure).Sum().ToString());

            if (sorter != null)
            {
                list = SortHelper.Instance.SortList(list, sorter);
            }

            // Paging is applied only when both values are non-negative. Passing -1 for either
            // returns every filtered row.
            if (offset >= 0 && limit >= 0)
            {
                list = list.Skip(offset).Take(limit).ToList();
            }

            instances = new PaginationWrapper<Domain.Instance>(list, count, summary);

            return instances;
        }

        public IList<FilterTuple> GetPropertySummary(String stringProperty)
        {
            List<Domain.Instance> list;
            IList<FilterTuple> tuples;
            String minimum, maximum;

            if (String.IsNullOrEmpty(stringProperty))
            {
                throw new DAOException(Domain.Messages.FilterInvalidProperty);
            }

            // The first character is upper-cased so that camel-case names coming from the client,
            // such as "numberJobs", resolve to the public property names.
            PropertyInfo property = typeof(Domain.Instance).GetProperty(StringHelper.Instance.FirstCharToUpper(stringProperty));

            if (property == null)
            {
                throw new DAOException(Domain.Messages.FilterInstancesInvalidProperty);
            }

            // Nullable int properties are summarised as a range, returned as two tuples for the
            // minimum and the maximum. Every other type yields one tuple for each distinct
            // non-null value.
            if (property.PropertyType == typeof (int?))
            {
                // Instances whose value is null are excluded first. If none remain, the calls to
                // Min and Max throw InvalidOperationException.
                list = StubDataSource.Instance.Instances.Where(i => (property.GetValue(i, null) != null)).ToList();
                tuples = new List<FilterTuple>(2);

                // The values are compared as boxed objects through IComparable, which works here
                // because all of them are non-null ints.
                minimum = list.Min(i => property.GetValue(i, null)).ToString();
                maximum = list.Max(i => property.GetValue(i, null)).ToString();

                tuples.Add(new FilterTuple(minimum, minimum));
                tuples.Add(new FilterTuple(maximum, maximum));

                return tuples;
            }

            return StubDataSource.Instance.Instances.Where(j => property.GetValue(j, null) != null).GroupBy(j => property.GetValue(j, null)).Select(
                g => new FilterTuple(g.Key.ToString(), g.Key.ToString())).ToList();
        }

        public void UpdateInstanceStatus(int id, InstanceStatus status)
        {
            try
            {
                // A missing Id is reported as a nonexistent instance, and the original exception
                // is not attached.
                StubDataSource.Instance.Instances.First(i => i.Id == id).Status = status;
            }
            catch (Exception)
            {

                throw new DAOException(Domain.Messages.NonexistentInstance);
            }
        }

        public Schedule AddSchedule(Schedule schedule)
        {
            var instance = StubDataSource.Instance.Instances.First(i => i.Id == schedule.InstanceId);

            // The instance's list also holds what its msdb holds (JobDAOStub.EditSchedule writes
            // there), so a schedule already written there under this remote id is the one stored.
            var written = instance.Schedules.FirstOrDefault(s => s.RemoteId == schedule.RemoteId);
            if (written != null)
            {
                StubUtils.Instance.CopySchedule(written, schedule);
                return written;
            }

            // Ids are numbered per instance as the largest Id + 1. A missing InstanceId throws
            // InvalidOperationException directly rather than a DAOException.
            schedule.Id = instance.Schedules.Select(s => s.Id).DefaultIfEmpty(0).Max() + 1;
            instance.Schedules.Add(schedule);

            return schedule;
        }

        public Schedule UpdateSchedule(Schedule schedule)
        {
            Schedule actualSchedule;
            Domain.Instance instance;

            try
            {
                instance = StubDataSource.Instance.Instances.First(i => i.Id == schedule.InstanceId);
            }
            catch (Exception nonexistentInstance)
            {
                throw new DAOException(Domain.Messages.NonexistentInstance, nonexistentInstance);
            }

            try
            {
                actualSchedule = instance.Schedules.First(i => i.Id == schedule.Id);
            }
            catch (Exception nonexistentSchedule)
            {
                throw new DAOException(Domain.Messages.NonexistentSchedule, nonexistentSchedule);
            }

            StubUtils.Instance.CopySchedule(actualSchedule, schedule);

            return actualSchedule;
        }

        /// <summary>
        /// This returns -1 both when the instance is missing and when no schedule has that
        /// RemoteId. It never throws.
        /// </summary>
        public int GetScheduleIdByRemoteId(int instanceId, int scheduleRemoteId)
        {
            try
            {
                var instance = StubDataSource.Instance.Instances.First(i => i.Id == instanceId);
                return instance.Schedules.First(i => i.RemoteId == scheduleRemoteId).Id;
            }
            catch (Exception)
            {
                return -1;
            }
        }

        /// <summary>
        /// Used for the "equals" filter. Enums are compared by their underlying int as an
        /// invariant-culture string, and bools as "1" or "0". A filter key must hold "2" rather
        /// than the enum name, or "1" rather than "true". A null property value never matches.
        /// </summary>
        private Boolean ListElementsAreEqualToInstanceProperty(object value, IEnumerable<FilterTuple> list)
        {
            if (value != null && value.GetType().IsEnum)
            {
                // This cast assumes the enum's underlying type is int. Unboxing an enum with any
                // other underlying type throws InvalidCastException.
                return list.Any(valuePair => valuePair.Key.Equals(((Int32)value).ToString(System.Globalization.CultureInfo.InvariantCulture)));
            }

            if (value is bool)
            {
                return list.Any(valuePair => valuePair.Key.Equals(Convert.ToInt32(value).ToString(System.Globalization.CultureInfo.InvariantCulture)));
            }

            return value != null && list.Any(valuePair => valuePair.Key.Equals(value.ToString()));
        }

        /// <summary>
        /// Used for the "like" filter. The test runs in the opposite direction to what the name
        /// suggests: the property's text must contain the filter key. For example, the value
        /// "SQL01" matches the key "01", and the enum value 12 matches the key "1".
        /// </summary>
        private Boolean ListElementsContainsInstanceProperty(object value, IEnumerable<FilterTuple> list)
        {
            if (value != null && value.GetType().IsEnum)
            {
                return list.Any(valuePair => ((Int32)value).ToString(System.Globalization.CultureInfo.InvariantCulture).Contains(valuePair.Key));
            }

            if (value is bool)
            {
                return list.Any(valuePair => Convert.ToInt32(value).ToString(System.Globalization.CultureInfo.InvariantCulture).Contains(valuePair.Key));
            }

            return value != null && list.Any(valuePair => value.ToString().Contains(valuePair.Key));
        }

        public Domain.Instance GetInstanceByName(string instanceName)
        {
            // This returns null when no instance has that name. Case is ignored, as SQL Server's
            // default collation ignores it.
            return StubDataSource.Instance.Instances.FirstOrDefault(i => string.Equals(i.Name, instanceName, StringComparison.OrdinalIgnoreCase));
        }

        public void VerifyInstanceConnection(InstanceConnection instance)
        {
            
        }

        public void AddInstanceToMelretroCore(MelretroCoreInstances instancesAdded)
        {
            InstanceDAO.AddInstanceToMelretroCore(this, instancesAdded);
        }


        /// <summary>
        /// This returns -1 when the instance or the category is missing. It never throws.
        /// </summary>
        public int GetCategoryIdByRemoteId(int instanceId, int categoryRemoteId)
        {
            try
            {
                var instance = StubDataSource.Instance.Instances.First(i => i.Id == instanceId);
                return instance.Categories.First(i => i.RemoteId == categoryRemoteId).Id;
            }
            catch (Exception)
            {
                return -1;
            }
        }

        public Category UpdateCategory(Category category)
        {
            Category actualCategory;
            Domain.Instance instance;

            try
            {
                instance = StubDataSource.Instance.Instances.First(i => i.Id == category.InstanceId);
            }
            catch (Exception nonexistentInstance)
            {
                throw new DAOException(Domain.Messages.NonexistentInstance, nonexistentInstance);
            }

            try
            {
                actualCategory = instance.Categories.First(i => i.Id == category.Id);
            }
            catch (Exception nonexistentCategory)
            {
                throw new DAOException(Domain.Messages.NonexistentCategory, nonexistentCategory);
            }

            StubUtils.Instance.CopyCategory(actualCategory, category);

            return actualCategory;
        }

        public Category AddCategory(Category category)
        {
            var instance = StubDataSource.Instance.Instances.First(i => i.Id == category.InstanceId);

            // Ids are numbered per instance as the largest Id + 1, the same way as schedules.
            category.Id = instance.Categories.Select(c => c.Id).DefaultIfEmpty(0).Max() + 1;
            instance.Categories.Add(category);

            return category;
        }

        public bool ChangeSQLServerAgentStatus(int id, bool start)
        {
            // The agent takes the requested state at once.
            foreach (var instance in StubDataSource.Instance.Instances.Where(i => i.Id == id))
            {
                instance.AgentStatus = start ? AgentStatus.Running : AgentStatus.Stopped;
            }
            return true;
        }

        /// <summary>
        /// The stored instance and its connection take the settings the repository row holds; a
        /// time zone or maintenance mode not given is kept. False when no instance has the id.
        /// </summary>
        public bool UpdateInstance(Domain.Instance instance)
        {
            var updated = false;
            foreach (var stored in StubDataSource.Instance.Instances.Concat(StubDataSource.Instance.InstanceConnections).Where(i => i.Id == instance.Id))
            {
                StubUtils.Instance.CopyInstance(stored, instance, false);
                stored.Credentials = instance.Credentials;
                stored.WmiCredentials = instance.WmiCredentials ?? new WMICredentials { Login = "", Password = "" };
                stored.UseOleForWmi = instance.UseOleForWmi;
                stored.TimeZoneKey = instance.TimeZoneKey ?? stored.TimeZoneKey;
                stored.GroomingSeconds = instance.GroomingSeconds;
                stored.MonitoredTask = instance.MonitoredTask;
                stored.PersistTaskData = instance.PersistTaskData;
                stored.MaintenanceMode = instance.MaintenanceMode ?? stored.MaintenanceMode;
                var connection = stored as InstanceConnection;
                if (connection != null)
                {
                    connection.UserCredentials = stored.Credentials;
                    connection.WMIUserCredentials = stored.WmiCredentials;
                }
                updated = true;
            }
            return updated;
        }

        /// <summary>
        /// This keeps only the categories whose Id appears in the given list and returns the number
        /// removed. For example, with 5 categories and 3 of them listed, it returns 2. The matches
        /// are collected with ToList before any removal, so the list being iterated is never
        /// modified during iteration.
        /// </summary>
        public int DeleteCategoriesThatAreNotIn(int instanceId, IList<Category> categories)
        {
            try
            {
                var instance = StubDataSource.Instance.Instances.First(i => i.Id == instanceId);
                var count = instance.Categories.Count;


                var uselessCategory = instance.Categories.Where(c => !CategoryIn(c.Id, categories)).ToList();

                foreach (var category in uselessCategory)
                {
                    instance.Categories.Remove(category);
                }

                return count - instance.Categories.Count;
            }
            catch (Exception generalError)
            {
                throw new DAOException("GeneralError while deleting categories.", generalError);
            }
        }

        private bool CategoryIn(int id, IEnumerable<Category> categories)
        {
            return categories.Any(c => c.Id == id);
        }

        /// <summary>
        /// This works the same way as DeleteCategoriesThatAreNotIn but keeps schedules, and it
        /// returns the number removed.
        /// </summary>
        public int DeleteSchedulesThatAreNotIn(int instanceId, IList<Schedule> schedules)
        {
            try
            {
                var instance = StubDataSource.Instance.Instances.First(i => i.Id == instanceId);
                var count = instance.Schedules.Count;


                var uselessSchedules = instance.Schedules.Where(j => !ScheduleIn(j.Id, schedules)).ToList();

                foreach (var schedule in uselessSchedules)
                {
                    instance.Schedules.Remove(schedule);
                }

                return count - instance.Schedules.Count;
            }
            catch (Exception generalError)
            {
                throw new DAOException("GeneralError while deleting schedules.", generalError);
            }
        }

        private bool ScheduleIn(int id, IEnumerable<Schedule> schedules)
        {
            return schedules.Any(s => s.Id == id);
        }

        /// <summary>
        /// The databases of the instance, by name.
        /// </summary>
        public IList<string> GetDbList(InstanceConnection instanceConnection)
        {
            IList<string> databases;
            StubDataSource.Instance.Databases.TryGetValue(instanceConnection.Id, out databases);
            return (databases ?? new List<string>()).OrderBy(name => name, StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>
        /// The login of an in-memory instance can open every database of it.
        /// </summary>
        public IList<string> GetIntersectedDbList(InstanceConnection instanceConnection)
        {
            return GetDbList(instanceConnection);
        }

        public Response ParseSqlScript(InstanceConnection instanceConnection, String sqlScript)
        {
            return new Response { Success = true };
        }

        public PathSummary ValidatedPath(InstanceConnection instanceConnection, String path)
        {
            return new PathSummary { FileExist = true, FileIsDirectory = true, ParentDirectoryExist = true };
        }


        /// <summary>
        /// This removes job histories that ran more than 24 hours before the current local time.
        /// The loop goes over a snapshot taken with ToList, so Remove does not invalidate the
        /// enumeration.
        /// </summary>
        public void GroomingData()
        {
            foreach(var i in StubDataSource.Instance.JobHistories.ToList())
            {
                if (i.Run < DateTime.Now.AddDays(-1))
                {
                    StubDataSource.Instance.JobHistories.Remove(i);
                }
            }
        }

        public bool IsExpressEdition()
        {
            return true;
        }

        /// <summary>
        /// Copies of the instance's schedules, as msdb gives them (see GetRemoteScheduleByRemoteId).
        /// </summary>
        public IList<Schedule> GetSchedules(InstanceConnection instanceConnection)
        {
            Instance instance = StubDataSource.Instance.Instances.FirstOrDefault(i => i.Id == instanceConnection.Id);
            return (instance == null || instance.Schedules == null ? new List<Schedule>() : instance.Schedules).Select(s => GetRemoteScheduleByRemoteId(instanceConnection, s.RemoteId.ToString())).ToList();
        }

        public int GetManagedInstanceCount()
        {
            return StubDataSource.Instance.Instances.Count(i => i.Managed);
        }

        public Domain.Schedule GetScheduleDescription(InstanceConnection instanceConnection, Domain.Schedule schedule)
        {
            schedule.Description = DaoUtils.Instance.CreateGetScheduleDescription(schedule);
            return schedule;
        }

        /// <summary>
        /// The target servers enlisted with the instance, each with EditStatus.Unknown; none when
        /// the instance is no master server.
        /// </summary>
        public IList<ServerTarget> GetTarget(InstanceConnection instanceConnection)
        {
            IList<string> servers;
            StubDataSource.Instance.TargetServers.TryGetValue(instanceConnection.Id, out servers);
            return (servers ?? new List<string>()).Select(server => new ServerTarget { Server = server, status = EditStatus.Unknown }).ToList();
        }

        /// <summary>
        /// A copy of the instance's schedule with that remote id, as msdb gives it: Id is the remote
        /// id and JobCount the number of the instance's jobs it is attached to.
        /// </summary>
        public Schedule GetRemoteScheduleByRemoteId(InstanceConnection instanceConnection, string remoteScheduleId)
        {
            Schedule stored;
            int remoteId;

            try
            {
                remoteId = int.Parse(remoteScheduleId);
                stored = StubDataSource.Instance.Instances.First(i => i.Id == instanceConnection.Id).Schedules.First(s => s.RemoteId == remoteId);
            }
            catch (Exception nonexistentSchedule)
            {
                throw new DAOException(Domain.Messages.NonexistentSchedule, nonexistentSchedule);
            }

            return new Schedule(stored)
            {
                Id = remoteId,
                JobCount = StubDataSource.Instance.Jobs.Count(j => j.InstanceId == instanceConnection.Id && j.Schedules != null && j.Schedules.Any(s => s.ScheduleId == remoteId))
            };
        }

        /// <summary>
        /// The remote id of the stored schedule with that id, looked for on every instance as in
        /// the repository's schedule table. An unknown id throws InvalidOperationException, which
        /// is not wrapped, as in the real DAO.
        /// </summary>
        public String GetOriginalScheduleId(String remoteScheduleId)
        {
            int id = int.Parse(remoteScheduleId);
            return StubDataSource.Instance.Instances.Where(i => i.Schedules != null).SelectMany(i => i.Schedules).First(s => s.Id == id).RemoteId.ToString();
        }

        /// <summary>
        /// True when the instance's job of that name has the schedule with that remote id.
        /// </summary>
        public bool IsScheduleAttchedToJob(InstanceConnection instanceConnection, string jobName, string remoteScheduleId)
        {
            int remoteId = int.Parse(remoteScheduleId);
            return StubDataSource.Instance.Jobs.Any(j => j.InstanceId == instanceConnection.Id && j.Name == jobName && j.Schedules != null && j.Schedules.Any(s => s.ScheduleId == remoteId));
        }

        /// <summary>
        /// The first run of the schedule after the given moment: the moment is moved by the offset
        /// and the run found is moved back, as the real DAO does around its look-up of the
        /// projected schedule events (here the runs worked out for the month that follows).
        /// </summary>
        public NextRun GetNextRunTimeAndDateForRemoteSchedule(Schedule schedule, DateTime newDateTime, int offSet)
        {
            return ToNextRun(GetNextRun(schedule, newDateTime.AddMinutes(offSet)).AddMinutes(-offSet));
        }

        /// <summary>
        /// Deletes the instance with what p_DeleteTasksOfInstance and p_DeleteInstance delete with
        /// it: its tasks and their history, its alerts, its jobs with their history (also as the
        /// trend and overlap data hold it) and its schedule events; its job chains lose the
        /// instance. The links to applications stay: they are kept under the Core Services
        /// instance id. Gives the number of instances deleted (affected_rows). It holds the
        /// store's lock, as the digest's members do.
        /// </summary>
        public int RemoveInstance(int id)
        {
            lock (StubDataSource.Instance.SyncRoot)
            {
                var data = StubDataSource.Instance;
                var removed = data.Instances.Where(i => i.Id == id).ToList();
                var tasks = data.Tasks.Where(t => t.instanceId == id).ToList();
                data.TaskHistories.Where(h => tasks.Any(t => t.id == h.TaskId)).ToList().ForEach(h => data.TaskHistories.Remove(h));
                tasks.ForEach(t => data.Tasks.Remove(t));
                foreach (var rule in data.AlertRules.Where(r => r.Alerts != null))
                    rule.Alerts.Where(a => (a.TargetParentId ?? a.TargetId) == id).ToList().ForEach(a => rule.Alerts.Remove(a));
                var jobs = data.Jobs.Where(j => j.InstanceId == id).ToList();
                // The runs on the instance: job rows carry the instance's name, step rows only the job,
                // whose steps stay while the job is also on another instance.
                data.JobHistories.Where(h => h.InstanceId == id || (h.Instance == null ? jobs.Any(j => j.Id == h.JobId) && !data.Jobs.Any(j => j.Id == h.JobId && j.InstanceId != id) : removed.Any(i => i.Name == h.Instance)))
                    .ToList().ForEach(h => data.JobHistories.Remove(h));
                data.JobHistoryRecord.Where(r => removed.Any(i => i.Name == r.InstanceName)).ToList().ForEach(r => data.JobHistoryRecord.Remove(r));
                data.JobTrend.Where(t => t.InstanceId == id).ToList().ForEach(t => data.JobTrend.Remove(t));
                data.JobScheduleEvents.Where(e => e.IntanceId == id).ToList().ForEach(e => data.JobScheduleEvents.Remove(e));
                foreach (var job in jobs)
                {
                    data.Jobs.Remove(job);
                    data.JobDescriptions.Remove(job);
                }
                foreach (var chain in data.Jobchain.Where(c => c.InstanceId == id))
                {
                    chain.InstanceId = 0;
                    chain.Instance = null;
                }
                data.InstanceConnections.Where(c => c.Id == id).ToList().ForEach(c => data.InstanceConnections.Remove(c));
                removed.ForEach(i => data.Instances.Remove(i));
                return removed.Count;
            }
        }

        /// <summary>
        /// The stored agent state of the instance; Unknown for an id with no instance.
        /// </summary>
        public AgentStatus GetSqlAgentInstanceStatus(int id)
        {
            return StubDataSource.Instance.Instances.Where(i => i.Id == id).Select(i => i.AgentStatus).DefaultIfEmpty(AgentStatus.Unknown).First();
        }

        /// <summary>
        /// Copies of the schedules of every instance.
        /// </summary>
        public ICollection<Schedule> GetAllSchedules()
        {
            return StubDataSource.Instance.Instances.Where(i => i.Schedules != null).SelectMany(i => i.Schedules).Select(s => new Schedule(s) { Id = s.Id, InstanceId = s.InstanceId }).ToList();
        }

        public bool HaveSysAdminPermission(ISqlConnection sqlConnection)
        {
            return true;
        }

        public bool HaveSysAdminPermission( InstanceConnection instanceConnection )
        {
            return true;
        }

        public void UnManageInstances(IList<int> instanceIds)
        {
            foreach (var instance in StubDataSource.Instance.Instances.Concat(StubDataSource.Instance.InstanceConnections).Where(i => instanceIds.Contains(i.Id)))
            {
                instance.Managed = false;
            }
        }

        /// <summary>
        /// The minutes the instance's clock is behind UTC, as its data holds them (TimeDifference,
        /// the same DATEDIFF); an in-memory instance holds 0 unless it is given one.
        /// </summary>
        public int GetOffSetOnMinutes(InstanceConnection connection)
        {
            return StubDataSource.Instance.Instances.Where(i => i.Id == connection.Id).Select(i => i.TimeDifference).FirstOrDefault();
        }

        /// <summary>
        /// The time zone key of the stored instance of that name; a name no instance has can't be
        /// reached.
        /// </summary>
        public string GetTimeZoneKey(InstanceConnection connection)
        {
            var instance = GetInstanceByName(connection.Name);
            if (instance == null)
                throw new DAOException(Domain.Messages.UnableToGetInstanceConnection);
            return instance.TimeZoneKey;
        }

        /// <summary>
        /// The first run of the schedule after the given moment, within the month that follows it
        /// (the window the real query gives f_GenerateScheduledDateTime); ten minutes are taken off
        /// it, as the real DAO does.
        /// </summary>
        public NextRun GetNextRunTimeAndDateForRemoteSchedule(Schedule schedule, DateTime newDateTime)
        {
            return ToNextRun(GetNextRun(schedule, newDateTime) - new TimeSpan(0, 10, 0));
        }

        /// <summary>
        /// Each request sets one flag of the application's link to the instance; a link that does
        /// not exist yet is made, registered now. The links the requests touched are returned.
        /// </summary>
        public ApplicationInstances SetApplicationInstances(int aid, SetApplicationInstanceRequests applicationInstanceRequests)
        {
            var instanceCollection = new ApplicationInstances();

            if (applicationInstanceRequests == null)
                return instanceCollection;

            foreach (var request in applicationInstanceRequests)
            {
                var link = StubDataSource.Instance.ApplicationInstances.FirstOrDefault(a => a.ApplicationId == aid && a.InstanceId == request.InstanceId);
                if (link == null)
                {
                    link = new ApplicationInstance { ApplicationId = aid, InstanceId = request.InstanceId, UtcRegistered = DateTime.UtcNow };
                    StubDataSource.Instance.ApplicationInstances.Add(link);
                }
                if (request is SetApplicationInstanceManaged)
                    link.IsManaged = ((SetApplicationInstanceManaged)request).IsManaged;
                if (request is SetApplicationInstanceIgnored)
                    link.IsIgnored = ((SetApplicationInstanceIgnored)request).IsIgnored;
                instanceCollection.Add(link);
            }
            return instanceCollection;
        }

        public void UpdateDateTimeForMM(int InstanceDataOffSet, Domain.Instance newInstance)
        {

        }

        /// <summary>
        /// True when some job chain belongs to the instance.
        /// </summary>
        public bool CheckJobChainBeforeDeleting(int instanceID)
        {
            return StubDataSource.Instance.Jobchain.Any(chain => chain.InstanceId == instanceID);
        }

        /// <summary>
        /// Every in-memory instance answers WMI, has OLE automation enabled and a sysadmin login;
        /// what is left to check is the rule on WMI credentials given for OLE collection.
        /// </summary>
        public void VerifyWmiConnection(InstanceConnection instance)
        {
            if (instance == null || string.IsNullOrEmpty(instance.Name))
                return;

            if (instance.UseOleForWmi == true && instance.WmiCredentials != null && instance.WmiCredentials.WmiAuthToken != null
                && (!string.IsNullOrEmpty(instance.WmiCredentials.Login) || !string.IsNullOrEmpty(instance.WmiCredentials.Password)))
            {
                throw new ApplicationException(string.Format("WMI credentials will not be used for OLE automated WMI collection for {0}.", instance.Name));
            }
        }

        /// <summary>
        /// The maintenance windows of the named instance that start within the first window asked
        /// for: the runs of its maintenance schedule, each lasting MaintDuration hours. An instance
        /// with no maintenance schedule has none.
        /// </summary>
        public InstanceMaintMode GetInstanceMaintModeTime(InstanceMaintMode maintmodeduration)
        {
            InstanceMaintMode instancemaintmode = new InstanceMaintMode();

            try
            {
                DateTime start = maintmodeduration.maintModeTime[0].MaintStartTime.Value;
                DateTime end = maintmodeduration.maintModeTime[0].MaintEndTime.Value;
                var instance = StubDataSource.Instance.Instances.FirstOrDefault(i => i.Name == maintmodeduration.instanceName);

                if (instance != null && instance.MaintenanceMode != null && instance.MaintenanceMode.hasMaintenance == HasMaintenance.Yes && instance.MaintenanceMode.RemoteSchedule != null)
                {
                    foreach (DateTime run in GetRuns(instance.MaintenanceMode.RemoteSchedule, start, end))
                    {
                        instancemaintmode.maintModeTime.Add(new MaintModeTime(run, run.AddHours(instance.MaintenanceMode.MaintDuration)));
                        instancemaintmode.instanceID = instance.Id;
                        instancemaintmode.instanceName = instance.Name;
                    }
                }
            }
            catch (Exception ex)
            {
                throw new DAOException(ex.Message, ex);
            }

            return instancemaintmode;
        }

        /// <summary>
        /// The first run of the schedule after the given moment and within the month that follows;
        /// none there is a DAOException, as a query that reads no row gives.
        /// </summary>
        private static DateTime GetNextRun(Schedule schedule, DateTime after)
        {
            foreach (DateTime run in GetRuns(schedule, after.AddTicks(1), after.AddMonths(1).Date.AddDays(1).AddSeconds(-1)))
            {
                return run;
            }
            throw new DAOException(Domain.Messages.NonexistentSchedule);
        }

        /// <summary>
        /// The runs of a SQL Agent schedule from one moment to another (both included), in order,
        /// worked out from its own fields as msdb does: the days that FreqType picks from
        /// ActiveStartDate to ActiveEndDate (1 once, 4 every FreqInterval days, 8 on the FreqInterval
        /// weekdays, 16 on day FreqInterval, 32 on the FreqRelativeInterval weekday FreqInterval of
        /// the month; weeks and months every FreqRecurrenceFactor), and on each day ActiveStartTime,
        /// repeated every FreqSubdayInterval seconds (2), minutes (4) or hours (8) up to
        /// ActiveEndTime. A date of 0 sets no bound.
        /// </summary>
        internal static IEnumerable<DateTime> GetRuns(Schedule schedule, DateTime from, DateTime until)
        {
            DateTime first = schedule.ActiveStartDate > 0 ? ToDate(schedule.ActiveStartDate) : from.Date;
            DateTime last = schedule.ActiveEndDate > 0 ? ToDate(schedule.ActiveEndDate) : until.Date;
            TimeSpan step = TimeSpan.Zero;
            int every = Math.Max(schedule.FreqRecurrenceFactor, 1);

            // A one-time schedule runs once, whatever its subday fields say.
            switch (schedule.FreqType == 1 ? 0 : schedule.FreqSubdayType)
            {
                case 2: step = TimeSpan.FromSeconds(schedule.FreqSubdayInterval); break;
                case 4: step = TimeSpan.FromMinutes(schedule.FreqSubdayInterval); break;
                case 8: step = TimeSpan.FromHours(schedule.FreqSubdayInterval); break;
            }

            for (DateTime day = from.Date > first ? from.Date : first; day <= until && day <= last; day = day.AddDays(1))
            {
                int months = (day.Year - first.Year) * 12 + day.Month - first.Month;
                bool runs;
                switch (schedule.FreqType)
                {
                    case 1: runs = day == first; break;
                    case 4: runs = (day - first).Days % Math.Max(schedule.FreqInterval, 1) == 0; break;
                    case 8: runs = (schedule.FreqInterval & (1 << (int)day.DayOfWeek)) != 0 && (day.AddDays(-(int)day.DayOfWeek) - first.AddDays(-(int)first.DayOfWeek)).Days / 7 % every == 0; break;
                    case 16: runs = day.Day == schedule.FreqInterval && months % every == 0; break;
                    case 32: runs = months % every == 0 && day == GetRelativeDay(day, schedule.FreqInterval, schedule.FreqRelativeInterval); break;
                    // Agent start (64) and idle (128) schedules have no time of their own.
                    default: runs = false; break;
                }

                for (TimeSpan time = ToTime(schedule.ActiveStartTime); runs; time += step)
                {
                    if (day + time >= from && day + time <= until)
                        yield return day + time;
                    runs = step > TimeSpan.Zero && time + step <= ToTime(schedule.ActiveEndTime);
                }
            }
        }

        /// <summary>
        /// The day of the month that a monthly-relative schedule picks: the first to fourth (1, 2,
        /// 4, 8) or last (16) Sunday to Saturday (1 to 7), day (8), weekday (9) or weekend day (10).
        /// </summary>
        private static DateTime GetRelativeDay(DateTime day, int kind, int relative)
        {
            var days = Enumerable.Range(1, DateTime.DaysInMonth(day.Year, day.Month)).Select(d => new DateTime(day.Year, day.Month, d))
                .Where(d => kind == 8 || (kind == 9 ? d.DayOfWeek != DayOfWeek.Saturday && d.DayOfWeek != DayOfWeek.Sunday
                                       : kind == 10 ? d.DayOfWeek == DayOfWeek.Saturday || d.DayOfWeek == DayOfWeek.Sunday
                                       : (int)d.DayOfWeek == kind - 1)).ToList();
            return relative == 16 ? days.LastOrDefault() : days.ElementAtOrDefault(Array.IndexOf(new[] { 1, 2, 4, 8 }, relative));
        }

        /// <summary>
        /// A yyyyMMdd number as a date, e.g. 20240315 as 15 March 2024.
        /// </summary>
        private static DateTime ToDate(int date)
        {
            return new DateTime(date / 10000, date / 100 % 100, date % 100);
        }

        /// <summary>
        /// An hhmmss number as a time of day, e.g. 93000 as 09:30:00.
        /// </summary>
        private static TimeSpan ToTime(int time)
        {
            return new TimeSpan(time / 10000, time / 100 % 100, time % 100);
        }

        /// <summary>
        /// A moment as the hhmmss time and yyyyMMdd date numbers of a NextRun.
        /// </summary>
        private static NextRun ToNextRun(DateTime run)
        {
            return new NextRun { Time = run.Hour * 10000 + run.Minute * 100 + run.Second, Date = run.Year * 10000 + run.Month * 100 + run.Day };
        }

        /// <summary>
        /// Only Melretro Core Services is called, as the repository layer calls it.
        /// </summary>
        public void AddInstanceProductIdsToMelretroCore(MelretroCoreInstances instancesAdded, int product_id)
        {
            new InstanceDAO(null).AddInstanceProductIdsToMelretroCore(instancesAdded, product_id);
        }

        #endregion
    }
}
