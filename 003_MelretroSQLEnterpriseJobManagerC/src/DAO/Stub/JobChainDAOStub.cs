/*
 * Keeps job chains in memory and serves the IJobChainDAO calls by reading and changing the lists
 * held by the StubDataSource singleton: chains, chain relations, jobs, alerts and instances. Reads
 * look entries up by id with LINQ; writes add, replace or remove list entries in place, and
 * deleting a chain also removes its relations and alerts. Paging applies the filters through
 * StubUtils with an "equals" and a "like" comparator, computes summary counts, then sorts and
 * slices. Start, stop and schedule work on jobs goes to new JobDAOStub objects. Only TriggerChain
 * and UpdateJobChainScheduleStatus lock SyncRoot, and new ids are always one above the highest id
 * already stored.
 */
using Melretro.SQLEnterpriseJobManager.Core.Domain;
using Melretro.SQLEnterpriseJobManager.Core.Exceptions;
using Melretro.SQLEnterpriseJobManager.Common.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System.Reflection;

namespace Melretro.SQLEnterpriseJobManager.Core.DAO.Stub
{
    public class JobChainDAOStub : IJobChainDAO
    {
        #region IJobChainDAO Members
        
        /// <summary>
        /// Builds the choices for filtering on one JobChain property, found by reflection after
        /// StringHelper uppercases the name's first character. For example "enabled" becomes
        /// "Enabled"; the chains' true values then give one tuple with key "1" and label "True".
        /// Only the first character is adjusted, so the rest of the name must match the property's
        /// casing exactly.
        /// </summary>
        public IList<FilterTuple> GetPropertySummary (string stringProperty)
        {
            IEnumerable<FilterTuple> result;

            // A null or empty name is rejected before any reflection is done.
            if (String.IsNullOrEmpty(stringProperty))
            {
                throw new DAOException(Messages.FilterInvalidProperty);
            }

            PropertyInfo property = typeof(JobChain).GetProperty(StringHelper.Instance.FirstCharToUpper(stringProperty));
           
            if (property == null)
            {
                throw new DAOException(Messages.FilterJobsInvalidProperty);
            }

            // For an Instance-typed property every known instance is offered, including those that
            // no chain uses. The key is the instance id in invariant text, which is what the
            // "equals" comparator compares instance values against.
            if (property.PropertyType == typeof(Instance))
            {
                result = StubDataSource.Instance.Instances
                                        .Select((i) =>
                                        {
                                            return new FilterTuple(i.Id.ToString(CultureInfo.InvariantCulture),
                                                                    i.Name);
                                        });
            }
            else
            {
                // Chains whose value is null are left out, and each distinct value appears once.
                // Its ToString serves as the label. The key is its ToString too, except that enums
                // and bools use the integer text the "equals" comparator checks.
                result = StubDataSource.Instance.Jobchain
                                        .Where((j) => { return property.GetValue(j, null) != null; })
                                        .GroupBy((j) => { return property.GetValue(j, null); })
                                        .Select((g) =>
                                        {
                                            return new FilterTuple((g.Key.GetType().IsEnum || g.Key is Boolean)
                                                                        ? Convert.ToInt32(g.Key).ToString(CultureInfo.InvariantCulture)
                                                                        : g.Key.ToString(),
                                                                    g.Key.ToString());
                                        });
            }

            // The queries above are lazy, so ToList is where the property values are actually read
            // from the current chains.
            return result.ToList();
        }

        /// <summary>
        /// Single throws InvalidOperationException when no chain, or more than one chain, has the
        /// id; here the exception is not wrapped in a DAOException.
        /// </summary>
        public JobChain GetJobChainById(int id)
        {
            return StubDataSource.Instance.Jobchain.Single(jobchain => jobchain.Id == id);
        }

        /// <summary>
        /// Returns the stored chain object itself, so any change the caller makes to it changes the
        /// data source. GetCompleteJobChain relies on this.
        /// </summary>
        public JobChain GetJobChainByIdFull(int jobchainId)
        {
            return StubDataSource.Instance.Jobchain.Single(jobchain => jobchain.Id == jobchainId);
        }

        /// <summary>
        /// Returns the stored relation objects of the chain, unlike GetJobChainDetail, which builds
        /// new ones. The result is empty when the chain has no relations.
        /// </summary>
        public IList<JobChainRelation> GetJobChainDetailById(int jobchainId)
        {            
           return StubDataSource.Instance.JobChainRelation.Where(jobchainrelation => jobchainrelation.JobChainId == jobchainId).ToList();
        }
        
        /// <summary>
        /// Same as the filtered overload with no filters, so only sorting and paging apply.
        /// </summary>
        public PaginationWrapper<JobChain> GetPagedJobChain(int offset, int limit, Sorter sorter)
        {
            return this.GetPagedJobChain(offset, limit, sorter, null);
        }

        /// <summary>
        /// Returns the stored chains in the order of the given ids, and a repeated id gives a
        /// repeated entry. An unknown id makes Single throw, which ends the call partway through
        /// the list.
        /// </summary>
        public IList<JobChain> BulkRefresh(IList<int> jobChainList)
        {
            IList<JobChain> jobList = new List<JobChain>();

            foreach (int jobId in jobChainList)
            {
                var job = StubDataSource.Instance.Jobchain.Single(statjob => statjob.Id == jobId);
                jobList.Add(job);
                Console.WriteLine("job for {0} instance are refreshed", jobId);
            }
            return jobList;
        }

        /// <summary>
        /// The "enable" text is parsed later by EnableDisableJobChain through TryToCastToBool. The
        /// dictionary's int keys are ignored; only the chains in its value lists are changed.
        /// </summary>
        public void BulkEnable(IDictionary<int, IList<JobChain>> jobChainDictionary)
        {
            JobChainAction action = new JobChainAction
            {
                Action = new Dictionary<String, String> { { "enable", "true" } }
            };
            this.ExecuteJobChainAction(this.EnableDisableJobChain, jobChainDictionary, action);
        }

        /// <summary>
        /// Same path as BulkEnable, with "false" as the value.
        /// </summary>
        public void BulkDisable(IDictionary<int, IList<JobChain>> jobChainDictionary)
        {
            JobChainAction action = new JobChainAction
            {
                Action = new Dictionary<String, String> { { "enable", "false" } }
            };
            this.ExecuteJobChainAction(this.EnableDisableJobChain, jobChainDictionary, action);
        }

        /// <summary>
        /// Sets one chain's Enabled flag from the action's "enable" text. An id that matches no
        /// chain, or more than one chain, becomes a DAOException with the read-error message.
        /// </summary>
        public void EnableDisableJobChain(int jobChainId, JobChainAction jobChainAction)
        {
            JobChain chain = null;

            try
            {
                chain = StubDataSource.Instance.Jobchain.Single(job => job.Id == jobChainId);
            }
            catch (InvalidOperationException ex)
            {
                throw new DAOException(Messages.DatabaseReadError, ex);
            }

            // Text that bool.Parse rejects becomes a DAOException inside TryToCastToBool, so when
            // the call returns, the value is set and .Value can be read.
            bool? enable = TryToCastToBool(jobChainAction.Action["enable"]);

            // Changes the stored object, then puts that same object back at its position in the
            // list.
            int index = StubDataSource.Instance.Jobchain.IndexOf(chain);
            chain.Enabled = enable.Value;
            StubDataSource.Instance.Jobchain[index] = chain;

            Console.WriteLine("job for instance {0} and named {1} change the status to enable={2}", chain.Instance, chain.Name, jobChainAction.Action["enable"]);
        }
        
        /// <summary>
        /// bool.Parse accepts "true" or "false" in any letter case, with surrounding white space.
        /// Null gives ArgumentNullException, which is an ArgumentException, and other text gives
        /// FormatException; both are turned into a DAOException with the unknown-action message.
        /// </summary>
        public bool? TryToCastToBool(string value)
        {
            bool? val = null;

            try
            {
                val = bool.Parse(value);
                return val;
            }
            catch (Exception ex)
            {
                if (ex is ArgumentException || ex is FormatException)
                {
                    throw new DAOException(Messages.UnknownActionJobChain, ex);
                }
            }

            return null;
        }

        /// <summary>
        /// Calls the action once per chain in every list of the dictionary, in enumeration order.
        /// If one call throws, the chains not yet reached are left alone, and the changes already
        /// made stay.
        /// </summary>
        private void ExecuteJobChainAction(Action<int, JobChainAction> action, IDictionary<int,
                                                        IList<JobChain>> jobChainDictionary, 
                                                        JobChainAction jobChainAction)
    {
        foreach (KeyValuePair<int, IList<JobChain>> kp in jobChainDictionary)
        {                
           foreach (JobChain chain in kp.Value)
           {
               action(chain.Id, jobChainAction);
           }
        }
      }

        /// <summary>
        /// Deletes one chain at a time. An unknown id throws a DAOException and stops the loop, so
        /// chains deleted before it stay deleted.
        /// </summary>
        public void BulkDelete(IDictionary<int, IList<JobChain>> jobChainDictionary)
        {
            foreach (KeyValuePair<int, IList<JobChain>> kp in jobChainDictionary)
            {
                foreach (JobChain chain in kp.Value)
                {
                    this.DeleteJobChain(chain.Id);
                }
            }
        }

        /// <summary>
        /// Removes the chain and then every relation and alert that points at its id, so nothing
        /// refers to a missing chain afterwards.
        /// </summary>
        public void DeleteJobChain(int jobChainId)
        {
            JobChain chain = null;

            try
            {
                chain = StubDataSource.Instance.Jobchain.Single(jobchain => jobchain.Id == jobChainId);
            }
            catch (InvalidOperationException ex)
            {
                throw new DAOException(Messages.DatabaseReadError, ex);
            }

            StubDataSource.Instance.Jobchain.Remove(chain);
            // ToList takes a snapshot first, so the relation list is not changed while the Where
            // over it is still being enumerated; the alert removal below works the same way.
            StubDataSource.Instance.JobChainRelation.Where(r => r.JobChainId == jobChainId).ToList().ForEach(r => StubDataSource.Instance.JobChainRelation.Remove(r));
            StubDataSource.Instance.Alert.Where(a => a.jobChainID == jobChainId).ToList().ForEach(a => StubDataSource.Instance.Alert.Remove(a));
        }

        /// <summary>
        /// Returns a page of chains together with the count of all chains that passed the filters
        /// and summary counts over those chains. It returns null only when the data source has no
        /// chain list.
        /// </summary>
        public PaginationWrapper<JobChain> GetPagedJobChain (int offset, int limit, Sorter sorter, IList<FilterProperty> filterBy)
        {
            IList<JobChain> chains = StubDataSource.Instance.Jobchain;
            PaginationWrapper<JobChain> listChains = null;
            if (chains != null)
            {
                if (filterBy != null)
                {
                    // Each filter's operator text picks one of these two comparators, and the
                    // comparator decides whether a chain's property value matches the filter's
                    // tuples.
                    Dictionary<String, Func<Object, IEnumerable<FilterTuple>, bool>> comparatorsByOperator =
                        new Dictionary<string, Func<object, IEnumerable<FilterTuple>, bool>>
                            {
                                {"equals", this.ListElementsAreEqualToJobChainProperty},
                                {"like", this.ListElementsContainsJobChainProperty}
                            };

                    // Each filter runs on the result of the previous one, so a chain must pass all
                    // of them to remain.
                    foreach (FilterProperty filter in filterBy)
                    {
                        // The name "jobchainstatus", in any letter case, is mapped to the JobChain
                        // property Status. This changes the caller's FilterProperty object.
                        if (filter.Property.ToLower().Equals("jobchainstatus"))
                        {
                            filter.Property = "Status";
                        }

                        chains = StubUtils.Instance.FilterList<JobChain>(chains, filter, comparatorsByOperator);
                    }
                }
                // The total is taken after filtering and before paging. With 45 matching chains,
                // offset 20 and limit 10, the page holds chains 21 to 30 and the total is still
                // 45.
                int listOfChainsCount = chains.Count;
                StringHashMap<string> summary = new StringHashMap<string>();
                // All three counts use every filtered chain, not just the page. Chains without run
                // details are never counted as failed.
                summary.Add("Jobchain.Failed", chains.Count(j => 
                    j.JobChainRunDetails != null && 
                    j.JobChainRunDetails.LastRunOutcome == RunOutcomeChain.Failed).ToString(CultureInfo.InvariantCulture));
                summary.Add("Jobchain.Running", chains.Count(j => j.Status == JobChainStatus.Executing).ToString(CultureInfo.InvariantCulture));
                summary.Add("Jobchain.Scheduled", chains.Count(j => j.Scheduled).ToString(CultureInfo.InvariantCulture));


                if (sorter != null)
                {
                    chains = SortHelper.Instance.SortList(chains, sorter);
                }

                // A negative offset or limit turns paging off, and every filtered, sorted chain is
                // returned.
                if (offset >= 0 && limit >= 0)
                {
                    chains = chains.Skip(offset).Take(limit).ToList();
                }

                listChains = new PaginationWrapper<JobChain>(chains, listOfChainsCount, summary);
            }
            return listChains;
        }

        /// <summary>
        /// The "equals" comparator: a value matches when any tuple key is exactly its text. An
        /// instance uses its id, an enum its integer value, a bool "1" or "0", and anything else
        /// its ToString. These match the keys GetPropertySummary produces. A null value never
        /// matches.
        /// </summary>
        private bool ListElementsAreEqualToJobChainProperty(Object value, IEnumerable<FilterTuple> list)
        {
            if (value is Instance)
            {
                Instance instance = value as Instance;

                return list.Any((valuePair) =>
                                    {
                                        return valuePair.Key.Equals(instance.Id.ToString(CultureInfo.InvariantCulture));
                                    });
            }

            if (value != null && value.GetType().IsEnum == true)
            {
                return list.Any((valuePair) =>
                    {
                        return valuePair.Key.Equals(((int)value).ToString(CultureInfo.InvariantCulture));
                    });
            }

            if (value is Boolean)
            {
                return list.Any((valuePair) =>
                {
                    return valuePair.Key.Equals(Convert.ToInt32(value).ToString(CultureInfo.InvariantCulture));
                });
            }

            return (value != null && list.Any((valuePair) =>
                {
                    return valuePair.Key.Equals(value.ToString());
                }));
        }

        /// <summary>
        /// The "like" comparator: a value matches when its text contains any tuple key, using an
        /// ordinal, case-sensitive search. An instance is tested by its Name, not its id. An enum
        /// is tested by its integer text, so a value of 12 matches the key "1". An empty key
        /// matches any non-null value.
        /// </summary>
        private bool ListElementsContainsJobChainProperty(Object value, IEnumerable<FilterTuple> list)
        {
            if (value is Instance)
            {
                Instance instance = value as Instance;

                return list.Any((valuePair) =>
                    {
                        return instance.Name.Contains(valuePair.Key);
                    });
            }

            if (value != null && value.GetType().IsEnum == true)
            {
                return list.Any((valuePair) => 
                    {
                        return ((int)value).ToString(CultureInfo.InvariantCulture).Contains(valuePair.Key);
                    });
            }

            if (value is Boolean)
            {
                return list.Any((valuePair) =>
                {
                    return Convert.ToInt32(value).ToString(CultureInfo.InvariantCulture).Contains(valuePair.Key);
                });
            }

            return (value != null && list.Any((valuePair) => 
                {
                    return value.ToString().Contains(valuePair.Key);
                }));
        }

        /// <summary>
        /// Finds the stored chain with the same id, passes it and the given chain to
        /// StubUtils.Instance.CopyJobChain, and returns the stored object. Any failure in the
        /// lookup, including no match, becomes a DAOException with the nonexistent-job message.
        /// </summary>
        public JobChain UpdateJobChainInRepository(JobChain jobchain)
        {
            JobChain jobChainRepository;

            try
            {
                jobChainRepository = StubDataSource.Instance.Jobchain.First(j => j.Id == jobchain.Id);
            }
            catch (Exception ex)
            {
                throw new DAOException(Messages.NonexistentJob, ex);
            }
            StubUtils.Instance.CopyJobChain(jobChainRepository, jobchain);
            return jobChainRepository;
        }

        /// <summary>
        /// Counts over all chains with no filter. Any exception while counting is reported as a
        /// DAOException with the read-error message.
        /// </summary>
        public JobChainSummary GetJobChainSummary()
        {
            try
            {
                JobChainSummary summary = new JobChainSummary
                {
                    Failed = StubDataSource.Instance.Jobchain.Count(jobchain => jobchain.JobChainRunDetails != null && jobchain.JobChainRunDetails.LastRunOutcome == RunOutcomeChain.Failed),
                    Total = StubDataSource.Instance.Jobchain.Count(),
                    DisabledJobChain = StubDataSource.Instance.Jobchain.Count(jobchain => !jobchain.Enabled)
                };
                return summary;
            }
            catch (Exception ex)
            {
                throw new DAOException(Messages.DatabaseReadError, ex);
            }
        }

        /// <summary>
        /// Starting marks the chain Executing and, unless the run is scheduled, starts its root
        /// job; stopping marks it Idle and stops the root job. The chain is still running when
        /// this returns, so no chain alert is raised and the returned list is empty. A root job
        /// that fails to start leaves the chain in Error.
        /// </summary>
        public List<Dictionary<string, string>> StartStopJobChain(int rootjobId, int instanceid, IList<JobChainRelation> JobList, JobChainAction jobchainAction, bool scheduled)
        {
            JobChain chain = null;

            try
            {
                // The chain is found from the first relation's JobChainId, not from rootjobId, so
                // the relation list must contain at least one entry from the chain.
                chain = StubDataSource.Instance.Jobchain.Single(jobchain => jobchain.Id == JobList[0].JobChainId);
            }
            catch (InvalidOperationException ex)
            {
                throw new DAOException(Messages.DatabaseReadError, ex);
            }

            bool executeAction;

            try
            {
                // The "execute" text decides between start and stop. Any failure while reading or
                // parsing it, including a missing key, becomes a DAOException with the
                // unknown-action message.
                executeAction = (this.TryToCastToBool(jobchainAction.Action["execute"])).Value;
            }
            catch(Exception ex)
            {
                throw new DAOException(Messages.UnknownActionJobChain, ex);
            }

            // Scheduled runs, which TriggerChain passes as true, skip the call to the root job and
            // only change the chain's status.
            if (!scheduled)
            {
                try
                {
                    // The root job gets the chain's own action dictionary, so it receives the same
                    // "execute" value.
                    new JobDAOStub().StartStopJob(null, rootjobId, new JobAction { Action = jobchainAction.Action });
                }
                catch (DAOException)
                {
                    // A root job that cannot be started or stopped leaves the chain in Error.
                    chain.Status = JobChainStatus.Error;
                    return new List<Dictionary<string, string>>();
                }
            }

            // Starting a chain marks it Executing and stopping it marks it Idle. No other
            // status is set here.
            chain.Status = executeAction ? JobChainStatus.Executing : JobChainStatus.Idle;
            if (executeAction)
            {
                // Only a start records the trigger time. TriggerChain starts the chain again only
                // when the root job has run at or after this time.
                chain.lastTriggeredTime = DateTime.Now;
            }

            Console.WriteLine("job chain for instance {0} named {1} is the state execute={2}", chain.Instance, chain.Name, jobchainAction.Action["execute"]);
            return new List<Dictionary<string, string>>();
        }

        /// <summary>
        /// Stops every job of the chain that is executing and marks the chain Canceled; a failure
        /// marks it Error instead.
        /// </summary>
        public void StopJobChain(int jobChainId, IList<JobChainRelation> jobList, JobChainAction jobChainAction)
        {
            // An id that matches no chain, or more than one, becomes a DAOException before any job
            // is touched.
            JobChain chain = null;
            try
            {
                chain = StubDataSource.Instance.Jobchain.Single(jobchain => jobchain.Id == jobChainId);
            }
            catch (InvalidOperationException ex)
            {
                throw new DAOException(Messages.DatabaseReadError, ex);
            }
            try
            {
                JobDAOStub jobDao = new JobDAOStub();
                foreach (JobChainRelation job in jobList)
                {
                    // Only jobs that are executing right now get the action; the others are left
                    // as they are. The action dictionary is passed on unchanged, so the caller's
                    // values decide what happens to each job.
                    if (StubDataSource.Instance.Jobs.Any(j => j.Id == job.JobId && j.Status == JobStatus.Executing))
                    {
                        jobDao.StartStopJob(null, job.JobId, new JobAction { Action = jobChainAction.Action });
                    }
                }
                // Canceled is set only after every executing job has been handled. Any exception
                // on the way sets Error instead, and jobs already handled keep their new state.
                chain.Status = JobChainStatus.Canceled;
            }
            catch (Exception)
            {
                chain.Status = JobChainStatus.Error;
            }
        }

        /// <summary>
        /// The chain's relations, each filled with the job it runs (the successor job) and that
        /// job's run details. New objects are returned, all not yet executed.
        /// </summary>
        public IList<JobChainRelation> GetJobChainDetail(int jobchainId)
        {
            return StubDataSource.Instance.JobChainRelation.Where(r => r.JobChainId == jobchainId).Select(r =>
            {
                // When the successor job no longer exists, the relation's own instance id, job
                // name and run details are used instead.
                Job job = StubDataSource.Instance.Jobs.FirstOrDefault(j => j.Id == r.SuccessorJobId);
                return new JobChainRelation(jobchainId, (int)r.Condition, r.PredecessorJobId, r.SuccessorJobId, r.Level, r.SuccessorJobId, r.RootJobId,
                    job != null ? job.InstanceId : r.InstanceId, job != null ? job.Name : r.JobName, r.SuccessorNodeID, r.PredecessorNodeID, job != null ? job.JobRunDetails : r.JobRunDetails);
            }).ToList();
        }

        public JobChainDetail GetJobChainDetailByIdFull(int jobchainId)
        {
            List<JobChainRelation> relations = StubDataSource.Instance.JobChainRelation.Where(r => r.JobChainId == jobchainId).ToList();
            // The job list holds each stored job that is the successor in at least one of the
            // chain's relations, each job once.
            return new JobChainDetail(relations, StubDataSource.Instance.Jobs.Where(j => relations.Any(r => r.SuccessorJobId == j.Id)).ToList());
        }

        public JobChainStatus GetJobChainStatus(int jobChainId)
        {
            // Single throws InvalidOperationException for an unknown id, or for an id shared by
            // several chains.
            return StubDataSource.Instance.Jobchain.Single(jobchain => jobchain.Id == jobChainId).Status;
        }

        /// <summary>
        /// A chain's name must be unique. The schedules are put on the root job, the alerts get
        /// ids, and the chain is stored with status Unknown and a new id.
        /// </summary>
        public JobChain CreateJobChain(JobChain jobchain, InstanceConnection instanceConnection)
        {
            // The name check is an exact, case-sensitive comparison against every stored chain.
            if (StubDataSource.Instance.Jobchain.Any(c => c.Name == jobchain.Name))
            {
                throw new DAOException("Error creating Job Chain. Specified name for chain '" + jobchain.Name + "' already exists.");
            }
            Job root = StubDataSource.Instance.Jobs.FirstOrDefault(j => j.Id == jobchain.RootJobID);
            if (root == null)
            {
                throw new DAOException(Messages.NonexistentJob);
            }
            // The root job's name is written onto the given chain because EditSchedule is called
            // with it below.
            jobchain.jobName = root.Name;
            if (jobchain.RemoteSchedule != null)
            {
                JobDAOStub jobDao = new JobDAOStub();
                foreach (Schedule item in jobchain.RemoteSchedule)
                {
                    // -1 stands for a schedule still to be created; any other is attached first.
                    if (item.RemoteId != -1)
                    {
                        // An existing schedule is first sent as a Picked schedule built from it,
                        // and then the item itself is sent with its own status. A schedule whose
                        // RemoteId is -1 is sent once, as a New schedule built from it.
                        jobDao.EditSchedule(jobchain.jobName, instanceConnection, new Schedule(item) { Status = EditStatus.Picked });
                    }
                    jobDao.EditSchedule(jobchain.jobName, instanceConnection, item.RemoteId == -1 ? new Schedule(item) { Status = EditStatus.New } : item);
                }
            }
            // A new object is stored rather than the given one. Its id is one above the highest
            // stored id: with ids 3 and 7 it is 8, and with no chains it is 1.
            JobChain created = new JobChain
            {
                Id = StubDataSource.Instance.Jobchain.Select(c => c.Id).DefaultIfEmpty(0).Max() + 1,
                Status = JobChainStatus.Unknown,
                Enabled = jobchain.Enabled,
                Name = jobchain.Name,
                JobCount = jobchain.JobCount,
                InstanceCount = jobchain.InstanceCount,
                RootJobID = jobchain.RootJobID,
                InstanceId = jobchain.InstanceId,
                Instance = root.Instance,
                Description = jobchain.Description,
                OriginalJobId = root.RemoteId,
                JobChainRunDetails = new JobChainRunDetails { NextRun = root.JobRunDetails != null ? root.JobRunDetails.NextRun : null },
                RemoteSchedule = new List<Schedule>()
            };
            // The chain is added first so that its id exists before the alerts are tied to it.
            StubDataSource.Instance.Jobchain.Add(created);
            if (jobchain.Alerts != null)
            {
                foreach (JobChainAlert item in jobchain.Alerts)
                {
                    item.jobChainID = created.Id;
                    // The highest alert id is read again on each pass because the previous alert
                    // has just been added; the given alert objects themselves are stored.
                    item.Id = StubDataSource.Instance.Alert.Select(a => a.Id).DefaultIfEmpty(0).Max() + 1;
                    StubDataSource.Instance.Alert.Add(item);
                }
            }
            return created;
        }

        /// <summary>
        /// Edits the root job's schedules and the chain's alerts, then stores the chain's fields
        /// (and its new name, when given) in place.
        /// </summary>
        public void UpdateJobChain(JobChain jobchain, InstanceConnection instanceConnection)
        {
            Job root = StubDataSource.Instance.Jobs.FirstOrDefault(j => j.Id == jobchain.RootJobID);
            if (root == null)
            {
                throw new DAOException(Messages.NonexistentJob);
            }
            // As in CreateJobChain, the root job's name is needed by EditSchedule.
            jobchain.jobName = root.Name;
            if (jobchain.RemoteSchedule != null)
            {
                JobDAOStub jobDao = new JobDAOStub();
                foreach (Schedule item in jobchain.RemoteSchedule)
                {
                    // Unlike CreateJobChain, each schedule is passed as it is, with the status the
                    // caller gave it.
                    jobDao.EditSchedule(jobchain.jobName, instanceConnection, item);
                }
            }
            if (jobchain.Alerts != null)
            {
                foreach (JobChainAlert item in jobchain.Alerts)
                {
                    item.jobChainID = jobchain.Id;
                    // Each alert is tied to this chain, then added, replaced or removed according
                    // to its own status.
                    EditAlert(item);
                }
            }
            // HasSchedule is set to true whether or not any schedule was given.
            jobchain.HasSchedule = true;
            if (jobchain.JobChainRunDetails != null && root.JobRunDetails != null)
            {
                jobchain.JobChainRunDetails.NextRun = root.JobRunDetails.NextRun;
            }
            if (jobchain.NewName != null)
            {
                jobchain.Name = jobchain.NewName;
            }
            // Status and instance are not edited; the stored ones stay.
            JobChain stored = StubDataSource.Instance.Jobchain.FirstOrDefault(c => c.Id == jobchain.Id) ?? jobchain;
            jobchain.Status = stored.Status;
            jobchain.Instance = stored.Instance;
            // The description is assigned again on the stored object that
            // UpdateJobChainInRepository returns.
            UpdateJobChainInRepository(jobchain).Description = jobchain.Description;
        }

        /// <summary>
        /// New alerts without an id are added, updated ones replace the stored alert with their id
        /// (taking the new name), and deleted ones are removed.
        /// </summary>
        private void EditAlert(JobChainAlert item)
        {
            IList<JobChainAlert> alerts = StubDataSource.Instance.Alert;
            JobChainAlert stored = alerts.FirstOrDefault(a => a.Id == item.Id);
            switch (item.Status)
            {
                case JobChainAlertsStatus.New:
                    // A New alert that already has an id is not added.
                    if (item.Id == 0)
                    {
                        item.Id = alerts.Select(a => a.Id).DefaultIfEmpty(0).Max() + 1;
                        alerts.Add(item);
                    }
                    break;
                case JobChainAlertsStatus.Updated:
                    if (item.NewName != null)
                    {
                        item.Name = item.NewName;
                    }
                    if (stored != null)
                    {
                        // The given object takes the stored alert's place in the list. An Updated
                        // alert whose id is not stored changes nothing.
                        alerts[alerts.IndexOf(stored)] = item;
                    }
                    break;
                case JobChainAlertsStatus.Deleted:
                    // The alert found by id is removed. stored is null when no alert has that id.
                    alerts.Remove(stored);
                    break;
            }
        }

        /// <summary>
        /// The chain with its root job's original id, the schedules attached to the root job and
        /// the chain's alerts.
        /// </summary>
        public JobChain GetCompleteJobChain(int id, InstanceConnection instanceConnection)
        {
            // The chain is found with Single, so an unknown id throws InvalidOperationException.
            // The fields set below are written onto the stored object.
            JobChain jobchain = GetJobChainByIdFull(id);
            Job root = StubDataSource.Instance.Jobs.FirstOrDefault(j => j.Id == jobchain.RootJobID);
            if (root != null)
            {
                jobchain.OriginalJobId = root.RemoteId;
                jobchain.RemoteSchedule = new JobDAOStub().GetScheduleByJobId(root.Id, root.InstanceId, instanceConnection);
            }
            // Alerts are matched by chain id; the result is empty when the chain has none.
            jobchain.Alerts = StubDataSource.Instance.Alert.Where(a => a.jobChainID == id).ToList();
            return jobchain;
        }

        /// <summary>
        /// Stores the relations under the chain. A relation without a node gets the next node id
        /// (after the highest of all chains), and each gets a new relation id.
        /// </summary>
        public IList<JobChainRelation> AddJobToJobChain(IList<JobChainRelation> jobRelationship, int jobChainID)
        {
            IList<JobChainRelation> stored = StubDataSource.Instance.JobChainRelation;
            foreach (JobChainRelation item in jobRelationship)
            {
                // Every relation is checked as it is stored, so relations before a failing one
                // stay stored.
                if (!JobsExist(item))
                {
                    throw new DAOException(Messages.NonexistentJob);
                }
                if (item.SuccessorNodeID == 0)
                {
                    // The node id is one above the highest node of all chains. If the highest is
                    // 5, the node becomes 6, and the next relation without a node gets 7.
                    item.SuccessorNodeID = stored.Select(r => r.SuccessorNodeID).DefaultIfEmpty(0).Max() + 1;
                }
                item.JobChainId = jobChainID;
                item.RelationID = stored.Select(r => r.RelationID).DefaultIfEmpty(0).Max() + 1;
                stored.Add(item);
            }
            // The given relation objects are returned, now carrying their chain, node and relation
            // ids.
            return jobRelationship;
        }

        /// <summary>
        /// Relations with id 0 are added, the others replace the stored relation with the same id
        /// (an unknown id changes nothing); deleted relations are removed. Returns all relations of the chain afterwards.
        /// </summary>
        public IList<JobChainRelation> UpdateJobToJobChain(UpdateJobChainRelation updateRelation, int jobChainID)
        {
            IList<JobChainRelation> stored = StubDataSource.Instance.JobChainRelation;
            if (updateRelation.jobRelationship != null)
            {
                foreach (JobChainRelation item in updateRelation.jobRelationship)
                {
                    if (!JobsExist(item))
                    {
                        throw new DAOException(Messages.NonexistentJob);
                    }
                    item.JobChainId = jobChainID;
                    // The stored relation is looked up before a new id is assigned, so a relation
                    // with id 0 is always added and never replaces anything.
                    JobChainRelation old = stored.FirstOrDefault(r => r.RelationID == item.RelationID);
                    if (item.RelationID == 0)
                    {
                        item.RelationID = stored.Select(r => r.RelationID).DefaultIfEmpty(0).Max() + 1;
                        stored.Add(item);
                    }
                    else if (old != null)
                    {
                        stored[stored.IndexOf(old)] = item;
                    }
                }
            }
            if (updateRelation.deletedRelation != null)
            {
                foreach (JobChainRelation item in updateRelation.deletedRelation)
                {
                    // Deleted relations are matched by RelationID alone, whatever chain they
                    // belong to. The snapshot lets the loop remove entries from the list it read
                    // them from.
                    foreach (JobChainRelation old in stored.Where(r => r.RelationID == item.RelationID).ToList())
                    {
                        stored.Remove(old);
                    }
                }
            }
            // Returns the stored relations of this chain after the additions, replacements and
            // removals above.
            return stored.Where(r => r.JobChainId == jobChainID).ToList();
        }

        /// <summary>
        /// A relation may only name jobs that exist; 0 means no job.
        /// </summary>
        private bool JobsExist(JobChainRelation relation)
        {
            // For example, a successor of 4 with a predecessor of 0 passes only if a job with id 4
            // is stored.
            return new[] { relation.SuccessorJobId, relation.PredecessorJobId }.All(id => id <= 0 || StubDataSource.Instance.Jobs.Any(j => j.Id == id));
        }

        /// <summary>
        /// Copies the relations of chain jobChainId into the chain named by jobChainRelation,
        /// hanging its root (level 0) under that chain's node PredecessorNodeID. The copies get new
        /// node and relation ids. False when either chain has nothing to join.
        /// </summary>
        public bool AddJobChainToJobChain(int jobChainId, JobChainRelation jobChainRelation)
        {
            IList<JobChainRelation> stored = StubDataSource.Instance.JobChainRelation;
            List<JobChainRelation> source = stored.Where(r => r.JobChainId == jobChainId).ToList();
            JobChainRelation parent = stored.FirstOrDefault(r => r.JobChainId == jobChainRelation.JobChainId && r.SuccessorNodeID == jobChainRelation.PredecessorNodeID);
            // The relation list cannot be empty past this point, so the Max calls below always
            // have a value to return.
            if (source.Count == 0 || parent == null)
            {
                return false;
            }
            int nextNode = stored.Max(r => r.SuccessorNodeID);
            // Each distinct successor node of the copied chain gets a new node id after the
            // highest stored one. With a highest node of 10 and source nodes 2, 3 and 5, the new
            // nodes are 11, 12 and 13.
            Dictionary<int, int> nodes = source.Select(r => r.SuccessorNodeID).Distinct().ToDictionary(n => n, n => ++nextNode);
            foreach (JobChainRelation r in source)
            {
                // Level-0 relations are the copied chain's root. They are hung under the parent
                // node and its job instead of keeping their own predecessor.
                bool isRoot = r.Level == 0;
                stored.Add(new JobChainRelation
                {
                    JobChainId = parent.JobChainId,
                    RelationID = stored.Max(x => x.RelationID) + 1,
                    SuccessorNodeID = nodes[r.SuccessorNodeID],
                    PredecessorNodeID = isRoot ? parent.SuccessorNodeID : (nodes.ContainsKey(r.PredecessorNodeID) ? nodes[r.PredecessorNodeID] : r.PredecessorNodeID),
                    PredecessorJobId = isRoot ? parent.SuccessorJobId : r.PredecessorJobId,
                    SuccessorJobId = r.SuccessorJobId,
                    JobId = r.SuccessorJobId,
                    RootJobId = parent.RootJobId,
                    InstanceId = r.InstanceId,
                    JobName = r.JobName,
                    Level = parent.Level + 1 + r.Level,
                    Xcoordinate = r.Xcoordinate,
                    Ycoordinate = r.Ycoordinate,
                    Condition = r.Condition
                });
            }
            return true;
        }

        /// <summary>
        /// Starts, as a scheduled run, every enabled chain that is not executing whose root job is
        /// scheduled and has run since the chain was last triggered.
        /// </summary>
        public void TriggerChain()
        {
            // The lock keeps this pass from running at the same time as
            // UpdateJobChainScheduleStatus, which takes the same lock; the other methods here do
            // not take it.
            lock (StubDataSource.Instance.SyncRoot)
            {
                // The snapshot lets StartStopJobChain change chain statuses while the loop is
                // running.
                foreach (JobChain jc in StubDataSource.Instance.Jobchain.Where(c => c.Enabled && c.Status != JobChainStatus.Executing).ToList())
                {
                    Job root = StubDataSource.Instance.Jobs.FirstOrDefault(j => j.Id == jc.RootJobID);
                    // A chain is skipped when its root job is missing or has no next run, or when
                    // the root job has not run since the chain was last triggered.
                    if (root == null || root.JobRunDetails == null || root.JobRunDetails.NextRun == null || !(root.JobRunDetails.LastRun >= jc.lastTriggeredTime))
                    {
                        continue;
                    }
                    // The root job id is read from the chain's first relation. A chain with no
                    // relations is not started.
                    IList<JobChainRelation> jobList = GetJobChainDetail(jc.Id);
                    if (jobList.Count > 0)
                    {
                        var action = new JobChainAction();
                        action.Action.Add("execute", "true");
                        // Passing scheduled as true means the root job is not called.
                        // StartStopJobChain marks the chain Executing and records the trigger
                        // time, so the next pass skips the chain while it stays Executing.
                        StartStopJobChain(jobList[0].RootJobId, root.InstanceId, jobList, action, true);
                    }
                }
            }
        }

        /// <summary>
        /// Each chain takes the scheduled flag and the next run of its root job.
        /// </summary>
        public void UpdateJobChainScheduleStatus()
        {
            // Holds the same lock as TriggerChain, so a trigger pass never reads a half-updated
            // chain.
            lock (StubDataSource.Instance.SyncRoot)
            {
                foreach (JobChain jc in StubDataSource.Instance.Jobchain)
                {
                    Job root = StubDataSource.Instance.Jobs.FirstOrDefault(j => j.Id == jc.RootJobID);
                    if (root == null)
                    {
                        // Chains whose root job is not stored keep their current schedule flag and
                        // next run.
                        continue;
                    }
                    jc.Scheduled = root.Scheduled;
                    if (jc.JobChainRunDetails == null)
                    {
                        // Run details are created when missing, so the next run always has a place
                        // to be stored.
                        jc.JobChainRunDetails = new JobChainRunDetails();
                    }
                    // The next run becomes null when the root job has no run details.
                    jc.JobChainRunDetails.NextRun = root.JobRunDetails != null ? root.JobRunDetails.NextRun : null;
                }
            }
        }
        #endregion
    }
}
