/*
 * Holds process-wide state for the repository database connection: the configured connection info,
 * the last known connection status, and flags that track a schema upgrade. Initialize stores the
 * connection info, runs the updater, then calls OpenConnection in a loop, waiting a minute between
 * attempts, until the status becomes Connected or the service stops. OpenConnection opens a SQL
 * connection through Contact and checks the repository version through Validate. On failure,
 * DiagnoseException turns the exception into a status. Changes to the status or the connection
 * info raise events on background threads, and the reported repository version is cached per
 * connection info for up to a minute.
 */
using System;
using System.Net.NetworkInformation;
using System.Threading;
using Melretro.SQLEnterpriseJobManager.Common;
using Melretro.SQLEnterpriseJobManager.Common.Extensions;
using Melretro.SQLEnterpriseJobManager.Common.Helpers;
using Melretro.SQLEnterpriseJobManager.Common.SqlServer;
using Melretro.SQLEnterpriseJobManager.Core.Facade;
using Melretro.SQLEnterpriseJobManager.Repository;
using System.Data.SqlClient;
using TracerX;

namespace Melretro.SQLEnterpriseJobManager.Core.Repository
{
    public static class RepositoryManager
    {
        /// <summary>
        /// Written by the ConnectionInfo setter, Validate and DiagnoseException. Other places read
        /// it without a lock, and volatile makes them see the latest write.
        /// </summary>
        static volatile RepositoryConnectionStatus repositoryConnectionStatus = RepositoryConnectionStatus.Unknown;
        /// <summary>
        /// True while UpgradeRepository runs. It makes OpenConnection refuse with
        /// MaintenanceRunning and makes a nested UpgradeRepository call return at once.
        /// </summary>
        static volatile bool upgradingRepository = false;
        /// <summary>
        /// Set by Validate when the database reports an older version than required. Before
        /// initialization, OpenConnection refuses connections while this is set and upgradeComplete
        /// is not.
        /// </summary>
        static volatile bool upgradeNeeded = false;
        /// <summary>
        /// Set when any UpgradeRepository attempt finishes, whether it succeeded or threw, and also
        /// by Validate.
        /// </summary>
        static volatile bool upgradeComplete = false;

        static Logger _logX = Logger.GetLogger("RepositoryManager");

        /// <summary>
        /// Occurs when the repository connection status has changed; such as when the repository goes online/offline.
        /// </summary>
        public static event EventHandler<EventArgs> RepositoryStatusChanged;

        /// <summary>
        /// Occurs when the repository connection information is modified; such as when repository configuration is modified.
        /// </summary>
        public static event EventHandler<EventArgs> RepositoryConnectionChanged;

        /// <summary>
        /// Gets the version of the repository this class was built against.  This should indicates the version of the
        /// repository a connection must be compatible with in order to verify connectivity.
        /// </summary>
        public static RepositoryVersion Version { get { return _version; } }

        /// <summary>
        /// Gets the status of the establish connection to the repository.
        /// </summary>
        public static RepositoryConnectionStatus RepositoryConnectionStatus { get { return repositoryConnectionStatus; } }

        /// <summary>
        /// Called when the <see cref="RepositoryConnectionStatus"/> has changed.
        /// </summary>
        static void OnRepositoryStatusChanged()
        {
            // Copying the delegate to a local first means a handler removed on another thread
            // between the check and the call cannot cause a null invocation. Handlers receive
            // EventArgs.Empty as the sender.
            var evt = RepositoryStatusChanged;
            if (evt != null)
                evt(EventArgs.Empty, EventArgs.Empty);
        }

        /// <summary>
        /// Called when <see cref="ConnectionInfo"/> has changed.
        /// </summary>
        static void OnRepositoryConnectionChanged()
        {
            // Uses the same local-copy pattern as OnRepositoryStatusChanged.
            var evt = RepositoryConnectionChanged;
            if (evt != null)
                evt(EventArgs.Empty, EventArgs.Empty);
        }

        /// <summary>
        /// The target version: Validate compares the database's reported version with it, and
        /// RepositoryUpdater upgrades toward it.
        /// </summary>
        static readonly RepositoryVersion _version = new RepositoryVersion();

        /// <summary>
        /// The property takes _lock around this field, while Contact and GetRepositoryDatabaseState
        /// read it directly.
        /// </summary>
        static SqlServerConnectionInfo _connectionInfo = null;
        /// <summary>
        /// Guards ConnectionInfo and wraps every OpenConnection call, so connection attempts and
        /// their status updates run one at a time.
        /// </summary>
        static object _lock = new object();
        /// <summary>
        /// Lets only one Initialize run at a time.
        /// </summary>
        static object _lockInit = new object();
        static volatile bool _initialized = false;
        /// <summary>
        /// Set from outside. Initialize checks it between steps and every second of its retry wait,
        /// and when it is set returns _initialized as it stands.
        /// </summary>
        public static volatile bool ServiceStopping = false;

        /// <summary>
        /// When true, LogException writes only the exception message. Initialize turns it on after
        /// the first failed connect, which keeps repeated failures short in the log, and turns it
        /// off once connected.
        /// </summary>
        static volatile bool RestrictedExceptionLogging = false;

        /// <summary>
        /// Indicates if the repository connection has been initialized.
        /// </summary>
        public static bool Initialized { get { return _initialized; } }

        /// <summary>
        /// Gets or sets the connection string information the class uses to connect to the repository.
        /// </summary>
        public static SqlServerConnectionInfo ConnectionInfo
        {
            get
            {
                lock (_lock)
                    return _connectionInfo;
            }
            set
            {
                // The assignment inside the if records whether the value differs. Any change
                // resets the status to Unknown, so the next Validate treats the connection as new
                // and rethrows a failed version query.
                bool connectionChanged = false;
                // Captured before the lock so the status change can be detected afterwards.
                var oldStatus = repositoryConnectionStatus;
                lock (_lock)
                {
                    if (connectionChanged = (_connectionInfo != value))
                        repositoryConnectionStatus = RepositoryConnectionStatus.Unknown;
                    _connectionInfo = value;
                }

                // Both events run on background threads, so the setter returns before handlers
                // execute.
                if (connectionChanged)
                    ThreadHelper.StartBackground("RepositoryConnectionChanged", OnRepositoryConnectionChanged);

                if (oldStatus != repositoryConnectionStatus)
                    ThreadHelper.StartBackground("RepositoryStatusChanged", OnRepositoryStatusChanged);
            }
        }

        /// <summary>
        /// Initializes the repository connection settings.
        /// </summary>
        /// <exception cref="ArgumentNullException"></exception>
        /// <exception cref="ArgumentException"></exception>
        public static bool Initialize()
        {
            _logX.DebugFormat("Blank Initialize");
            // Builds connection info from the configured host and database and enables retry, so
            // this call can block until connected or until ServiceStopping is set.
            SqlServerConnectionInfo info = new SqlServerConnectionInfo(ConfigurationFacade.Instance.RepositoryHost, ConfigurationFacade.Instance.RepositoryDataBase);
            bool result = Initialize(info, true);
            _logX.DebugFormat("Blank Initialize Complete");

            return result;
        }

        /// <summary>
        /// Writes the upgrade script for the target version to filename. It does not touch
        /// connection state.
        /// </summary>
        public static void ExportUpgradeScript(string filename) 
        {
            RepositoryUpdater upgrader = new RepositoryUpdater();
            upgrader.Export(filename, _version.Version);
        }

        /// <summary>
        /// Initializes the repository connection settings.
        /// </summary>
        /// <exception cref="ArgumentNullException"></exception>
        /// <exception cref="ArgumentException"></exception>
        public static bool Initialize(SqlServerConnectionInfo info, bool retry)
        {
            // Rejects a null info before any lock is taken.
            ArgumentHelper.AssertNotNull(info, "SqlServerConnectionInfo");

            lock (_lockInit)
            {
                // Once a call has succeeded, later calls return true without looking at info, even
                // if it differs.
                if (_initialized)
                    return _initialized;

                // Stores a clone through the property setter. When the value differs, the setter
                // resets the status to Unknown and raises the change events.
                ConnectionInfo = info.Clone() as SqlServerConnectionInfo;

                // Each pass runs the updater and then tries to connect. The loop ends once the
                // status is Connected, or exits early through the returns below.
                do  // this allows auto correction and upgrade in repository if we get connection error, but errors are not fixable until service restart
                {
                    try
                    {
                        var infoM = info.Clone() as SqlServerConnectionInfo;
                        infoM.DatabaseName = "master";
                        // Runs the upgrade at the start of every pass. Its exceptions are logged
                        // and swallowed, so the connect attempt still happens.
                        UpgradeRepository(info);
                    }
                    
                    catch(Exception ex) 
                    {
                        LogException(string.Format("DatabaseExists({0}) Exception!", info.DatabaseName), ex);
                    }

                    try
                    {
                        _logX.DebugFormat("Attempting to connect to {0} on {1}", info.DatabaseName, info.InstanceName);
                        // A successful OpenConnection leaves the status Connected. The connection
                        // is disposed straight away because only that status is needed.
                        using (OpenConnection())
                            _logX.DebugFormat("Connected to {0} on {1}", info.DatabaseName, info.InstanceName);
                    }
                    catch (Exception ex)
                    {
                        LogException(string.Format("RepositoryManager.Intialize({0}, {1}) Failed",
                            info.InstanceName, info.DatabaseName), ex);

                        RestrictedExceptionLogging = true;
                        
                        // A version mismatch or an empty version reply gets a second upgrade
                        // attempt followed by another connect.
                        if (RepositoryConnectionStatus.IncompatibleVersion == repositoryConnectionStatus) 
                        {
                            try 
                            {
                                _logX.DebugFormat("Incompatible repository version found.  Attempting to upgrade {0} on {1}", info.DatabaseName, info.InstanceName);
                                // Checked before and after the upgrade, which can run a long time.
                                if (ServiceStopping)
                                    return _initialized;
                                UpgradeRepository(info);
                                if (ServiceStopping)
                                    return _initialized;
                                _logX.DebugFormat("Upgrade completed.  Attempting to connect to {0} on {1}", info.DatabaseName, info.InstanceName);
                                using (OpenConnection())
                                    _logX.DebugFormat("Connected to {0} on {1}", info.DatabaseName, info.InstanceName);
                            }
                            catch (Exception upgradeException) 
                            {
                                LogException(string.Format("RepositoryManager.Intialize_IncompatibleVersion({0}, {1}) Failed",
                                        info.InstanceName, info.DatabaseName), upgradeException);
                            }
                        }
                        // Any other status, including IncompatibleBetaVersion, leads to a wait and
                        // retry, or to a false return when retry is off or the service is
                        // stopping.
                        if (repositoryConnectionStatus != RepositoryConnectionStatus.Connected) 
                        {
                            if (!retry || ServiceStopping)
                                return _initialized;

                            // 1 minute, count seconds so we bail out of sleep quickly if we're stopping
                            _logX.DebugFormat("Repository upgrade failed.  Waiting 1 minute before retrying.");
                            // 60 one-second sleeps make up the one-minute wait, and the method
                            // returns within about a second of ServiceStopping being set.
                            for (int sc = 0; sc < 60; ++sc) 
                            {
                                if (ServiceStopping) return _initialized;
                                System.Threading.Thread.Sleep(1000);                            
                            }
                            _logX.DebugFormat("Retry repository upgrade.");
                        }
                        
                    }
                    // Also reached after a successful connect. Stopping at that point returns
                    // false, because _initialized has not yet been set.
                    if (ServiceStopping)
                        return _initialized;
                } while (repositoryConnectionStatus != RepositoryConnectionStatus.Connected);

                _initialized = true;

                RestrictedExceptionLogging = false;
                // Reached only with the status Connected.
                _logX.InfoFormat("The repository {0} on {1} is initialized with a connection state of {2}", info.DatabaseName, info.InstanceName, repositoryConnectionStatus.GetDescription());

                
            }
            return _initialized;
        }

        /// <summary>
        /// With restricted logging only the message is written; otherwise ExceptionLogger records
        /// the full exception.
        /// </summary>
        static void LogException(string msg, Exception ex) 
        {
            if (RestrictedExceptionLogging)
                _logX.Error(msg + " ErrorMessage: " + ex.Message);
            else
                ExceptionLogger.Log(_logX, msg, ex);
        }

        /// <summary>
        /// Runs RepositoryUpdater against info toward the target version. Exceptions pass to the
        /// caller after the finally block resets the flags.
        /// </summary>
        static void UpgradeRepository(SqlServerConnectionInfo info) 
        {
            // Guard against upgrade recursion - this happens when things are far enough along for reading, but everything is foobar and we can't initialize without calling OpenConnection, which tries to upgrade
            if (upgradingRepository)
                return;

            try 
            {
                upgradingRepository = true;
                
                var dbInfo = new SqlServerDatabaseInfo(info.InstanceName, info.DatabaseName);
                RepositoryUpdater upgrader = new RepositoryUpdater();
                upgrader.Run(info, dbInfo, _version.Version);
            }
            finally 
            {
                // Clearing the cached version forces the next Validate to query the database, so
                // it sees the post-upgrade version. An empty string counts as no cache.
                _cachedRepositoryVersion = "";
                upgradingRepository = false;
                upgradeComplete = true;
            }
        }


        /// <summary>
        /// Reads _connectionInfo once, so a concurrent set cannot change it partway through, and
        /// returns null when nothing is configured. It asks master, with a ConnectionTimeout of 5,
        /// for the state of the repository database by name.
        /// </summary>
        public static DatabaseState GetRepositoryDatabaseState() 
        {
            SqlServerConnectionInfo info = _connectionInfo;
            if (info == null) return null;
            SqlServerConnectionInfo noDbInfo = info.Clone() as SqlServerConnectionInfo;
            noDbInfo.DatabaseName = "master";
            noDbInfo.ConnectionTimeout = 5;
            return SqlServerHelper.GetDatabaseState(noDbInfo, info.DatabaseName);
        }

        /// <summary>
        /// Gets a connection to the repository database.  Make sure to wrap this call in a using block to ensure it is disposed of properly.
        /// </summary>
        /// <returns>An open connection to the repository database.</returns>
        public static ISqlConnection OpenConnection()
        {
            // The lock is held for the whole attempt, including any ping and the version query.
            lock (_lock)
            {
                var oldStatus = repositoryConnectionStatus;
                ISqlConnection connection = null;
                try
                {
                    if (upgradingRepository)
                        throw new RepositoryConnectionException(RepositoryConnectionStatus.MaintenanceRunning,
                            "The repository upgrade is currently in progress.");
                    
                    // Applies only before initialization, and only while an upgrade is flagged as
                    // needed and not yet complete.
                    if (!_initialized && upgradeNeeded && !upgradeComplete)
                        throw new RepositoryConnectionException(RepositoryConnectionStatus.MaintenanceRunning,
                            "The repository initialization is currently in progress.");



                    SqlServerConnectionInfo connectionInfo;
                    // Contact opens the connection and Validate checks the version and marks the
                    // status Connected. Any exception reaches the catch, which closes the
                    // connection, sets the status and rethrows.
                    Contact(out connection, out connectionInfo);
                    Validate(connection, connectionInfo);
                    return connection;
                }
                catch (Exception e)
                {
                    // Close connection
                    if (connection != null)
                        connection.Close();

                    // Diagnose Exception to set ConnectionStatus
                    DiagnoseException(e);

                    // Re-throw exception
                    throw;
                }
                finally
                {
                    // Compares against the status from before the attempt, so both success and
                    // failure can raise the change event on a background thread.
                    if (oldStatus != repositoryConnectionStatus)
                        ThreadHelper.StartBackground("RepositoryStatusChanged", OnRepositoryStatusChanged);
                }
            }
        }

        /// <summary>
        /// Opens a SQL connection using the stored info. A missing or invalid configuration throws
        /// NotConfigured before any network call.
        /// </summary>
        static void Contact(out ISqlConnection connection, out SqlServerConnectionInfo connectionInfo)
        {
            connection = null;
            // Reads the field directly because the caller, OpenConnection, already holds _lock.
            connectionInfo = _connectionInfo;

            if (connectionInfo == null)
                throw new RepositoryConnectionException(RepositoryConnectionStatus.NotConfigured,
                    "User preferences repository connection information is not set.");

            if (!connectionInfo.IsValid)
                throw new RepositoryConnectionException(RepositoryConnectionStatus.NotConfigured,
                    "User preferences repository connection information is not valid.");

            try
            {
                connection = SqlServerHelper.OpenConnection(connectionInfo);
            }
            catch
            {
                // When the open fails and ICMP ping is enabled, the host is pinged to swap the SQL
                // error for a more specific status. If the ping succeeds, the original exception
                // is rethrown.
                if (!CommonGlobals.DisableIcmpPing)
                {
                    using (var ping = new Ping())
                    {
                        string hostName =
                            SqlServerHelper.GetHostName(
                                SqlServerHelper.NormalizeSqlServerInstanceName(connectionInfo.InstanceName, false));
                        PingReply reply = ping.Send(hostName);

                        if (reply.Status != IPStatus.Success)
                        {
                            // DestinationNetworkUnreachable maps to NetworkUnreachable, and every
                            // other failed ping status maps to HostUnreachable.
                            if (reply.Status == IPStatus.DestinationNetworkUnreachable)
                                throw new RepositoryConnectionException(RepositoryConnectionStatus.NetworkUnreachable,
                                    "Repository database network is unreachable.");

                            throw new RepositoryConnectionException(RepositoryConnectionStatus.HostUnreachable,
                                "Repository database host is unreachable.");
                        }
                    }
                }

                // A bare throw rethrows the original open failure with its stack trace intact.
                throw;
            }
        }

        /// <summary>
        /// Checks that the repository reports exactly the target version and, on first success,
        /// sets the status to Connected.
        /// </summary>
        static void Validate(ISqlConnection connection, SqlServerConnectionInfo connectionInfo)
        {
            string version = null;

            Exception versionException = null;
            try
            {
                version = GetCachedRepositoryVersion(connection, connectionInfo);

                // A null or empty version reply is treated as IncompatibleVersion.
                if (string.IsNullOrEmpty(version))
                    throw new RepositoryConnectionException(RepositoryConnectionStatus.IncompatibleVersion,
                        "Repository database did not return the expected result when querying version information.");
            }
            catch (Exception e)
            {
                // The exception is held back rather than thrown, so a connection already marked
                // Connected is still returned when only the version query fails.
                versionException = e;
            }

            if (versionException == null)
            {
                // A malformed version string throws here, outside the try. OpenConnection's catch
                // then sets the status to Unknown.
                var repositoryVersion = new Version(version);
                // Any difference, older or newer, is incompatible.
                if (repositoryVersion != _version.Version)
                {
                    // special BETA check
                    if (repositoryVersion < RepositoryUpdater.BETA1_VERSION)
                    {

                        // Versions below BETA1_VERSION get their own status. Initialize's catch
                        // branch only upgrades on IncompatibleVersion, so this status goes
                        // straight to the wait and retry.
                        throw new RepositoryConnectionException(RepositoryConnectionStatus.IncompatibleBetaVersion,
                                                                string.Format(
                                                                    "The BETA repository database is not compatible with this service.  Version found: {0}, version needed: {1}",
                                                                    repositoryVersion, _version.Version));
                    }
                    // Only older versions flag an upgrade as needed; a newer database just fails
                    // with IncompatibleVersion.
                    if (repositoryVersion < _version.Version) 
                    {
                        upgradeComplete = true;
                        upgradeNeeded = true;
                    }
                    throw new RepositoryConnectionException(RepositoryConnectionStatus.IncompatibleVersion,
                        string.Format("Repository database is not compatible with this service.  Version found: {0}, version needed: {1}",
                            repositoryVersion, _version.Version));
                }
            }

            // This is the only place the status becomes Connected.
            if (repositoryConnectionStatus != RepositoryConnectionStatus.Connected)
            {
                if (versionException != null)
                    throw versionException;
                repositoryConnectionStatus = RepositoryConnectionStatus.Connected;
            }
        }

        /// <summary>
        /// Cache of the last version reply, keyed by the connection info it came from and the time
        /// it was fetched.
        /// </summary>
        static object _lockCachedRepositoryVersion = new object();
        static SqlServerConnectionInfo _cachedConnectionInfo = null;
        static string _cachedRepositoryVersion = null;
        static DateTime _cachedRefreshed = DateTime.MinValue;

        /// <summary>
        /// The cache is used only when the info is Equal, the cached version is non-empty, and it
        /// was refreshed within the last minute. For example, a value cached at 10:00:00 is
        /// returned at 10:00:30, but a call at 10:01:05 queries again.
        /// </summary>
        static string GetCachedRepositoryVersion(ISqlConnection connection, SqlServerConnectionInfo connectionInfo)
        {
            lock (_lockCachedRepositoryVersion)
            {
                if (connectionInfo.Equals(_cachedConnectionInfo) && !string.IsNullOrEmpty(_cachedRepositoryVersion))
                {
                    if (_cachedRefreshed > DateTime.Now.AddMinutes(-1))
                        return _cachedRepositoryVersion;
                }

                string version = SqlServerHelper.ExecuteScalar<string>(connection, "select [dbo].f_GetRepositoryVersion()");

                // Empty replies are not cached, so the next call queries the database again.
                if (!string.IsNullOrEmpty(version))
                {
                    _cachedRepositoryVersion = version;
                    _cachedConnectionInfo = connectionInfo.Clone() as SqlServerConnectionInfo;
                    _cachedRefreshed = DateTime.Now;
                }

                return version;
            }
        }

        /// <summary>
        /// Sets repositoryConnectionStatus from the exception type. An auth exception becomes
        /// AuthFailure, SqlException number -2 (the SqlClient timeout) becomes ConnectionTimeout,
        /// and other SQL errors become Unknown.
        /// </summary>
        static void DiagnoseException(Exception e)
        {
            if (e is SqlException)
            {
                var se = e as SqlException;

                if (se.IsAuthException())
                    repositoryConnectionStatus = RepositoryConnectionStatus.AuthFailure;
                else if (se.Number == -2)
                    repositoryConnectionStatus = RepositoryConnectionStatus.ConnectionTimeout;
                else
                    repositoryConnectionStatus = RepositoryConnectionStatus.Unknown;
                
                // SQL errors are logged here, while a RepositoryConnectionException only sets its
                // own ErrorStatus as the status.
                LogException("DiagnoseException SqlException", e);
            }
            else if (e is RepositoryConnectionException)
                repositoryConnectionStatus = ((RepositoryConnectionException)e).ErrorStatus;
            else
            {
                // Any other exception type, such as a FormatException from parsing the version,
                // also ends as Unknown and is logged.
                repositoryConnectionStatus = RepositoryConnectionStatus.Unknown;
                LogException("DiagnoseException Unknown", e);
            }
        }

        /// <summary>
        /// Tries to establish a connection to the repository database
        /// </summary>
        /// <param name="connection">The open repository database connection or null.</param>
        /// <returns>True if a connection was successfully established, otherwise False.</returns>
        public static bool TryOpenConnection(out ISqlConnection connection)
        {
            // Swallows every exception and returns false with a null connection; OpenConnection
            // has still updated the status. On true, the caller owns the connection and must
            // dispose it.
            try
            {
                connection = OpenConnection();
                return true;
            }
            catch(Exception)
            {
                connection = null;
                return false;
            }
        }

        public static class Locks
        {
            /// <summary>
            /// A public lock object that other code can synchronize on.
            /// </summary>
            public static object instances = new object();
        }
    }
}
