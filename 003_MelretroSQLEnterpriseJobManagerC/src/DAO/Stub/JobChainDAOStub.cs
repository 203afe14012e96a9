using Melretro.SQLEnterpriseJobManager.Core.Domain;
using Melretro.SQLEnterpriseJobManager.Core.Exceptions;
using Melretro.SQLEnterpriseJobManager.Common.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System.Reflection;
using Melretro.SQLEnterpriseJobManager.Core.Utils;

namespace Melretro.SQLEnterpriseJobManager.Core.DAO.Stub
{
    public class JobChainDAOStub : IJobChainDAO
    {
        #region IJobChainDAO Members
        
        public IList<FilterTuple> GetPropertySummary (string stringProperty)
        {
            IEnumerable<FilterTuple> result;

            if (String.IsNullOrEmpty(stringProperty))
            {
                throw new DAOException(Messages.FilterInvalidProperty);
            }

            // Property names arrive camel-cased, so only the first character is upper-cased before
            // the lookup, e.g. "name" becomes "Name".
            PropertyInfo property = typeof(JobChain).GetProperty(StringHelper.Instance.FirstCharToUpper(stringProperty));
           
            if (property == null)
            {
                throw new DAOException(Messages.FilterJobsInvalidProperty);
            }

            // An Instance-typed property lists every known instance, not only instances that
            // chains use. The key is the instance Id and the label is its Name, which matches how
            // the "equals" comparator checks Instance values.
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
                // Its ToString serves as both key and label.
                result = StubDataSource.Instance.Jobchain
                                        .Where((j) => { return property.GetValue(j, null) != null; })
                                        .GroupBy((j) => { return property.GetValue(j, null); })
                                        .Select((g) =>
                                        {
                                            return new FilterTuple(g.Key.ToString(), g.Key.ToString());
                                        });
            }

            return result.ToList();
        }

        public JobChain GetJobChainById(int id)
        {
            // Unlike the action methods, these lookups let Single's InvalidOperationException
            // propagate unwrapped when the id is missing or duplicated.
            return StubDataSource.Instance.Jobchain.Single(jobchain => jobchain.Id == id);
        }

        public JobChain GetJobChainByIdFull(int jobchainId)
        {
            return StubDataSource.Instance.Jobchain.Single(jobchain => jobchain.Id == jobchainId);
        }

        public IList<JobChainRelation> GetJobChainDetailById(int jobchainId)
        {            
           return StubDataSource.Instance.JobChainRelation.Where(jobchainrelation => jobchainrelation.JobChainId == jobchainId).ToList();
        }
        
        public PaginationWrapper<JobChain> GetPagedJobChain(int offset, int limit, Sorter sorter)
        {
            return this.GetPagedJobChain(offset, limit, sorter, null);
        }

        public IList<JobChain> BulkRefresh(IList<int> jobChainList)
        {
            IList<JobChain> jobList = new List<JobChain>();

            foreach (int jobId in jobChainList)
            {
                // A missing id aborts the whole refresh, and nothing is returned for the ids
                // processed before it.
                var job = StubDataSource.Instance.Jobchain.Single(statjob => statjob.Id == jobId);
                jobList.Add(job);
                Console.WriteLine("job for {0} instance are refreshed", jobId);
            }
            return jobList;
        }

        public void BulkEnable(IDictionary<int, IList<JobChain>> jobChainDictionary)
        {
            JobChainAction action = new JobChainAction
            {
                Action = new Dictionary<String, String> { { "enable", "true" } }
            };
            this.ExecuteJobChainAction(this.EnableDisableJobChain, jobChainDictionary, action);
        }

        public void BulkDisable(IDictionary<int, IList<JobChain>> jobChainDictionary)
        {
            JobChainAction action = new JobChainAction
            {
                Action = new Dictionary<String, String> { { "enable", "false" } }
            };
            this.ExecuteJobChainAction(this.EnableDisableJobChain, jobChainDictionary, action);
        }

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

            // The action must carry an "enable" entry whose text parses as a bool.
            bool? enable = TryToCastToBool(jobChainAction.Action["enable"]);

            // The chain is the same object as the one held in the list. The write-back puts it
            // into the slot it already occupies.
            int index = StubDataSource.Instance.Jobchain.IndexOf(chain);
            chain.Enabled = enable.Value;
            StubDataSource.Instance.Jobchain[index] = chain;

            Console.WriteLine("job for instance {0} and named {1} change the status to enable={2}", chain.Instance, chain.Name, jobChainAction.Action["enable"]);
        }
        
        /// <summary>
        /// bool.Parse accepts only "true" or "false", ignoring case and surrounding whitespace. Any
        /// other text, or null, becomes a DAOException with UnknownActionJobChain.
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
        /// The dictionary key is not used. Every chain in every list is handed to the action in
        /// enumeration order.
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
        /// Deletion is not atomic. If an id is missing, a DAOException stops the loop and the
        /// chains already removed stay removed.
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

        public void DeleteJobChain(int jobChainId)
        {
            JobChain chain = null;

            try
            {
                // Single throws when the id is absent or when it appears more than once. Both
                // cases are reported as a read error.
                chain = StubDataSource.Instance.Jobchain.Single(jobchain => jobchain.Id == jobChainId);
            }
            catch (InvalidOperationException ex)
            {
                throw new DAOException(Messages.DatabaseReadError, ex);
            }

            StubDataSource.Instance.Jobchain.Remove(chain);
        }

        public PaginationWrapper<JobChain> GetPagedJobChain (int offset, int limit, Sorter sorter, IList<FilterProperty> filterBy)
        {
            IList<JobChain> chains = StubDataSource.Instance.Jobchain;
            PaginationWrapper<JobChain> listChains = null;
            if (chains != null)
            {
                if (filterBy != null)
                {
                    Dictionary<String, Func<Object, IEnumerable<FilterTuple>, bool>> comparatorsByOperator =
                        new Dictionary<string, Func<object, IEnumerable<FilterTuple>, bool>>
                            {
                                {"equals", this.ListElementsAreEqualToJobChainProperty},
                                {"like", this.ListElementsContainsJobChainProperty}
                            };

                    foreach (FilterProperty filter in filterBy)
                    {
                        // The client name "jobchainstatus", in any casing, maps onto the Status
                        // property. The caller's FilterProperty is changed in place.
                        if (filter.Property.ToLower().Equals("jobchainstatus"))
                        {
                            filter.Property = "Status";
                        }

                        // Each filter narrows the result of the one before it, so all filters must
                        // match (AND).
                        chains = StubUtils.Instance.FilterList<JobChain>(chains, filter, comparatorsByOperator);
                    }
                }
                // The total is taken after filtering but before paging, so the client gets the
                // full match count rather than the page size.
                int listOfChainsCount = chains.Count;
                StringHashMap<string> summary = new StringHashMap<string>();
                // The status totals also cover the whole filtered set, not only the returned page.
                // A chain without run details never counts as failed.
                summary.Add("Jobchain.Failed", chains.Count(j => 
                    j.JobChainRunDetails != null && 
                    j.JobChainRunDetails.LastRunOutcome == RunOutcomeChain.Failed).ToString(CultureInfo.InvariantCulture));
                summary.Add("Jobchain.Running", chains.Count(j => j.Status == JobChainStatus.Executing).ToString(CultureInfo.InvariantCulture));
                summary.Add("Jobchain.Scheduled", chains.Count(j => j.Scheduled).ToString(CultureInfo.InvariantCulture));


                if (sorter != null)
                {
                    chains = SortHelper.Instance.SortList(chains, sorter);
                }

                // A negative offset or limit turns paging off and returns every filtered chain.
                if (offset >= 0 && limit >= 0)
                {
                    chains = chains.Skip(offset).Take(limit).ToList();
                }

                listChains = new PaginationWrapper<JobChain>(chains, listOfChainsCount, summary);
            }
            return listChains;
        }

        /// <summary>
        /// The "equals" comparator matches an Instance by its Id, an enum by its integer value and
        /// a bool as 0 or 1. For example, true matches only the key "1". Any other value matches
        /// its ToString exactly, and a null value never matches.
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
        /// The "like" comparator uses the same encodings but does a case-sensitive substring test.
        /// An Instance is matched on its Name, not its Id. Enum values match on digits, so a value
        /// of 12 matches the key "1".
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

        public JobChain UpdateJobChainInRepository(JobChain jobchain)
        {
            JobChain jobChainRepository;

            try
            {
                // First is used here, so a duplicate id updates the earliest entry. Any lookup
                // failure is reported as NonexistentJob.
                jobChainRepository = StubDataSource.Instance.Jobchain.First(j => j.Id == jobchain.Id);
            }
            catch (Exception ex)
            {
                throw new DAOException(Messages.NonexistentJob, ex);
            }
            // The incoming values are copied onto the stored instance, and that stored instance is
            // what gets returned.
            StubUtils.Instance.CopyJobChain(jobChainRepository, jobchain);
            return jobChainRepository;
        }

        public JobChainSummary GetJobChainSummary()
        {
            try
            {
                // Total counts every chain, with no filtering applied.
                JobChainSummary summary = new JobChainSummary
                {
                    Failed = StubDataSource.Instance.Jobchain.Count(jobchain => jobchain.JobChainRunDetails != null && jobchain.JobChainRunDetails.LastRunOutcome == RunOutcomeChain.Failed),
                    Total = StubDataSource.Instance.Jobchain.Count()
                };
                return summary;
            }
            catch (Exception ex)
            {
                throw new DAOException(Messages.DatabaseReadError, ex);
            }
        }

        public void StartStopJobChain(InstanceConnection instanceConnection, int jobChainId, JobChainAction jobChainAction)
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

            bool executeAction;

            try
            {
                // A missing "execute" entry, or text that is not a bool, is reported as
                // UnknownActionJobChain.
                executeAction = (this.TryToCastToBool(jobChainAction.Action["execute"])).Value;
            }
            catch(Exception ex)
            {
                throw new DAOException(Messages.UnknownActionJobChain, ex);
            }

            int index = StubDataSource.Instance.Jobchain.IndexOf(chain);
            // Starting a chain marks it Executing and stopping it marks it ReadyToRun. No other
            // status is set here.
            chain.Status = executeAction ? JobChainStatus.Executing : JobChainStatus.ReadyToRun;
            StubDataSource.Instance.Jobchain[index] = chain;

            Console.WriteLine("job chain for instance {0} named {1} is the state execute={2}", chain.Instance, chain.Name, jobChainAction.Action["execute"]);
        }
        #endregion
    }
}
