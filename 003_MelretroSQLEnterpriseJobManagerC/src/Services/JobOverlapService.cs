/*
 * Serves job-overlap data for a time window. GetFilteredOverlapJobs checks the window, converts
 * paging and sort text, then asks the DAO for a page of overlap jobs, with or without filters.
 * GetOverlapJobFilters updates the DAO with a job and window, then builds filter descriptions from
 * the DAO's property summary.
 */
using System;
using System.Collections.Generic;
using Melretro.SQLEnterpriseJobManager.Core.DAO;
using Melretro.SQLEnterpriseJobManager.Core.Domain;
using Melretro.SQLEnterpriseJobManager.Core.Exceptions;
using TracerX;
using Melretro.SQLEnterpriseJobManager.Core.Facade;
using Melretro.SQLEnterpriseJobManager.Common.Helpers;


namespace Melretro.SQLEnterpriseJobManager.Core.Services
{
    public class JobOverlapService
    {
        private IJobOverlapDAO joboverlapDao;
        /// <summary>
        /// The logger is created under the JobService type, not this class.
        /// </summary>
        private static Logger logger = Logger.GetLogger(typeof(JobService));

        public JobOverlapService(IDAOProvider daoProvider)
        {

            try
            {
                joboverlapDao = daoProvider.GetJobOverlapDAO();
            }
            catch (System.Exception e)
            {
                throw new ServiceException("Error to get DaoProvider", e);
            }
        }

        public PaginationWrapper<JobOverlap> GetFilteredOverlapJobs(DateTime startTime, DateTime endTime, string offset, string limit, string jobName, string sortProperty, IList<FilterProperty> filterBy)
        {
            // Equal start and end also fail, so the window must have positive length.
            if (startTime >= endTime)
                throw new ArgumentException("StartDateTime must be less than endDateTime");

            // Offset and limit arrive as text and become optional positive integers through the
            // shared helper, before any database call.
            int? offsetValue = ConvertHelper.Instance.ConvertStringToOptionalPositiveInteger(offset);
            int? limitValue = ConvertHelper.Instance.ConvertStringToOptionalPositiveInteger(limit);
            Sorter sortVal = SortHelper.Instance.GetSingleSorter(sortProperty);

            try
            {
                // A null filter list selects the DAO overload that takes no filters.
                if (filterBy == null)
                {
                    return joboverlapDao.GetOverlapJobsForTimeFrame(startTime, endTime, offsetValue, limitValue, jobName, sortVal);
                }
                else
                {
                    return joboverlapDao.GetOverlapJobsForTimeFrame(startTime, endTime, offsetValue, limitValue, jobName, sortVal, filterBy);
                }
            }
            catch (DAOException ex)
            {
                throw new ServiceException(Messages.DatabaseReadError, ex);
            }
        }

       public IList<FilterProperty> GetOverlapJobFilters(string jobName, DateTime startTime, DateTime endTime)
       {
           IList<FilterProperty> filters = new List<FilterProperty>
            {
                    new FilterProperty("InstanceName", FilterOperator.Equals),
                    new FilterProperty("JobName", FilterOperator.Equals),
                    new FilterProperty("RunDuration", FilterOperator.Range),
            };
           // The DAO is updated with this job and window before AddFiltersTo is given the same
           // DAO's GetPropertySummary.
           joboverlapDao.UpdateOverlapJob(jobName, startTime, endTime);
           // The list goes to AddFiltersTo along with the JobHistoyRecord type and the summary
           // method; the same list object is returned, so changes made there reach the caller.
           ServiceFacade.Instance.FilterService.AddFiltersTo(typeof(JobHistoyRecord), filters, joboverlapDao.GetPropertySummary);
           return filters;
        }
    }
}
