/*
 * Exposes user, application and role operations by passing each call to a users or roles DAO taken
 * from one provider at construction. Every method catches only DAOException, logs it through
 * ExceptionLogger and rethrows it as a ServiceException carrying the same message with the
 * original as inner exception; other exceptions pass through unwrapped. Methods that change data
 * write an audit entry through the log-record DAO only after the DAO call returns, so a change
 * that throws leaves no audit entry. Read methods return the DAO result unchanged.
 */
using Melretro.SQLEnterpriseJobManager.Common;
using Melretro.SQLEnterpriseJobManager.Core.DAO;
using Melretro.SQLEnterpriseJobManager.Core.Domain.Security;
using System;
using Melretro.SQLEnterpriseJobManager.Core.Exceptions;
using Melretro.SQLEnterpriseJobManager.Core.CommonLayer;


namespace Melretro.SQLEnterpriseJobManager.Core.Services
{
    /// <summary>
    /// Holds no state beyond the three DAO references, all public readonly fields set in the
    /// constructor.
    /// </summary>
    public class UserService
    {
        private static TracerX.Logger logger = TracerX.Logger.GetLogger(typeof(JobChainAlertService));

        /// <summary>
        ///  A contract for accessing the data related to Job Roles.
        /// </summary>
        #region Roles DAO

        public readonly IRolesDAO rolesDAO;


        /// <summary>
        ///  A contract for accessing the data related to Job Users.
        /// </summary>
        #endregion

        #region Users DAO

        public readonly IUsersDAO usersDAO;


        /// <summary>
        ///  A contract for accessing the data related to Logging Information.
        /// </summary>
        #endregion

        #region logRecord DAO

        public readonly ILogRecordDAO logRecordDAO;

        #endregion

        /// <summary>
        /// Fetches the three DAOs once and keeps them for the service's life; a null provider
        /// throws NullReferenceException here, and nothing in this constructor wraps a provider
        /// failure in ServiceException.
        /// </summary>
        public UserService(IDAOProvider provider)
        {
            rolesDAO = provider.GetRolesDAO();
            usersDAO = provider.GetUsersDAO();
            logRecordDAO = provider.GetLogRecordDAO();
        }

        /// <summary>
        /// Service implementation of GetApplications
        /// </summary>
        /// <returns>Returns a list of Applications</returns>
        public Applications GetApplications()
        {
            try
            {
                return usersDAO.GetApplications();
            }
            catch (DAOException daoE)
            {
                // Logging happens before the rethrow, so the failure is recorded even if a caller
                // swallows the ServiceException.
                Common.ExceptionLogger.Log(logger, daoE.Message, daoE);
                throw new ServiceException(daoE.Message, daoE);
            }
        }

        /// <summary>
        /// Service implementation of AddUserToApplication
        /// </summary>
        /// <param name="applicationId">application in which the user belongs</param>
        /// <param name="createUser">user which need to be added in application</param>
        /// <returns>Returns the Application User Object</returns>
        public ApplicationUser AddUserToApplication(int applicationId, CreateApplicationUser createUser)
        {
            try
            {
                ApplicationUser appUser = usersDAO.AddUserToApplication(applicationId, createUser);

                // Runs only after the DAO call returned, so the audit line records the user id of
                // a completed add; if WriteLog itself throws DAOException, the user is already
                // added yet the caller still gets a ServiceException.
                logRecordDAO.WriteLog(Core.DAO.LogType.Added, " User =" + createUser.UserId + " added in the application");
                return appUser;
            }
            catch (DAOException daoExc)
            {
                Common.ExceptionLogger.Log(logger, daoExc.Message, daoExc);
                throw new ServiceException(daoExc.Message, daoExc);
            }
        }

        /// <summary>
        /// Service implementation of GetApplicationUser
        /// </summary>
        /// <param name="applicationId">application id</param>
        /// <param name="userId">userId id</param>
        /// <returns>Application User Object</returns>
        public Domain.Security.ApplicationUser GetApplicationUser(int applicationId, int userId)
        {
            try
            {
                return usersDAO.GetApplicationUser(applicationId, userId);
            }
            catch (DAOException daoE)
            {
                Common.ExceptionLogger.Log(logger, daoE.Message, daoE);
                throw new ServiceException(daoE.Message, daoE);
            }
        }

        /// <summary>
        /// Service implementation of CreateUser
        /// </summary>
        /// <param name="user">user to be created</param>
        /// <returns>Returns the User Object</returns>
        public Domain.Security.User CreateUser(CreateUser user)
        {
            try
            {
                Domain.Security.User userObj = usersDAO.CreateUser(user);
                // The audit text uses the requested name, not a value read back from the created
                // user.
                logRecordDAO.WriteLog(Core.DAO.LogType.Added, " User =" + user.Name + " created");
                return userObj;
            }
            catch (DAOException daoE)
            {
                Common.ExceptionLogger.Log(logger, daoE.Message, daoE);
                throw new ServiceException(daoE.Message, daoE);
            }
        }

        /// <summary>
        /// Passes every field through to the DAO and then records a Modify entry under the supplied
        /// name; a DAOException from either call becomes a ServiceException.
        /// </summary>
        public void UpdateUser(int userId, string name, bool enabled, string email)
        {
            try
            {
                usersDAO.UpdateUser(userId, name, enabled, email);
                logRecordDAO.WriteLog(Core.DAO.LogType.Modify, " User =" + name + " updated");
            }
            catch (DAOException daoE)
            {
                Common.ExceptionLogger.Log(logger, daoE.Message, daoE);
                throw new ServiceException(daoE.Message, daoE);
            }
        }

        /// <summary>
        /// Looks up by numeric id, while the overload below looks up by user name; both hand back
        /// the DAO result as is.
        /// </summary>
        public Domain.Security.User GetUser(int userId)
        {
            try
            {
                return usersDAO.GetUser(userId);
            }
            catch (DAOException daoE)
            {
                Common.ExceptionLogger.Log(logger, daoE.Message, daoE);
                throw new ServiceException(daoE.Message, daoE);
            }
        }

        public Domain.Security.User GetUser(string userName)
        {
            try
            {
                return usersDAO.GetUser(userName);
            }
            catch (DAOException daoE)
            {
                Common.ExceptionLogger.Log(logger, daoE.Message, daoE);
                throw new ServiceException(daoE.Message, daoE);
            }
        }

        public void DeleteUser(int userId)
        {
            try
            {
                usersDAO.DeleteUser(userId);
                // The entry carries only the id; no user record is read before or after the
                // delete.
                logRecordDAO.WriteLog(Core.DAO.LogType.Delete, " User id =" + userId + " deleted");
            }
            catch (DAOException daoE)
            {
                Common.ExceptionLogger.Log(logger, daoE.Message, daoE);
                throw new ServiceException(daoE.Message, daoE);
            }
        }

        /// <summary>
        /// Returns the application user produced by the roles DAO after the removal, not one
        /// re-read through the users DAO.
        /// </summary>
        public ApplicationUser RemoveRolesFromApplicationUser(int applicationId, int userId, Roles roles)
        {
            
            try
            {
                // The DAO call runs even when roles is null; only the audit step below depends on
                // it.
                ApplicationUser appUser = rolesDAO.RemoveRolesFromApplicationUser(applicationId, userId, roles);
                // Skipping the log for null roles keeps roles.ToString() from being called on a
                // null reference.
                if (roles != null)
                {
                    logRecordDAO.WriteLog(Core.DAO.LogType.Delete, " Roles =" + roles.ToString() + " deleted");
                }
                return appUser;
            }
            catch (DAOException daoE)
            {
                Common.ExceptionLogger.Log(logger, daoE.Message, daoE);
                throw new ServiceException(daoE.Message, daoE);
            }
        }

        public Roles GetUserRoles(int userId)
        {
            try
            {
                return rolesDAO.GetUserRoles(userId);
            }
            catch (DAOException daoE)
            {
                Common.ExceptionLogger.Log(logger, daoE.Message, daoE);
                throw new ServiceException(daoE.Message, daoE);
            }
        }

        /// <summary>
        /// Returns the application's user list straight from the users DAO; role lists come from
        /// the roles DAO instead, in GetUserRoles and GetApplicationRoles.
        /// </summary>
        public ApplicationUsers GetApplicationUsers(int applicationId)
        {
            try
            {
                return usersDAO.GetApplicationUsers(applicationId);
            }
            catch (DAOException daoE)
            {
                Common.ExceptionLogger.Log(logger, daoE.Message, daoE);
                throw new ServiceException(daoE.Message, daoE);
            }
        }

        public Roles GetApplicationRoles(int applicationId)
        {
            try
            {
                return rolesDAO.GetApplicationRoles(applicationId);
            }
            catch (DAOException daoE)
            {
                Common.ExceptionLogger.Log(logger, daoE.Message, daoE);
                throw new ServiceException(daoE.Message, daoE);
            }
        }
    }
}
