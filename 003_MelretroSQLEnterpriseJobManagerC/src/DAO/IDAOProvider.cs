namespace Melretro.SQLEnterpriseJobManager.Core.DAO
{
    /// <summary>
    /// Central factory for every DAO; services take this interface and fetch the DAOs they need in
    /// their constructors.
    /// </summary>
    public interface IDAOProvider
    {
        /// <summary>
        /// Returns an instance of IJobDAO to handle job data operations.
        /// </summary>
        /// <returns>IJobDAO</returns>
        IJobDAO GetJobDAO();

        /// <summary>
        /// Returns an instance of ITaskDAO to handle job data operations.
        /// </summary>
        /// <returns>ITaskDAO</returns>
        ITaskDAO GetTaskDAO();

        /// <summary>
        /// Returns an object of IRolesDAO
        /// </summary>
        /// <returns>IRolesDAO</returns>
        IRolesDAO GetRolesDAO();

        /// <summary>
        /// Returns an object of IUsersDAO
        /// </summary>
        /// <returns>IUsersDAO</returns>
        IUsersDAO GetUsersDAO();
        /// <summary>
        /// Returns an object of IWidgetDAO
        /// </summary>
        /// <returns>IWidgetDAO</returns>
        IWidgetDAO GetWidgetDAO();

        /// <summary>
        /// Returns an object of IJobTrendDAO
        /// </summary>
        /// <returns>IJobTrendDAO</returns>
        IJobTrendDAO GetJobTrendDAO();

        /// <summary>
        /// Returns an object of IJobPerformanceDAO
        /// </summary>
        /// <returns>IJobPerformanceDAO</returns>
        IJobPerformanceDAO GetJobPerformanceDAO();

        /// <summary>
        /// Returns an object of IJobChainDAO
        /// </summary>
        /// <returns>IJobChainDAO</returns>
        IJobChainDAO GetJobChainDAO();

        /// <summary>
        /// Returns an object of IInstanceDAO
        /// </summary>
        /// <returns>IInstanceDAO</returns>
        IInstanceDAO GetInstanceDAO();

        /// <summary>
        /// Returns an object of IAlertRuleDAO
        /// </summary>
        /// <returns>IAlertRuleDAO</returns>
        IAlertRuleDAO GetAlertRuleDAO();

        /// <summary>
        /// Returns an object of IAlertDAO
        /// </summary>
        /// <returns>IAlertDAO</returns>
        IAlertDAO GetAlertDAO();
        /// <summary>
        /// Returns an object of IUnitOfWork
        /// </summary>
        /// <returns>IUnitOfWork</returns>
        IUnitOfWork GetUnitOfWork();

        /// <summary>
        /// Returns an object of ILicenseDAO
        /// </summary>
        /// <returns>ILicenseDAO</returns>
        ILicenseDAO GetLicenseDAO();

        /// <summary>
        /// Returns an object of IRepositoryDAO
        /// </summary>
        /// <returns>IRepositoryDAO</returns>
        IRepositoryDAO GetRepositoryDAO();
        /// <summary>
        /// Returns an object of INotificationsDAO
        /// </summary>
        /// <returns>INotificationsDAO</returns>
        INotificationsDAO GetNotificationDAO();

        /// <summary>
        /// Returns an object of IProductConfigurationDAO
        /// </summary>
        /// <returns>IProductConfigurationDAO</returns>
        IProductConfigurationDAO GetProductConfigurationDAO();

        /// <summary>
        /// Returns an object of IAlertDAO for JobChain
        /// </summary>
        /// <returns>IAlertDAO</returns>
        IAlertDAO GetJobChainAlertDAO();

        

        /// <summary>
        /// Returns an object of IJobOverlapDAO
        /// </summary>
        /// <returns>IJobOverlapDAO</returns>
        IJobOverlapDAO GetJobOverlapDAO();

        /// <summary>
        /// Returns the DAO for saved filter sets, keyed by filter name and the view they support.
        /// </summary>
        IFilteredViewDAO GetFilteredViewDAO();

        /// <summary>
        /// Returns an object of ILogRecordDAO
        /// </summary>
        /// <returns>ILogRecordDAO</returns>
        ILogRecordDAO GetLogRecordDAO();
    }
}
