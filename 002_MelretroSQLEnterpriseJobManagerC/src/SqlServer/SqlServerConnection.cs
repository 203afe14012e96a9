namespace Melretro.SQLEnterpriseJobManager.Common.SqlServer
{
   using System;
   using System.Data;
   using System.Data.SqlClient;
   using System.Security.Principal;

   using Melretro.SQLEnterpriseJobManager.Common.Helpers;

   /// <summary>
   /// Wraps at most one SqlConnection at a time. Members other than Open, Close and Dispose assert
   /// that a connection exists, so they require a successful Open.
   /// </summary>
   public sealed class SqlServerConnection : ISqlConnection, IDisposable
   {
      #region Variables, Properties, and Constructors

      static TracerX.Logger _logX = TracerX.Logger.GetLogger("SqlServerConnection");
      SqlConnection _conn = null;
      SqlServerConnectionInfo _info = null;
      public bool RetryFailedConnections { get; set; }

      /// <summary>
      /// Sets up default behaviors necessary for anything calling this class.
      /// </summary>
      private SqlServerConnection()
      {
         // Retry is enabled by default. Setting RetryFailedConnections to false makes a single
         // failure propagate.
         RetryFailedConnections = true;
      }

      /// <summary>
      /// Constructs SqlConnection from conneciton info.
      /// </summary>
      /// <param name="info"></param>
      public SqlServerConnection(SqlServerConnectionInfo info)
         :
         this()
      {
         ArgumentHelper.AssertNotNull(info, "connectionInfo");

         this._info = info;
      }
      #endregion

      #region Methods and Membered Methods

      /// <summary>
      /// Gets the ConnectionState.
      /// </summary>
      public ConnectionState State
      {
         get
         {
            ArgumentHelper.AssertNotNull(_conn, "_conn");
            return _conn.State;
         }
      }

      /// <summary>
      /// Gets the name of the database server to which to connect.
      /// </summary>
      public string DataSource
      {
         get
         {
            ArgumentHelper.AssertNotNull(_conn, "_conn");
            return _conn.DataSource;
         }
      }

      /// <summary>
      /// Gets the name of the current database or the database to be used after a connection is opened.
      /// </summary>
      public string Database
      {
         get
         {
            ArgumentHelper.AssertNotNull(_conn, "_conn");
            return _conn.Database;
         }
      }

      /// <summary>
      /// Gets the version of the server this instance is connected with.
      /// </summary>
      public string ServerVersion
      {
         get
         {
            ArgumentHelper.AssertNotNull(_conn, "_conn");
            return _conn.ServerVersion;
         }
      }

      /// <summary>
      /// Gets the >SqlTransaction< object from the inner SqlConnection.
      /// </summary>
      /// <returns>SqlTransaction object</returns>
      public SqlTransaction GetTransaction()
      {
         ArgumentHelper.AssertNotNull(_conn, "_conn");
         return _conn.BeginTransaction();
      }

      /// <summary>
      /// Gets the >SqlTransaction< object from the inner SqlConnection
      /// </summary>
      /// <param name="transactionName">Name of the transaction to begin</param>
      /// <returns>SqlTransaction object</returns>
      public SqlTransaction GetTransaction(string transactionName)
      {
         ArgumentHelper.AssertNotNull(_conn, "_conn");
         return _conn.BeginTransaction(transactionName);
      }

      /// <summary>
      /// Impersonation begins before the connection is opened, so Open runs under the impersonated
      /// identity. The finally block undoes impersonation after each attempt. With retry enabled
      /// there are at most two attempts.
      /// </summary>
      private void OpenConnection(bool remote)
      {
         WindowsImpersonationContext _winImpersonationContext = null;

         bool retry = false;

         do
         {
            // Reset each pass so the finally block undoes only impersonation started in this
            // attempt.
            _winImpersonationContext = null;
            try
            {
               try
               {
                  if (_info.SecurityModel == SqlServerSecurityModel.IntegratedWindowsImpersonation)
                  {
                     _winImpersonationContext = AuthenticationHelper.ImpersonateRemoteUser(_info.SqlUsername, _info.SqlPassword, remote);
                  }

                  // Make sure that the previous connection is properly closed if present.
                  ClearConnection();

                  // Open a new connection.
                  _conn = new SqlConnection(SqlServerHelper.BuildConnectionString(_info));
                  _conn.Open();

                  // Leaves the loop on success. The finally block still runs and ends the
                  // impersonation.
                  break;
               }

               catch (Exception ex)
               {
                  if (_conn != null)
                  {
                     // Clears the pool for this connection's connection string, so the retry opens
                     // fresh physical connections.
                     SqlConnection.ClearPool(_conn);
                  }

                  // A failure on the second attempt, or with retry disabled, propagates. The first
                  // failure is logged and the loop runs again.
                  if (retry || !RetryFailedConnections)
                  {
                     throw;
                  }
                  else
                  {
                     ExceptionLogger.Log(_logX, "Retry OpenConnection due to exception!", ex);
                     retry = true;
                  }
               }
            }
            finally
            {

               if (_winImpersonationContext != null)
               {
                  AuthenticationHelper.UndoImpersonation(ref _winImpersonationContext);
               }
            }
         }
         while (retry);
      }

      /// <summary>
      /// Opens a database connection with the property settings specified by the >connectionInfo<.
      /// </summary>
      public void Open()
      {
         ArgumentHelper.AssertNotNull(_info, "_info");

         // Any existing connection is released before a new one is opened.
         Close();
         try
         {
            // We want to appear to connect as the CLR user only when we connect to the local machine.
            OpenConnection(!SqlServerHelper.IsLocalInstance(_info.InstanceName));
         }
         catch (Exception ex)
         {
            // Only for impersonation against a non-local instance, one more OpenConnection runs
            // with remote false. Because each OpenConnection may itself retry, up to four opens
            // can happen in total.
            if( _info.SecurityModel == SqlServerSecurityModel.IntegratedWindowsImpersonation && 
                !SqlServerHelper.IsLocalInstance(_info.InstanceName) )
            {
               _logX.DebugFormat( "Attempting a local login for {0} on {1}", _info.SqlUsername, _info.InstanceName );
               try
               {
                  OpenConnection( false );
               }
               catch( Exception ex1 )
               {
                  ExceptionLogger.Log( _logX, String.Format( "SqlServerConnection.Open() Inner Exception for current user {0} on instance {1}",
                     WindowsIdentity.GetCurrent().Name, _info.InstanceName ), ex1 );
                  // Propagates the fallback's exception, not the first one.
                  throw;
               }
            }
            else
            {
               ExceptionLogger.Log( _logX, String.Format( "SqlServerConnection.Open() Outer Exception for current user {0} on instance {1}",
                  WindowsIdentity.GetCurrent().Name, _info.InstanceName ), ex );
               throw;
            }
         }
      }

      /// <summary>
      /// Gets and returns a SqlCommand object associated with the SqlConnection.
      /// </summary>
      /// <returns>SqlCommand object.</returns>
      public SqlCommand CreateCommand()
      {
         ArgumentHelper.AssertNotNull(_conn, "_conn");
         return _conn.CreateCommand();
      }

      /// <summary>
      /// Create SqlCommand from TSQL.
      /// </summary>
      /// <param name="tsql">Tsql string to use to create a command.</param>
      /// <returns>SqlCommand instance.</returns>
      public SqlCommand CreateCommand(string tsql)
      {
         ArgumentHelper.AssertNotNull(_conn, "_conn");
         SqlCommand command = new SqlCommand(tsql, _conn);
         return command;
      }

      /// <summary>
      /// Get the connection state.
      /// </summary>
      /// <returns></returns>
      public ConnectionState GetState()
      {
         return this.State;
      }

      /// <summary>
      /// Get the underlying database instance.
      /// </summary>
      /// <returns>SQL Server instance name.</returns>
      public string GetDataSource()
      {
         return this.DataSource;
      }

      /// <summary>
      /// Get the underlying database name.
      /// </summary>
      /// <returns>Database name.</returns>
      public string GetDatabase()
      {
         return this.Database;
      }

      /// <summary>
      /// Get server version.
      /// </summary>
      /// <returns>Server version.</returns>
      public string GetServerVersion()
      {
         return this.ServerVersion;
      }

      /// <summary>
      /// Close any resources held by this instance.
      /// </summary>
      public void Dispose()
      {
         this.Close();
      }

      /// <summary>
      /// Tear down any connections to SQL Server.
      /// </summary>
      public void Close()
      {
         ClearConnection();
      }

      /// <summary>
      /// Tears down the underlying SqlConnection (SQL Server) properly.
      /// </summary>
      private void ClearConnection()
      {
         // Close and Dispose can be called repeatedly. A null connection means nothing is held.
         if (_conn == null)
         {
            return;
         }

         // We always want to dispose any references to the connection.
         // if we don't then the pool will contain more and more references
         // and won't close until the appdomain is closed.
         try
         {
            // Disposing returns the connection to the pool. A failure here is logged and swallowed
            // so that _conn is still cleared.
            using (_conn)
            {
            }
         }
         catch (Exception ex)
         {
            ExceptionLogger.Log( _logX, "SqlServerConnection.ClearConnection() Exception:", ex );
         }

         _conn = null;
      }

      #endregion

   }
}
