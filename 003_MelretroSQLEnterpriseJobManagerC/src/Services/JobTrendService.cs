/*
 * Provides job trend data and the filters for querying it, forwarding each request to a job trend
 * DAO taken from the DAO provider at construction. Each data method passes its arguments straight
 * to the DAO and rethrows a DAOException as a ServiceException with the same message. The filter
 * list starts from fixed definitions, which the shared filter service then extends using the DAO's
 * property summary.
 */
using System;
using System.Collections.Generic;
using Melretro.SQLEnterpriseJobManager.Common;
using Melretro.SQLEnterpriseJobManager.Core.DAO;
using Melretro.SQLEnterpriseJobManager.Core.Domain;
using Melretro.SQLEnterpriseJobManager.Core.Exceptions;
using Melretro.SQLEnterpriseJobManager.Core.Facade;
using TracerX;

namespace Melretro.SQLEnterpriseJobManager.Core.Services
{
    public class JobTrendService
    {
        static Logger logger = Logger.GetLogger(typeof(JobChainService));

        private IJobTrendDAO jobTrendDao;

        #region Constructors
        /// <summary>
        /// A failure to obtain the DAO surfaces here as a ServiceException, at construction rather
        /// than on the first query.
        /// </summary>
        public JobTrendService(IDAOProvider daoProvider)
        {
            try
            {
                this.jobTrendDao = daoProvider.GetJobTrendDAO();
            }
            catch (Exception exception)
            {
                throw new ServiceException("Error to get DaoProvider", exception);
            }
        }
        #endregion

        #region JobTrend Service Methods
        public IList<FilterProperty> GetJobTrendFilters()
        {
            // These four fixed filters come first: text matching on instance and name, exact match
            // on category, and a range on run duration.
            List<FilterProperty> filters = new List<FilterProperty>()
            {
                new FilterProperty("Instance", FilterOperator.Like),
                new FilterProperty("Name", FilterOperator.Like),
                new FilterProperty("Category", FilterOperator.Equals),
                new FilterProperty("RunDuration", FilterOperator.Range)
            };
            // The DAO's GetPropertySummary method is handed over as a delegate rather than called
            // here, so the filter service decides when to query it; the same list instance is then
            // returned.
            ServiceFacade.Instance.FilterService.AddFiltersTo(typeof(JobTrend), filters, jobTrendDao.GetPropertySummary);
            return filters;
        }

        public PaginationWrapper<JobTrend> GetJobTrendData(Int32 breakType, Int32 trendType, DateTime startDateTime, IList<FilterProperty> filterBy){
            try {
                // Only DAOException is translated; any other exception propagates unchanged.
                return jobTrendDao.GetJobTrendData(breakType, trendType, startDateTime, filterBy);
            } catch (DAOException exception) {
                throw new ServiceException(exception.Message, exception);
            }
        }

        public IList<JobHistoyRecord> GetJobTrendDuration(Duration duration, DateTime startDateTime, Int32 jobId, Int32 instanceId, JobTrendType trendType)
        {
            try {
                // Same pass-through as GetJobTrendData: the DAO's message is kept and the original
                // exception becomes the inner one.
                return jobTrendDao.GetJobTrendDuration(duration, startDateTime, jobId, instanceId, trendType);
            } catch (DAOException exception){
                throw new ServiceException(exception.Message, exception);
            }
        }

        #endregion
    }
}
