/*
 * Supplies the data access layer with stub implementations of every DAO interface it returns. Each
 * Get method builds a new stub object on every call, so no two callers share a DAO instance. Data
 * can still carry across calls where a stub reads a shared store, as AlertRuleDAOStub does through
 * StubDataSource.Instance.
 */
namespace Melretro.SQLEnterpriseJobManager.Core.DAO.Stub
{
	using System;
	using Melretro.SQLEnterpriseJobManager.Core.Domain;
	using Melretro.SQLEnterpriseJobManager.Core.Exceptions;

	public class StubDAOProvider : IDAOProvider
	{
        #region IDAOProvider Members

        /// <summary>
		/// Gets the job DAOStub
		/// </summary>
		public IJobDAO GetJobDAO()
		{
			return new JobDAOStub();
		}

		/// <summary>
		/// Gets the task DAOStub
		/// </summary>
		public ITaskDAO GetTaskDAO()
		{
			return new TaskDAOStub();
		}

		/// <summary>
		/// Gets the trend DAOStub
		/// </summary>
		public IJobTrendDAO GetJobTrendDAO()
		{
			return new JobTrendDAOStub();
		}
        
        /// <summary>
        /// Gets the performance DAOStub
        /// </summary>
        public IJobPerformanceDAO GetJobPerformanceDAO() {
            return new JobPerformanceDAOStub();
        }

		/// <summary>
		/// Gets the jobchain DAOStub
		/// </summary>
		public IJobChainDAO GetJobChainDAO()
		{
			return new JobChainDAOStub();
		}

		/// <summary>
		/// Gets the instance DAOStub
		/// </summary>
		public IInstanceDAO GetInstanceDAO()
		{
			return new InstanceDAOStub();
		}

		public IAlertRuleDAO GetAlertRuleDAO()
		{
			// A fresh AlertRuleDAOStub per call loses no data: rules created, changed or deleted
			// through one instance are seen by the next, because every instance reads
			// StubDataSource.Instance.AlertRules.
			return new AlertRuleDAOStub();
		}

		public IRolesDAO GetRolesDAO()
		{
			return new RolesDAOStub();
		}

		public IAlertDAO GetAlertDAO()
		{
			return new AlertDAOStub();
		}

		public IUnitOfWork GetUnitOfWork()
		{
			// A new unit of work per call; nothing in this provider ties it to the DAO objects
			// handed out by the other methods.
			return new UnitOfWorkStub();
		}

		public ILicenseDAO GetLicenseDAO()
		{
			return new LicenseDAOStub();
		}

		public IRepositoryDAO GetRepositoryDAO()
		{
			return new RepositoryDAOStub();
		}

		public INotificationsDAO GetNotificationDAO()
		{
			return new NotificationDAOStub();
		}

		public IProductConfigurationDAO GetProductConfigurationDAO()
		{
			return new ProductConfigurationDAOStub();
		}

		/// <summary>
		/// Gets the JobChainAlert DAO
		/// </summary>
		public IAlertDAO GetJobChainAlertDAO()
		{
			// Returns the same stub type as GetAlertDAO, so job chain alerts are served by
			// AlertDAOStub as well.
			return new AlertDAOStub();
		}

		public IUsersDAO GetUsersDAO()
		{
			return new UsersDAOStub();
		}

        public IJobOverlapDAO GetJobOverlapDAO() {
            return new JobOverlapDAOStub();
        }

        public IWidgetDAO GetWidgetDAO()
        {
            return new WidgetDAOStub();
        }

        public IFilteredViewDAO GetFilteredViewDAO()
        {
            return new FilteredViewDAOStub();
        }

        public ILogRecordDAO GetLogRecordDAO()
        {
            return new LogRecordDAOStub();
        }

        #endregion	//IDAOProvider Members
    }
}
