/*
 * Declares the data-access contract for job chains. It covers reading chains singly, in pages or
 * as property summaries, and creating or updating them with a given InstanceConnection. It also
 * covers linking jobs and chains through JobChainRelation lists, and starting, stopping, enabling,
 * disabling or deleting chains one at a time or in bulk.
 */
using System.Collections.Generic;
using Melretro.SQLEnterpriseJobManager.Common.Helpers;
using Melretro.SQLEnterpriseJobManager.Core.Domain;
using Melretro.SQLEnterpriseJobManager.Core.CommonLayer;

namespace Melretro.SQLEnterpriseJobManager.Core.DAO
{
    public interface IJobChainDAO
    {
        IList<FilterTuple> GetPropertySummary(string property);
        JobChain GetJobChainByIdFull(int jobchainId);
        void DeleteJobChain(int jobChainId);
        /// <summary>
        /// BulkRefresh takes a list of chain ids and returns a list of JobChain, so several chains
        /// can be reloaded in one call.
        /// </summary>
        IList<JobChain> BulkRefresh(IList<int> jobChainIdList);
        void EnableDisableJobChain(int jobChainId, JobChainAction jobChainAction);
        /// <summary>
        /// The three bulk operations share one input shape: chains grouped in lists under an
        /// integer key.
        /// </summary>
        void BulkEnable(IDictionary<int, IList<JobChain>> jobChainDictionary);
        void BulkDisable(IDictionary<int, IList<JobChain>> jobChainDictionary);
        void BulkDelete(IDictionary<int, IList<JobChain>> jobChainDictionary);
        /// <summary>
        /// The two GetPagedJobChain overloads differ only by the filter list; offset and limit pick
        /// the page and the Sorter orders it.
        /// </summary>
        PaginationWrapper<JobChain> GetPagedJobChain(int offset, int limit, Sorter sorter);
        PaginationWrapper<JobChain> GetPagedJobChain(int offset, int limit, Sorter sorter, IList<FilterProperty> filterBy);
        JobChainDetail GetJobChainDetailByIdFull(int jobchainId);
        JobChain CreateJobChain(JobChain jobchain, InstanceConnection instanceConnection);
        IList<JobChainRelation> AddJobToJobChain(IList<JobChainRelation> jobRelationship, int jobChainID);
        /// <summary>
        /// Unlike CreateJobChain and UpdateJobChain, UpdateJobChainInRepository takes no
        /// InstanceConnection and returns a JobChain.
        /// </summary>
        JobChain UpdateJobChainInRepository(JobChain jobchain);
        void UpdateJobChain(JobChain jobchain, InstanceConnection instanceConnection);
        IList<JobChainRelation> UpdateJobToJobChain(UpdateJobChainRelation updateRelation, int jobChainID);
        void TriggerChain();
        void UpdateJobChainScheduleStatus();
        JobChainSummary GetJobChainSummary();
        void StopJobChain(int jobChainId, IList<JobChainRelation> jobList, JobChainAction jobChainAction);
        /// <summary>
        /// StartStopJobChain returns a list of string-to-string dictionaries and takes the root job
        /// id, instance id and a scheduled flag alongside the job list and action.
        /// </summary>
        List<Dictionary<string,string>> StartStopJobChain(int rootjobId, int instanceid, IList<JobChainRelation> JobList, JobChainAction jobchainAction, bool scheduled);
        IList<JobChainRelation> GetJobChainDetail(int jobchainId);
        JobChainStatus GetJobChainStatus(int jobChainId);
        JobChain GetCompleteJobChain(int id, InstanceConnection instanceConnection);
        bool AddJobChainToJobChain(int jobChainId, JobChainRelation jobChainRelation);
    }
}
