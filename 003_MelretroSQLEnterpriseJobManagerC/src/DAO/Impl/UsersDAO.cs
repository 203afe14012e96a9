/*
 * Reads and writes users, applications and user-to-application role mappings through stored
 * procedures. Each public method opens its own connection from the stored connection info, builds
 * typed parameters, runs one procedure and turns the rows into domain objects through
 * `CreateUserObject` and `CreateApplication(IDataReader)`. `LoadApplicationUsers` handles the
 * shared two-result-set shape (users, then roles) for `GetApplicationUsers`, `GetApplicationUser`
 * and `AddUserToApplication`. Failures are logged with the key arguments and rethrown with
 * `throw;`, which keeps the original exception and stack trace.
 * `CreateApplication(CreateApplication)` inserts and then re-reads the new row through
 * `GetApplication(int)`.
 */
using Melretro.SQLEnterpriseJobManager.Common.SqlServer;
using Melretro.SQLEnterpriseJobManager.Core.CommonLayer;
using Melretro.SQLEnterpriseJobManager.Core.Domain.Security;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Text;
using Melretro.SQLEnterpriseJobManager.Common.Helpers;
using Melretro.SQLEnterpriseJobManager.Common;
using TracerX;

namespace Melretro.SQLEnterpriseJobManager.Core.DAO.Impl
{
    public class UsersDAO : IUsersDAO
    {
        /// <summary>
        /// Connection settings captured at construction. No connection is kept between calls; every
        /// method opens and disposes its own.
        /// </summary>
        private SqlServerConnectionInfo sqlServerConnectionInfo;
        public UsersDAO(SqlServerConnectionInfo connection)
        { 
            sqlServerConnectionInfo = connection; 
        }
        /// <summary>
        /// Runs `p_DeleteUser` for the id and logs the count returned by
        /// `ExecuteNonQueryStoredProc` as the number of objects removed.
        /// </summary>
        public void DeleteUser(int userId)
        {
            using (logger.InfoCall("DeleteUser"))
            {
                try
                {
                    using (ISqlConnection connection = SqlServerHelper.OpenConnection(sqlServerConnectionInfo))
                    {
                        SqlParameter parm = SqlServerHelper.NewParameter("@UserID", SqlDbType.Int, userId);
                        int result = SqlServerHelper.ExecuteNonQueryStoredProc(connection, "dbo.p_DeleteUser", parm);
                        logger.InfoFormat("Locally deleted {0} objects associated with user", result);
                    }
                }
                catch (Exception error)
                {
                    logger.ErrorFormat("Error deleting user {0}: {1}", userId, error);
                    throw;
                }
            }
        }

        /// <summary>
        /// Returns every user mapped to the application together with their roles. The reader sits
        /// inside the connection's `using`, so it is disposed before the connection closes.
        /// </summary>
        public ApplicationUsers GetApplicationUsers(int applicationId)
        {
            using (logger.InfoCall("GetApplicationUsers"))
            {
                try
                {
                    ApplicationUsers destination = new ApplicationUsers();
                    using (ISqlConnection connection = SqlServerHelper.OpenConnection(sqlServerConnectionInfo))
                    {
                        SqlParameter parm = SqlServerHelper.NewParameter("@AppID", SqlDbType.Int, applicationId);

                        using (SqlDataReader reader = SqlServerHelper.ExecuteStoredProcedureQueryR(connection, "p_GetApplicationUsers", parm))
                        {
                            return LoadApplicationUsers(reader);
                        }
                    }
                }
                catch (Exception error)
                {
                    logger.ErrorFormat("Error getting application roles {0}: {1}", applicationId, error);
                    throw;
                }
            }
        }

        /// <summary>
        /// Expects two result sets: first one user row per user, then role rows. Users are keyed by
        /// Id, and `Dictionary.Add` throws `ArgumentException` if the first set repeats a user id.
        /// If there is no second result set, the users come back with no roles added.
        /// </summary>
        ApplicationUsers LoadApplicationUsers(SqlDataReader reader)
        {
            Dictionary<int, ApplicationUser> userLookup = new Dictionary<int, ApplicationUser>();
            while (reader.Read())
            {
                var appUser = new ApplicationUser();
                appUser.User = CreateUserObject(reader);
                userLookup.Add(appUser.User.Id, appUser);
            }
            // Caches the last matched user so runs of role rows for one user need a single lookup.
            // For example, rows for users 5, 5, 7 do one lookup for 5 and one for 7.
            ApplicationUser curUser = null;
            if (reader.NextResult())
            {
                while (reader.Read())
                {
                    // Role rows are read by position: 0 application id, 1 user id, 2 role id, 3
                    // name, 4 description.
                    var userId = reader.GetInt32(1);
                    if (curUser == null || curUser.User.Id != userId)
                    {
                        // On a miss, `TryGetValue` sets `curUser` to null. The next row therefore
                        // looks up again instead of attaching its role to the previous user.
                        if (!userLookup.TryGetValue(userId, out curUser))
                        {
                            logger.Warn("User not mapped for role");
                            continue;
                        }
                    }
                    // `GetString` throws on a NULL column, so the procedure must return a non-null
                    // role name and description.
                    var ar = new ApplicationRole();
                    ar.ApplicationId = reader.GetInt32(0);
                    ar.RoleId = reader.GetInt32(2);
                    ar.Name = reader.GetString(3);
                    ar.Description = reader.GetString(4);
                    curUser.Roles.Add(ar);
                }
            }
            return new ApplicationUsers(userLookup.Values);
        }

        /// <summary>
        /// Only the first row is used. Null is returned when the procedure yields no row.
        /// </summary>
        public User GetUser(string userName)
        {
            using (logger.InfoCall("GetUser(userName)"))
            {
                try
                {
                    using (ISqlConnection connection = SqlServerHelper.OpenConnection(sqlServerConnectionInfo))
                    {
                        SqlParameter parm = SqlServerHelper.NewParameter("@UserName", SqlDbType.NVarChar, userName);

                        using (SqlDataReader reader = SqlServerHelper.ExecuteStoredProcedureQueryR(connection, "dbo.p_GetUserForName", parm))
                        {
                            if (reader.Read())
                            {
                                // Null is returned when the procedure yields no row.
                                return CreateUserObject(reader); // returns first result row
                            }
                        }
                    }
                    return null;
                }
                catch (Exception error)
                {
                    logger.ErrorFormat("Error getting user {0}: {1}", userName, error);
                    throw;
                }
            }
        }

        /// <summary>
        /// Same shape as the name lookup, keyed by id through `p_GetUser`. Returns null when no row
        /// comes back.
        /// </summary>
        public User GetUser(int userId)
        {
            using (logger.InfoCall("GetUser(UserID)"))
            {
                try
                {
                    using (ISqlConnection connection = SqlServerHelper.OpenConnection(sqlServerConnectionInfo))
                    {
                        SqlParameter parm = SqlServerHelper.NewParameter("@UserID", SqlDbType.Int, userId);

                        using (SqlDataReader reader = SqlServerHelper.ExecuteStoredProcedureQueryR(connection,
                            "dbo.p_GetUser", parm))
                        {
                            if (reader.Read())
                            {
                                return CreateUserObject(reader);
                            }
                        }
                    }
                    return null;
                }
                catch (Exception error)
                {
                    logger.ErrorFormat("Error getting user for id {0}: {1}", userId, error);
                    throw;
                }
            }
        }

        /// <summary>
        /// The name is passed as given, unlike `CreateUser`, which lowercases it.
        /// </summary>
        public void UpdateUser(int userId, string name, bool enabled, string email)
        {
            using (logger.InfoCall("UpdateUser"))
            {
                try
                {
                    using (ISqlConnection connection = SqlServerHelper.OpenConnection(sqlServerConnectionInfo))
                    {
                        SqlParameter p1 = SqlServerHelper.NewParameter("@UserID", SqlDbType.Int, userId);
                        SqlParameter p2 = SqlServerHelper.NewParameter("@Name", SqlDbType.NVarChar, name);
                        SqlParameter p3 = SqlServerHelper.NewParameter("@IsActive", SqlDbType.Bit, enabled);
                        // The cast to object lets `??` combine a string with `DBNull.Value`, so a
                        // null email is stored as SQL NULL.
                        SqlParameter p4 = SqlServerHelper.NewParameter("@EmailAddress", SqlDbType.NVarChar, email ?? (object)System.DBNull.Value);
                        SqlServerHelper.ExecuteNonQueryStoredProc(connection, "dbo.p_UpdateUser", p1, p2, p3, p4);
                    }
                }
                catch (Exception error)
                {
                    logger.ErrorFormat("Error updating user {0}: {1}", userId, error);
                    throw;
                }
            }
        }
        /// <summary>
        /// The name is lowercased before insert, so a null `user.Name` raises
        /// `NullReferenceException`, which is logged and rethrown. Returns the row echoed by
        /// `p_CreateUser`, or null if it returns none.
        /// </summary>
        public User CreateUser(CreateUser user)
        {
            using (logger.InfoCall("CreateUser"))
            {
                try
                {
                    User retUser = null;
                    using (ISqlConnection connection = SqlServerHelper.OpenConnection(sqlServerConnectionInfo))
                    {
                        SqlParameter p1 = SqlServerHelper.NewParameter("@UserType", SqlDbType.NVarChar, user.Type);
                        SqlParameter p2 = SqlServerHelper.NewParameter("@Name", SqlDbType.NVarChar, user.Name.ToLower());
                        SqlParameter p3 = SqlServerHelper.NewParameter("@EmailAddress", SqlDbType.NVarChar, user.Email ?? (object)System.DBNull.Value);
                        using (SqlDataReader reader = SqlServerHelper.ExecuteStoredProcedureQueryR(connection,
                            "dbo.p_CreateUser", p2, p1, p3))
                        {
                            if (reader.Read())
                            {
                                retUser = CreateUserObject(reader);
                            }
                        }
                    }
                    return retUser;
                }
                catch (Exception error)
                {
                    logger.ErrorFormat("Error creating user {0}", error);
                    throw;
                }
            }
        }

        /// <summary>
        /// Uses the same two-result-set loader and returns its first entry, or null when the
        /// procedure returns no user row.
        /// </summary>
        public ApplicationUser GetApplicationUser(int appId, int userId)
        {
            using (logger.InfoCall("GetApplicationUser"))
            {
                try
                {
                    using (ISqlConnection connection = SqlServerHelper.OpenConnection(sqlServerConnectionInfo))
                    {
                        SqlParameter p1 = SqlServerHelper.NewParameter("@AppID", SqlDbType.Int, appId);
                        SqlParameter p2 = SqlServerHelper.NewParameter("@UserID", SqlDbType.Int, userId);

                        using (SqlDataReader reader = SqlServerHelper.ExecuteStoredProcedureQueryR(connection,
                            "dbo.p_GetApplicationUser", p1, p2))
                        {
                            ApplicationUsers appUserList = LoadApplicationUsers(reader);
                            ApplicationUser appUser = (appUserList.Count > 0) ? appUserList[0] : null;
                            return appUser;
                        }
                    }
                }
                catch (Exception error)
                {
                    logger.ErrorFormat("Error getting application users {0}: {1}", appId, error);
                    throw;
                }
            }
        }

        public ApplicationUser AddUserToApplication(int applicationId, CreateApplicationUser createUser)
        {
            using (logger.InfoCall("AddUserToApplication"))
            {
                try
                {
                    using (ISqlConnection connection = SqlServerHelper.OpenConnection(sqlServerConnectionInfo))
                    {
                        ApplicationUser retUser = null;
                        StringBuilder sb = new StringBuilder();
                        sb.Append("<Roles>");
                        foreach (string roleName in createUser.Roles)
                        {
                            string roleNameClean = roleName.Trim();
                            if (!string.IsNullOrEmpty(roleNameClean))
                            {
                                // Escaping keeps names with markup characters well-formed. For
                                // example, "R&D" is written as R&amp;D.
                                sb.AppendFormat("<Role>{0}</Role>", System.Security.SecurityElement.Escape(roleNameClean));
                            }
                        }
                        sb.Append("</Roles>");
                        // The user id and the generated XML are written to the log before the
                        // procedure runs.
                        logger.ErrorFormat("Adding application for id: {0}", createUser.UserId);
                        logger.ErrorFormat("Adding roles: {0}", sb.ToString());
                        SqlParameter p2 = SqlServerHelper.NewParameter("@RoleXML", SqlDbType.NVarChar, sb.ToString());
                        SqlParameter p0 = SqlServerHelper.NewParameter("@AppID", SqlDbType.Int, applicationId);
                        SqlParameter p1 = SqlServerHelper.NewParameter("@UserID", SqlDbType.Int, createUser.UserId);
                        using (SqlDataReader reader = SqlServerHelper.ExecuteStoredProcedureQueryR(connection,
                            "dbo.p_AddUserToApplication", p0, p1, p2))
                        {
                            // procedure returns a resultset listing the newly created ApplicationUser
                            ApplicationUsers users = LoadApplicationUsers(reader);
                            // Null is returned when the procedure lists no user.
                            if (users.Count > 0)
                            {
                                retUser = users[0];
                            }
                        }
                        return retUser;
                    }
                }
                catch (Exception error)
                {
                    logger.ErrorFormat("Error adding user to application app={0} user={1}: {2}",
                        applicationId, createUser.UserId, error);
                    throw;
                }
            }
        }
        /// <summary>
        /// Builds one Application per row through the reader-based mapper. With no rows, an empty
        /// collection is returned.
        /// </summary>
        public Applications GetApplications()
        {
            using (logger.InfoCall("GetApplications"))
            {
                try
                {
                    Applications apps = new Applications();
                    using (ISqlConnection connection = SqlServerHelper.OpenConnection(sqlServerConnectionInfo))
                    {
                        using (SqlDataReader reader = SqlServerHelper.ExecuteStoredProcedureQueryR(connection, "dbo.p_GetApplications"))
                        {
                            while (reader.Read())
                            {
                                Application application = CreateApplication(reader);
                                apps.Add(application);
                            }
                        }
                    }
                    return apps;
                }
                catch (Exception error)
                {
                    logger.Error("Error getting application list: ", error);
                    throw;
                }
            }
        }

        /// <summary>
        /// Registers an application together with a service user named "ServiceUser". That user
        /// gets a fresh random password passed through `EncryptionHelper.QuickEncrypt`.
        /// </summary>
        internal Application CreateApplication(CreateApplication application)
        {
            using (logger.InfoCall("CreateApplication"))
            {
                try
                {
                    using (ISqlConnection connection = SqlServerHelper.OpenConnection(sqlServerConnectionInfo))
                    {
                        SqlParameter p1 = SqlServerHelper.NewParameter("@ShortName", SqlDbType.NVarChar, application.Abbreviation);
                        SqlParameter p2 = SqlServerHelper.NewParameter("@Name", SqlDbType.NVarChar, application.Name);
                        SqlParameter p3 = SqlServerHelper.NewParameter("@Version", SqlDbType.NVarChar, application.Version);
                        SqlParameter p4 = SqlServerHelper.NewParameter("@ServiceUrl", SqlDbType.NVarChar, application.ServiceBaseUrl);
                        SqlParameter p5 = SqlServerHelper.NewParameter("@UserName", SqlDbType.NVarChar, "ServiceUser");
                        string encrypted = EncryptionHelper.QuickEncrypt(NewServiceUserPassword());
                        SqlParameter p6 = SqlServerHelper.NewParameter("@Password", SqlDbType.NVarChar, encrypted);
                        // Both ids start as `DBNull` and are output parameters for the procedure
                        // to fill.
                        SqlParameter p7 = SqlServerHelper.NewParameter("@AppID", SqlDbType.Int, DBNull.Value);
                        p7.Direction = System.Data.ParameterDirection.Output;
                        SqlParameter p8 = SqlServerHelper.NewParameter("@ServiceUserID", SqlDbType.Int, DBNull.Value);
                        p8.Direction = System.Data.ParameterDirection.Output;
                        int result = SqlServerHelper.ExecuteNonQueryStoredProc(connection, "dbo.p_CreateApplication",
                            p1, p2, p3, p4, p5, p6, p7, p8);

                        logger.InfoFormat("Added {0} objects (application and application user)", result);
                        // `p7.Value` is read only after execution. The `(int)` cast throws if the
                        // procedure leaves `@AppID` as `DBNull`. The re-read opens a second
                        // connection while this one is still open, and returns the mapped row
                        // including the service user.
                        Application createdApp = GetApplication((int)p7.Value);
                        return createdApp;
                    }
                }
                catch (Exception error)
                {
                    logger.Error("Error creating application ", error);
                    throw;
                }
            }
        }

        /// <summary>
        /// Reads from the `Common` schema procedure. Returns null when no row matches.
        /// </summary>
        internal Application GetApplication(int applicationId)
        {
            using (logger.InfoCall("GetApplication(id)"))
            {
                try
                {
                    using (ISqlConnection connection = SqlServerHelper.OpenConnection(sqlServerConnectionInfo))
                    {
                        Application application = null;
                        SqlParameter p1 = SqlServerHelper.NewParameter("@AppID", SqlDbType.Int, applicationId);

                        using (SqlDataReader reader = SqlServerHelper.ExecuteStoredProcedureQueryR(connection,
                            "Common.p_GetApplicationForId", p1))
                        {
                            if (reader.Read())
                            {
                                application = CreateApplication(reader);
                            }
                        }
                        return application;
                    }
                }
                catch (Exception error)
                {
                    logger.ErrorFormat("Error getting application {0}: {1}", applicationId, error);
                    throw;
                }
            }
        }

        /// <summary>
        /// Looks the application up by service base URL through `Common.p_GetApplicationForUrl`.
        /// Returns null when no row matches.
        /// </summary>
        internal Application GetApplication(string baseUrl)
        {
            using (logger.InfoCall("GetApplication(baseurl)"))
            {
                try
                {
                    using (ISqlConnection connection = SqlServerHelper.OpenConnection(sqlServerConnectionInfo))
                    {
                        Application application = null;
                        SqlParameter p1 = SqlServerHelper.NewParameter("@Url", SqlDbType.NVarChar, baseUrl);

                        using (SqlDataReader reader = SqlServerHelper.ExecuteStoredProcedureQueryR(connection,
                            "Common.p_GetApplicationForUrl", p1))
                        {
                            if (reader.Read())
                            {
                                application = CreateApplication(reader);
                            }
                        }
                        return application;
                    }
                }
                catch (Exception error)
                {
                    logger.ErrorFormat("Error getting application {0}: {1}", baseUrl, error);
                    throw;
                }
            }
        }

        /// <summary>
        /// The required columns are cast directly, so a NULL in any of them throws
        /// `InvalidCastException`. `SpecifyKind` only labels the stored value as UTC and does not
        /// shift it.
        /// </summary>
        internal User CreateUserObject(IDataReader reader)
        {
            User user = new User
            {
                Id = (int)reader["UserID"],
                Type = (string)reader["UserType"],
                Name = (string)reader["UserName"],
                IsActive = (bool)reader["UserActive"],
                UtcRegistered = DateTime.SpecifyKind((DateTime)reader["UserRegistered"], System.DateTimeKind.Utc)
            };

            // `GetOrdinal` throws if a column is absent. Every result set passed here must
            // therefore include `UserDeleted`, `Password` and `EmailAddress`, even when they are
            // NULL; NULL values leave those properties unset.
            int ordinal = reader.GetOrdinal("UserDeleted");
            if (!reader.IsDBNull(ordinal))
            {
                user.UtcDeleted = DateTime.SpecifyKind(reader.GetDateTime(ordinal), System.DateTimeKind.Utc);
            }
            ordinal = reader.GetOrdinal("Password");
            if (!reader.IsDBNull(ordinal))
            {
                user.Password = reader.GetString(ordinal);
            }
            ordinal = reader.GetOrdinal("EmailAddress");
            if (!reader.IsDBNull(ordinal))
            {
                user.EmailAddress = reader.GetString(ordinal);
            }
            return user;
        }

        /// <summary>
        /// Maps an application row. Its dates keep whatever `Kind` the reader returns, unlike the
        /// user dates, which are labelled UTC.
        /// </summary>
        internal Application CreateApplication(IDataReader reader)
        {
            Application application = new Application
            {
                Id = (int)reader["ID"],
                Abbreviation = (string)reader["Code"],
                Name = (string)reader["Name"],
                Version = (string)reader["Version"],
                ServiceBaseUrl = (string)reader["ServiceBaseUrl"],
                IsActive = (bool)reader["Active"],
                UtcRegistered = (DateTime)reader["UTCRegistered"]
            };

            int ordinal = reader.GetOrdinal("UTCDeleted");
            if (!reader.IsDBNull(ordinal))
            {
                application.UtcDeleted = reader.GetDateTime(ordinal);
            }

            // optional service user may be null if not found
            ordinal = reader.GetOrdinal("UserID");
            if (!reader.IsDBNull(ordinal))
            {
                application.ServiceUser = CreateUserObject(reader);
            }
            return application;
        }

        /// <summary>
        /// Draws 16 bytes from the cryptographic random generator and Base64-encodes them. That
        /// always yields 24 characters: six 4-character groups, the last ending in "==".
        /// </summary>
        private static string NewServiceUserPassword()
        {
            byte[] bytes = new byte[16];
            using (var rng = System.Security.Cryptography.RandomNumberGenerator.Create())
            {
                rng.GetBytes(bytes);
            }
            return Convert.ToBase64String(bytes);
        }

        /// <summary>
        /// One static logger shared by every instance and call.
        /// </summary>
        private static Logger logger = Logger.GetLogger(typeof(NotificationDAO));
    }
}
