using System;

using Melretro.SQLEnterpriseJobManager.Core.DAO;
using Melretro.SQLEnterpriseJobManager.Core.Domain;
using Melretro.SQLEnterpriseJobManager.Core.Exceptions;

namespace Melretro.SQLEnterpriseJobManager.Core.Services
{
    /// <summary>
    /// Provide the operations to SQL Enterprise Job Manager product.
    /// </summary>
    public class ProductService
    {
        private IDAOProvider provider;
        private IProductConfigurationDAO productDAO;

        /// <summary>
        /// Builds an instante of a ProductService
        /// </summary>
        /// <param name="provider">The IDAOProvider object.</param>
        public ProductService(IDAOProvider provider)
        {
            this.provider = provider;
            this.productDAO = provider.GetProductConfigurationDAO();
        }

        /// <summary>
        /// Get the SQL Enterprise Job Manager product version as a string.
        /// </summary>
        /// <returns>The SQL Enterprise Job Manager product version as a string.</returns>
        public string GetProductVersion()
        {
            return this.GetType().Assembly.GetName().Version.ToString();
        }

        /// <summary>
        /// Get the status for the Melretro SQL Enterprise Job Manager Repository.
        /// </summary>
        /// <returns>ServiceStatus object with repository status: Ok when the repository answers,
        /// Error with the reason when it can't be read.</returns>
        public ServiceStatus GetRepositoryStatus()
        {
            try
            {
                provider.GetRepositoryDAO().GetCreationDateTime();
                return new ServiceStatus(ServiceState.Ok);
            }
            catch (Exception ex)
            {
                return new ServiceStatus(ServiceState.Error, ex);
            }
        }

        /// <summary>
        /// Gets the product configuration value as a string.
        /// </summary>
        /// <param name="name">Name for the product configuration.</param>
        /// <returns>The value for the product configuration that has the given name.</returns>
        /// <exception cref="ServiceException">The exception base class for all exceptions triggered by Service objects.</exception>
        public string GetProductConfiguration(string name)
        {
            // Only DAOException is wrapped; any other exception reaches the caller as it is.
            try
            {
                return this.productDAO.GetProductConfiguration(name);
            }
            catch (DAOException ex)
            {
                // The DAO message is kept in the text, and the original exception is kept as the
                // inner exception.
                throw new ServiceException(string.Format("Error getting the product configuration. {0} ", ex.Message), ex);
            }
        }

        /// <summary>
        /// Sets the product configuration.
        /// </summary>
        /// <param name="name">The name for the product configuration.</param>
        /// <param name="value">The value for the product configuration.</param>
        /// <exception cref="ServiceException">The exception base class for all exceptions triggered by Service objects.</exception>
        public void SetProductConfiguration(string name, object value)
        {
            // The value is handed to the DAO as an object, so how it is stored depends on the DAO.
            try
            {
                this.productDAO.SetProductConfiguration(name, value);
            }
            catch (DAOException ex)
            {
                throw new ServiceException(string.Format("Error setting the product configuration. {0} ", ex.Message), ex);
            }
        }
    }
}
