/*
 * Serves job chain alerts: it reads a chain's active alerts, paged or whole, sets an alert's
 * dismissed flag and clears stored alerts, all through the alert DAO that the provider supplies.
 * Both write paths first call the collector service to raise the collected alert version and only
 * then change the database. Clearing runs under an instance lock and, once it succeeds, is
 * recorded through the log record DAO. A DAOException on any path is converted to a
 * ServiceException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Melretro.SQLEnterpriseJobManager.Common;
using Melretro.SQLEnterpriseJobManager.Common.Helpers;
using Melretro.SQLEnterpriseJobManager.Core.DAO;
using Melretro.SQLEnterpriseJobManager.Core.Domain;
using Melretro.SQLEnterpriseJobManager.Core.Exceptions;
using TracerX;

namespace Melretro.SQLEnterpriseJobManager.Core.Services
{
    public class JobChainAlertService
    {

        private static readonly Logger logger = Logger.GetLogger(typeof(JobChainAlertService));

        private readonly IAlertDAO alertDao;
        private ILogRecordDAO logRecordDAO;

        #region Locks

        /// <summary>
        /// Only ClearAlert takes this lock, so two clears through the same instance never
        /// interleave their version bump and write. Because it is an instance field, it does not
        /// order clears made through other instances, nor DismissJobChainAlert.
        /// </summary>
        private object writeLock = new object();

        #endregion

        public JobChainAlertService(IDAOProvider provider)
        {
            this.alertDao = provider.GetJobChainAlertDAO();
            this.logRecordDAO = provider.GetLogRecordDAO();
        }


        public PaginationWrapper<Alert> GetActiveAlertsOfJobChain(String id, String offset, String limit)
        {
            var alertId = 0;

            int? limitValue;
            int? offsetValue;
            try
            {
                // A parse failure here, or in the limit and offset conversions, is logged and
                // rethrown as ArgumentException. Zero passes the negative check below.
                alertId = int.Parse(id);

                limitValue = ConvertHelper.Instance.ConvertStringToOptionalPositiveInteger(limit);
                offsetValue = ConvertHelper.Instance.ConvertStringToOptionalPositiveInteger(offset);
            }
            catch (Exception e)
            {
                ExceptionLogger.Log(logger, Messages.GetActiveAlertsInvalidParameters, e);
                throw new ArgumentException(Messages.GetActiveAlertsInvalidParameters, e);
            }

            if (alertId < 0)
                throw new ArgumentException(Messages.GetActiveAlertsInvalidParameters);
            try
            {

                // An unknown id returns null rather than an empty wrapper, so callers can tell
                // "not found" from "no active alerts".
                if (alertDao.GetById(alertId) == null)
                    return null;

                // Either value on its own selects the paged query, and the missing one is passed
                // as null. With neither, the full list is wrapped together with its own count, so
                // 7 alerts give 7 items and a count of 7.
                if (offsetValue.HasValue || limitValue.HasValue)
                    return alertDao.GetActivesOfAlertPaged(alertId, offsetValue, limitValue);

                IList<Alert> alerts = alertDao.GetAllActivesOfJobChain(alertId);
                return new PaginationWrapper<Alert>(alerts, alerts.Count);

            }
            catch (DAOException e)
            {
                ExceptionLogger.Log(logger, Messages.DatabaseReadError, e);
                throw new ServiceException(Messages.DatabaseReadError, e);
            }
        }

        public void DismissJobChainAlert(int alertId, bool dismiss = true)
        {
            // The stub carries only the id, which is all this method hands the DAO besides the
            // flag. Passing false for dismiss takes the same path.
            var alertToDismiss = new Alert { Id = alertId };

            try
            {
                // The version is raised before the write, so it also rises when the write then
                // fails. The DAO failure is rethrown without logging.
                Facade.ServiceFacade.Instance.CollectorService.IncreaseCollectedAlertVersion();

                alertDao.SetDismissStatusOfJobChain(alertToDismiss, dismiss);
            }
            catch (DAOException e)
            {
                throw new ServiceException(Messages.DismissingAlertFailure, e);
            }
        }

        /// <summary>
        /// This Operation will mark the given alert of the type alert type as cleared. 
        /// </summary>
        public void ClearAlert(AlertType alertType, int alertId, int targetId, int parentId=0)
        {
            // Invalid ids are logged and the call returns without throwing, so the caller gets no
            // error. parentId is not checked and may stay 0.
            if (alertId <= 0 || targetId <=0)
            {
                logger.ErrorFormat("The imput arguments are not valid. Rule id {0} Target Id {1}", alertId, targetId);
                return;
            }
            var toBeClearedAlert = new Alert
            {
                Id = alertId,
                TargetId = targetId,
                TargetParentId = parentId
            };

            Alert storedAlert;
            try
            {
                storedAlert = alertDao.TryGetStoredAlert(alertType, toBeClearedAlert);
                // A missing or already cleared alert returns early, with no version change, no
                // write and no log record, so a repeated clear changes nothing.
                if (storedAlert == null || storedAlert.Cleared)
                {
                    return;
                }

                // Lock future write access on alert DB to not collect alert data/ service data
                lock (writeLock)
                {
                    Facade.ServiceFacade.Instance.CollectorService.IncreaseCollectedAlertVersion();

                    alertDao.ClearAlert( storedAlert );
                }
            }
            catch (DAOException e)
            {
                throw new ServiceException(Messages.ClearingAlertFailure, e);
            }

            // This runs only after a successful clear. It sits outside the try, so a failure here
            // reaches the caller as whatever the log DAO throws, not as ServiceException.
            logRecordDAO.WriteLog(LogType.Modify, " Alert ="+ alertId +" has been cleared");
        }

    }
}
