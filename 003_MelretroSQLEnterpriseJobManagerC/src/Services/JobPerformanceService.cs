/*
 * Provides job performance data through a DAO fetched once at construction. One method builds the
 * filter descriptions for job performance views from the DAO's property summary; the other returns
 * job performance rows for a date range and filter list. DAO failures are rethrown as
 * ServiceException with the DAO's message.
 */
using System;
using System.Collections.Generic;
using Melretro.SQLEnterpriseJobManager.Core.DAO;
using Melretro.SQLEnterpriseJobManager.Core.Domain;
using Melretro.SQLEnterpriseJobManager.Common.Helpers;
using Melretro.SQLEnterpriseJobManager.Core.Exceptions;
using TracerX;
using Melretro.SQLEnterpriseJobManager.Core.Facade;

namespace Melretro.SQLEnterpriseJobManager.Core.Services
{
    public class JobPerformanceService
    {
        private IJobPerformanceDAO JobPerformanceDao;
        private static Logger logger = Logger.GetLogger(typeof(JobPerformanceService));
        
        public JobPerformanceService(IDAOProvider daoProvider)
        {

            try
            {
                JobPerformanceDao = daoProvider.GetJobPerformanceDAO();
            }
            catch (System.Exception e)
            {
                // Any provider failure is wrapped, so the constructor only throws
                // ServiceException.
                throw new ServiceException("Error to get DaoProvider", e);
            }
        }

        public IList<FilterProperty> GetJobPerformanceFilters()
        {
            IList<FilterProperty> filters = new List<FilterProperty>
            {
                    new FilterProperty("Instance", FilterOperator.Like),
                    new FilterProperty("Name", FilterOperator.Like),
                    new FilterProperty("Category", FilterOperator.Equals),
                    new FilterProperty("RunDuration", FilterOperator.Range),
            };

            // AddFiltersTo gets this list with the JobPerformance type and the DAO's
            // GetPropertySummary, and the same list object is returned afterwards.
            ServiceFacade.Instance.FilterService.AddFiltersTo(typeof(JobPerformance), filters, JobPerformanceDao.GetPropertySummary);
            return filters;
        }

        public PaginationWrapper<JobPerformance> GetJobPerformanceData(DateTime startDateTime, DateTime endDateTime, IList<FilterProperty> filterBy)
        {
            try
            {
                // The dates are not checked here and filterBy goes to the DAO as given, null
                // included.
                return JobPerformanceDao.GetJobPerformanceData(startDateTime, endDateTime, filterBy);
            }
            catch (DAOException daoEx)
            {
                throw new ServiceException(daoEx.Message, daoEx);
            }
        }
    }
}
