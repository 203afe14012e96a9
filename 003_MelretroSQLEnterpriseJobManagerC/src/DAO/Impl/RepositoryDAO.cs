/*
 * Reads the repository's creation date by calling the scalar SQL function
 * `f_GetRepositoryCreationDate` on a connection opened from the stored connection info and
 * disposed after the call. Any failure is rethrown as a DAOException.
 */
using Melretro.SQLEnterpriseJobManager.Common.Helpers;
using Melretro.SQLEnterpriseJobManager.Common.SqlServer;
using Melretro.SQLEnterpriseJobManager.Core.Exceptions;
using System;
using System.Data.SqlClient;
using TracerX;

namespace Melretro.SQLEnterpriseJobManager.Core.DAO.Impl
{
    public class RepositoryDAO : IRepositoryDAO
    {
        SqlServerConnectionInfo sqlServerConnectionInfo;

        public RepositoryDAO(SqlServerConnectionInfo sqlServerConnectionInfo)
        {
            this.sqlServerConnectionInfo = sqlServerConnectionInfo;
        }

        public DateTime GetCreationDateTime()
        {
            DateTime returnValue = DateTime.Now;
            try
            {
                using (ISqlConnection connection = SqlServerHelper.OpenConnection(this.sqlServerConnectionInfo))
                {
                    returnValue = SqlServerHelper.ExecuteScalar<DateTime>(connection, "SELECT [dbo].f_GetRepositoryCreationDate();");
                }
            }
            catch (Exception ex)
            {
                // The new exception carries `ex`'s message and `ex`'s own inner exception, not
                // `ex` itself, so the stack trace and type of the caught exception are not
                // attached.
                throw new DAOException(ex.Message, ex.InnerException);
            }
            return returnValue;
        }

        private static Logger logger = Logger.GetLogger(typeof(InstanceDAO));
    }
}
