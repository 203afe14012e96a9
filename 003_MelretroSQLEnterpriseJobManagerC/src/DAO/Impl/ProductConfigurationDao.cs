/*
 * Reads and writes single named product configuration values through the p_GetConfigValue and
 * p_AddProductConfig stored procedures. Each call opens and disposes its own connection, and any
 * failure is rethrown as DAOException.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using Melretro.SQLEnterpriseJobManager.Common;
using Melretro.SQLEnterpriseJobManager.Common.Helpers;
using Melretro.SQLEnterpriseJobManager.Common.SqlServer;
using Melretro.SQLEnterpriseJobManager.Core.Exceptions;
using SqlDataReaderExtensions = Melretro.SQLEnterpriseJobManager.Common.Extensions.SqlDataReaderExtensions;

namespace Melretro.SQLEnterpriseJobManager.Core.DAO.Impl {

    public class ProductConfigurationDAO : IProductConfigurationDAO {

        private SqlServerConnectionInfo sqlServerConnectionInfo;
        public ProductConfigurationDAO(SqlServerConnectionInfo connection)
        {
            sqlServerConnectionInfo = connection;
        }
         
        /// <see cref="IProductConfigurationDAO#GetProductConfiguration()"/>
        public string GetProductConfiguration(string name)
        {
            // Returned unchanged when the procedure yields no row, so a missing key reads as an
            // empty string rather than null; only the first row's value column is used.
            var result = string.Empty;
            
            try
            {
                using (var connection = SqlServerHelper.OpenConnection(sqlServerConnectionInfo))
                {
                    var parameters = new[] { 
                        SqlServerHelper.NewParameter("@Name", System.Data.SqlDbType.NVarChar, 255, name)
                    };
                    using (var reader = SqlServerHelper.ExecuteStoredProcedureQueryR(connection, "p_GetConfigValue", parameters))
                    {
                        while (reader.Read())
                        {
                            result = SqlDataReaderExtensions.ReadColumn<string>(reader, "value");
                            break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Wraps the caught exception's message and its InnerException, not the caught
                // exception itself.
                throw new DAOException(ex.Message, ex.InnerException);
            }

            return result;
        }

        /// <see cref="IProductConfigurationDAO#SetProductConfiguration()"/>
        public void SetProductConfiguration(string name, object value)
        {
            // Null becomes an empty string so that ToString below cannot fail. Other values are
            // stored in their ToString form; for example, the int 587 becomes "587" and true
            // becomes "True", which Convert.ToBoolean parses back.
            value = value ?? string.Empty;

            try
            {
                using (var connection = SqlServerHelper.OpenConnection(sqlServerConnectionInfo))
                {
                    var parameters = new[] { 
                        SqlServerHelper.NewParameter("@Name", System.Data.SqlDbType.NVarChar, 255, name),
                        SqlServerHelper.NewParameter("@Value", System.Data.SqlDbType.NVarChar, 255, value.ToString())
                    };
                    SqlServerHelper.ExecuteNonQueryStoredProc(connection, "p_AddProductConfig", parameters);
                }
            }
            catch (Exception ex)
            {
                throw new DAOException(ex.Message, ex.InnerException);
            }
        }
    }
}
