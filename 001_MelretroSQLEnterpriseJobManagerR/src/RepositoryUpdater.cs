/*
 * Creates or upgrades a repository database on a SQL Server instance by running SQL scripts
 * embedded in this assembly, or writes the same scripts to a file. Run connects to master with an
 * unpooled clone of the caller's connection info and rejects unsupported server versions. If the
 * database already holds user objects, Run first waits out any maintenance flagged in shared_data,
 * then reads the stored repository version to decide whether to upgrade. RunUpdate and Export both
 * pass a callback to EnumScripts, which sorts the embedded resources into groups by name prefix,
 * substitutes the version placeholder, splits each script on GO and hands the batches over in a
 * fixed group order. The stored version is kept in a static field that selects the alter groups;
 * Run sets it while holding a static lock and clears it when it finishes.
 */
using Melretro.SQLEnterpriseJobManager.Common;
using Melretro.SQLEnterpriseJobManager.Common.Extensions;
using Melretro.SQLEnterpriseJobManager.Common.Helpers;
using Melretro.SQLEnterpriseJobManager.Common.SqlServer;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using TracerX;

namespace Melretro.SQLEnterpriseJobManager.Repository
{
    public class RepositoryUpdater
    {
        private static Logger _logX = Logger.GetLogger("RepositoryUpdater");

        /// <summary>
        /// Assembly whose manifest resources are scanned for scripts and loaded by name.
        /// </summary>
        private static Assembly _assembly = typeof(RepositoryUpdater).Assembly;

        public static Version BETA1_VERSION = new Version(1, 0, 0, 0);

        /// <summary>
        /// Resource names are lowercased before they are compared with this prefix and the suffix,
        /// so both must stay in lower case to match anything.
        /// </summary>
        private static readonly string ScriptPrefix = "melretro.sqlenterprisejobmanager.repository.";
        private static readonly string ScriptSuffix = ".sql";
        /// <summary>
        /// Serializes Run calls within the process, which also keeps the static version field below
        /// from being shared by two runs at once.
        /// </summary>
        private static object _lock = new object();
        // a way to remember the current repository version string for "alter" script exec.
        private static string repositoryCurrentVersionString = "";

        /// <summary>
        /// Receives the resource name and one GO-separated batch from that resource.
        /// </summary>
        private delegate void EnumScriptDelegate(string name, string script);

        /// <exception cref="DatabaseNotFoundException">Thrown when the database cannot be located on the instance.</exception>
        public void Run(SqlServerConnectionInfo ci, SqlServerDatabaseInfo di, Version newversion)
        {
            ArgumentHelper.AssertNotNull(ci, "SqlServerConnectionInfo");
            ArgumentHelper.AssertNotNull(di, "SqlServerDatabaseInfo");
            ArgumentHelper.AssertNotNull(newversion, "newversion");

            using (_logX.InfoCall(string.Format("Run({0}, {1})", ci.InstanceName, di.DatabaseName)))
            {
                // The clone lets the database name and pooling be changed without touching the
                // caller's object; if Clone returns some other type, the 'as' cast gives null and
                // the assertion below throws.
                var connectionInfo = ci.Clone() as SqlServerConnectionInfo;
                ArgumentHelper.AssertNotNull(connectionInfo, "cloned SqlServerConnectionInfo");

                // The connection targets master because the repository database may not exist yet.
                connectionInfo.DatabaseName = "master";
                connectionInfo.Pooled = false;
                // The lock is held for the whole operation, including every 20-second maintenance
                // wait, so a second Run in the same process blocks until this one returns.
                lock (_lock)
                {
                    try
                    {
                        _logX.DebugFormat("Connecting to {0}...", connectionInfo.InstanceName);

                        using (var connection = SqlServerHelper.OpenConnection(connectionInfo))
                        {
                            var version = SqlServerVersion.FromVersion(new Version(connection.GetServerVersion()));

                            _logX.DebugFormat("Connected to {0} ({1}) Version:{2}", connectionInfo.InstanceName, connection.GetServerVersion(), version);

                            // This throw is caught below, logged and rethrown, and the finally
                            // block still clears the version field.
                            if (!SqlServerVersion.IsFeatureSupported(ProductFeature.RepositoryDatabase, version))
                            {
                                _logX.ErrorFormat("{0} is not a supported SQL Server instance for the repository database. (Version:{1})",
                                    connectionInfo.InstanceName,
                                    connection.GetServerVersion()
                                );
                                throw new ApplicationException(string.Format("{0} is not a supported SQL Server version", version.Name));
                            }

                            var exists = SqlServerHelper.DatabaseExists(connection, di.DatabaseName);

                            if (exists)
                            {
                                // PrependUse with an empty script switches the connection's
                                // database context, so the object count and version query below
                                // run inside the repository rather than in master.
                                SqlServerHelper.ExecuteNonQuery(connection, SqlServerHelper.PrependUse(di.DatabaseName, string.Empty));
                                _logX.DebugFormat("Successfully connected to repository {0} on {1} for maintenance mode.",
                                    di.DatabaseName,
                                    connectionInfo.InstanceName
                                );

                                var objectCount = SqlServerHelper.CountUserObjects(connection);

                                // With zero user objects IsUpgradeNeeded is never called, so the
                                // version field stays empty and all three alter groups are
                                // skipped, just as for a newly created database.
                                if (objectCount > 0)
                                {                                    
                                    // need to check if maintenance operation is already in progress before checking if we need an upgrade
                                    WaitForExternalMaintenance(connection);                               
                                    // Equal versions return here without running any script; the
                                    // finally block still clears the version field.
                                    if (!IsUpgradeNeeded(connection, newversion))
                                    {
                                        return;
                                    }
                                    _logX.DebugFormat("Repository database {0} already exists.  The repository will be upgraded.", di.DatabaseName);
                                }
                                else
                                {
                                    _logX.DebugFormat("Repository database {0} already exists and no user objects were found.  The repository will be upgraded.", di.DatabaseName);
                                }                                
                            }
                            else
                            {
                                _logX.DebugFormat("Repository database {0} not found.  The repository will be created.", di.DatabaseName);
                            }

                            // Reached for a missing database, an empty one, or one whose stored
                            // version is lower than newversion.
                            RunUpdate(newversion, connection, di.DatabaseName);
                        }
                    }
                    catch (Exception e)
                    {
                        ExceptionLogger.Log(_logX, "RepositoryUpdater.Run Exception!", e);
                        throw;
                    }
                    finally
                    {
                        // Cleared so a later Run or Export does not pick up a version string left
                        // over from this run.
                        repositoryCurrentVersionString = "";
                    }
                }
            }
        }

        private bool IsUpgradeNeeded(ISqlConnection connection, Version newversion)
        {
            // This depends on the scalar function already existing in the repository; the query
            // runs in the database selected by the USE in Run.
            string currentVersionString = SqlServerHelper.ExecuteScalar<string>(connection, "select [dbo].f_GetRepositoryVersion()");

            // This value decides which alter scripts EnumScripts runs. It is only set here, which
            // happens only when the database already holds user objects, so a created or empty
            // database leaves it empty. Run clears it when it finishes.
            repositoryCurrentVersionString = currentVersionString;

            if (!string.IsNullOrEmpty(currentVersionString))
            {
                _logX.DebugFormat("Repository version {0}", currentVersionString);

                var currentVersion = new Version(currentVersionString);

                if (currentVersion == newversion)
                {
                    _logX.DebugFormat("Repository version {0} does not need to be upgraded to {1}.", currentVersionString, newversion);
                    return false;
                }

                if (currentVersion > newversion)
                {
                    throw new ApplicationException(string.Format("Repository version {0} is not supported.  Supported version is {1}", currentVersion, newversion));
                }

                _logX.DebugFormat("Repository version {0} will need to be upgraded to {1}.", currentVersionString, newversion);
            }
            else
            {
                throw new ApplicationException("Invalid repository!  No version information found");
            }

            return true;
        }

		/// <summary>
		/// Polls shared_data every 20 seconds and returns only when the repository_maint_running
		/// row is missing, its value is null, or the value converts to false. Only the first row is
		/// read, and the name match ignores case because of LOWER.
		/// </summary>
		private void WaitForExternalMaintenance( ISqlConnection connection ) {
			
			for (;;) 
			{
				bool repositoryMaintenanceRunning = false;
				var result = SqlServerHelper.ExecuteQuery(connection,
					"SELECT [datetime], [value] FROM shared_data WHERE LOWER([name]) = 'repository_maint_running'"
				);

				if (null == result) {
					break;
				}

				if (null == result.Rows) {
					break;
				}

				if ( 0 >= result.Rows.Count ) {
					break;
				}

				// Column 1 is [value]; a null or DBNull value is treated as no maintenance
				// running.
				if ( null == result.Rows[0][1] || Convert.IsDBNull( result.Rows[0][1] ) ) {
					break;
				}

				// Convert.ToBoolean accepts a bit column or a "True"/"False" string; other strings
				// throw FormatException, which ends Run through its catch block.
				repositoryMaintenanceRunning = Convert.ToBoolean( result.Rows[0][1] );

				// this loop will be interrupted at the first pass if everything is up to date
				if (false == repositoryMaintenanceRunning) {
					break;
				}

				// Column 0 is [datetime], logged only to show when the other maintenance began.
				_logX.DebugFormat( "Repository maintenance was started at {0} by another Service.  Waiting until maintenance completes.", result.Rows[0][0] );

				Thread.Sleep( 20 * 1000 );	// 20 seconds
			}
		}

		/// <summary>
		/// Writes every batch in run order, each followed by a GO line, so the file splits back
		/// into the same batches. The alter groups depend on the static version field, which Export
		/// does not set.
		/// </summary>
		public void Export( string filename, Version v) {
			// remove the file if it exists
			if (File.Exists( filename )) {
				File.Delete( filename );
			}

			// create new file with delegate to export commands to file
			using (var outfile = File.CreateText( filename )) {
				EnumScripts( v, (name,script) => {
					outfile.WriteLine( script );
					outfile.WriteLine( "GO" );
				});
			}

		}


		/// <summary>
		/// Processes the names in list order, which is the order GetManifestResourceNames returned
		/// them; a null or empty list emits nothing.
		/// </summary>
		private void EnumScripts(Version v, EnumScriptDelegate d, List<string> scriptNames)
        {
            if (scriptNames.IsNullOrEmpty()) return;

            scriptNames.ForEach(s => EnumScripts(v, d, s));
        }



        /// <exception cref="Exception">Thrown when failed to load the script.</exception>
        private void EnumScripts(Version v, EnumScriptDelegate d, string scriptName)
        {
            // Skipping an empty name matters because each bootstrap script variable stays
            // string.Empty when its resource is absent.
            if (scriptName.IsNullOrEmpty()) return;

			if (d == null)
			{
				return;
			}

            _logX.Info(scriptName);

            StringBuilder text;

            try
            {
                // A load failure is logged and rethrown, which aborts the enumeration and leaves
                // the later groups unrun.
                text = new StringBuilder(_assembly.GetEmbeddedResource(scriptName));
            }
            catch (Exception e)
            {
                ExceptionLogger.Log(_logX, string.Format("Failed to load repository script: {0}", scriptName), e);
                throw;
            }

            text.Replace("{repository.version}", v.ToString());

            // Each part between GO separators reaches the callback as its own batch, tagged with
            // the resource name for error logging.
            foreach (var part in SqlParser.Parse(text.ToString(), "GO"))
            {
                d(scriptName, part.ToString());
            }
        }


        /// <summary>
        /// Sorts the embedded resources into groups and emits the groups in a fixed order:
        /// bootstrap start, bootstrap functions and procedures, the alter groups chosen by the
        /// stored version, tables, functions, views, indices, procedures, triggers, updates, then
        /// the bootstrap tail.
        /// </summary>
        private void EnumScripts(Version v, EnumScriptDelegate d)
        {
            ArgumentHelper.AssertNotNull(d, "EnumScriptDelegate");

            var scriptsFunctions = new List<string>();
            var scriptsProcedures = new List<string>();
            var scriptsTables = new List<string>();
            var scriptsTriggers = new List<string>();
            var scriptsUpdate = new List<string>();
            var scriptsViews = new List<string>();
            var scriptsAlter20 = new List<string>();
            var scriptsAlter221 = new List<string>();
            var scriptsAlter222 = new List<string>();
            var scriptsCompatibility = new List<string>();
            var scriptsBootstrapFunction = new List<string>();
            var scriptsBootstrapProcedure = new List<string>();
            var scriptsBootstrapStart = string.Empty;
            var scriptsBootstrapForeignKeys = string.Empty;
            var scriptsBootstrapInsert = string.Empty;
            var scriptsBootstrapUpdate = string.Empty;
            var scriptsBootstrapFinish = string.Empty;
            var scriptsIndices = new List<string>();

            foreach (var key in _assembly.GetManifestResourceNames())
            {
                // Matching is done on the lowercased name, but the original key is stored because
                // resource lookup needs the exact name.
                var name = key.ToLower();
                if (!name.StartsWith(ScriptPrefix) || !name.EndsWith(ScriptSuffix)) continue;

                if (name.StartsWith(ScriptPrefix + "bootstrap."))
                {
                    //note: exact matching is used for bootstrap items so as not to match the custom object prefixing script

                    if (string.Compare(name, ScriptPrefix + "bootstrap.start.sql", true) == 0)
                        scriptsBootstrapStart = key;
                    else if (string.Compare(name, ScriptPrefix + "bootstrap.finish.sql", true) == 0)
                        scriptsBootstrapFinish = key;
                    else if (string.Compare(name, ScriptPrefix + "bootstrap.foreignkeys.sql", true) == 0)
                        scriptsBootstrapForeignKeys = key;
                    else if (string.Compare(name, ScriptPrefix + "bootstrap.insertdefaultdata.sql", true) == 0)
                        scriptsBootstrapInsert = key;
                    else if (string.Compare(name, ScriptPrefix + "bootstrap.update.sql", true) == 0)
                        scriptsBootstrapUpdate = key;
                    else if (name.StartsWith(ScriptPrefix + "bootstrap.functions."))
                        scriptsBootstrapFunction.Add(key);
                    else if (name.StartsWith(ScriptPrefix + "bootstrap.procedures."))
                        scriptsBootstrapProcedure.Add(key);
                }
                else
                {
                    // Prefixes are tested in sequence and the first match wins; a resource
                    // matching none of them is never run.
                    if (name.StartsWith(ScriptPrefix + "functions."))
                        scriptsFunctions.Add(key);
                    else if (name.StartsWith(ScriptPrefix + "procedures."))
                        scriptsProcedures.Add(key);
                    else if (name.StartsWith(ScriptPrefix + "tables."))
                        scriptsTables.Add(key);
                    else if (name.StartsWith(ScriptPrefix + "alter20."))
                        scriptsAlter20.Add(key);
                    else if (name.StartsWith(ScriptPrefix + "alter221."))
                        scriptsAlter221.Add(key);
                    else if (name.StartsWith(ScriptPrefix + "alter222."))
                        scriptsAlter222.Add(key);
                    else if (name.StartsWith(ScriptPrefix + "triggers."))
                        scriptsTriggers.Add(key);
                    else if (name.StartsWith(ScriptPrefix + "updates."))
                        scriptsUpdate.Add(key);
                    else if (name.StartsWith(ScriptPrefix + "views."))
                        scriptsViews.Add(key);
                    else if (name.StartsWith(ScriptPrefix + "indices."))
                        scriptsIndices.Add(key);
                }
            }

            //run the scripts in this order
            using (_logX.InfoCall("XX-EnumScripts"))
            {
                _logX.Info("Beginning <<start>>");
            }
            // Bootstrap start runs first, before any other group.
            EnumScripts(v, d, scriptsBootstrapStart);
            _logX.Info("Finished <<start>>");

            _logX.Info("Beginning <<bootstrapFunctions>>");
            EnumScripts(v, d, scriptsBootstrapFunction);
            _logX.Info("Finished <<bootstrapFunction");

            _logX.Info("Beginning <<bootstrapProcedures>>");
            EnumScripts(v, d, scriptsBootstrapProcedure);
            _logX.Info("Finished <<bootstrapProcedures>>");

            _logX.Info("Beginning <<alter20>>");
            if (!string.IsNullOrEmpty(repositoryCurrentVersionString) && repositoryCurrentVersionString.StartsWith("2.0"))
            {
                EnumScripts(v, d, scriptsAlter20);
            }
            else
            {
                _logX.Info("Skipping <<alter20>>");
            }

            _logX.Info("Beginning <<alter221>>");
            // Also run this if the repository version is a beta (2.2.0)
            if (!string.IsNullOrEmpty(repositoryCurrentVersionString) 
                && (repositoryCurrentVersionString.StartsWith("2.1") || repositoryCurrentVersionString.StartsWith("2.2.0"))
            )
            {
                EnumScripts(v, d, scriptsAlter221);
            }
            else
            {
                _logX.Info("Skipping <<alter221>>");
            }

            _logX.Info("Beginning <<alter222>>");
            if ( !string.IsNullOrEmpty(repositoryCurrentVersionString) ) {
                EnumScripts( v, d, scriptsAlter222 );
            }
            else
            {
                _logX.Info("Skipping <<alter222>>");
            }

            _logX.Info("Finished <<alter20>>");
            _logX.Info("Finished <<alter221>>");
            _logX.Info("Finished <<alter222>>");

            // Table scripts run after the alter groups, so on an upgrade the alter changes are
            // made before any table script runs.
            _logX.Info("Beginning <<tables>>");
            EnumScripts(v, d, scriptsTables);
            _logX.Info("Finished <<tables>>");

            _logX.Info("Beginning <<functions>>");
            EnumScripts(v, d, scriptsFunctions);
            _logX.Info("Finished <<functions>>");

            _logX.Info("Beginning <<views>>");
            EnumScripts(v, d, scriptsViews);
            _logX.Info("Finished <<views>>");

            _logX.Info("Beginning <<indices>>");
            EnumScripts(v, d, scriptsIndices);
            _logX.Info("Finished <<indices>>");

            _logX.Info("Beginning <<procedures>>");
            EnumScripts(v, d, scriptsProcedures);
            _logX.Info("Finished <<procedures>>");

            _logX.Info("Beginning <<triggers>>");
            EnumScripts(v, d, scriptsTriggers);
            _logX.Info("Finished <<triggers>>");

            _logX.Info("Beginning <<updates>>");
            EnumScripts(v, d, scriptsUpdate);
            _logX.Info("Finished <<updates>>");

            // The four tail scripts run as single scripts in this order; any that are absent are
            // skipped because their names are empty.
            _logX.Info("Beginning <<bootstrapTail>>");
            EnumScripts(v, d, scriptsBootstrapForeignKeys);
            EnumScripts(v, d, scriptsBootstrapInsert);
            EnumScripts(v, d, scriptsBootstrapUpdate);
            EnumScripts(v, d, scriptsBootstrapFinish);
            _logX.Info("Finished <<bootstrapTail>>");
        }

        /// <exception cref="SqlException">Thrown when one of the Transact-SQL Scripts fails to execute.</exception>
        private void RunUpdate(Version version, ISqlConnection connection, string database)
        {
            // Runs every batch on the single connection from Run, passing no transaction and a
            // 3600-second timeout. The first failing batch stops the enumeration, so later batches
            // and groups are never run.
            using (_logX.InfoCall("RunUpdate()"))
            {
                ArgumentHelper.AssertNotNull(connection, "SqlServerConnectionInfo");
                ArgumentHelper.AssertNotNullOrEmpty(database, "database");

                EnumScripts(version, (name, script) =>
                {
                    var s = script;

                    try
                    {
                        // Both placeholders receive the same unmodified database name.
                        s = s.Replace("SQL_DATABASENAME", database);
                        s = s.Replace("ESCAPED_DATABASENAME", database);
                        SqlServerHelper.ExecuteNonQuery(connection, (SqlTransaction)null, 3600, s);
                    }
                    catch (Exception e)
                    {
                        // The original script text is logged, before the name substitution. The
                        // rethrow passes through EnumScripts to Run, whose catch block logs it
                        // again.
                        ExceptionLogger.Log(_logX, string.Format("RunUpdate({0}) - Failed to execute: {1}", name, script), e);
                        throw;
                    }
                });
            }
        }

    }
}
