using Melretro.SQLEnterpriseJobManager.Common.Helpers;
using Melretro.SQLEnterpriseJobManager.Common.SqlServer;
using Melretro.SQLEnterpriseJobManager.Core.Exceptions;
using System;
using System.Data.SqlClient;
using System.Diagnostics.CodeAnalysis;

namespace Melretro.SQLEnterpriseJobManager.Core.DAO.Impl
{
    /// <summary>
    /// Implementation object to control transactions
    /// </summary>
    public class UnitOfWork : IUnitOfWork, IDisposable
    {
        /// <summary>
        /// Sql Transaction object to control transactions
        /// </summary>
        private SqlTransaction sqlTransaction;

        /// <summary>
        /// Sql Connection object to access the instance
        /// </summary>
        private ISqlConnection sqlConnection;

        /// <summary>
        /// Connection string parameters to initialize the instance
        /// </summary>
        private SqlServerConnectionInfo sqlServerConnectionInfo;

        /// <summary>
        /// Transaction Key  to use as a group
        /// </summary>
        public string Key { get; set; }

        /// <summary>
        /// Get the sql transaction object to do commit or rollback the transaction
        /// </summary>
        public SqlTransaction Transaction
        {
            get { return this.sqlTransaction; }
        }

        /// <summary>
        /// Get the sql connection object to control the connection
        /// </summary>
        public ISqlConnection Connection
        {
            get { return this.sqlConnection; }
        }

        /// <summary>
        /// Constructor to instance an unit of work
        /// </summary>
        /// <param name="sqlServerConnectionInfo"></param>
        public UnitOfWork(SqlServerConnectionInfo sqlServerConnectionInfo)
        {
            this.sqlServerConnectionInfo = sqlServerConnectionInfo;
        }

        /// <summary>
        /// Begin the transaction
        /// </summary>
        public void Begin()
        {
            try
            {
                sqlConnection = SqlServerHelper.OpenConnection(this.sqlServerConnectionInfo);
                // The transaction name combines the current local time text with Key, so a null
                // Key just yields the time alone.
                sqlTransaction = sqlConnection.GetTransaction(String.Format("{0}{1}", DateTime.Now.ToString(), this.Key));
            }
            catch (Exception ex)
            {
                // If opening succeeds but starting the transaction fails, the open connection
                // stays in sqlConnection until Dispose.
                throw new DAOException(ex.Message, ex);
            }
        }

        /// <summary>
        /// commit the transaction
        /// </summary>
        public void Commit()
        {
            try
            {
                // Commit before Begin calls a null transaction; the NullReferenceException is
                // wrapped as a DAOException.
                sqlTransaction.Commit();
            }
            catch (Exception ex)
            {
                throw new DAOException(ex.Message, ex);
            }
        }

        /// <summary>
        /// Rollback the transaction
        /// </summary>
        public void Rollback()
        {
            try
            {
                sqlTransaction.Rollback();
            }
            catch (Exception ex)
            {
                throw new DAOException(ex.Message, ex);
            }
        }

        /// <summary>
        /// Dispose releases only the connection, not the transaction object. Calling it before
        /// Begin does nothing, because sqlConnection is still null.
        /// </summary>
        public void Dispose()
        {
            if (this.sqlConnection != null)
            {
                this.sqlConnection.Dispose();
            }
        }
    }
}
