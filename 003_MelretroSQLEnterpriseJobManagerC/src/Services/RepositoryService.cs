using System;
using Melretro.SQLEnterpriseJobManager.Core.DAO;
using Melretro.SQLEnterpriseJobManager.Core.Domain;
using Melretro.SQLEnterpriseJobManager.Core.Exceptions;
using TracerX;

namespace Melretro.SQLEnterpriseJobManager.Core.Services
{
    /// <summary>
    /// Allow connecting to the SQL Enterprise Job Manager Repository and gets repository information.
    /// </summary>
    public class RepositoryService
    {
        /// <summary>
        /// Log output is filed under LicenseService's logger name, not this class's.
        /// </summary>
        private static Logger logger = Logger.GetLogger(typeof(LicenseService));

        private IRepositoryDAO repositoryDAO = null;

        /// <summary>
        /// Builds a RepostiroyService object.
        /// </summary>
        /// <param name="daoProvider">The IDAOProvider object.</param>
        public RepositoryService(IDAOProvider daoProvider)
        {
            // Any failure while getting the DAO, of any type, comes back as ServiceException.
            try
            {
                repositoryDAO = daoProvider.GetRepositoryDAO();
            }
            catch (Exception ex)
            {
                throw new ServiceException("Error to get DaoProvider", ex);
            }
        }

        /// <summary>
        /// Returns the date and time when the database was created.
        /// </summary>
        /// <returns></returns>
        public DateTime GetCreationDateTime()
        {
            // DAO exceptions are not wrapped here, unlike in the constructor.
            return repositoryDAO.GetCreationDateTime();
        }
    }
}
