/*
 * Stores and reads the product license key in the repository database through stored procedures,
 * and reports which database, instance and server host the connection info points to. Each
 * database method opens and disposes its own connection from the info passed to the constructor.
 * Any failure is wrapped in a DAOException carrying the caught exception's message and inner
 * exception. GetRepositoryName and GetInstanceName only read the connection info and never touch
 * the database.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using Melretro.SQLEnterpriseJobManager.Common;
using Melretro.SQLEnterpriseJobManager.Common.Extensions;
using Melretro.SQLEnterpriseJobManager.Common.Helpers;
using Melretro.SQLEnterpriseJobManager.Common.SqlServer;

using Melretro.SQLEnterpriseJobManager.Core.Domain;
using Melretro.SQLEnterpriseJobManager.Core.Exceptions;



namespace Melretro.SQLEnterpriseJobManager.Core.DAO.Impl
{
    public class LicenseDAO : ILicenseDAO
    {
        private SqlServerConnectionInfo sqlServerConnectionInfo;

        public LicenseDAO(SqlServerConnectionInfo sqlServerConnectionInfo)
        {
            this.sqlServerConnectionInfo = sqlServerConnectionInfo;
        }

        public void DeleteLicense(int license_id)
        {
            try
            {
                using (var sqlConnection = SqlServerHelper.OpenConnection(sqlServerConnectionInfo))
                {
                    SqlParameter output = SqlServerHelper.NewParameter("@license_id", SqlDbType.Int, (object)-1, ParameterDirection.Output);
                    SqlServerHelper.ExecuteNonQueryStoredProc(sqlConnection, "p_DeleteLicenseKey", output);
                }
            }
            catch (Exception ex)
            {
                throw new DAOException(ex.Message, ex.InnerException);
            }
        }

        public License GetLicense()
        {
            License license = null;

            try
            {
                using (var sqlConnection = SqlServerHelper.OpenConnection(sqlServerConnectionInfo))
                {
                    var cmdParms = new SqlParameter[0];

                    using (var sqlReader = SqlServerHelper.ExecuteQueryR(sqlConnection, "p_GetLicenseKey", cmdParms))
                    {
                        // Only the first row is read, and the loop stops after it. With no rows
                        // the method returns null.
                        while (sqlReader.Read())
                        {
                            license = new License
                            {
                                ID = sqlReader.ReadColumn<int>("license_id"),
                                Key = sqlReader.ReadColumn<string>("license_key"),
                                DateAddedUtc = sqlReader.ReadColumn<DateTime>("date_added_utc")
                            };

                            break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw new DAOException(ex.Message, ex.InnerException);
            }

            return (license);
        }

        public License AddLicense(string license_key)
        {
            License license = null;

            try
            {
                using (var sqlConnection = SqlServerHelper.OpenConnection(sqlServerConnectionInfo))
                {
                    // @license_id starts at -1 as an output parameter and is read back after the
                    // procedure runs as the new license's ID. A DBNull there makes the cast fail,
                    // which ends as a DAOException.
                    SqlParameter output = SqlServerHelper.NewParameter("@license_id", SqlDbType.Int, (object)-1, ParameterDirection.Output);
                    // The key is trimmed, both for the NVarChar(50) parameter and for the returned
                    // License. A null key throws inside the try and surfaces as a DAOException.
                    SqlParameter input = SqlServerHelper.NewParameter("@license_key", SqlDbType.NVarChar, 50, license_key.Trim());
                    SqlServerHelper.ExecuteNonQueryStoredProc(sqlConnection, "p_InsertLicenseKey", input, output);
                    // DateAddedUtc is left at its default on the returned object, since only
                    // GetLicense reads it from the database.
                    license = new License
                    {
                        ID = (int)output.Value,
                        Key = license_key.Trim()
                    };
                }
            }
            catch (Exception ex)
            {
                throw new DAOException(ex.Message, ex.InnerException);
            }

            return (license);
        }

        public string GetRepositoryName()
        {
            return (sqlServerConnectionInfo.DatabaseName);
        }

        public string GetInstanceName()
        {
            return (sqlServerConnectionInfo.InstanceName);
        }

        public string GetHostName()
        {
            string host_name = string.Empty;

            try
            {
                using (var sqlConnection = SqlServerHelper.OpenConnection(sqlServerConnectionInfo))
                {
                    var cmdParms = new SqlParameter[0];
                    // SERVERPROPERTY('servername') gives the server name as SQL Server reports it,
                    // including the instance name for a named instance. The query yields one row,
                    // so a single Read is enough.
                    var sql = "SELECT SERVERPROPERTY('servername') AS host_name";

                    using (var sqlReader = SqlServerHelper.ExecuteQueryR(sqlConnection, sql, cmdParms))
                    {
                        sqlReader.Read();
                        host_name = sqlReader.ReadColumn<string>("host_name");
                    }
                }
            }
            catch (Exception ex)
            {
                throw new DAOException(ex.Message, ex.InnerException);
            }

            return (host_name);
        }
    }
}
