/*
 * Reads role and application-user data through stored procedures and maps the rows into Roles,
 * ApplicationRole, User and ApplicationUser objects. Each public method runs inside a TracerX
 * InfoCall scope, opens its own connection from the stored connection info and reads the result
 * sets. On failure it logs the error with its arguments and rethrows the same exception.
 * RemoveRolesFromApplicationUser sends the roles as an XML string and passes the reader to
 * LoadApplicationUsers. That method pairs a user result set with a role result set and maps each
 * user row through CreateUserObject.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using TracerX;
using System.Text;
using Melretro.SQLEnterpriseJobManager.Common.Helpers;
using Melretro.SQLEnterpriseJobManager.Common;
using Melretro.SQLEnterpriseJobManager.Core.Domain.Security;
using Melretro.SQLEnterpriseJobManager.Core.CommonLayer;
using Melretro.SQLEnterpriseJobManager.Core.Domain;
using Melretro.SQLEnterpriseJobManager.Core.Exceptions;
using Melretro.SQLEnterpriseJobManager.Common.SqlServer;
using Melretro.SQLEnterpriseJobManager.Common.Extensions;

namespace Melretro.SQLEnterpriseJobManager.Core.DAO.Impl
{
    public class RolesDAO : IRolesDAO
    {
        /// <summary>
        /// Connection info for sql server to be used
        /// </summary>
        private SqlServerConnectionInfo sqlServerConnectionInfo;

        /// <summary>
        /// Creates the DAO for the given connection info
        /// </summary>
        public RolesDAO(Common.SqlServer.SqlServerConnectionInfo connection)
        {
            this.sqlServerConnectionInfo = connection;
        }

        /// <summary>
        /// Gets the roles assigned to a user.
        /// </summary>
        /// <param name="userId">Id of the user.</param>
        /// <returns>The user's roles.</returns>

        public Roles GetUserRoles(int userId)
        {

            // The CallEnder is disposed when the block exits, whether by return or by exception.
            using (CallEnder ender = logger.InfoCall("GetUserRoles"))
            {

                try
                {
                    Roles roles = new Roles();
                    using (var conn = SqlServerHelper.OpenConnection(sqlServerConnectionInfo))
                    {
                        var userParam = SqlServerHelper.NewParameter("@UserId", SqlDbType.Int, userId);
                        using (var reader = SqlServerHelper.ExecuteStoredProcedureQueryR(conn, "p_GetUserRoles", userParam))
                        {
                            while (reader.Read())
                            {
                                var role = new ApplicationRole();
                                // Only the two ids are filled here; Name and Description keep
                                // their defaults.
                                role.ApplicationId = reader.GetInt32(0);    // ApplicationId
                                role.RoleId = reader.GetInt32(1);           // RoleId
                                roles.Add(role);
                            }
                        }
                    }
                    return roles;

                }
                catch (Exception ex)
                {
                    logger.ErrorFormat("Error getting user roles {0}: {1}", userId, ex);
                    // A bare throw rethrows the same exception with its original stack trace,
                    // without wrapping it.
                    throw;
                }

            }
        }

        /// <summary>
        /// Gets the roles defined for an application.
        /// </summary>
        /// <param name="applicationId">Id of the application.</param>
        /// <returns>The application's roles.</returns>

        public Roles GetApplicationRoles(int applicationId)
        {

            using (CallEnder ender = logger.InfoCall("GetApplicationRoles"))
            {

                try
                {
                    Roles roles = new Roles();
                    using (var conn = SqlServerHelper.OpenConnection(sqlServerConnectionInfo))
                    {
                        var appParam = SqlServerHelper.NewParameter("@AppID", SqlDbType.Int, applicationId);
                        using (var reader = SqlServerHelper.ExecuteStoredProcedureQueryR(conn, "p_GetApplicationRoles", appParam))
                        {
                            while (reader.Read())
                            {
                                var role = new ApplicationRole();
                                // ApplicationId comes from the argument. The rows are read only
                                // for RoleId, Name and Description.
                                role.ApplicationId = applicationId;
                                role.RoleId = reader.GetInt32(0);           // RoleId
                                // GetString throws on a NULL column, so Name and Description must
                                // be non-null in every row.
                                role.Name = reader.GetString(1);            // Name
                                role.Description = reader.GetString(2);     // Desc
                                roles.Add(role);
                            }
                        }
                    }
                    return roles;

                }
                catch (Exception ex)
                {
                    logger.ErrorFormat("Error getting application roles {0}: {1}", applicationId, ex);
                    throw;
                }

            }
        }

        /// <summary>
        /// Removes roles from an application user.
        /// </summary>
        /// <param name="applicationId">Id of the application.</param>
        /// <param name="userId">Id of the user.</param>
        /// <param name="roles">Roles to remove from the application user</param>
        /// <returns>The assigned application user or null if the user no longer has roles for the application.</returns>

        public ApplicationUser RemoveRolesFromApplicationUser(int applicationId, int userId, Roles roles)
        {

            using (CallEnder ender = logger.InfoCall("RemoveRolesFromApplicationUser"))
            {

                try
                {
                    using (var conn = SqlServerHelper.OpenConnection(sqlServerConnectionInfo))
                    {
                        ApplicationUser applicationUser = null;

                        StringBuilder xmlRolesSb = new StringBuilder();
                        // Example: names 'Admin ', '  ' and 'R&D' give
                        // <Roles><Role>Admin</Role><Role>R&amp;D</Role></Roles>. Names are
                        // trimmed, blank ones are skipped and XML-special characters are escaped.
                        // An empty Roles gives <Roles></Roles>.
                        if (roles != null)
                        {
                            xmlRolesSb.Append("<Roles>");
                            foreach (Role role in roles)
                            {
                                // Trim is called directly, so every role needs a non-null Name.
                                string xmlRoleName = role.Name.Trim();
                                if (!string.IsNullOrEmpty(xmlRoleName))
                                {
                                    xmlRolesSb.AppendFormat("<Role>{0}</Role>", System.Security.SecurityElement.Escape(xmlRoleName));
                                }
                            }
                            xmlRolesSb.Append("</Roles>");
                        }

                        // A null roles argument passes null as @RoleXML instead of an empty
                        // <Roles></Roles> element.
                        var xmlRolesParam = SqlServerHelper.NewParameter("@RoleXML", SqlDbType.NVarChar, roles == null ? null : xmlRolesSb.ToString());
                        var appParam = SqlServerHelper.NewParameter("@AppID", SqlDbType.Int, applicationId);
                        var userParam = SqlServerHelper.NewParameter("@UserID", SqlDbType.Int, userId);
                        // The reader must hold a user result set followed by a role result set,
                        // the shape LoadApplicationUsers reads.
                        using (var reader = SqlServerHelper.ExecuteStoredProcedureQueryR(conn, "dbo.p_RemoveRolesFromApplicationUser", appParam, userParam, xmlRolesParam))
                        {
                            var users = LoadApplicationUsers(reader);
                            // Only the first user loaded is returned; with no user rows,
                            // applicationUser stays null.
                            if (users.Count > 0)
                            {
                                applicationUser = users[0];
                            }
                        }
                        return applicationUser;
                    }
                }
                catch (Exception ex)
                {
                    logger.ErrorFormat("Error removing roles from application iser app={0} user={1}: {2}", applicationId, userId, ex);
                    throw;
                }

            }
        }

        /// <summary>
        /// One static logger serves every RolesDAO instance and all of its methods.
        /// </summary>
        private static TracerX.Logger logger = TracerX.Logger.GetLogger(typeof(NotificationDAO));

        #region Load users and roles


        /// <summary>
        /// Reads two result sets from one reader. The first has one row per user, mapped by
        /// CreateUserObject and keyed by user id; a repeated id makes Dictionary.Add throw
        /// ArgumentException. The second has role rows with application id, user id, role id, name
        /// and description, and each row is added to its user's Roles.
        /// </summary>
        private ApplicationUsers LoadApplicationUsers(SqlDataReader reader)
        {
            Dictionary<int, ApplicationUser> users = new Dictionary<int, ApplicationUser>();

            while (reader.Read())
            {
                var user = new ApplicationUser();
                user.User = this.CreateUserObject(reader);
                users.Add(user.User.Id, user);
            }

            ApplicationUser currentUser = null;
            if (reader.NextResult())
            {
                while (reader.Read())
                {
                    var userId = reader.GetInt32(1);

                    // currentUser caches the last matched user, so consecutive rows for the same
                    // user skip the lookup. For example, user ids 5, 5, 7 need lookups only for
                    // the first 5 and for 7.
                    if (currentUser == null || currentUser.User.Id != userId)
                    {
                        // On a miss, TryGetValue sets currentUser to null, so the next row does a
                        // fresh lookup instead of reusing a stale user.
                        if (!users.TryGetValue(userId, out currentUser))
                        {
                            logger.Warn("User not mapped for role");
                            continue;
                        }
                    }

                    var role = new ApplicationRole();
                    role.ApplicationId = reader.GetInt32(0);
                    role.RoleId = reader.GetInt32(2);
                    role.Name = reader.GetString(3);
                    role.Description = reader.GetString(4);
                    currentUser.Roles.Add(role);
                }
            }

            // Users with no role rows are still returned, just with no roles added.
            return new ApplicationUsers(users.Values);
        }


        /// <summary>
        /// Maps one user row by column name. UserID, UserType, UserName, UserActive and
        /// UserRegistered are cast directly, so a NULL in any of them throws InvalidCastException.
        /// UserDeleted, Password and EmailAddress are checked with IsDBNull and left unset when
        /// NULL.
        /// </summary>
        internal User CreateUserObject(System.Data.IDataReader reader)
        {
            var user = new User();


            user.Id = (int)reader["UserID"];
            user.Type = (string)reader["UserType"];
            user.Name = (string)reader["UserName"];
            user.IsActive = (bool)reader["UserActive"];
            // SpecifyKind labels the value as UTC without shifting it, so the stored time is taken
            // to be UTC already.
            user.UtcRegistered = DateTime.SpecifyKind((DateTime)reader["UserRegistered"], DateTimeKind.Utc);

            int ordinal = reader.GetOrdinal("UserDeleted");
            if (!reader.IsDBNull(ordinal))
            {
                user.UtcDeleted = DateTime.SpecifyKind(reader.GetDateTime(ordinal), DateTimeKind.Utc);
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

        #endregion

    }
}
