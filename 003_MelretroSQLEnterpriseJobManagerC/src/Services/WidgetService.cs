/*
 * Serves dashboard widget data by forwarding each request to one widget DAO obtained at
 * construction. Any DAOException is logged and rethrown as a ServiceException whose message is the
 * fixed database-read text rather than the DAO's own message. The two methods that take a limit
 * receive it as a string and parse it to an int before the DAO call.
 */
using System;
using System.Collections.Generic;
using Melretro.SQLEnterpriseJobManager.Core.Domain;
using Melretro.SQLEnterpriseJobManager.Core.DAO;
using Melretro.SQLEnterpriseJobManager.Core.Exceptions;
using Melretro.SQLEnterpriseJobManager.Common;

namespace Melretro.SQLEnterpriseJobManager.Core.Services
{
    /// <summary>
    /// This will return all the data present in the Widget.
    /// </summary>
    public class WidgetService
    {
        /// <summary>
        /// Set once in the constructor and never reassigned afterwards.
        /// </summary>
        private IWidgetDAO widgetDao;

        /// <summary>
        /// Wraps any exception from obtaining the DAO, including the NullReferenceException from a
        /// null provider, in a ServiceException, so construction fails with that single type.
        /// </summary>
        public WidgetService(IDAOProvider daoProvider)
        {
            try
            {
                widgetDao = daoProvider.GetWidgetDAO();
            }
            catch (Exception e)
            {
                throw new ServiceException("Error to get DaoProvider", e);
            }
        }

        #region private static fields
        /// <summary>
        /// Declared after the constructor but, being static, initialised before any instance
        /// exists.
        /// </summary>
        private static TracerX.Logger logger = TracerX.Logger.GetLogger(typeof(JobService));
        #endregion

        /// <summary>
        /// To get the alerts Count
        /// </summary>
        /// <returns>WidgetsAlertStatus</returns>
        public WidgetsAlertStatus GetAlertsCount()
        {
            try
            {

                return widgetDao.GetAlertsCount();

            }
            catch (DAOException de)
            {

                // The logged and thrown message is the same fixed text; the DAO's detail survives
                // only as the inner exception.
                ExceptionLogger.Log(logger, Messages.DatabaseReadError, de);

                throw new ServiceException(Messages.DatabaseReadError, de);

            }
        }
        /// <summary>
        /// Service implementation of obtaining the failed Jobs
        /// </summary>
        /// <param name="limit"></param>
        /// <returns>IList<WidgetsFailedJobs></returns>
        public IList<WidgetsFailedJobs> GetFailedJobs(string limit)
        {
            try
            {
                int limits = 0;
                // The TryParse result is ignored: null, empty, non-numeric or out-of-int-range
                // text all leave limits at 0, so "10" passes 10 while "abc" or "99999999999" pass
                // 0; a negative string such as "-5" passes -5 unchanged.
                int.TryParse(limit, out limits);

                return widgetDao.GetFailedJobs(limits);
            }
            catch (DAOException de)
            {
                ExceptionLogger.Log(logger, Messages.DatabaseReadError, de);
                throw new ServiceException(Messages.DatabaseReadError, de);

            }
        }
        /// <summary>
        /// Service implementation of obtaining the instance Status
        /// </summary>
        /// <returns>WidgetsInstanceStatus</returns>
        public WidgetsInstanceStatus GetInstanceStatus()
        {
            try
            {
                return widgetDao.GetInstanceStatus();
            }
            catch (DAOException de)
            {
                ExceptionLogger.Log(logger, Messages.DatabaseReadError, de);
                throw new ServiceException(Messages.DatabaseReadError, de);

            }
        }
        /// <summary>
        /// Service implementation of obtaining the Instance Alert Count
        /// </summary>
        /// <param name="limit"></param>
        /// <returns>IList<WidgetsTopInstanceByAlertCount></returns>
        public IList<WidgetsTopInstanceByAlertCount> GetInstanceAlertCount(string limit)
        {
            try
            {
                 int limits = 0;
                 // Same parsing as GetFailedJobs: any unparsable limit reaches the DAO as 0.
                 int.TryParse(limit, out limits);

                 return widgetDao.GetInstanceAlertCount(limits);
            }
            catch (DAOException de)
            {
                ExceptionLogger.Log(logger, Messages.DatabaseReadError, de);
                throw new ServiceException(Messages.DatabaseReadError, de);
            }
        }
        /// <summary>
        ///  Service implementation of obtaining the Schedule Overview
        /// </summary>
        /// <returns>IList<WidgetsScheduleOverview></returns>
        public IList<WidgetsScheduleOverview> GetScheduleOverview()
        {
            try
            {
                return widgetDao.GetScheduleOverview();
            }
            catch (DAOException de)
            {
                ExceptionLogger.Log(logger, Messages.DatabaseReadError, de);
                throw new ServiceException(Messages.DatabaseReadError, de);
            }
        }
    }
}
