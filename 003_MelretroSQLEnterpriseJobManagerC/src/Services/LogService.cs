/*
 * Serves log records and audit-log settings through a log record DAO obtained at construction.
 * Paging text is converted to numbers and the sort text to a sorter before the read is dispatched
 * to the filtered or unfiltered DAO overload. DAO failures are logged and rethrown as
 * ServiceException with a fixed message. Changing the audit setting also writes a Modify log entry
 * describing the change.
 */
using System;
using System.Collections.Generic;
using Melretro.SQLEnterpriseJobManager.Common;
using Melretro.SQLEnterpriseJobManager.Common.Helpers;
using Melretro.SQLEnterpriseJobManager.Core.DAO;
using Melretro.SQLEnterpriseJobManager.Core.Domain;
using Melretro.SQLEnterpriseJobManager.Core.Exceptions;
using Melretro.SQLEnterpriseJobManager.Core.Facade;

using TracerX;

namespace Melretro.SQLEnterpriseJobManager.Core.Services
{
    public class LogService
    {
        static Logger logger = Logger.GetLogger(typeof(JobService));

        private ILogRecordDAO logDao;

        #region Constructors
        /// <summary>
        /// A failure to obtain the DAO is wrapped in a ServiceException at construction.
        /// </summary>
        public LogService(IDAOProvider daoProvider)
        {
            try
            {
                this.logDao = daoProvider.GetLogRecordDAO();
            }
            catch (Exception exception)
            {
                throw new ServiceException("Error to get DaoProvider", exception);
            }
        }
        #endregion

        #region Log Service Methods
        public PaginationWrapper<LogRecord> GetLogs(string stringOffset, string stringLimit, string sortBy, IList<FilterProperty> filterBy)
        {
            Int32 offset;
            Int32 limit;

            try
            {
                // The offset and limit strings are converted with 0 and 100 passed as the default
                // values. A conversion failure is logged and rethrown under the invalid-page
                // message.
                offset = ConvertHelper.Instance.ConvertStringToPositiveInteger(stringOffset, 0);
                limit = ConvertHelper.Instance.ConvertStringToPositiveInteger(stringLimit, 100);
            }
            catch (Exception exception)
            {
                ExceptionLogger.Log(logger, Messages.GetPageInvalidParameters, exception);
                throw new ServiceException(Messages.GetPageInvalidParameters, exception);
            }

            // Sorting is parsed before the try block, so its exceptions propagate untranslated.
            Common.Helpers.Sorter sortParameter = SortHelper.Instance.GetSingleSorter(sortBy);

            try
            {
                // A null filter list selects the DAO overload without filtering; an empty list
                // still goes to the filtered overload.
                if (filterBy == null)
                {
                    return logDao.Read(offset, limit, sortParameter);
                }
                else
                {
                    return logDao.Read(offset, limit, sortParameter, filterBy);
                }
            }
            catch (DAOException exception)
            {
                ExceptionLogger.Log(logger, Messages.DatabaseReadError, exception);
                throw new ServiceException(Messages.DatabaseReadError, exception);
            }
        }

        public IList<FilterProperty> GetLogFilters()
        {
            // Each filter repeats the property name as its second argument; the date filter uses a
            // date range.
            List<FilterProperty> filters = new List<FilterProperty>()
            {
                new FilterProperty("LogType", "LogType", FilterOperator.Equals),
                new FilterProperty("LogUser", "LogUser", FilterOperator.Equals),
                new FilterProperty("LogSqlServer", "LogSqlServer", FilterOperator.Equals),
                new FilterProperty("LogDate", "LogDate", FilterOperator.DateRange)
            };
            // The DAO's summary method is passed as a delegate so the filter service can extend
            // the list.
            ServiceFacade.Instance.FilterService.AddFiltersTo(typeof(LogRecord), filters, logDao.GetPropertySummary);
            return filters;
        }

        public Boolean GetAuditLoConfig()
        {
            try {
                // Returns the audit-logging setting as read by the DAO.
                return logDao.GetAuditLogs();
            } catch (DAOException exception) {
                ExceptionLogger.Log(logger, Messages.DatabaseReadError, exception);
                throw new ServiceException(Messages.DatabaseReadError, exception);
            }
        }

        public void UpdateAuditLoConfig(String value) {
            try {
                logDao.UpdateAuditLogs(value);
                // The message uses an exact, case-sensitive comparison with "true", so "True" or
                // any other text is recorded as disabled.
                logDao.WriteLog(LogType.Modify, (value.Equals("true") ? "Audit Logs enabled " : "Audit Logs disabled "));
            } catch (DAOException exception) {
                ExceptionLogger.Log(logger, Messages.DatabaseReadError, exception);
                throw new ServiceException(Messages.DatabaseReadError, exception);
            }
        }
        #endregion
    }
}
