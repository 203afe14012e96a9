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

        public InstanceConnection GetInstanceConnectionById(int instanceId)
        {
            Domain.Instance temp = null;

            try
            {
                // Single throws when no connection has this Id, and also when more than one does.
                // Both cases are reported as a read error.
                temp = StubDataSource.Instance.InstanceConnections.Single(instace => instace.Id == instanceId);
            }
            catch (InvalidOperationException dbe)
            {
                throw new DAOException(Domain.Messages.DatabaseReadError, dbe);
            }

            // The value stored in InstanceConnections is returned as InstanceConnection.
            return temp as InstanceConnection;
        }

        public Domain.Instance GetInstanceById(int instanceId)
        {
            Domain.Instance temp = null;

            try
            {
                temp = StubDataSource.Instance.InstanceConnections.Single(instace => instace.Id == instanceId);
            }
            catch (InvalidOperationException dbe)
            {
                throw new DAOException(Domain.Messages.DatabaseReadError, dbe);
            }

            return temp;
        }

        public Domain.Instance GetRemoteInstanceData(InstanceConnection connection)
        {
            // This sleeps for the configured number of seconds to imitate the latency of a real
            // remote call. A value of 0 means no delay.
            Thread.Sleep( 1000 * ConfigurationFacade.Instance.StubDelayInstanceConnectionInSeconds );
            var instance = new Domain.Instance();

            try
            {
                // The returned object is a new Instance filled with copied values. Its jobs are
                // newly built, each with 10 random history entries, so every call returns
                // different histories and callers cannot change the stored data through the
                // result.
                var value = StubDataSource.Instance.Instances.First(i => i.Id == connection.Id);

                StubUtils.Instance.CopyInstance(instance, value, true);

                instance.Jobs = new List<Job>();

                foreach (var j in value.Jobs)
                {
                    var job = new Job { JobRunDetails = new JobRunDetails() };

                    StubUtils.Instance.CopyJob(job, j);

                    job.Histories = StubUtils.Instance.GetRandomJobHistories( 10 );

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

            // The new Id is Count + 1. If instances have been removed earlier, this can repeat an
            // Id that already exists, and lookups that use First would then return the older
            // instance.
            instance.Id = instances.Count + 1;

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

            // This uses the same Count + 1 numbering as AddInstance, counted per instance, and it
            // carries the same risk of duplicates after deletes. A missing InstanceId throws
            // InvalidOperationException directly rather than a DAOException.
            schedule.Id = instance.Schedules.Count + 1;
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
            // This returns null when no instance has that name. The comparison is ordinal and
            // case-sensitive.
            return StubDataSource.Instance.Instances.FirstOrDefault(i => i.Name == instanceName);   
        }

        public void VerifyInstanceConnection(InstanceConnection instance)
        {
            
        }

        public void AddInstanceToMelretroCore(MelretroCoreInstances instancesAdded)
        {
            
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

            // Ids are numbered per instance as Count + 1, the same way as schedules.
            category.Id = instance.Categories.Count + 1;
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

        public bool UpdateInstance(Domain.Instance instance)
        {
            return true;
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

        public IList<string> GetDbList(InstanceConnection instanceConnection)
        {
            return new List<string> { "master", "model", "msdb", "tempdb" };
        }

        public IList<string> GetIntersectedDbList(InstanceConnection instanceConnection)
        {
            throw new NotImplementedException();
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

        public IList<Schedule> GetSchedules(InstanceConnection instanceConnection)
        {
            return new List<Schedule>
                {
                    new Schedule
                        {
                            Enabled=true,
                            FreqRecurrenceFactor = 1,
                            FreqInterval = 2,
                            FreqSubdayInterval = 1,
                            FreqSubdayType = 0
                        },
                        new Schedule
                        {
                            Enabled=true,
                            FreqRecurrenceFactor = 1,
                            FreqInterval = 2,
                            FreqSubdayInterval = 1,
                            FreqSubdayType = 0
                        }
                };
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

        public IList<ServerTarget> GetTarget(InstanceConnection instanceConnection)
        {
            throw new NotImplementedException();
        }

        public Schedule GetRemoteScheduleByRemoteId(InstanceConnection instanceConnection, string remoteScheduleId)
        {
            throw new NotImplementedException();
        }

        public String GetOriginalScheduleId(String remoteScheduleId)
        {
            throw new NotImplementedException();
        }

        public bool IsScheduleAttchedToJob(InstanceConnection instanceConnection, string jobName, string remoteScheduleId)
        {
            throw new NotImplementedException();
        }

        public NextRun GetNextRunTimeAndDateForRemoteSchedule(Schedule schedule, DateTime newDateTime, int offSet)
        {
            throw new NotImplementedException();
        }

        public int RemoveInstance(int id)
        {
            return 0;
        }

        /// <summary>
        /// The stored agent state of the instance; Unknown for an id with no instance.
        /// </summary>
        public AgentStatus GetSqlAgentInstanceStatus(int id)
        {
            return StubDataSource.Instance.Instances.Where(i => i.Id == id).Select(i => i.AgentStatus).DefaultIfEmpty(AgentStatus.Unknown).First();
        }

        public ICollection<Schedule> GetAllSchedules()
        {
            return new List<Schedule>();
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

        public int GetOffSetOnMinutes(InstanceConnection connection)
        {
            throw new NotImplementedException();
        }

        public NextRun GetNextRunTimeAndDateForRemoteSchedule(Schedule schedule, DateTime newDateTime)
        {
            throw new NotImplementedException();
        }

        public ApplicationInstances SetApplicationInstances(int aid, SetApplicationInstanceRequests applicationInstanceRequests)
        {
            throw new NotImplementedException();
        }

        public void UpdateDateTimeForMM(int InstanceDataOffSet, Domain.Instance newInstance)
        {

        }

        public bool CheckJobChainBeforeDeleting(int instanceID)
        {
            throw new NotImplementedException();
        }

        public void VerifyWmiConnection(InstanceConnection instance)
        {
            throw new NotImplementedException();
        }

        public InstanceMaintMode GetInstanceMaintModeTime(InstanceMaintMode maintmodeduration)
        {
            throw new NotImplementedException();
        }

        public void AddInstanceProductIdsToMelretroCore(MelretroCoreInstances instancesAdded, int product_id)
        {
        }

        #endregion
    }
}
