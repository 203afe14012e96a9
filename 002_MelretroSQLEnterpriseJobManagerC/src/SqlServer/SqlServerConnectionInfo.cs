/*
 * Describes how to reach a SQL Server database: the instance, the database, the credentials and
 * the security model, plus ADO.NET settings such as timeout and pool size. Constructors copy the
 * static defaults in at creation, so later changes to those defaults affect only new objects, with
 * one exception: MaxPoolSize falls back to the current default whenever its field is zero or less.
 * Credentials and location can be moved in and out as SqlServerAuthToken and SqlServerDatabaseInfo
 * objects. IsValid checks that the location and the credentials the model needs are present.
 * Equality covers every field, while the hash covers only instance, database and model.
 */
namespace Melretro.SQLEnterpriseJobManager.Common.SqlServer
{
   using System;

   using Melretro.SQLEnterpriseJobManager.Common.Helpers;

   [Serializable]
   public sealed class SqlServerConnectionInfo : ICloneable
   {
      #region Fields

      // Default ADO.NET connection properties.
      static string defaultApplicationName = "SQLEnterpriseJobManager";
      /// <summary>
      /// Copied into connectionTimeout by each constructor; its setter rejects values below 1.
      /// </summary>
      static int defaultConnectionTimeout = 45;
      /// <summary>
      /// Copied into maxPoolSize by each constructor and also read live by the MaxPoolSize getter.
      /// </summary>
      static int defaultMaxPoolSize = 100;

      // ADO.NET connection properties.
      string applicationName;
      // can be "(local)" to indicate the local server
      string instanceName;
      // can be 'master'
      string databaseName;

      // optional, if not provided used credentials of current user
      string sqlUsername;
      // optional
      string sqlPassword;
      /// <summary>
      /// Decides which credentials IsValid requires and which ones GetAuthToken keeps.
      /// </summary>
      SqlServerSecurityModel securityModel;

      // additional SqlConnection properties
      int connectionTimeout; // 0 indicates infinity which we don't support!
      bool pooled = true; // we must use pooling
      /// <summary>
      /// Kept raw; the MaxPoolSize getter substitutes the default for values of 0 or less.
      /// </summary>
      int maxPoolSize; // 0 indicates maximum pool size, that's why we set a value here
      /// <summary>
      /// Not set by any constructor, so it starts false.
      /// </summary>
      bool disableNetworkResolution;

      #endregion

      #region Constructors

      /// <summary>
      /// Starts with integrated security and empty credentials; the instance and database come from
      /// the given info.
      /// </summary>
      public SqlServerConnectionInfo(SqlServerDatabaseInfo database)
      {
         ArgumentHelper.AssertNotNull(database, "database");

         applicationName = DefaultApplicationName;
         instanceName = database.InstanceName;
         databaseName = database.DatabaseName;
         sqlUsername = string.Empty;
         sqlPassword = string.Empty;
         securityModel = SqlServerSecurityModel.Integrated;
         connectionTimeout = DefaultConnectionTimeout;
         pooled = true;
         maxPoolSize = DefaultMaxPoolSize;
      }

      /// <summary>
      /// Runs the database constructor first, then overwrites the credentials and model with those
      /// from the token.
      /// </summary>
      public SqlServerConnectionInfo(SqlServerDatabaseInfo database, SqlServerAuthToken auth)
         :
         this(database)
      {
         ArgumentHelper.AssertNotNull(auth, "auth");

         sqlUsername = auth.Username;
         sqlPassword = auth.Password;
         securityModel = auth.SecurityModel;
      }

      /// <summary>
      /// SqlServerDatabaseInfo(instanceName) leaves the database name empty, so IsValid is false
      /// until DatabaseName is set.
      /// </summary>
      public SqlServerConnectionInfo(string instanceName, SqlServerAuthToken auth)
         :
         this(new SqlServerDatabaseInfo(instanceName), auth)
      {
      }

      /// <summary>
      /// Integrated security with empty credentials.
      /// </summary>
      public SqlServerConnectionInfo(string instanceName, string databaseName)
         :
         this(instanceName, databaseName, SqlServerSecurityModel.Integrated, string.Empty, string.Empty)
      {
      }

      /// <summary>
      /// SQL login (User model) with the given name and password.
      /// </summary>
      public SqlServerConnectionInfo(string instanceName, string databaseName, string sqlUsername, string sqlPassword)
         :
         this(instanceName, databaseName, SqlServerSecurityModel.User, sqlUsername, sqlPassword)
      {
      }

      /// <summary>
      /// Unlike the token-based constructors, this one rejects null credentials even for integrated
      /// security.
      /// </summary>
      public SqlServerConnectionInfo(string instanceName, string databaseName, SqlServerSecurityModel securityModel, string sqlUsername, string sqlPassword)
      {
         ArgumentHelper.AssertNotNull(instanceName, "instanceName");
         ArgumentHelper.AssertNotNull(databaseName, "databaseName");
         ArgumentHelper.AssertNotNull(sqlUsername, "sqlUsername");
         ArgumentHelper.AssertNotNull(sqlPassword, "sqlPassword");

         applicationName = DefaultApplicationName;
         this.instanceName = instanceName;
         this.databaseName = databaseName;
         this.securityModel = securityModel;
         this.sqlUsername = sqlUsername;
         this.sqlPassword = sqlPassword;

         connectionTimeout = DefaultConnectionTimeout;
         pooled = true;
         maxPoolSize = DefaultMaxPoolSize;
      }

      #endregion

      #region Properties

      /// <summary>
      /// Changing this does not rename existing instances, which copied the old value at
      /// construction.
      /// </summary>
      public static string DefaultApplicationName
      {
         get { return defaultApplicationName; }
         set
         {
            ArgumentHelper.AssertNotNullOrEmpty(value, "DefaultApplicationName");
            defaultApplicationName = value;
         }
      }

      public static int DefaultConnectionTimeout
      {
         get { return defaultConnectionTimeout; }
         set
         {
            if (value < 1)
            {
               throw new ArgumentOutOfRangeException("DefaultConnectionTimeout must be at least 1.");
            }
            defaultConnectionTimeout = value;
         }
      }

      /// <summary>
      /// Zero is accepted; instances then treat their own value of 0 as a request for the current
      /// default.
      /// </summary>
      public static int DefaultMaxPoolSize
      {
         get { return defaultMaxPoolSize; }
         set
         {
            if (value < 0)
            {
               throw new ArgumentOutOfRangeException("DefaultMaxPoolSize must be at least 0.");
            }
            defaultMaxPoolSize = value;
         }
      }

      /// <summary>
      ///   Gets or sets the application name that is just an information for SQL Server.
      /// </summary>
      public string ApplicationName
      {
         get { return applicationName; }
         set
         {
            ArgumentHelper.AssertNotNullOrEmpty(value, "ApplicationName");
            applicationName = value;
         }
      }

      /// <summary>
      ///   Gets or sets the SQL Server user name.
      /// </summary>
      public string SqlUsername
      {
         get { return sqlUsername; }
         set
         {
            ArgumentHelper.AssertNotNull(value, "SqlUsername");
            sqlUsername = value;
         }
      }

      /// <summary>
      ///   Gets or sets the SQL Server password.
      /// </summary>
      public string SqlPassword
      {
         get { return sqlPassword; }
         set
         {
            ArgumentHelper.AssertNotNull(value, "SqlPassword");
            sqlPassword = value;
         }
      }

      public SqlServerSecurityModel SecurityModel
      {
         get { return securityModel; }
         set { securityModel = value; }
      }

      public string InstanceName
      {
         get { return instanceName; }
         set
         {
            ArgumentHelper.AssertNotNull(value, "InstanceName");
            instanceName = value;
         }
      }

      public string DatabaseName
      {
         get { return databaseName; }
         set
         {
            ArgumentHelper.AssertNotNull(value, "DatabaseName");
            databaseName = value;
         }
      }

      public int ConnectionTimeout
      {
         get { return connectionTimeout; }
         set
         {
            if (value < 1)
            {
               throw new ArgumentOutOfRangeException("ConnectionTimeout must be at least 1.");
            }
            connectionTimeout = value;
         }
      }

      public bool Pooled
      {
         get { return pooled; }
         set { pooled = value; }
      }

      public int MaxPoolSize
      {
         get
         {
            // For example, with the default at 100, a stored 0 reads back as 100, and it follows
            // the default if the default changes later.
            if (maxPoolSize <= 0)
            {
               return DefaultMaxPoolSize;
            }
            else
            {
               return maxPoolSize;
            }
         }
         // A negative value stores the default at this moment: setting -5 stores 100. Setting 0
         // stores 0, which the getter then maps to the default.
         set { maxPoolSize = ((value > -1) ? value : DefaultMaxPoolSize); }
      }

      public bool DisableNetworkResolution
      {
         get { return disableNetworkResolution; }
         set { disableNetworkResolution = value; }
      }

      /// <summary>
      /// Requires an instance and a database name. Only the User model additionally needs a
      /// non-empty user name and password here.
      /// </summary>
      public bool IsValid
      {
         get
         {
            if (string.IsNullOrEmpty(instanceName))
            {
               return false;
            }

            if (string.IsNullOrEmpty(databaseName))
            {
               return false;
            }

            if (securityModel == SqlServerSecurityModel.User)
            {
               if (string.IsNullOrEmpty(sqlUsername) || string.IsNullOrEmpty(sqlPassword))
               {
                  return false;
               }
            }

            return true;
         }
      }

      #endregion

      #region Methods

      public SqlServerAuthToken GetAuthToken()
      {
         // The token constructor keeps the credentials only for the User and
         // IntegratedWindowsImpersonation models, so any other model yields empty ones.
         return new SqlServerAuthToken(sqlUsername, sqlPassword, securityModel);
      }

      public void ApplyAuthToken(SqlServerAuthToken auth)
      {
         ArgumentHelper.AssertNotNull(auth, "auth");

         sqlUsername = auth.Username;
         sqlPassword = auth.Password;
         securityModel = auth.SecurityModel;
      }

      public SqlServerDatabaseInfo GetDatabaseToken()
      {
         // An info built from an instance name alone has an empty database name, so it yields null
         // here.
         if (string.IsNullOrEmpty(instanceName) || string.IsNullOrEmpty(databaseName))
         {
            return null;
         }

         return new SqlServerDatabaseInfo(instanceName, databaseName);
      }

      public void ApplyDatabaseToken(SqlServerDatabaseInfo database)
      {
         ArgumentHelper.AssertNotNull(database, "database");

         instanceName = database.InstanceName;
         databaseName = database.DatabaseName;
      }

      #endregion

      #region ICloneable Members

      public object Clone()
      {
         // All fields are strings, enums, integers or booleans, so the copy can be changed without
         // affecting the original.
         return this.MemberwiseClone();
      }

      #endregion

      #region Overrides

      public override bool Equals(object obj)
      {
         SqlServerConnectionInfo other = obj as SqlServerConnectionInfo;
         if (other == null)
         {
            return false;
         }

         if (this.applicationName != other.applicationName) return false;
         if (this.instanceName != other.instanceName) return false;
         if (this.databaseName != other.databaseName) return false;
         if (this.sqlUsername != other.sqlUsername) return false;
         // Passwords are compared ordinally, so a change in case makes the two infos unequal.
         if (this.sqlPassword != other.sqlPassword) return false;
         if (this.securityModel != other.securityModel) return false;
         if (this.connectionTimeout != other.connectionTimeout) return false;
         if (this.pooled != other.pooled) return false;
         // Compares the raw field, so a stored 0 and a stored 100 are unequal even though both
         // read back as 100.
         if (this.maxPoolSize != other.maxPoolSize) return false;
         if (this.disableNetworkResolution != other.disableNetworkResolution) return false;

         return true;
      }

      public override int GetHashCode()
      {
         // Uses only fields that Equals also compares, so equal infos share a hash. Instance names
         // are case-sensitive here, unlike in SqlServerDatabaseInfo.
         return (instanceName ?? string.Empty).GetHashCode() ^ (databaseName ?? string.Empty).GetHashCode() ^ securityModel.GetHashCode();
      }

      #endregion
   }
}
