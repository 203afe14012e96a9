using System;
using System.Collections.Generic;
using System.Security.Principal;
using Melretro.SQLEnterpriseJobManager.Common.Exceptions;
using Melretro.SQLEnterpriseJobManager.Core.Domain;

namespace Melretro.SQLEnterpriseJobManager.Service.Web
{
    /// <summary>
    /// The operations of IJobChainResource not implemented yet.
    /// </summary>
    public partial class SjmResources
    {
        public IList<FilterProperty> GetJobChainFilters() { throw new NotImplementedException(); }
        public JobChain GetJobChainById(string jobchainid) { throw new NotImplementedException(); }
        public IList<JobChain> BulkRefresh(IList<JobChain> jobChainList) { throw new NotImplementedException(); }
        public void BulkStart(IList<JobChain> jobChainList) { throw new NotImplementedException(); }
        public void BulkStop(IList<JobChain> jobChainList) { throw new NotImplementedException(); }
        public void BulkEnable(IList<JobChain> jobChainList) { throw new NotImplementedException(); }
        public void BulkDisable(IList<JobChain> jobChainList) { throw new NotImplementedException(); }
        public void BulkDelete(IList<JobChain> jobChainList) { throw new NotImplementedException(); }
        public PaginationWrapper<JobChain> GetJobChain(string offset, string limit, string sortProperty) { throw new NotImplementedException(); }
        public PaginationWrapper<JobChain> GetFilteredJobChain(string offset, string limit, string sortProperty, IList<FilterProperty> filterBy) { throw new NotImplementedException(); }
        public JobChainDetail GetJobChainDetailById(string jobchainid) { throw new NotImplementedException(); }
        public IList<JobChainRelation> AddJobToJobChain(string jobChainID, IList<JobChainRelation> jobRelationship) { throw new NotImplementedException(); }
        public IList<JobChainRelation> UpdateJobToJobChain(string jobChainID, UpdateJobChainRelation updateRelation) { throw new NotImplementedException(); }
        public JobChainSummary GetJobChainSummary() { throw new NotImplementedException(); }
        public void ExecuteJobChain(string jobChainId, JobChainAction jobchainAction) { throw new NotImplementedException(); }
        public void BulkStartStop(JobChainDetail_Action jobChainDetail_Action) { throw new NotImplementedException(); }
        public JobChainStatus GetJobChainStatus(string jobChainId) { throw new NotImplementedException(); }
        public JobChain GetCompleteJobChain(string jobChainId) { throw new NotImplementedException(); }
        public bool AddJobChainToJobChain(string jobChainId, JobChainRelation jobChainRelation) { throw new NotImplementedException(); }
    }
}
