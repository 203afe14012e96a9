/*
 * Passes saved-filter operations for a view (listing filter names, storing, reading and deleting a
 * filter's properties) to the filtered-view DAO fetched once from the provider. DAO failures are
 * rethrown as ServiceException, and GetFilterNames also logs the failure first.
 */
using System.Collections.Generic;
using Melretro.SQLEnterpriseJobManager.Core.DAO;
using Melretro.SQLEnterpriseJobManager.Core.Domain;
using Melretro.SQLEnterpriseJobManager.Core.Exceptions;
using TracerX;


namespace Melretro.SQLEnterpriseJobManager.Core.Services
{
    public class FilteredViewService
    {
        private IFilteredViewDAO filteredViewDao;
        /// <summary>
        /// The logger is created under the JobService type, so this class's messages appear under
        /// that category.
        /// </summary>
        private static Logger logger = Logger.GetLogger(typeof(JobService));

        public FilteredViewService(IDAOProvider daoProvider)
        {

            try
            {
                filteredViewDao = daoProvider.GetFilteredViewDAO();
            }
            catch (System.Exception e)
            {
                // Any exception from the provider is wrapped, so a failed construction surfaces as
                // a ServiceException carrying the cause.
                throw new ServiceException("Error to get DaoProvider", e);
            }
        }

        public IList<string> GetFilterNames(string supportedFor)
        {
            try
            {
                return filteredViewDao.GetFilterNames(supportedFor);
            }
            catch (DAOException daoEx)
            {
                Common.ExceptionLogger.Log(logger, Messages.UnableToGetTheDbList, daoEx);
                throw new ServiceException(Messages.UnableToGetTheDbList, daoEx);
            }
        }

        public void AddUpdateFilterDetails(string filterName, string supportedFor, IList<FilterProperty> filterBy)
        {
            try
            {
                filteredViewDao.AddUpdateFilterDetails(filterName, supportedFor, filterBy);
            }
            catch (DAOException daoEx)
            {
                // Only DAOException is caught here and in the next two methods, keeping the DAO
                // message as the service message; other exceptions pass through unwrapped.
                throw new ServiceException(daoEx.Message, daoEx);
            }
        }

        public IList<FilterProperty> GetAllFilterDetails(string filterName, string supportedFor)
        {
            try
            {
                return filteredViewDao.GetAllFilterDetails(filterName, supportedFor);
            }
            catch (DAOException daoEx)
            {
                throw new ServiceException(daoEx.Message, daoEx);
            }
        }

        public void DeleteFilter(string filterName, string supportedFor)
        {
            try
            {
                filteredViewDao.DeleteFilter(filterName, supportedFor);
            }
            catch (DAOException daoEx)
            {
                throw new ServiceException(daoEx.Message, daoEx);
            }
        }

    }
}
