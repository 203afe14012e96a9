/*
 * Maps each job-chain request onto ServiceFacade.Instance.JobChainService, the shared instance
 * every member here reaches through. Ids that arrive as strings pass through ToId with a label and
 * go on as strings. GetJobChainById is the only member that turns a null result into a 404
 * ResourceException. Starting and stopping build or read a JobChainAction whose "execute" entry
 * picks the direction: starts go out one StartOrStopJobChain call per chain, and stops go out as a
 * whole list in one StopJobChain call. The other members pass their arguments and results through
 * unchanged.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Security.Principal;
using Melretro.SQLEnterpriseJobManager.Common.Exceptions;
using Melretro.SQLEnterpriseJobManager.Core.Domain;
using Melretro.SQLEnterpriseJobManager.Core.Facade;

namespace Melretro.SQLEnterpriseJobManager.Service.Web
{
    /// <summary>
    /// The operations of IJobChainResource (JobChainService).
    /// </summary>
    public partial class SjmResources
    {
        public IList<FilterProperty> GetJobChainFilters()
        {
            return ServiceFacade.Instance.JobChainService.GetJobChainFilters();
        }

        public JobChain GetJobChainById(string jobchainid)
        {
            // The id goes through ToId under the label "job chain id" and is turned back into a
            // string, so the service gets the converted form rather than the raw text.
            JobChain jobChain = ServiceFacade.Instance.JobChainService.GetJobChainById(ToId(jobchainid, "job chain id").ToString());
            // The service answers null for a missing chain, which is reported as NotFound with the
            // caller's own text, e.g. id "42" gives "The job chain 42 does not exist."
            if (jobChain == null)
                throw new ResourceException(string.Format("The job chain {0} does not exist.", jobchainid), HttpStatusCode.NotFound);
            return jobChain;
        }

        public IList<JobChain> BulkRefresh(IList<JobChain> jobChainList)
        {
            return ServiceFacade.Instance.JobChainService.BulkRefresh(jobChainList);
        }

        /// <summary>
        /// Each chain starts on a thread of its own (StartOrStopJobChain).
        /// </summary>
        public void BulkStart(IList<JobChain> jobChainList)
        {
            // Each chain gets its own call with a fresh "execute" = "true" action. An empty list
            // does nothing and a null list throws at the foreach before any chain starts. A null
            // element throws partway through, after the chains before it have already been
            // started.
            foreach (JobChain jobChain in jobChainList)
                ServiceFacade.Instance.JobChainService.StartOrStopJobChain(jobChain.Id.ToString(), ChainAction("true"));
        }

        public void BulkStop(IList<JobChain> jobChainList)
        {
            // Unlike BulkStart, the whole list goes in a single StopJobChain call with "execute" =
            // "false".
            ServiceFacade.Instance.JobChainService.StopJobChain(jobChainList, ChainAction("false"));
        }

        public void BulkEnable(IList<JobChain> jobChainList)
        {
            ServiceFacade.Instance.JobChainService.BulkEnable(jobChainList);
        }

        public void BulkDisable(IList<JobChain> jobChainList)
        {
            ServiceFacade.Instance.JobChainService.BulkDisable(jobChainList);
        }

        /// <summary>
        /// Enable, disable and delete pass the list straight to the service method of the same
        /// name, with no checks here.
        /// </summary>
        public void BulkDelete(IList<JobChain> jobChainList)
        {
            ServiceFacade.Instance.JobChainService.BulkDelete(jobChainList);
        }

        public PaginationWrapper<JobChain> GetJobChain(string offset, string limit, string sortProperty)
        {
            // Offset, limit and sortProperty stay strings and are passed on unparsed.
            return ServiceFacade.Instance.JobChainService.GetJobChain(offset, limit, sortProperty);
        }

        public PaginationWrapper<JobChain> GetFilteredJobChain(string offset, string limit, string sortProperty, IList<FilterProperty> filterBy)
        {
            return ServiceFacade.Instance.JobChainService.GetFilteredJobChain(offset, limit, sortProperty, filterBy);
        }

        public JobChainDetail GetJobChainDetailById(string jobchainid)
        {
            // Unlike GetJobChainById, a null detail is returned as null rather than turned into a
            // 404.
            return ServiceFacade.Instance.JobChainService.GetJobChainDetailById(ToId(jobchainid, "job chain id").ToString());
        }

        public IList<JobChainRelation> AddJobToJobChain(string jobChainID, IList<JobChainRelation> jobRelationship)
        {
            // The service takes the relations first and the converted chain id second, the reverse
            // of this method's parameter order.
            return ServiceFacade.Instance.JobChainService.AddJobToJobChain(jobRelationship, ToId(jobChainID, "job chain id").ToString());
        }

        public IList<JobChainRelation> UpdateJobToJobChain(string jobChainID, UpdateJobChainRelation updateRelation)
        {
            return ServiceFacade.Instance.JobChainService.UpdateJobToJobChain(updateRelation, ToId(jobChainID, "job chain id").ToString());
        }

        public JobChainSummary GetJobChainSummary()
        {
            return ServiceFacade.Instance.JobChainService.GetJobChainSummary();
        }

        public void ExecuteJobChain(string jobChainId, JobChainAction jobchainAction)
        {
            // The caller's action is forwarded as is, so its "execute" entry, not this method,
            // picks start or stop.
            ServiceFacade.Instance.JobChainService.StartOrStopJobChain(ToId(jobChainId, "job chain id").ToString(), jobchainAction);
        }

        /// <summary>
        /// "execute" = "false" stops the chains (StopJobChain); any other action starts each of them
        /// on a thread of its own.
        /// </summary>
        public void BulkStartStop(JobChainDetail_Action jobChainDetail_Action)
        {
            string execute;
            // TryGetValue leaves execute null when the key is missing. Null does not equal
            // "False", so a missing entry falls through to the start loop.
            jobChainDetail_Action.JobChainAction.Action.TryGetValue("execute", out execute);
            // bool.FalseString is "False", and the compare ignores case, so "false", "FALSE" and
            // "False" all stop, while "0", "no" or any other text starts.
            if (bool.FalseString.Equals(execute, StringComparison.OrdinalIgnoreCase))
            {
                ServiceFacade.Instance.JobChainService.StopJobChain(jobChainDetail_Action.JobChains, jobChainDetail_Action.JobChainAction);
                // Returning here keeps the start loop from also running over the chains that were
                // just stopped.
                return;
            }
            // Every chain is handed the same action object, so any other entries in it reach each
            // StartOrStopJobChain call.
            foreach (JobChain jobChain in jobChainDetail_Action.JobChains)
                ServiceFacade.Instance.JobChainService.StartOrStopJobChain(jobChain.Id.ToString(), jobChainDetail_Action.JobChainAction);
        }

        public JobChainStatus GetJobChainStatus(string jobChainId)
        {
            return ServiceFacade.Instance.JobChainService.GetJobChainStatus(ToId(jobChainId, "job chain id").ToString());
        }

        public JobChain GetCompleteJobChain(string jobChainId)
        {
            return ServiceFacade.Instance.JobChainService.GetCompleteJobChain(ToId(jobChainId, "job chain id").ToString());
        }

        public bool AddJobChainToJobChain(string jobChainId, JobChainRelation jobChainRelation)
        {
            return ServiceFacade.Instance.JobChainService.AddJobChainToJobChain(ToId(jobChainId, "job chain id").ToString(), jobChainRelation);
        }

        /// <summary>
        /// The action JobChainDAO reads: "execute" = "true" starts, "false" stops.
        /// </summary>
        private static JobChainAction ChainAction(string execute)
        {
            // A fresh action per call means the single "execute" entry never meets an earlier one.
            JobChainAction action = new JobChainAction();
            action.Action.Add("execute", execute);
            return action;
        }
    }
}
