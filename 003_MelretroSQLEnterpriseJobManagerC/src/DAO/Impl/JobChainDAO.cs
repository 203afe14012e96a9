/*
 * Stores and reads job chains, their job relationships, msdb schedules and alerts, and runs
 * chains, using a local repository database plus each instance's msdb. CreateJobChain checks the
 * name, sets up schedules, resolves the root job's GUID and inserts the chain and its alerts,
 * deleting the chain by name if a step after the schedules fails. TriggerChain starts due chains
 * on background threads through the job chain service. A run in StartStopJobChain records history
 * while ContinueJobChainExecution polls job status every two seconds, starts successors whose
 * condition holds and writes the outcome, and CheckAndRaiseAlert then builds alert messages. The
 * jobIds and chainCancelledHistoryId fields carry state between calls.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using Melretro.SQLEnterpriseJobManager.Common;
using Melretro.SQLEnterpriseJobManager.Common.Extensions;
using Melretro.SQLEnterpriseJobManager.Common.Helpers;
using Melretro.SQLEnterpriseJobManager.Common.SqlServer;
using Melretro.SQLEnterpriseJobManager.Core.Domain;
using Melretro.SQLEnterpriseJobManager.Core.Exceptions;
using Melretro.SQLEnterpriseJobManager.Core.Facade;
using TracerX;
using Logger = TracerX.Logger;

namespace Melretro.SQLEnterpriseJobManager.Core.DAO.Impl
{
	/// <summary>
	/// One instance is bound to the repository connection given to its constructor. Remote msdb
	/// connections are built per call, either from an InstanceConnection or, for job status, from
	/// the instance service. Most queries open their own connection. Read failures are mostly
	/// wrapped in DAOException, while history and status writes made during a run are logged and
	/// swallowed so the run keeps going.
	/// </summary>
	internal class JobChainDAO : IJobChainDAO
	{
		private static readonly Logger Logger = Logger.GetLogger(typeof(JobChainDAO));

		private const string NEW_NAME = "@new_name";
		private const string JOB_NAME = "@job_name";
		private const string JOBCHAIN_NAME = "@jobchain_name";
		private const string JOBCHAIN_ID = "@jobchain_id";
		private const String NAME = "@name";
		private const string SCHEDULE_ID = "@schedule_id";
		/// <summary>
		/// Collects failed job ids for the job-frequency check in CheckAndRaiseAlert. It is filled
		/// while one alert is evaluated and cleared after each enabled, subscribed alert. As an
		/// instance field it lives as long as this DAO object.
		/// </summary>
		private readonly List<int> jobIds = new List<int>(1);
		/// <summary>
		/// Queries with {0} or {1} are completed with String.Format before they run, so each value
		/// becomes part of the SQL text. For example, job 17 gives WHERE j.job_id = N'17'.
		/// </summary>
		private readonly String GET_ORIGINAL_JOB_ID = @"SELECT 
										j.original_job_id
									  FROM 
										[dbo].[job] as j
									  WHERE j.job_id = N'{0}'";

		private readonly String GET_LOCAL_CATEGORY_ID = @"SELECT 
										c.category_id
									  FROM 
										[dbo].[category] as c
									  WHERE c.instance_id = @instance_id AND c.name = @category_name";

		private readonly String CHECK_JOB_CHAIN_NAME = @"SELECT 
										j.jobchain_name
									  FROM 
										[dbo].[job_chains] as j
									  WHERE j.jobchain_name = @jobchain_name";

		private readonly String GET_JOB_NAME = @"SELECT 
										j.name
									  FROM 
										[dbo].[job] as j
									  WHERE j.job_id = N'{0}'";

		/// <summary>
		/// Highest successor node id over the whole relationship table, not per chain.
		/// AddJobToJobChain adds one to it to number a new node.
		/// </summary>
		private readonly String GET_NODE_VALUE = @"SELECT MAX(successornode_id) as maxval FROM [dbo].[jobchain_relationship]";

		/// <summary>
		/// Highest alert id in the whole table. CreateJobChain reads it right after inserting an
		/// alert and takes it as that alert's id.
		/// </summary>
		private readonly String GET_LAST_ALERT_ID = @"SELECT MAX(id) as maxval FROM [dbo].[jobchain_alert]";

		/// <summary>
		/// Values are substituted by String.Format, so the four DateTime arguments are written as
		/// text in the current culture's default format. The last placeholder is matched against
		/// jobchain_id.
		/// </summary>
		private readonly String UPDATE_JOBCHAINALERTS_DATETIME = @"UPDATE [dbo].[jobchain_alert] SET [jobchain_start_datetime] = N'{0}', [jobchain_end_datetime] = N'{1}', 
            [job_start_datetime] = N'{2}', [job_end_datetime] = N'{3}' where [jobchain_id] = {4}";

		/// <summary>
		/// All relationship rows of one chain. GetJobChainDetailByIdFull reads them, and
		/// UpdateJobToJobChain reads them back after saving.
		/// </summary>
		private readonly String GET_ALL_RELATIONSHIP = @"SELECT * FROM 
										[dbo].[jobchain_relationship] as jr
									  WHERE jr.jobchain_id = N'{0}'";

		private readonly String GET_RUN_DETAILS_OF_JOB = @"SELECT * FROM [dbo].[job] as j WHERE j.job_id = N'{0}'";

		/// <summary>
		/// Distinct successor job ids of a chain. They are used both to load job details and to
		/// reset those jobs to Idle after a run.
		/// </summary>
		private readonly String GET_SUCCESSOR_JOB = @"SELECT DISTINCT
										 jr.successorjob_id 
									  FROM 
										 [dbo].[jobchain_relationship] as jr
									  WHERE jr.jobchain_id = N'{0}'";

		/// <summary>
		/// The inner joins to instance and category mean a job lacking either row yields nothing
		/// here and is left out of the chain detail.
		/// </summary>
		private readonly String GET_COMPLETE_JOB = @"SELECT
										 j.[instance_id],j.[name] as job_name,
										 i.[name] as instance_name,
										 j.[category_id],
										 c.[name] as category_name,
										 j.[original_job_id],j.[status],j.[scheduled],
										 j.[enabled],j.[next_run],j.[last_run],
										 j.[last_run_duration],j.[last_run_outcome],
										 j.[start_datetime],
										 j.[owner]
									  FROM 
										 [dbo].[job] as j INNER JOIN [dbo].[instance] i ON j.[instance_id] = i.[instance_id]
																		  INNER JOIN [dbo].[category] c ON j.[category_id] = c.[category_id]
									  WHERE j.job_id = N'{0}'";

		private readonly String GET_JOBCHAIN = @"SELECT * FROM [dbo].[job_chains]";

		private readonly String GET_CHAIN_BY_ID = @"SELECT * FROM 
										 [dbo].[job_chains] as jc
									  WHERE jc.jobchain_id = N'{0}'";

		private readonly String GET_JOBCHAIN_ALERTS = @"Select * from [dbo].[jobchain_alert] where jobchain_id = {0}";

		private readonly String GET_ALERT_BY_ID = @"Select * from [dbo].[jobchain_alert] where id = {0}";

		/// <summary>
		/// Chain history rows inside a time window that are not marked cleared. CheckAndRaiseAlert
		/// builds the window from the alert's daily start and end times.
		/// </summary>
		private readonly String GET_RUN_DATETIME_OF_CHAIN = @"Select * from [dbo].[jobchain_history] as h WHERE 
									h.run_datetime >= @Start_Date_Time AND h.run_datetime <= @End_Date_Time AND h.cleared!=1 AND h.jobchain_id = @jobChainId";

		/// <summary>
		/// Counts chain runs with run_outcome 0 inside the window. CheckAndRaiseAlert compares this
		/// count with the alert's fail threshold.
		/// </summary>
		private readonly String GET_FAIL_CHAIN = @"SELECT count(j.jobchain_id) as failCount FROM [dbo].[jobchain_history] as h
										  INNER JOIN [dbo].[job_chains] as j ON j.jobchain_id = h.jobchain_id 
										 WHERE h.run_outcome = 0 AND h.run_datetime >= @Start_Date_Time AND h.run_datetime <= @End_Date_Time
										 AND j.jobchain_id = @JobChain_Id";

		/// <summary>
		/// Durations of one job across every recorded run of a chain; they feed the per-job
		/// average-run check.
		/// </summary>
		private readonly String GET_ALL_JOB_DURATION_IN_CHAIN = @"Select run_duration FROM [dbo].[jobchain_node_history] as jc_n WHERE jc_n.jobchain_id = {0} AND jc_n.jobid = {1}";

		private readonly String GET_ALL_JOBS_WITHIN_A_CHAIN = @"Select * FROM [dbo].[jobchain_node_history] as jc_h WHERE jc_h.jobchain_id = {0} AND
									jc_h.jobchain_history_id = {1} AND jc_h.cleared!=1";

		/// <summary>
		/// Durations of every recorded run of a chain; they feed the chain average-run check.
		/// </summary>
		private readonly String GET_CHAIN_DURATION = @"Select run_duration FROM [dbo].[jobchain_history] as jc_h WHERE jc_h.jobchain_id = {0}";

		private readonly String GET_JOBNAME_INSTANCENAME = @"Select j.name as jobName, i.name as instanceName from job as j inner join instance i on
									 j.instance_id = i.instance_id and j.job_id = {0}";

		private readonly String GET_STATUS_OUTCOME_FROM_HISTORY = @"Select * from [dbo].[jobchain_history] where jobchain_history_id = {0}";

		/// <summary>
		/// The timestamp is quoted text that UpdateStatusOfJobAndLastTriggered builds in a fixed
		/// invariant format.
		/// </summary>
		private readonly String UPDATE_LAST_TRIGGERED_TIME = @"Update [dbo].[job_chains] set last_triggered_time = '{0}' where jobchain_id = {1}";

		/// <summary>
		/// There is no WHERE clause, so every chain takes scheduled and next_run from its own root
		/// job in one statement.
		/// </summary>
		private readonly String UPDATE_CHAIN_SCHEDULE_STATUS = @"Update jc SET jc.[scheduled] = j.[scheduled], jc.[next_run] = j.[next_run] 
										from dbo.[job_chains] jc INNER JOIN dbo.[job]j
										ON jc.[rootjob_id] = j.[job_id]";

		private readonly String UPDATE_JOB_STATUS = @"Update [dbo].[job] set status = {0} where job_id = {1}";

		private readonly String GET_LAST_COLLECTED_TIME = @"Select MAX(last_collected_time) as recentCollected FROM [dbo].[instance]";

		private readonly String GET_SCHEDULE_SECONDS = @"Select scheduled_seconds FROM [dbo].[instance] where instance_id = {0}";

		/// <summary>
		/// Despite the GET prefix, this is an UPDATE that writes last_run_duration for one chain.
		/// </summary>
		private readonly String GET_LAST_RUN_DURATION_OF_CHAIN = @"Update [dbo].[job_chains] set last_run_duration = '{0}' where jobchain_id = {1}";

		/// <summary>
		/// Finds node history rows for a job in a chain with a given run_duration.
		/// ContinueJobChainExecution passes 0 and treats any returned row as "already started".
		/// </summary>
		private readonly String CHECK_IF_JOB_STARTED = @"select jobchain_history_id from [dbo].[jobchain_node_history] where jobid = {0} and jobchain_id = {1} and run_duration = {2}";

		public int firsttime;

		/// <summary>
		/// Stores the repository connection info that every method without an InstanceConnection
		/// uses.
		/// </summary>
		public JobChainDAO(SqlServerConnectionInfo sqlServerConnectionInfo)
		{
			this.sqlServerConnectionInfo = sqlServerConnectionInfo;
		}

		private SqlServerConnectionInfo sqlServerConnectionInfo;
		/// <summary>
		/// StopJobChain sets this to the history id it wrote. ContinueJobChainExecution reads that
		/// row's message, skips writing its own outcome when the message is "Execution Cancelled",
		/// and then resets the field to 0.
		/// </summary>
		private int chainCancelledHistoryId;

		/// <summary>
		/// Asks p_GetJobChainProperty for the values of one field, whose name is bound as NVarChar
		/// of 128. Each row becomes a FilterTuple of id and value, so an empty result gives an
		/// empty list. A failure becomes a DAOException carrying the caught exception's message and
		/// its inner exception, not the caught exception itself.
		/// </summary>
		public IList<FilterTuple> GetPropertySummary(string property)
		{
			var properties = new List<FilterTuple>(5);

			try
			{
				using (ISqlConnection sqlConnection =
					SqlServerHelper.OpenConnection(sqlServerConnectionInfo))
				{
					var parameters = new[]
					                 	{
					                 		SqlServerHelper.NewParameter("@Field_Name", SqlDbType.NVarChar, 128,
					                 		                             property)
					                 	};
					SqlDataReader sqlReader =
						SqlServerHelper.ExecuteStoredProcedureQueryR(
							sqlConnection, "p_GetJobChainProperty", parameters);
					using (sqlReader)
					{
						while (sqlReader.Read())
						{
							properties.Add(new FilterTuple(sqlReader.ReadColumn<string>("id"),
							                               sqlReader.ReadColumn<string>("value")));
						}
					}
				}
			}
			catch (Exception ex)
			{
				throw new DAOException(ex.Message, ex.InnerException);
			}

			return properties;
		}

		/// <summary>
		/// Returns null when the procedure yields no row, and the last row when it yields several,
		/// because each Read overwrites the result. EnableDisableJobChain, StartStopJobChain and
		/// GetCompleteJobChain use the result without a null check.
		/// </summary>
		public JobChain GetJobChainByIdFull(int jobchianId)
		{
			JobChain jobChain = null;

			try
			{
				using (ISqlConnection sqlConnection =
					SqlServerHelper.OpenConnection(sqlServerConnectionInfo))
				{
					var parameters = new[]
					                 	{
					                 		SqlServerHelper.NewParameter("@JobChain_ID", SqlDbType.Int, jobchianId)
					                 	};
					SqlDataReader sqlReader =
						SqlServerHelper.ExecuteStoredProcedureQueryR(
							sqlConnection, "p_GetJobChainByIdFull", parameters);
					using (sqlReader)
					{
						while (sqlReader.Read())
						{
							jobChain = GetJobChainFullFromDataReader(sqlReader);
						}
					}
				}
			}
			catch (Exception ex)
			{
				throw new DAOException(ex.Message, ex.InnerException);
			}

			return jobChain;
		}

		/// <summary>
		/// Maps a procedure row that carries the instance columns instance_id and instance_name.
		/// The by-id, by-list and paged queries use this mapping.
		/// </summary>
		private JobChain GetJobChainFullFromDataReader(SqlDataReader sqlReader)
		{
			var jobChain = new JobChain
			               	{
			               		Id = sqlReader.ReadColumn<int>("jobchain_id"),
			               		Name = sqlReader.ReadColumn<string>("jobchain_name"),
			               		InstanceId = sqlReader.ReadColumn<int>("instance_id"),
			               		Description = sqlReader.ReadColumn<string>("Description"),
			               		RootJobID = sqlReader.ReadColumn<int>("rootjob_id"),
			               		Instance = sqlReader.ReadColumn<string>("instance_name"),
			               		Status = sqlReader.ReadColumn<JobChainStatus>("status"),
			               		Scheduled = sqlReader.ReadColumn<bool>("scheduled"),
			               		Enabled = sqlReader.ReadColumn<bool>("enabled"),
			               		JobChainRunDetails = new JobChainRunDetails
			               		                     	{
			               		                     		NextRun = sqlReader.ReadColumn<DateTime>("next_run"),
			               		                     		LastRun = sqlReader.ReadColumn<DateTime>("last_run"),
			               		                     		RunDuration = sqlReader.ReadColumn<long>("last_run_duration"),
			               		                     		LastRunOutcome =
			               		                     			sqlReader.ReadColumn<RunOutcomeChain>("last_run_outcome")
			               		                     	}
			               	};
			return jobChain;
		}

		/// <summary>
		/// Same mapping without InstanceId and Instance. CheckAndRaiseAlert uses it for rows read
		/// straight from job_chains by GET_CHAIN_BY_ID.
		/// </summary>
		private JobChain GetJobChainFullFromReader(SqlDataReader sqlReader)
		{
			var jobChain = new JobChain
			               	{
			               		Id = sqlReader.ReadColumn<int>("jobchain_id"),
			               		Name = sqlReader.ReadColumn<string>("jobchain_name"),
			               		Description = sqlReader.ReadColumn<string>("Description"),
			               		RootJobID = sqlReader.ReadColumn<int>("rootjob_id"),
			               		Status = sqlReader.ReadColumn<JobChainStatus>("status"),
			               		Scheduled = sqlReader.ReadColumn<bool>("scheduled"),
			               		Enabled = sqlReader.ReadColumn<bool>("enabled"),
			               		JobChainRunDetails = new JobChainRunDetails
			               		                     	{
			               		                     		NextRun = sqlReader.ReadColumn<DateTime>("next_run"),
			               		                     		LastRun = sqlReader.ReadColumn<DateTime>("last_run"),
			               		                     		RunDuration = sqlReader.ReadColumn<long>("last_run_duration"),
			               		                     		LastRunOutcome =
			               		                     			sqlReader.ReadColumn<RunOutcomeChain>("last_run_outcome")
			               		                     	}
			               	};
			return jobChain;
		}

		/// <summary>
		/// Reloads the given chains by id with the full column set.
		/// </summary>
		public IList<JobChain> BulkRefresh(IList<int> jobChainList)
		{
			return GetJobChainsByIdFull(jobChainList);
		}

		private IList<JobChain> GetJobChainsByIdFull(IList<int> jobChainIDs)
		{
			var jobChains = new List<JobChain>(5);

			try
			{
				using (ISqlConnection sqlConnection =
					SqlServerHelper.OpenConnection(sqlServerConnectionInfo))
				{
					// The ids travel as one comma-joined string; for example, ids 3, 7 and 12
					// become "3,7,12".
					SqlParameter[] parameters = {
					                            	SqlServerHelper.NewParameter("@List_IDs", SqlDbType.NVarChar,
					                            	                             jobChainIDs.ToDelimitedString(
					                            	                             	","))
					                            };
					SqlDataReader sqlReader =
						SqlServerHelper.ExecuteStoredProcedureQueryR(
							sqlConnection, "p_GetJobChainsByIdFull", parameters);

					using (sqlReader)
					{
						while (sqlReader.Read())
						{
							jobChains.Add(GetJobChainFullFromDataReader(sqlReader));
						}
					}
				}
			}
			catch (Exception ex)
			{
				throw new DAOException(ex.Message, ex.InnerException);
			}

			return jobChains;
		}

		/// <summary>
		/// Enable and disable set the flag on every chain in every non-null instance bucket and
		/// save each chain separately.
		/// </summary>
		public void BulkEnable(
			IDictionary<int, IList<JobChain>> jobChainDictionary)
		{
			UpdateJobChainInLocalRepository(jobChainDictionary,
			                                DoJobChainAction.Enable);
		}

		public void BulkDisable(
			IDictionary<int, IList<JobChain>> jobChainDictionary)
		{
			UpdateJobChainInLocalRepository(jobChainDictionary,
			                                DoJobChainAction.Disable);
		}

		/// <summary>
		/// Deletes by id, with one procedure pair per instance bucket.
		/// </summary>
		public void BulkDelete(
			IDictionary<int, IList<JobChain>> jobChainDictionary)
		{
			DeleteJobChainsFromLocalRepository(jobChainDictionary);
		}

		public void DeleteJobChain(int jobChainId)
		{
			// Formats with the invariant culture so the id has the comma-list form that
			// DeleteJobChainsBy expects; 42 becomes the one-element list "42".
			DeleteJobChainsBy(jobChainId.ToString(CultureInfo.InvariantCulture));
		}

		private void DeleteJobChainsFromLocalRepository(
			IDictionary<int, IList<JobChain>> jobChainDictionary)
		{
			// Keys only group the chains and appear in the log; a null list is skipped.
			foreach (int instanceId in jobChainDictionary.Keys)
			{
				if (jobChainDictionary[instanceId] == null)
				{
					continue;
				}

				Logger.DebugFormat("Try to delete job chains in local repository for the chanId {0}",
				                   instanceId);

				StringBuilder builder = new StringBuilder();
				foreach (JobChain jobChain in jobChainDictionary[instanceId])
				{
					// The separator goes in before every id except the first, so chains 4 and 9
					// give "4,9".
					builder.AppendFormat("{0}{1}",
					                     (builder.Length > 0) ? "," : string.Empty,
					                     jobChain.Id);
				}

				DeleteJobChainsBy(builder.ToString());
			}
		}

		/// <summary>
		/// Runs p_DeleteJobChainRelationship and then p_DeleteJobChain on one connection with the
		/// same list, so relationship rows are removed before the chains. The returned count is
		/// affected_rows from the second call, because it overwrites the first value; 0 comes back
		/// if neither call returns a row. Errors are logged rather than thrown, so a caller cannot
		/// tell a failure from zero deletions.
		/// </summary>
		private int DeleteJobChainsBy(string jobchains, bool removeById = true)
		{
			int rowsAffected = 0;
			try
			{
				using (ISqlConnection sqlConnection =
					SqlServerHelper.OpenConnection(sqlServerConnectionInfo))
				{
					var parameters = new List<SqlParameter>();
					// removeById chooses whether the list holds ids or names. Every call in this
					// class uses the default, which is ids.
					string paramName = removeById
					                   	? "@List_IDs"
					                   	: "@List_Names";
					parameters.Add(
						SqlServerHelper.NewParameter(paramName, SqlDbType.NVarChar,
						                             jobchains)
						);
					using (SqlDataReader sqlReader = SqlServerHelper.ExecuteStoredProcedureQueryR(sqlConnection,
					                                                                              "p_DeleteJobChainRelationship",
					                                                                              parameters.ToArray()))
					{
						while (sqlReader.Read())
						{
							rowsAffected = sqlReader.ReadColumn<int>("affected_rows");
							// Only the first row is read.
							break;
						}
					}
					using (SqlDataReader sqlReader = SqlServerHelper.ExecuteStoredProcedureQueryR(sqlConnection,
					                                                                              "p_DeleteJobChain",
					                                                                              parameters.ToArray()))
					{
						while (sqlReader.Read())
						{
							rowsAffected = sqlReader.ReadColumn<int>("affected_rows");
							break;
						}
					}
				}
			}
			catch (Exception ex)
			{
				ExceptionLogger.Log(Logger, "Exception deleting job chains from the local repository.", ex);
			}
			return rowsAffected;
		}

		/// <summary>
		/// CreateJobChain uses this as its rollback: it deletes by name through
		/// SQLQueryUtils.DELETE_JOB_BY_NAME. Single quotes are doubled before formatting, so a'b
		/// becomes a''b inside the literal. A null name is replaced by the empty string.
		/// </summary>
		private void DeleteJobChain(string jobChainName)
		{
			ISqlConnection sqlJobConnection = SqlServerHelper.OpenConnection(sqlServerConnectionInfo);

			String cmd = String.Format(SQLQueryUtils.DELETE_JOB_BY_NAME, (jobChainName ?? string.Empty).Replace("'", "''"));

			// Added Normalize to encode diacritics to UTF-16 codification
			SqlServerHelper.ExecuteScalar(sqlJobConnection, cmd.Normalize());
		}

		/// <summary>
		/// Builds connection info for the instance named in instanceConnection and the given
		/// database, decoding the stored password with EncryptionHelper. CreateJobChain,
		/// UpdateJobChain and GetCompleteJobChain pass "msdb".
		/// </summary>
		private SqlServerConnectionInfo GetSqlConnectionInfo(InstanceConnection instanceConnection, string dataBase)
		{
			var sqlServerConnectionInfo = new SqlServerConnectionInfo(instanceConnection.Name, dataBase,
			                                                           instanceConnection.UserCredentials.AuthType,
			                                                           instanceConnection.UserCredentials.Login,
			                                                           EncryptionHelper.DecodePassword(instanceConnection.UserCredentials.Password));
			return sqlServerConnectionInfo;
		}

		/// <summary>
		/// Acts only when the action map has an "enable" key. The comparison is exact and
		/// case-sensitive: "true" enables, while "True", "1" or any other value disables.
		/// </summary>
		public void EnableDisableJobChain(int jobChainId, JobChainAction jobChainAction)
		{
			if (jobChainAction.Action.ContainsKey("enable"))
			{
				DoJobChainAction doJobChainAction = (jobChainAction.Action["enable"] == "true")
				                                    	? DoJobChainAction.Enable
				                                    	: DoJobChainAction.Disable;

				UpdateJobChainInLocalRepository(GetJobChainByIdFull(jobChainId), doJobChainAction);
			}
		}

		/// <summary>
		/// Same bucket walk as the delete path, but each chain is changed and saved one at a time
		/// by the single-chain overload.
		/// </summary>
		private void UpdateJobChainInLocalRepository(IDictionary<int, IList<JobChain>> jobChainDictionary, DoJobChainAction doJobChainAction)
		{
			foreach (int instanceId in jobChainDictionary.Keys)
			{
				if (jobChainDictionary[instanceId] == null)
				{
					continue;
				}

				Logger.DebugFormat(
					"Try to update job chains in local repository. Action {0} for instance {1}", doJobChainAction,
					instanceId);

				foreach (JobChain jobChain in jobChainDictionary[instanceId])
				{
					UpdateJobChainInLocalRepository(jobChain, doJobChainAction);
				}
			}
		}

		/// <summary>
		/// Only Start, Stop, Enable and Disable change the chain in
		/// UpdateJobChainInLocalRepository. StartStep and Delete fall through the switch, and the
		/// chain is saved unchanged.
		/// </summary>
		private enum DoJobChainAction
		{
			Start,
			StartStep,
			Stop,
			Delete,
			Enable,
			Disable
		}

		/// <summary>
		/// Applies the action to the in-memory chain and saves it through
		/// UpdateJobChainInRepository. Failures, including a chain the repository cannot find, are
		/// logged and swallowed, so a bulk enable or disable carries on with the next chain.
		/// </summary>
		private void UpdateJobChainInLocalRepository(JobChain jobChain, DoJobChainAction action)
		{
			try
			{
				switch (action)
				{
					case DoJobChainAction.Start:
						jobChain.Status = JobChainStatus.Executing;
						break;
					case DoJobChainAction.Stop:
						jobChain.Status = JobChainStatus.Idle;
						break;
					case DoJobChainAction.Enable:
						jobChain.Enabled = true;
						break;
					case DoJobChainAction.Disable:
						jobChain.Enabled = false;
						break;
				}

				// Run details are dropped before saving; UpdateJobChainInRepository reads them
				// only when HasSchedule is set.
				jobChain.JobChainRunDetails = null;
				UpdateJobChainInRepository(jobChain);
			}
			catch (Exception ex)
			{
				ExceptionLogger.Log(Logger, "Error updating job in local repository." + ex.Message, ex);
			}
		}

		/// <summary>
		/// Returns 0 when no category matches or the query fails; with several matches the last row
		/// wins. A null category name is bound as an empty string.
		/// </summary>
		private int GetLocalCategoryId(int instanceId, string categoryName)
		{
			int localCategoryId = 0;
			try
			{
				var parameters = new[]
				                 	{
				                 		SqlServerHelper.NewParameter("@instance_id", SqlDbType.Int, instanceId),
				                 		SqlServerHelper.NewParameter("@category_name", SqlDbType.NVarChar,
				                 		                             (object)categoryName ?? string.Empty)
				                 	};

				using (ISqlConnection dbConnection = SqlServerHelper.OpenConnection(sqlServerConnectionInfo))
				{
					using (SqlDataReader sqlReader = SqlServerHelper.ExecuteQueryR(dbConnection, GET_LOCAL_CATEGORY_ID, parameters))
					{
						while (sqlReader.Read())
						{
							localCategoryId = sqlReader.ReadColumn<int>("category_id");
						}
					}
				}
			}
			catch (Exception ex)
			{
				Logger.ErrorFormat("Error getting the category id for the instance {0} category name {1}", instanceId, categoryName);
				ExceptionLogger.Log(Logger, ex.Message, ex);
			}
			return localCategoryId;
		}

		/// <summary>
		/// Collects the chain ids and hands them to the id-based overload.
		/// </summary>
		private IList<string> GetJobChainUniqueIdentifier(IList<JobChain> jobchains)
		{
			var JobChainIds = new List<int>(jobchains.Count);
			foreach (JobChain job in jobchains)
			{
				JobChainIds.Add(job.Id);
			}
			return GetJobChainUniqueIdentifier(JobChainIds);
		}

		/// <summary>
		/// Returns each row's original_job_id as a GUID string in the default 36-character
		/// hyphenated form. A NULL in that column fails the cast and surfaces as a DAOException.
		/// </summary>
		private IList<string> GetJobChainUniqueIdentifier(IList<int> jobChainIDs)
		{
			var UniqueIdentifiers = new List<string>(5);
			try
			{
				using (ISqlConnection sqlConnection =
						SqlServerHelper.OpenConnection(sqlServerConnectionInfo))
				{
					SqlParameter[] parameters = {
														SqlServerHelper.NewParameter("@List_IDs", SqlDbType.NVarChar,
																						 jobChainIDs.ToDelimitedString(
																							","))
												};
					SqlDataReader sqlReader =
							SqlServerHelper.ExecuteStoredProcedureQueryR(
									sqlConnection, "p_GetJobsUniqueIdentifier", parameters);
					using (sqlReader)
					{
						while (sqlReader.Read())
						{
							Guid tmpGuid = (Guid)sqlReader["original_job_id"];
							UniqueIdentifiers.Add(tmpGuid.ToString());
						}
					}

				}
			}
			catch (Exception ex)
			{
				throw new DAOException(ex.Message, ex.InnerException);
			}

			return UniqueIdentifiers;
		}

		/// <summary>
		/// Same query with no filters.
		/// </summary>
		public PaginationWrapper<JobChain> GetPagedJobChain(int offset, int limit,
		                                                    Sorter sorter)
		{
			return GetPagedJobChain(offset, limit, sorter, null);
		}

		/// <summary>
		/// The procedure returns every matching chain, and the page is cut out in memory
		/// afterwards. The second result set supplies the failed, running and scheduled counts and
		/// the total. Job and instance counts are then fetched with one extra procedure call per
		/// returned chain, not only per chain on the page. Because the page holds the same objects,
		/// its entries carry those counts.
		/// </summary>
		public PaginationWrapper<JobChain> GetPagedJobChain(int offset, int limit, Sorter sorter, IList<FilterProperty> filterBy)
		{
			var paginationWrapper = new PaginationWrapper<JobChain>(
				new List<JobChain>(5));
			var pg = new PaginationWrapper<JobChain>(
				new List<JobChain>(5));
			string paramName = string.Empty;

			try
			{
				using (ISqlConnection sqlConnection =
					SqlServerHelper.OpenConnection(sqlServerConnectionInfo))
				{
					var parameters = new List<SqlParameter>(3);

					// Pagination parameters are added without offset or limit, which is why the
					// slice below is done in code.
					DaoUtils.Instance.AddPaginationParameters(parameters);
					DaoUtils.Instance.AddSortingParameters(parameters, sorter);

					if (filterBy != null)
					{
						foreach (var filterProperty in filterBy)
						{
							paramName = String.Empty;
							// Property names are matched case-insensitively by lowering them. An
							// unknown name leaves paramName empty, and its values are still passed
							// on under that empty name.
							String property = filterProperty.Property.ToLower();
							switch (property)
							{
								case "jobchainstatus":
									paramName = "@Filter_Status";
									break;
								case "jobchainname":
									paramName = "@Filter_ChainName";
									break;
								case "jobchainenabled":
									paramName = "@Filter_Enabled";
									break;
								case "jobname":
									paramName = "@Filter_JobName";
									break;
								case "instance":
									paramName = "@Filter_InstanceName";
									break;
								case "runduration":
									paramName = "@Filter_Duration";
									break;
								case "jobchainrundetails":
									paramName = "@Filter_Outcome";
									break;
							}
							foreach (var filterTuple in filterProperty.Values)
							{
								// Commas inside filter values are swapped for another character
								// before the values reach AddFilteringParameters. This edits the
								// caller's FilterTuple objects in place. Display may be null, but
								// Key must not be.
								filterTuple.Display = filterTuple.Display?.Replace(',', '♫');
								filterTuple.Key = filterTuple.Key.Replace(',', '♫');
							}
							DaoUtils.Instance.AddFilteringParameters(parameters, paramName,
							                                         filterProperty.Values);
						}
					}

					SqlDataReader sqlReader =
						SqlServerHelper.ExecuteStoredProcedureQueryR(
							sqlConnection, "p_GetJobChains", parameters.ToArray());
					using (sqlReader)
					{
						paginationWrapper.Metadata = new StringHashMap<string>();
						while (sqlReader.Read())
						{
							paginationWrapper.Page.Add(GetJobChainFullFromDataReader(sqlReader));
						}

						// Copies the indices from offset to offset+limit-1 that exist. With 12
						// rows, offset 10 and limit 5, the page holds rows 10 and 11; an offset
						// past the end gives an empty page.
						for (int i = offset; i < offset + limit && paginationWrapper.Page.Count > i; i++)
						{
							pg.Page.Add(paginationWrapper.Page[i]);
						}

						// The counts and total go into pg, the wrapper actually returned, not into
						// paginationWrapper.
						if (sqlReader.NextResult())
						{
							while (sqlReader.Read())
							{
								pg.Metadata.Add("JobChain.Failed",
								                sqlReader.ReadColumn<int>("failed").ToString(
								                	CultureInfo.InvariantCulture));
								pg.Metadata.Add("JobChain.Running",
								                sqlReader.ReadColumn<int>("running").ToString(
								                	CultureInfo.InvariantCulture));
								pg.Metadata.Add("JobChain.Scheduled",
								                sqlReader.ReadColumn<int>("scheduled").ToString(
								                	CultureInfo.InvariantCulture));
								pg.TotalCount = sqlReader.ReadColumn<int>("total");
							}
						}
					}
					// Runs once for every chain read, on the same open connection, and each reader
					// is closed before the next call.
					foreach (JobChain job in paginationWrapper.Page)
					{
						var parametersCount = new List<SqlParameter>(1);
						DaoUtils.Instance.AddPaginationParameters(parametersCount, job.Id);
						SqlDataReader sqlReaderCount =
							SqlServerHelper.ExecuteStoredProcedureQueryR(
								sqlConnection, "p_GetJobInstanceCountByChainId", parametersCount.ToArray());
						while (sqlReaderCount.Read())
						{
							job.JobCount = sqlReaderCount.ReadColumn<int>("job_count");
						}
						if (sqlReaderCount.NextResult())
						{
							while (sqlReaderCount.Read())
							{
								job.InstanceCount = sqlReaderCount.ReadColumn<int>("instance_count");
							}
						}
						sqlReaderCount.Close();
					}
				}
			}

			catch (Exception ex)
			{
				// Unlike most methods here, the caught exception itself becomes the inner
				// exception.
				throw new DAOException(ex.Message, ex);
			}

			return pg;
		}

		/// <summary>
		/// Builds the chain detail in three steps on one connection: every relationship row of the
		/// chain, then the distinct successor job ids, then one GET_COMPLETE_JOB query per id. A
		/// job appears in JobDetail only if it is a successor in some relationship row and has both
		/// an instance row and a category row.
		/// </summary>
		public JobChainDetail GetJobChainDetailByIdFull(int jobchianId)
		{
			var jobChainDetail = new JobChainDetail(new List<JobChainRelation>(1), new List<Job>(1));
			JobChainRelation jobChainRelation = null;
			var jobids = new List<int>(2);
			string cmd = string.Empty;
			string cmd1 = string.Empty;
			string cmd2 = string.Empty;

			try
			{
				using (ISqlConnection sqlConnection =
					SqlServerHelper.OpenConnection(sqlServerConnectionInfo))
				{
					cmd1 = String.Format(GET_ALL_RELATIONSHIP, jobchianId);

					using (SqlDataReader sqlReader = SqlServerHelper.ExecuteQueryR(
						sqlConnection, cmd1))
					{
						while (sqlReader.Read())
						{
							jobChainRelation = GetJobRelationshipFullFromDataReader(sqlReader);

							jobChainDetail.JobRelationship.Add(jobChainRelation);
						}
					}

					cmd2 = String.Format(GET_SUCCESSOR_JOB, jobchianId);

					using (SqlDataReader sqlReader = SqlServerHelper.ExecuteQueryR(
						sqlConnection, cmd2))
					{
						while (sqlReader.Read())
						{
							jobids.Add(sqlReader.ReadColumn<int>("successorjob_id"));
						}
					}

					foreach (int id in jobids)
					{
						cmd = String.Format(GET_COMPLETE_JOB, id);
						using (SqlDataReader sqlReader = SqlServerHelper.ExecuteQueryR(
							sqlConnection, cmd))
						{
							while (sqlReader.Read())
							{
								jobChainDetail.JobDetail.Add(new Job(id, sqlReader.ReadColumn<string>("job_name"),
								                                     sqlReader.ReadColumn<int>("instance_id"),
								                                     sqlReader.ReadColumn<string>("instance_name"),
								                                     sqlReader.ReadColumn<int>("category_id"),
								                                     sqlReader.ReadColumn<string>("category_name"),
								                                     sqlReader.ReadColumn<JobStatus>("status"),
								                                     sqlReader.ReadColumn<bool>("scheduled"),
								                                     sqlReader.ReadColumn<bool>("enabled"),
								                                     new JobRunDetails(
								                                     	sqlReader.ReadColumn<DateTime>("next_run"),
								                                     	sqlReader.ReadColumn<DateTime>("last_run"),
								                                     	sqlReader.ReadColumn<RunOutcome>(
								                                     		"last_run_outcome"),
								                                     	sqlReader.ReadColumn<long>("last_run_duration"),
								                                     	sqlReader.ReadColumn<DateTime>("start_datetime"))));
							}
						}
					}
				}
			}
			catch (Exception ex)
			{
				throw new DAOException(ex.Message, ex.InnerException);
			}

			return jobChainDetail;
		}

		/// <summary>
		/// Maps one jobchain_relationship row: node ids, job ids, level, drawing coordinates and
		/// execution condition.
		/// </summary>
		private JobChainRelation GetJobRelationshipFullFromDataReader(
			SqlDataReader sqlReader)
		{
			var jobChainRelation = new JobChainRelation
			                       	{
			                       		RelationID = (sqlReader.ReadColumn<int>("relation_id")),
			                       		JobChainId = (sqlReader.ReadColumn<int>("jobChain_id")),
			                       		SuccessorNodeID =
			                       			(sqlReader.ReadColumn<int>("successornode_id")),
			                       		PredecessorNodeID =
			                       			(sqlReader.ReadColumn<int>("predecessornode_id")),
			                       		PredecessorJobId =
			                       			(sqlReader.ReadColumn<int>("predecessorjob_id")),
			                       		SuccessorJobId =
			                       			(sqlReader.ReadColumn<int>("successorjob_id")),
			                       		RootJobId = (sqlReader.ReadColumn<int>("rootjob_id")),
			                       		Level = (sqlReader.ReadColumn<int>("jobchain_level")),
			                       		Xcoordinate =
			                       			(sqlReader.ReadColumn<int>("successor_x_coordinate")),
			                       		Ycoordinate =
			                       			(sqlReader.ReadColumn<int>("successor_y_coordinate")),
			                       		Condition =
			                       			(sqlReader.ReadColumn<JobChainRelationCondition>(
			                       				"successor_execution_condition"))
			                       	};
			return jobChainRelation;
		}

		/// <summary>
		/// Creates a chain in dependent steps: refuse a duplicate name, fetch the root job's name,
		/// create or attach remote schedules, read the root job's next run, resolve the root job's
		/// original GUID, then insert the chain and its alerts. Schedule failures are rethrown
		/// before any chain row exists. Failures from the GUID check onward delete the chain by
		/// name and throw a DAOException prefixed with the failing step. The result is the object
		/// AddJobChain inserted, with its new Id, or null if the procedure returned no row.
		/// </summary>
		public JobChain CreateJobChain(JobChain jobchain, InstanceConnection instanceConnection)
		{
			ISqlConnection sqlJobConnection = SqlServerHelper.OpenConnection(sqlServerConnectionInfo);
			string step = string.Empty;
			string existingName = "";
			DateTime? localjobNextRun = null;
			string cmd = string.Empty;
			var jobChain = new JobChain();
			InstanceDAO instanceDao = new InstanceDAO(sqlServerConnectionInfo);

			try
			{
				cmd = CHECK_JOB_CHAIN_NAME;
				var nameParameters = new[]
				                     	{
				                     		SqlServerHelper.NewParameter(JOBCHAIN_NAME, SqlDbType.NVarChar,
				                     		                             (object)jobchain.Name ?? string.Empty)
				                     	};
				using (SqlDataReader sqlReader = SqlServerHelper.ExecuteQueryR(sqlJobConnection, cmd, nameParameters))
				{
					while (sqlReader.Read())
					{
						existingName = sqlReader["jobchain_name"].ToString();
					}
				}
				// Equality is the ordinal C# comparison of the stored and requested names. When
				// the database matches names case-insensitively, a stored name that differs only
				// in case is returned by the query but is not treated as a duplicate here.
				if (existingName == jobchain.Name)
				{
					Logger.ErrorFormat("Error creating the job chain {0}. The specified name for chain '" +
									   jobchain.Name + "' already exists.");
					throw new Exception();
				}
			}
			catch (Exception)
			{
				throw new DAOException("Error creating Job Chain. Specified name for chain '" +
										jobchain.Name + "' already exists.");
			}

			GetRootJobName(jobchain.RootJobID, jobchain);
			try
			{
				// Schedules live in the instance's msdb, which is reached with the credentials in
				// instanceConnection.
				SqlServerConnectionInfo sqlConnectionInfo = GetSqlConnectionInfo(instanceConnection, "msdb");
				ISqlConnection sqlMsdbConnection = SqlServerHelper.OpenConnection(sqlConnectionInfo);
				//Create Schedule
				if (jobchain.RemoteSchedule != null)
				{
					foreach (Schedule item in jobchain.RemoteSchedule)
					{
						// HasSchedule is set as soon as the list has one item, before any schedule
						// command succeeds.
						jobchain.HasSchedule = true;
						// RemoteId -1 marks a schedule that does not yet exist on the instance.
						// The add command is extended with ",@job_name = @job_name ,@name =
						// @name", and both values are bound as parameters, normalized like the
						// command.
						if (item.RemoteId == -1)
						{
							cmd = DaoUtils.Instance.CreateAddJobSchedule(item);
							cmd = string.Format("{0}{1}{2}", cmd, ",@job_name = ", JOB_NAME); //JOB_NAME
							cmd = string.Format("{0} ,{1} = {1}", cmd, NAME); //NAME
							ExecuteCommand(sqlMsdbConnection, cmd.Normalize(),
								SqlServerHelper.NewParameter(JOB_NAME, SqlDbType.NVarChar,
									(jobchain.jobName ?? string.Empty).Normalize()),
								SqlServerHelper.NewParameter(NAME, SqlDbType.NVarChar,
									(item.Name ?? string.Empty).Normalize()));
						}
						else
						{
							// Any other RemoteId is an existing msdb schedule. It is attached to
							// the root job by name, and EditSchedule then applies the item's
							// status.
							cmd = DaoUtils.Instance.CreateAttachSchedule(item.RemoteId, jobchain.jobName);
							Logger.DebugFormat("Create schedule command. Instance {0} Command: {1}",
											   sqlJobConnection, cmd);
							SqlServerHelper.ExecuteScalar(sqlMsdbConnection, cmd.Normalize());
							EditSchedule(jobchain.jobName, sqlConnectionInfo, item);
						}
					}
					// The root job's next run comes from the local job table, and
					// DateTime.MinValue is turned into null. This read happens only when
					// RemoteSchedule is non-null; otherwise the next run stays null.
					cmd = string.Format(GET_RUN_DETAILS_OF_JOB, jobchain.RootJobID);
					using (SqlDataReader sqlReader = SqlServerHelper.ExecuteQueryR(sqlJobConnection, cmd))
					{
						while (sqlReader.Read())
						{
							localjobNextRun = sqlReader.ReadColumn<DateTime>("next_run");
							if (DateTime.MinValue.Equals(localjobNextRun))
							{
								localjobNextRun = null;
							}
						}
					}
				}
			}
			catch (Exception)
			{
				// step is set, but the exception is rethrown unchanged. No chain row exists yet,
				// so nothing is rolled back here.
				step = "Schedule:";
				throw;
			}
			// Fills OriginalJobId from the root job. On failure it only logs, which leaves the
			// value empty for the check below.
			GetOriginalJobId(jobchain);

			try
			{
				if (String.IsNullOrEmpty(jobchain.OriginalJobId))
				{
					Logger.ErrorFormat("Error creating the job chain {0}. The Original job id of root job for chain '" +
									   jobchain.Name + "' is missing");
					throw new Exception();
				}
				// A fresh chain is inserted with status Unknown. Scheduled and run details are not
				// copied, so AddJobChain sends the default Scheduled value and the Unknown
				// last-run outcome.
				var tJobchain = new JobChain
				                	{
				                		Status = JobChainStatus.Unknown,
				                		Enabled = jobchain.Enabled,
				                		Name = jobchain.Name,
				                		JobCount = jobchain.JobCount,
				                		InstanceCount = jobchain.InstanceCount,
				                		RootJobID = jobchain.RootJobID,
				                		InstanceId = jobchain.InstanceId,
				                		Description = jobchain.Description,
				                		OriginalJobId = jobchain.OriginalJobId
				                	};

				jobChain = AddJobChain(tJobchain, localjobNextRun);
				ISqlConnection localSql = SqlServerHelper.OpenConnection(sqlServerConnectionInfo);

				try
				{
					var alertId = 0;

					try
					{
						if (jobchain.Alerts != null)
						{
							foreach (JobChainAlert item in jobchain.Alerts)
							{
								// Each alert is tied to the new chain id before its insert command
								// is built.
								item.jobChainID = jobChain.Id;
								this.ProcessJobChainAlertToCreate(item);
								cmd = DaoUtils.Instance.CreateAddJobChainAlert(item);
								// Added Normalize to encode diacritics to UTF-16 codification
								SqlServerHelper.ExecuteScalar(localSql, cmd.Normalize());

								// The new alert's id is taken as the table-wide maximum read right
								// after the insert.
								cmd = string.Format(GET_LAST_ALERT_ID);
								using (SqlDataReader sqlReader = SqlServerHelper.ExecuteQueryR(localSql, cmd))
								{
									while (sqlReader.Read())
									{
										alertId = sqlReader.ReadColumn<int>("maxval");
									}
								}
								item.Id = alertId;
							}
						}
					}
					catch (Exception)
					{
						step = "Alerts:";
						throw;
					}
				}
				finally
				{
					if (localSql != null)
					{
						localSql.Dispose();
					}
				}
			}
			catch (Exception ex)
			{
				// Rolls back by deleting whatever chain carries the requested name, then reports
				// for example "Alerts: <message>", or " <message>" with a leading space when no
				// step was set.
				DeleteJobChain(jobchain.Name);
				ExceptionLogger.Log(Logger, ex.Message, ex);
				throw new DAOException(String.Format("{0} {1}", step, ex.Message), ex);
			}

			return jobChain;
		}

		/// <summary>
		/// Shifts all four times by the offset in minutes before writing them; 22:00 with an offset
		/// of -60 is stored as 21:00. The update applies to every alert row whose jobchain_id
		/// equals the alert argument. Errors are rethrown unchanged.
		/// </summary>
		private void UpdateDateTimeJobChainAlerts(int alert, ISqlConnection sqlConnection, DateTime chainStartDateTime, DateTime chainEndDateTime, DateTime jobStartDateTime, DateTime jobEndDateTime, int instanceDataOffSet)
		{
			DateTime chainStDate = chainStartDateTime.AddMinutes(instanceDataOffSet);
			DateTime chainEnDate = chainEndDateTime.AddMinutes(instanceDataOffSet);
			DateTime jobStDate = jobStartDateTime.AddMinutes(instanceDataOffSet);
			DateTime jobEnDate = jobEndDateTime.AddMinutes(instanceDataOffSet);

			var cmd = String.Format(UPDATE_JOBCHAINALERTS_DATETIME, chainStDate, chainEnDate, jobStDate, jobEnDate, alert);

			try
			{
				using (SqlDataReader sqlReader = SqlServerHelper.ExecuteQueryR(sqlConnection, cmd))
				{
					while (sqlReader.Read()) { }
				}
			}
			catch (Exception)
			{
				throw;
			}
		}

		/// <summary>
		/// Sets jobchain.jobName from the local job row. No row leaves the name as it was, and
		/// errors are only logged, so callers carry on with whatever name was there.
		/// </summary>
		private void GetRootJobName(int jobid, JobChain jobchain)
		{
			ISqlConnection sqlCon = SqlServerHelper.OpenConnection(sqlServerConnectionInfo);

			try
			{
				string cmd = string.Format(GET_JOB_NAME, jobid);
				using (SqlDataReader sqlReader = SqlServerHelper.ExecuteQueryR(sqlCon, cmd))
				{
					while (sqlReader.Read())
					{
						jobchain.jobName = sqlReader.ReadColumn<String>("name").ToString();
					}
				}
			}
			catch (Exception ex)
			{
				Logger.ErrorFormat("Error getting the job Name");
				ExceptionLogger.Log(Logger, ex.Message, ex);
			}
		}

		/// <summary>
		/// Sets OriginalJobId from the root job's original_job_id, with the last row winning.
		/// Errors are logged, and the value is left unchanged.
		/// </summary>
		private void GetOriginalJobId(JobChain jobchain)
		{
			ISqlConnection sqlJobConnection = SqlServerHelper.OpenConnection(sqlServerConnectionInfo);

			try
			{
				string cmd = String.Format(GET_ORIGINAL_JOB_ID, jobchain.RootJobID);
				using (SqlDataReader sqlReader = SqlServerHelper.ExecuteQueryR(sqlJobConnection, cmd))
				{
					while (sqlReader.Read())
					{
						jobchain.OriginalJobId = ((Guid)sqlReader["original_job_id"]).ToString();
					}
				}
			}
			catch (Exception ex)
			{
				Logger.ErrorFormat("Error getting the original job id for the job chain {0}", jobchain.Name);
				ExceptionLogger.Log(Logger, ex.Message, ex);
			}
		}

		public JobChain AddJobChain(JobChain jobchain, DateTime? rootJobNextRun)
		{
			JobChain resJobChain = null;
			try
			{
				var dbParams = new List<SqlParameter>();
				// A size above zero selects the sized NewParameter overload; 0 selects the
				// overload without a size.
				Action<string, SqlDbType, int, object> addParameter = (name, paramType, size, value) =>
				{
					dbParams.Add(size > 0
									 ? SqlServerHelper.NewParameter(name, paramType, size, value)
									 : SqlServerHelper.NewParameter(name, paramType, value));
				};
				using (ISqlConnection sqlConnection = SqlServerHelper.OpenConnection(sqlServerConnectionInfo))
				{
					addParameter("@Name", SqlDbType.NVarChar, 256, jobchain.Name);
					addParameter("@Description", SqlDbType.NVarChar, 2000, jobchain.Description);
					addParameter("@RootJob_ID", SqlDbType.Int, 0, jobchain.RootJobID);
					addParameter("@Status", SqlDbType.Int, 0, (int)jobchain.Status);
					addParameter("@Enabled", SqlDbType.Bit, 0, jobchain.Enabled);
					addParameter("@Scheduled", SqlDbType.Bit, 0, jobchain.Scheduled);
					addParameter("@Original_Job_ID", SqlDbType.UniqueIdentifier, 0, new Guid(jobchain.OriginalJobId));
					addParameter("@Instance_ID", SqlDbType.Int, 0, jobchain.InstanceId);
					addParameter("@Next_Run", SqlDbType.DateTime, 0, rootJobNextRun);
					// Without run details only the outcome is sent, as Unknown; last run, duration
					// and start time are left out.
					if (jobchain.JobChainRunDetails != null)
					{
						addParameter("@Last_Run", SqlDbType.DateTime, 0, jobchain.JobChainRunDetails.LastRun);
						addParameter("@Last_Run_Duration", SqlDbType.BigInt, 0, jobchain.JobChainRunDetails.RunDuration);
						addParameter("@Last_Run_Outcome", SqlDbType.Int, 0, (int)jobchain.JobChainRunDetails.LastRunOutcome);
						addParameter("@Start_Datetime", SqlDbType.DateTime, 0, jobchain.JobChainRunDetails.StartTime);
					}
					else
					{
						addParameter("@Last_Run_Outcome", SqlDbType.Int, 0, (int)RunOutcomeChain.Unknown);
					}
					SqlDataReader sqlReader =
						SqlServerHelper.ExecuteStoredProcedureQueryR(
							sqlConnection, "p_AddUpdateJobChain",
							dbParams.ToArray());
					using (sqlReader)
					{
						while (sqlReader.Read())
						{
							resJobChain = jobchain;
							resJobChain.Id = sqlReader.ReadColumn<int>("jobchain_id");
							break;
						}
					}
				}
			}
			catch (Exception ex)
			{
				throw new DAOException(ex.Message, ex.InnerException);
			}

			return resJobChain;
		}

		/// <summary>
		/// Stores each relation with p_AddJobRelationship on one connection. Returns the relations
		/// for which the procedure returned a relation_id, with RelationID filled in. The caller's
		/// objects are changed: RelationID and, for new nodes, SuccessorNodeID are written back
		/// into them.
		/// </summary>
		public IList<JobChainRelation> AddJobToJobChain(
			IList<JobChainRelation> jobRelationship, int jobChainID)
		{
			int nodeValue = 0;
			var jobChainRelation = new List<JobChainRelation>(3);
			try
			{
				var dbParams = new List<SqlParameter>();
				Action<string, SqlDbType, int, object> addParameter = (name, paramType, size, value) =>
				{
					dbParams.Add(size > 0
									 ? SqlServerHelper.NewParameter(name, paramType, size, value)
									 : SqlServerHelper.NewParameter(name, paramType, value));
				};
				using (ISqlConnection sqlConnection = SqlServerHelper.OpenConnection(sqlServerConnectionInfo))
				{
					foreach (JobChainRelation item in jobRelationship)
					{
						dbParams.Clear();
						// SuccessorNodeID 0 asks for a new node number, the table-wide maximum
						// plus one; a maximum of 41 gives 42. The maximum is read again for each
						// such item, after the previous item's procedure call.
						if (item.SuccessorNodeID == 0)
						{
							nodeValue = GetLastNodeValue(item);
							item.SuccessorNodeID = nodeValue + 1;
						}
						addParameter("@SuccessorNodeID", SqlDbType.Int, 0, item.SuccessorNodeID);
						addParameter("@PredecessorNodeID", SqlDbType.Int, 0, item.PredecessorNodeID);
						addParameter("@JobChainID", SqlDbType.Int, 0, jobChainID);
						addParameter("@PredecessorJobID", SqlDbType.Int, 0, item.PredecessorJobId);
						addParameter("@SuccessorJobID", SqlDbType.Int, 0, item.SuccessorJobId);
						addParameter("@RootJobID", SqlDbType.Int, 0, item.RootJobId);
						addParameter("@ChainLevel", SqlDbType.Int, 0, item.Level);
						addParameter("@Xcoordinate", SqlDbType.Int, 0, item.Xcoordinate);
						addParameter("@Ycoordinate", SqlDbType.Int, 0, item.Ycoordinate);
						// Original GUIDs are sent only for job ids above 0, so a relation with no
						// predecessor job sends no @Original_Predecessor_Job_ID. If the job is
						// missing, the lookup returns an empty string, new Guid throws, and the
						// whole call fails.
						if (item.SuccessorJobId > 0)
						{
							addParameter("@Original_Successor_Job_ID", SqlDbType.UniqueIdentifier, 0, new Guid(GetOriginalSuccessorIdPredecessorID(item.SuccessorJobId)));
						}
						if (item.PredecessorJobId > 0)
						{
							addParameter("@Original_Predecessor_Job_ID", SqlDbType.UniqueIdentifier, 0, new Guid(GetOriginalSuccessorIdPredecessorID(item.PredecessorJobId)));
						}
						addParameter("@Condition", SqlDbType.Int, 0, (int)item.Condition);
						SqlDataReader sqlReader = SqlServerHelper.ExecuteStoredProcedureQueryR(
							sqlConnection, "p_AddJobRelationship",
							dbParams.ToArray());
						using (sqlReader)
						{
							while (sqlReader.Read())
							{
								item.RelationID = (sqlReader.ReadColumn<int>("relation_id"));
								jobChainRelation.Add(item);
							}
						}
					}
				}
			}
			catch (Exception ex)
			{
				throw new DAOException(ex.Message, ex.InnerException);
			}

			return jobChainRelation;
		}

		/// <summary>
		/// Looks up a job's original_job_id as a GUID string. A missing job or a query error is
		/// logged and yields an empty string instead of an exception. Every caller passes the
		/// result to new Guid, which throws FormatException for an empty string.
		/// </summary>
		private string GetOriginalSuccessorIdPredecessorID(int ID)
		{
			ISqlConnection sqlCon = SqlServerHelper.OpenConnection(sqlServerConnectionInfo);

			var guidID = "";

			try
			{
				string cmd = String.Format(GET_ORIGINAL_JOB_ID, ID);
				using (SqlDataReader sqlReader = SqlServerHelper.ExecuteQueryR(sqlCon, cmd))
				{
					if (sqlReader.HasRows)
					{
						while (sqlReader.Read())
						{
							guidID = ((Guid)sqlReader["original_job_id"]).ToString();
						}
					}
					else
					{
						Logger.ErrorFormat("Error accessing original job id. Job with id not found : ", ID);
						throw new DAOException();
					}
				}
			}
			catch (Exception ex)
			{
				Logger.ErrorFormat("Error getting the original job_id for Job id : ", ID);
				ExceptionLogger.Log(Logger, ex.Message, ex);
			}

			return guidID;
		}

		/// <summary>
		/// Updates a chain in this order: root job name, each remote schedule through EditSchedule,
		/// each alert through EditAlert, the root job's next run from the local job table, then the
		/// repository row. A failure in the schedule or alert step is reported with the prefix
		/// "Schedule:" or "Alerts:". Nothing done before the failure is undone.
		/// </summary>
		public void UpdateJobChain(JobChain jobchain, InstanceConnection instanceConnection)
		{
			String cmd = String.Empty;
			string step = String.Empty;
			DateTime? nextRun = null;

			SqlServerConnectionInfo sqlConnectionInfo = GetSqlConnectionInfo(instanceConnection, "msdb");

			var instanceDao = new InstanceDAO(sqlServerConnectionInfo);

			ISqlConnection localSql = SqlServerHelper.OpenConnection(sqlServerConnectionInfo);

			try
			{
				// Opens and closes an msdb connection to the instance; the schedule edits below
				// open their own connections from the same info.
				using (SqlServerHelper.OpenConnection(sqlConnectionInfo))
				{
					GetRootJobName(jobchain.RootJobID, jobchain);
					try
					{
						if (jobchain.RemoteSchedule != null)
						{
							foreach (Schedule item in jobchain.RemoteSchedule)
							{
								EditSchedule(jobchain.jobName, sqlConnectionInfo, item);
							}
						}
					}
					catch (Exception)
					{
						step = "Schedule:";
						throw;
					}

					try
					{
						if (jobchain.Alerts != null)
						{
							foreach (JobChainAlert item in jobchain.Alerts)
							{
								item.jobChainID = jobchain.Id;
								this.EditAlert(jobchain, cmd, sqlServerConnectionInfo, item);
							}
						}
					}
					catch (Exception)
					{
						step = "Alerts:";
						throw;
					}

					try
					{
						ISqlConnection sqlCon = SqlServerHelper.OpenConnection(sqlServerConnectionInfo);

						cmd = String.Format(GET_RUN_DETAILS_OF_JOB, jobchain.RootJobID);

						using (SqlDataReader sqlReader = SqlServerHelper.ExecuteQueryR(sqlCon, cmd))
						{
							while (sqlReader.Read())
							{
								// Any root job row sets HasSchedule, so UpdateJobChainInRepository
								// will send @Next_Run and @Start_Datetime. JobChainRunDetails must
								// therefore be non-null on the argument.
								jobchain.HasSchedule = true;
								nextRun = sqlReader.ReadColumn<DateTime>("next_run");
								if (DateTime.MinValue.Equals(nextRun))
								{
									jobchain.JobChainRunDetails.NextRun = null;
								}
								else
								{
									jobchain.JobChainRunDetails.NextRun = nextRun;
								}
							}
						}
						sqlCon.Close();
						// A non-null NewName replaces Name, so the repository update below stores
						// the new name.
						if (jobchain.NewName != null)
						{
							cmd = String.Format("{0}, {1} = N'{2}'", cmd, NEW_NAME, jobchain.NewName);
							jobchain.Name = jobchain.NewName;
						}
					}
					catch (Exception ex)
					{
						ExceptionLogger.Log(Logger, "Error while retrieving next run of root job" + ex.Message, ex);
						throw new DAOException(string.Format("{0} {1}", step, ex.Message), ex);
					}

					UpdateJobChainInRepository(jobchain);
				}
			}
			catch (Exception ex)
			{
				throw new DAOException(string.Format("{0} {1}", step, ex.Message), ex);
			}
		}

		/// <summary>
		/// Applies one schedule change on the instance according to its status: New adds a schedule
		/// bound to the job, Updated edits an existing one, Picked attaches one, and Deleted
		/// detaches one. Other statuses do nothing. Returns the new schedule id for New and -1
		/// otherwise.
		/// </summary>
		private int EditSchedule(string jobName, SqlServerConnectionInfo sqlConnectionInfo, Schedule item)
		{
			String cmd;
			int jobSchedueId = -1;

			switch (item.Status)
			{
				case EditStatus.New:
					cmd = DaoUtils.Instance.CreateAddJobSchedule(item,
						string.Format("{0} = {0}", JOB_NAME),
						string.Format("{0} = {0}", NAME));

					Logger.DebugFormat("Create job schedule command. Job name {0} Command: {1}",
									   jobName, cmd);

					jobSchedueId = ExecuteAddSchedule(sqlConnectionInfo, cmd,
						SqlServerHelper.NewParameter(JOB_NAME, SqlDbType.NVarChar, jobName ?? string.Empty),
						SqlServerHelper.NewParameter(NAME, SqlDbType.NVarChar, item.Name ?? string.Empty));
					break;
				case EditStatus.Updated:

					//Verify if the remote schedule is attach, someone could have detach from the remote jobserver
					if (!IsScheduleAttchedToJob(sqlConnectionInfo, jobName, item.RemoteId.ToString()))
					{
						// The schedule is attached first by recursing with status Picked, and the
						// update then still runs. The item keeps the Picked status afterwards.
						item.Status = EditStatus.Picked;
						EditSchedule(jobName, sqlConnectionInfo, item);
					}

					// The update command is extended with ", @new_name = @new_name, @schedule_id =
					// <RemoteId>"; RemoteId 15 gives "@schedule_id = 15". Only the name is bound
					// as a parameter.
					cmd = DaoUtils.Instance.CreateUpdateJobSchedule(item);
					cmd = String.Format("{0}, {1} = {1}", cmd, NEW_NAME);
					cmd = string.Format("{0}, {1} = {2}", cmd, SCHEDULE_ID, item.RemoteId);

					Logger.DebugFormat("Update job schedule command. Job name {0} Command: {1}",
									   jobName, cmd);

					ExecuteCommand(sqlConnectionInfo, cmd,
						SqlServerHelper.NewParameter(NEW_NAME, SqlDbType.NVarChar, item.Name ?? string.Empty));
					break;
				case EditStatus.Picked:
					cmd = DaoUtils.Instance.CreateAttachSchedule(item.RemoteId, jobName);

					Logger.DebugFormat("Pick job schedule command. Job name {0} Command: {1}",
									   jobName, cmd);

					SqlServerHelper.ExecuteScalar(sqlConnectionInfo, cmd);
					break;
				case EditStatus.Deleted:
					cmd = DaoUtils.Instance.CreateDetachSchedule(item.RemoteId, jobName);

					Logger.DebugFormat("Delete job schedule command. Job name {0} Command: {1}",
									   jobName, cmd);

					SqlServerHelper.ExecuteScalar(sqlConnectionInfo, cmd);
					break;
			}

			return jobSchedueId;
		}

		/// <summary>
		/// Runs an add-schedule command and reads schedule_id from the first row. The result of
		/// Read is not checked, so the column read assumes the command returned a row. Any failure
		/// becomes a DAOException.
		/// </summary>
		private int ExecuteAddSchedule(SqlServerConnectionInfo connectionInfo, string cmd)
		{
			int scheduleId;
			try
			{
				using (ISqlConnection sqlConnection = SqlServerHelper.OpenConnection(connectionInfo))
				{
					using (SqlDataReader sqlReader = SqlServerHelper.ExecuteQueryR(sqlConnection, cmd))
					{
						sqlReader.Read();
						// There is only one result expected which is a sucessful addition operation.
						scheduleId = sqlReader.ReadColumn<int>("schedule_id");
					}
				}
			}
			catch (Exception ex)
			{
				throw new DAOException(ex.Message, ex);
			}
			return scheduleId;
		}

		/// <summary>
		/// Same as the overload above but with bound parameters; EditSchedule uses it for new
		/// schedules.
		/// </summary>
		private int ExecuteAddSchedule(SqlServerConnectionInfo connectionInfo, string cmd, params SqlParameter[] parameters)
		{
			int scheduleId;
			try
			{
				using (ISqlConnection sqlConnection = SqlServerHelper.OpenConnection(connectionInfo))
				{
					using (SqlDataReader sqlReader = SqlServerHelper.ExecuteQueryR(sqlConnection, cmd, parameters))
					{
						sqlReader.Read();
						// There is only one result expected which is a sucessful addition operation.
						scheduleId = sqlReader.ReadColumn<int>("schedule_id");
					}
				}
			}
			catch (Exception ex)
			{
				throw new DAOException(ex.Message, ex);
			}
			return scheduleId;
		}

		/// <summary>
		/// Opens a connection for one command and closes it afterwards.
		/// </summary>
		private static void ExecuteCommand(SqlServerConnectionInfo connectionInfo, string cmd, params SqlParameter[] parameters)
		{
			using (ISqlConnection sqlConnection = SqlServerHelper.OpenConnection(connectionInfo))
			{
				ExecuteCommand(sqlConnection, cmd, parameters);
			}
		}

		/// <summary>
		/// Drains the reader so the whole command runs; any rows it returns are discarded.
		/// </summary>
		private static void ExecuteCommand(ISqlConnection sqlConnection, string cmd, params SqlParameter[] parameters)
		{
			using (SqlDataReader sqlReader = SqlServerHelper.ExecuteQueryR(sqlConnection, cmd, parameters))
			{
				while (sqlReader.Read()) { }
			}
		}

		/// <summary>
		/// Returns true when the verification query gives a nonzero schedule_id for the job and
		/// schedule. The first row is read without checking Read's result. A failure becomes a
		/// DAOException carrying only the message.
		/// </summary>
		private bool IsScheduleAttchedToJob(SqlServerConnectionInfo instanceConnectionInfo, string jobName,
											string remoteScheduleId)
		{
			int scheduleId;
			try
			{
				string cmd = DaoUtils.Instance.CreateVerifiedScheduleIsAttachedToJob(jobName, remoteScheduleId);

				using (ISqlConnection sqlConnection = SqlServerHelper.OpenConnection(instanceConnectionInfo))
				{
					using (var reader = SqlServerHelper.ExecuteQueryR(sqlConnection, cmd))
					{
						reader.Read();
						// There is only one result expected which is to verify if the schedule exist or not.
						scheduleId = reader.ReadColumn<int>("schedule_id");
					}
				}
			}
			catch (Exception ex)
			{
				throw new DAOException(ex.Message);
			}

			if (scheduleId != 0)
			{
				return true;
			}
			return false;
		}

		public JobChain UpdateJobChainInRepository(JobChain jobchain)
		{
			JobChain updatedJobChain = null;
			int rows = 0;

			try
			{
				var dbParams = new List<SqlParameter>();
				Action<string, SqlDbType, int, object> addParameter = (name, paramType, size, value) =>
				{
					dbParams.Add(size > 0
									 ? SqlServerHelper.NewParameter(name, paramType, size, value)
									 : SqlServerHelper.NewParameter(name, paramType, value));
				};
				using (ISqlConnection sqlConnection = SqlServerHelper.OpenConnection(sqlServerConnectionInfo))
				{
					addParameter("@JobChain_ID", SqlDbType.Int, 0, jobchain.Id);
					addParameter("@Name", SqlDbType.NVarChar, 256, jobchain.Name);
					addParameter("@Description", SqlDbType.NVarChar, 2000, jobchain.Description);
					addParameter("@RootJob_ID", SqlDbType.Int, 0, jobchain.RootJobID);
					addParameter("@Status", SqlDbType.Int, 0, (int)jobchain.Status);
					addParameter("@Enabled", SqlDbType.Bit, 0, jobchain.Enabled);
					addParameter("@Scheduled", SqlDbType.Bit, 0, jobchain.Scheduled);
					// An unknown root job makes the lookup return an empty string, so new Guid
					// throws and the update fails.
					addParameter("@Original_Job_ID", SqlDbType.UniqueIdentifier, 0, new Guid(GetOriginalSuccessorIdPredecessorID(jobchain.RootJobID)));
					addParameter("@Instance_ID", SqlDbType.Int, 0, jobchain.InstanceId);
					if (jobchain.HasSchedule)
					{
						addParameter("@Next_Run", SqlDbType.DateTime, 0, jobchain.JobChainRunDetails.NextRun);
						addParameter("@Start_Datetime", SqlDbType.DateTime, 0, jobchain.JobChainRunDetails.StartTime);
					}
					SqlDataReader sqlReader =
						SqlServerHelper.ExecuteStoredProcedureQueryR(
							sqlConnection, "p_AddUpdateJobChain",
							dbParams.ToArray());
					using (sqlReader)
					{
						while (sqlReader.Read())
						{
							rows = sqlReader.ReadColumn<int>("affected_rows");
							break;
						}
					}
				}
			}
			catch (Exception ex)
			{
				throw new DAOException(ex.Message, ex.InnerException);
			}

			if (rows > 0)
			{
				updatedJobChain = jobchain;
			}
			else
				throw new DAOException("Job Chain wasn't found");
			return updatedJobChain;
		}

		/// <summary>
		/// Saves changed and new relations with p_UpdateJobRelationship, then deletes removed ones
		/// with p_DeleteRelationship, and returns every relation of the chain read back afterwards.
		/// The read-back sits in finally, so it also runs when saving fails, but in that case the
		/// caller gets the DAOException instead of the list.
		/// </summary>
		public IList<JobChainRelation> UpdateJobToJobChain(UpdateJobChainRelation updateRelation, int jobChainID)
		{
			int nr = 0;
			int tempnr = 0;
			int updatedRows = 0;
			int deletedRows = 0;
			var jobChainRelation = new List<JobChainRelation>(3);

			try
			{
				var dbParams = new List<SqlParameter>();
				Action<string, SqlDbType, int, object> addParameter = (name, paramType, size, value) =>
				{
					dbParams.Add(size > 0
									 ? SqlServerHelper.NewParameter(name, paramType, size, value)
									 : SqlServerHelper.NewParameter(name, paramType, value));
				};
				using (ISqlConnection sqlConnection = SqlServerHelper.OpenConnection(sqlServerConnectionInfo))
				{
					if (updateRelation.jobRelationship != null)
					{
						foreach (JobChainRelation item in updateRelation.jobRelationship)
						{
							dbParams.Clear();
							addParameter("@RelationID", SqlDbType.Int, 0, item.RelationID);
							addParameter("@SuccessorNodeID", SqlDbType.Int, 0, item.SuccessorNodeID);
							addParameter("@PredecessorNodeID", SqlDbType.Int, 0, item.PredecessorNodeID);
							addParameter("@JobChainID", SqlDbType.Int, 0, jobChainID);
							addParameter("@PredecessorJobID", SqlDbType.Int, 0, item.PredecessorJobId);
							addParameter("@SuccessorJobID", SqlDbType.Int, 0, item.SuccessorJobId);
							addParameter("@RootJobID", SqlDbType.Int, 0, item.RootJobId);
							addParameter("@ChainLevel", SqlDbType.Int, 0, item.Level);
							addParameter("@Xcoordinate", SqlDbType.Int, 0, item.Xcoordinate);
							addParameter("@Ycoordinate", SqlDbType.Int, 0, item.Ycoordinate);
							if (item.SuccessorJobId > 0)
							{
								addParameter("@Original_Successor_Job_ID", SqlDbType.UniqueIdentifier, 0, new Guid(GetOriginalSuccessorIdPredecessorID(item.SuccessorJobId)));
							}
							if (item.PredecessorJobId > 0)
							{
								addParameter("@Original_Predecessor_Job_ID", SqlDbType.UniqueIdentifier, 0, new Guid(GetOriginalSuccessorIdPredecessorID(item.PredecessorJobId)));
							}
							addParameter("@Condition", SqlDbType.Int, 0, (int)item.Condition);
							using (SqlDataReader sqlReader = SqlServerHelper.ExecuteStoredProcedureQueryR(
								sqlConnection, "p_UpdateJobRelationship", dbParams.ToArray()))
							{
								while (sqlReader.Read())
								{
									// RelationID 0 marks a new relation; the procedure returns its
									// id, which is written back into the item. For existing
									// relations the affected-row count is summed for the error
									// log.
									if (item.RelationID == 0)
									{
										item.RelationID = sqlReader.ReadColumn<int>("relation_id");
									}
									else
									{
										nr = sqlReader.ReadColumn<int>("affected_rows");
										updatedRows += nr;
									}
								}
							}
						}
					}
					if (updateRelation.deletedRelation != null)
					{
						foreach (JobChainRelation item in updateRelation.deletedRelation)
						{
							var param = new[]
							            	{
							            		SqlServerHelper.NewParameter("@RelationID", SqlDbType.Int,
							            		                             item.RelationID)
							            	};
							var sqlReader =
								SqlServerHelper.ExecuteStoredProcedureQueryR(
									sqlConnection, "p_DeleteRelationship", param);

							using (sqlReader)
							{
								while (sqlReader.Read())
								{
									tempnr = sqlReader.ReadColumn<int>("affected_rows");
									deletedRows += tempnr;
								}
							}
						}
					}
				}
			}
			catch (Exception ex)
			{
				// The running totals show how far the update got before it failed.
				Logger.ErrorFormat(
					"Error updating job relation for chain. Total effected rows: " + updatedRows +
					" and total deleted rows: " + deletedRows
					);
				ExceptionLogger.Log(Logger, ex.Message, ex);
				throw new DAOException(ex.Message, ex.InnerException);
			}
			finally
			{
				string cmd = String.Format(GET_ALL_RELATIONSHIP, jobChainID);

				ISqlConnection sqlJobConnection = SqlServerHelper.OpenConnection(sqlServerConnectionInfo);

				using (SqlDataReader sqlReader = SqlServerHelper.ExecuteQueryR(sqlJobConnection, cmd))
				{
					while (sqlReader.Read())
					{
						jobChainRelation.Add(new JobChainRelation(
												(sqlReader.ReadColumn<int>("relation_id")),
												(sqlReader.ReadColumn<int>("successornode_id")),
												sqlReader.ReadColumn<int>("predecessornode_id"),
												sqlReader.ReadColumn<int>("predecessorjob_id"),
												sqlReader.ReadColumn<int>("successorjob_id"),
												sqlReader.ReadColumn<int>("rootjob_id"),
												sqlReader.ReadColumn<int>("jobchain_level"),
												sqlReader.ReadColumn<int>("successor_x_coordinate"),
												sqlReader.ReadColumn<int>("successor_y_coordinate"),
												sqlReader.ReadColumn<JobChainRelationCondition>(
													"successor_execution_condition")
												)
								);
					}
				}
				sqlJobConnection.Close();
			}

			return jobChainRelation;
		}

		/// <summary>
		/// Clears NewName when it equals Name ignoring case; for example, Name "Nightly" with
		/// NewName "NIGHTLY" leaves no new name for the command builders. A null Name or NewName
		/// leaves both unchanged.
		/// </summary>
		private void ProcessJobChainAlertToCreate(
			JobChainAlert alert)
		{
			if (alert.Name != null && alert.NewName != null && alert.NewName.Equals(alert.Name, StringComparison.InvariantCultureIgnoreCase))
			{
				alert.NewName = null;
			}
		}

		/// <summary>
		/// Returns the table-wide maximum successor node id, or 0 when the query fails or yields no
		/// row.
		/// </summary>
		private int GetLastNodeValue(JobChainRelation detail)
		{
			int maxValue = 0;
			ISqlConnection sqlCon = SqlServerHelper.OpenConnection(sqlServerConnectionInfo);

			try
			{
				string cmd = String.Format(GET_NODE_VALUE);
				using (SqlDataReader sqlReader = SqlServerHelper.ExecuteQueryR(sqlCon, cmd))
				{
					while (sqlReader.Read())
					{
						maxValue = sqlReader.ReadColumn<int>("maxval");
					}
				}
			}
			catch (Exception ex)
			{
				Logger.ErrorFormat("Error getting job Node id for job chain:", (object)detail.JobChainId);
				ExceptionLogger.Log(Logger, ex.Message, ex);
			}
			sqlCon.Close();

			return maxValue;
		}

		/// <summary>
		/// Scheduler pass. It loads every chain with its root job's next and last run and the
		/// chain's status, enabled flag and last trigger time. It then starts a background run for
		/// each chain that is enabled, not Executing, has a next run, and whose root job last ran
		/// at or after the chain was last triggered. An error for one chain is logged and the other
		/// chains still run; an error while loading the list ends the pass.
		/// </summary>
		public void TriggerChain()
		{
			Dictionary<int, int> status = new Dictionary<int, int>();
			int chainId;
			int rootJoId = 0;
			string cmd = string.Empty;
			string cmd1 = string.Empty;

			ISqlConnection sqlJobConnection = SqlServerHelper.OpenConnection(sqlServerConnectionInfo);
			try
			{
				cmd = String.Format(GET_JOBCHAIN);
				// Get the current job
				using (SqlDataReader sqlReader = SqlServerHelper.ExecuteQueryR(
					sqlJobConnection, cmd))
				{
					while (sqlReader.Read())
					{
						chainId = sqlReader.ReadColumn<int>("jobchain_id");
						rootJoId = sqlReader.ReadColumn<int>("rootjob_id");
						// status maps chain id to root job id; Dictionary.Add throws on a repeated
						// chain id, which ends the whole pass.
						status.Add(chainId, rootJoId);
					}
				}

				var ids = new List<JobChain>();
				foreach (KeyValuePair<int, int> kp in status)
				{
					var chain = new JobChain();
					chain.Id = kp.Key;

					cmd1 = string.Format(GET_RUN_DETAILS_OF_JOB, kp.Value);
					using (SqlDataReader sqlReader = SqlServerHelper.ExecuteQueryR(sqlJobConnection, cmd1))
					{
						while (sqlReader.Read())
						{
							chain.JobChainRunDetails = new JobChainRunDetails();
							chain.JobChainRunDetails.NextRun = sqlReader.ReadColumn<DateTime>("next_run");
							chain.JobChainRunDetails.jobLastRun = sqlReader.ReadColumn<DateTime>("last_run"); //it is from remote job
							chain.RootJobID = kp.Value;
						}
					}

					cmd = string.Format(GET_CHAIN_BY_ID, kp.Key);
					using (SqlDataReader sqlReader = SqlServerHelper.ExecuteQueryR(sqlJobConnection, cmd))
					{
						while (sqlReader.Read())
						{
							chain.Status = (JobChainStatus)sqlReader.ReadColumn<int>("status");
							chain.Enabled = sqlReader.ReadColumn<bool>("enabled");
							chain.lastTriggeredTime = sqlReader.ReadColumn<DateTime>("last_triggered_time");
						}
					}
					ids.Add(chain);
				}

				DateTime LocalCollectionTime = DateTime.MinValue;

				cmd1 = string.Format(GET_LAST_COLLECTED_TIME);
				using (SqlDataReader sqlReader = SqlServerHelper.ExecuteQueryR(sqlJobConnection, cmd1))
				{
					while (sqlReader.Read())
					{
						LocalCollectionTime = sqlReader.ReadColumn<DateTime>("recentCollected");
					}
				}

				foreach (JobChain jc in ids)
				{
					try
					{
					int rootInstanceId = 0;
					cmd1 = string.Format(GET_RUN_DETAILS_OF_JOB, jc.RootJobID);
					using (SqlDataReader sqlReader = SqlServerHelper.ExecuteQueryR(sqlJobConnection, cmd1))
					{
						while (sqlReader.Read())
						{
							rootInstanceId = sqlReader.ReadColumn<int>("instance_id");
						}
					}

					cmd1 = String.Format(GET_SCHEDULE_SECONDS, rootInstanceId);
					using (SqlDataReader sqlReader = SqlServerHelper.ExecuteQueryR(sqlJobConnection, cmd1))
					{
						while (sqlReader.Read())
						{
							sqlReader.ReadColumn<int>("scheduled_seconds");
						}
					}

					// Example: a last_triggered_time of 10:00:10 and a root last_run of 10:05:00
					// start the chain. After a run, UpdateStatusOfJobAndLastTriggered stores now
					// plus ten seconds, so the same last_run no longer qualifies. A chain whose
					// root job row is missing has no run details, and the check throws; the catch
					// below logs it.
					if (jc.Enabled == true && jc.Status != JobChainStatus.Executing)
					{
						DateTime nextToRun = DateTime.MinValue;
						if (!nextToRun.Equals(jc.JobChainRunDetails.NextRun) && jc.JobChainRunDetails.jobLastRun >= jc.lastTriggeredTime)
						{
							IList<JobChainRelation> JobList = GetJobChainDetail(jc.Id);
							// JobList[0] supplies the root job id for the whole chain. An empty
							// detail list throws here and is logged for this chain only.
							int rootjobId = JobList[0].RootJobId;
							int instanceid = 0;
							foreach (JobChainRelation item in JobList)
							{
								// instanceid stays 0 if no detail row has the root job's id.
								if (item.JobId == rootjobId)
								{
									instanceid = item.InstanceId;
									break;
								}
							}

							// The run starts on an unjoined thread, so TriggerChain returns while
							// chains are still running. The action asks for execution.
							var action = new JobChainAction();
							action.Action.Add("execute", "true");

							// An error on the thread goes no further: a service error is logged by
							// StartChainAndHandleAlerts, any other one here.
							new Thread(() =>
							{
								try { ServiceFacade.Instance.JobChainService.StartChainAndHandleAlerts(action, JobList, rootjobId, instanceid, true); }
								catch (ServiceException) { }
								catch (Exception e) { ExceptionLogger.Log(Logger, Messages.UnableToStartOrStop, e); }
							})
							{ Name = "Thread for jobchain id - " + rootjobId }.Start();
						}
					}
					}
					catch (Exception ex)
					{
						ExceptionLogger.Log(Logger, "Error triggering job chain " + jc.Id + ". " + ex.Message, ex);
					}
				}

			}
			catch (Exception ex)
			{
				ExceptionLogger.Log(Logger, "Error triggering job chains. " + ex.Message, ex);
			}
			finally
			{
				sqlJobConnection.Dispose();
			}
		}

		/// <summary>
		/// Copies scheduled and next_run from each chain's root job. Failures become a
		/// DAOException, and the connection is closed in finally.
		/// </summary>
		public void UpdateJobChainScheduleStatus()
		{
			ISqlConnection sqlCon = SqlServerHelper.OpenConnection(sqlServerConnectionInfo);

			string cmd = string.Empty;

			try
			{
				cmd = String.Format(UPDATE_CHAIN_SCHEDULE_STATUS);

				using (SqlDataReader sqlReader = SqlServerHelper.ExecuteQueryR(sqlCon, cmd))
				{
					while (sqlReader.Read()) { }
				}
			}
			catch (Exception ex)
			{
				throw new DAOException(ex.Message, ex);
			}
			finally
			{
				sqlCon.Close();
			}
		}

		/// <summary>
		/// Writes an alert change to the repository according to its status. New, Updated and
		/// Deleted all build their command with CreateAddJobChainAlert; any other status does
		/// nothing.
		/// </summary>
		private void EditAlert(JobChain remoteJobChain, string cmd, SqlServerConnectionInfo sqlConnectionInfo, JobChainAlert item)
		{
			switch (item.Status)
			{
				case JobChainAlertsStatus.New:
					item.jobChainID = remoteJobChain.Id;
					ProcessJobChainAlertToCreate(item);

					// A New alert that already has an id is skipped, so it is not inserted again.
					if (item.Id == 0)
					{
						cmd = DaoUtils.Instance.CreateAddJobChainAlert(item);

						Logger.DebugFormat("Create job alert command. Job name {0} Command: {1}", remoteJobChain.Name, cmd);

						// Added Normalize to encode diacritics to UTF-16 codification
						SqlServerHelper.ExecuteScalar(sqlConnectionInfo, cmd.Normalize());
					}
					break;
				case JobChainAlertsStatus.Updated:
					ProcessJobChainAlertToCreate(item);
					cmd = DaoUtils.Instance.CreateAddJobChainAlert(item);
					// Name takes NewName only after the command is built, so the command uses the
					// values as received.
					if (item.NewName != null)
					{
						item.Name = item.NewName;
					}

					Logger.DebugFormat("Update job alert command. Job name {0} Command: {1}", remoteJobChain.Name, cmd);

					SqlServerHelper.ExecuteScalar(sqlConnectionInfo, cmd);
					break;
				case JobChainAlertsStatus.Deleted:
					ProcessJobChainAlertToCreate(item);
					// Before a delete, the stored time windows are loaded into the item so the
					// command carries them.
					item = GetAlertRunDetails(item);
					cmd = DaoUtils.Instance.CreateAddJobChainAlert(item);

					Logger.DebugFormat("Delete job alert command. Job name {0} Command: {1}", remoteJobChain.Name, cmd);

					SqlServerHelper.ExecuteScalar(sqlConnectionInfo, cmd);
					break;
			}
		}

		/// <summary>
		/// Overwrites the item's four time-window fields with the stored row for its Id. No row
		/// leaves them unchanged, and a failure becomes a DAOException.
		/// </summary>
		private JobChainAlert GetAlertRunDetails(JobChainAlert alert)
		{
			String cmd = String.Empty;
			ISqlConnection sqlCon = SqlServerHelper.OpenConnection(sqlServerConnectionInfo);

			try
			{
				cmd = String.Format(GET_ALERT_BY_ID, alert.Id);
				using (SqlDataReader sqlReader = SqlServerHelper.ExecuteQueryR(sqlCon, cmd))
				{
					while (sqlReader.Read())
					{
						alert.jobChainStartDateTime = sqlReader.ReadColumn<DateTime>("jobchain_start_datetime");
						alert.jobChainEndDateTime = sqlReader.ReadColumn<DateTime>("jobchain_end_datetime");
						alert.jobStartDateTime = sqlReader.ReadColumn<DateTime>("job_start_datetime");
						alert.jobEndDateTime = sqlReader.ReadColumn<DateTime>("job_end_datetime");
					}
				}
			}
			catch (Exception ex)
			{
				throw new DAOException(ex.Message, ex);
			}
			return alert;
		}

		/// <summary>
		/// Counts default to 0 when the procedure returns no row; with several rows the last one
		/// wins.
		/// </summary>
		public JobChainSummary GetJobChainSummary()
		{
			var jobChainSummary = new JobChainSummary { Failed = 0, Total = 0 };

			try
			{
				using (ISqlConnection sqlConnection =
					SqlServerHelper.OpenConnection(sqlServerConnectionInfo))
				{
					SqlDataReader sqlReader =
						SqlServerHelper.ExecuteStoredProcedureQueryR(
							sqlConnection, "p_GetJobChainSummary");

					using (sqlReader)
					{
						while (sqlReader.Read())
						{
							jobChainSummary.Failed = sqlReader.ReadColumn<int>("failed");
							jobChainSummary.Total = sqlReader.ReadColumn<int>("total");
							jobChainSummary.DisabledJobChain = sqlReader.ReadColumn<int>("disabled_job_chain");
						}
					}
				}
			}
			catch (Exception ex)
			{
				throw new DAOException(ex.Message, ex);
			}

			return jobChainSummary;
		}

		/// <summary>
		/// Hands the stop details to p_UpdateHistoryWhenChainIsStopped. It returns the history id
		/// it was given, not one read from the procedure. Failures are logged at debug level only.
		/// </summary>
		private int UpdateJobChainHistoryWhenChainManuallyStopped(int jobChainId, JobChainStatus jobChainStatus,
					RunOutcomeChain runOutCome, DateTime startRunTime, string message, int jobchainhistoryid = 0)
		{

			try
			{
				using (ISqlConnection sqlConnection =
					SqlServerHelper.OpenConnection(sqlServerConnectionInfo))
				{
					SqlParameter[] parameters = {
						SqlServerHelper.NewParameter("@JobChain_ID", SqlDbType.Int, jobChainId),
						SqlServerHelper.NewParameter("@status", SqlDbType.Int, jobChainStatus),
						SqlServerHelper.NewParameter("@runoutcome", SqlDbType.Int, runOutCome),
						SqlServerHelper.NewParameter("@startruntime", SqlDbType.DateTime, startRunTime),
						SqlServerHelper.NewParameter("@message", SqlDbType.NVarChar, message),
						SqlServerHelper.NewParameter("@jobchainhistoryid", SqlDbType.Int, jobchainhistoryid)
					};
					SqlDataReader sqlReader = SqlServerHelper.ExecuteStoredProcedureQueryR(sqlConnection,
						"p_UpdateHistoryWhenChainIsStopped", parameters);

					using (sqlReader)
					{
						sqlReader.Read();
					}
				}
			}
			catch (Exception ex)
			{
				Logger.DebugFormat("Error occured while updating Job Chain History. " + ex.Message);
			}
			return jobchainhistoryid;
		}

		/// <summary>
		/// Cancels a running chain. It opens a Canceled history row and sends the given action to
		/// every listed job that its instance reports as Executing. It then closes open node and
		/// chain history through two procedures, marks the history "Execution Cancelled" and sets
		/// the chain to Canceled. Storing the history id in chainCancelledHistoryId lets a run loop
		/// on this same object find that message and skip writing its own outcome. Any failure
		/// records Error instead.
		/// </summary>
		public void StopJobChain(int jobChainId, IList<JobChainRelation> jobList, JobChainAction jobChainAction)
		{
			int jobchainhistoryid = 0;
			var jobAction = new JobAction();
			try
			{
				// History id 0 asks AddUpdateJobChainHistory for a new row; the returned id is
				// reused for every later write.
				jobchainhistoryid = AddUpdateJobChainHistory(jobChainId, JobChainStatus.Canceled,
					RunOutcomeChain.Unknown, System.DateTime.UtcNow, "JobChain Execution was manually stopped", 0);

				jobAction.Action = jobChainAction.Action;

				foreach (var job in jobList)
				{
					var CurrentJobStatus = this.GetJobStatus(job.InstanceId, job.JobName);
					// Each check opens a connection to the job's instance msdb. One unreachable
					// instance throws and sends the whole stop down the error path.
					if (CurrentJobStatus["current_execution_status"] == (int)JobStatus.Executing)
					{
						ServiceFacade.Instance.InstanceService.StartOrStopJob(job.InstanceId.ToString(), job.JobId.ToString(), jobAction);
					}
				}

				this.StopJob_JobChainNodeHistory(jobChainId);

				this.StopJobChain_JobChainHistory(jobChainId);

				// This message is the exact text that ContinueJobChainExecution compares against
				// to detect a cancel.
				this.UpdateJobChainHistoryWhenChainManuallyStopped(jobChainId, JobChainStatus.Canceled,
					RunOutcomeChain.Unknown, System.DateTime.UtcNow, "Execution Cancelled", jobchainhistoryid);

				this.UpdateJobChainStatus_JobChain(jobChainId, JobChainStatus.Canceled, RunOutcomeChain.Unknown,
					jobchainhistoryid);

				chainCancelledHistoryId = jobchainhistoryid;
			}
			catch (Exception ex)
			{
				chainCancelledHistoryId = jobchainhistoryid;
				Logger.DebugFormat("Exception occured while stopping job chain " + ex.Message);
				AddUpdateJobChainHistory(jobChainId, JobChainStatus.Error, RunOutcomeChain.Unknown,
					DateTime.UtcNow, "Error Occured", jobchainhistoryid);
				this.UpdateJobChainStatus_JobChain(jobChainId, JobChainStatus.Error, RunOutcomeChain.Unknown,
					jobchainhistoryid);
			}
		}

		/// <summary>
		/// Runs the stop procedure for the chain's node history; errors are only logged.
		/// </summary>
		private void StopJob_JobChainNodeHistory(int jobChainId)
		{
			try
			{
				using (ISqlConnection sqlConnection =
					SqlServerHelper.OpenConnection(sqlServerConnectionInfo))
				{
					SqlParameter[] parameters = {
							SqlServerHelper.NewParameter("@jobchainid", SqlDbType.Int, jobChainId),
					};

					SqlServerHelper.ExecuteStoredProcedureQueryR(sqlConnection,
						"p_StopJob_JobChainNodeHistory", parameters);
				}
			}
			catch (Exception ex)
			{
				Logger.DebugFormat("Exception occured while stopping job chain " + ex.Message);
			}
		}

		/// <summary>
		/// Runs the stop procedure for the chain's run history; errors are only logged.
		/// </summary>
		private void StopJobChain_JobChainHistory(int jobChainId)
		{
			try
			{
				using (ISqlConnection sqlConnection =
					SqlServerHelper.OpenConnection(sqlServerConnectionInfo))
				{
					SqlParameter[] parameters = {
							SqlServerHelper.NewParameter("@jobchainid", SqlDbType.Int, jobChainId),
					};

					SqlServerHelper.ExecuteStoredProcedureQueryR(sqlConnection,
						"p_StopJobChain_JobChainHistory", parameters);
				}
			}
			catch (Exception ex)
			{
				Logger.DebugFormat("Exception occured while stopping job chain " + ex.Message);
			}
		}

		/// <summary>
		/// Runs one chain synchronously. It finds the root row (JobId equal to rootjobId at level
		/// 0) and its level-1 successors, opens a history row, and starts the root job unless
		/// scheduled is true. It then marks the chain Executing, records the root node, and blocks
		/// in ContinueJobChainExecution until the chain ends. Alerts are evaluated once the stored
		/// status is no longer Executing, or after any failure, and are returned as one
		/// title-to-message dictionary per alert that fired.
		/// </summary>
		public List<Dictionary<string, string>> StartStopJobChain(int rootjobId, int instanceid, IList<JobChainRelation> JobList, JobChainAction jobchainAction, bool scheduled)
		{
			List<Dictionary<string, string>> AlertResult = new List<Dictionary<string, string>>();
			ISqlConnection sqlCon = SqlServerHelper.OpenConnection(sqlServerConnectionInfo);

			int level = 0;
			JobChain jobchain = null;
			var Action = new JobAction();
			string jobname = null;
			int isLeafNode = 0;
			var RunningJob = new Dictionary<JobChainRelation, List<JobChainRelation>>();

			// The root's successors are the rows at level 1 whose predecessor is the root job.
			var Successors = GetSuccessors(rootjobId, JobList, level);

			foreach (JobChainRelation Job in JobList)
			{
				// isLeafNode becomes 1 when the root has no successors. If no row matches,
				// RunningJob stays empty and the polling loop ends at once.
				if (Job.JobId == rootjobId && Job.Level == 0)
				{
					RunningJob.Add(Job, Successors);
					jobname = Job.JobName;
					if (Successors.Count != 0)
					{
						break;
					}
					isLeafNode = 1;
					break;
				}
			}

			// Without an "execute" key the job action stays empty. ContinueJobChainExecution
			// checks the same key and starts no successors either.
			if (jobchainAction.Action.ContainsKey("execute"))
			{
				Action.Action = jobchainAction.Action;
			}

			// JobList[0] identifies the chain for every history and status write. An empty list
			// throws here, before the try, so the exception reaches the caller.
			jobchain = GetJobChainByIdFull(JobList[0].JobChainId);

			int jobchainhistoryid = AddUpdateJobChainHistory(JobList[0].JobChainId, JobChainStatus.Unknown,
																RunOutcomeChain.Unknown, System.DateTime.UtcNow,
																"JobChain Execution is about to start", 0);

			var currRunningJobStatus = new Dictionary<string, int>();
			try
			{
				// When scheduled is true the root job is not started here; the run only follows
				// it.
				if (!scheduled)
				{
					Logger.Debug("Executing root job id - " + rootjobId.ToString());
					try
					{
						ServiceFacade.Instance.InstanceService.StartOrStopJob(instanceid.ToString(), rootjobId.ToString(), Action);
					}
					catch (Exception exRoot)
					{
						Logger.Error("Error occured while start or stop of the root job " + exRoot.Message);
						throw new DAOException(exRoot.Message, exRoot);
					}
				}
				AddUpdateJobChainHistory(JobList[0].JobChainId, JobChainStatus.Executing, RunOutcomeChain.Unknown,
											System.DateTime.UtcNow, "root job started", jobchainhistoryid);

				UpdateJobChainStatus_JobChain(JobList[0].JobChainId, JobChainStatus.Executing,
					RunOutcomeChain.Unknown, jobchainhistoryid);

				// Stores the chain's previous run duration as last_run_duration, using the
				// repository connection opened at the top.
				string cmd = string.Format(GET_LAST_RUN_DURATION_OF_CHAIN,
					jobchain.JobChainRunDetails.RunDuration, JobList[0].JobChainId);

				using (SqlDataReader sqlReader = SqlServerHelper.ExecuteQueryR(sqlCon, cmd))
				{
					while (sqlReader.Read())	{	}
				}

				currRunningJobStatus = GetJobStatus(instanceid, jobname);

				AddUpdateJobChainNodeHistory(jobchainhistoryid, JobList[0].JobChainId, JobList[0].SuccessorNodeID,
					rootjobId, currRunningJobStatus["current_execution_status"],
					currRunningJobStatus["last_run_outcome"], isLeafNode, DateTime.UtcNow,
					"Root job started");

				ContinueJobChainExecution(RunningJob, JobList, jobchainAction, jobchainhistoryid);
				// GetJobChainStatus returns Executing when the chain row is missing, which skips
				// the alerts.
				var chainStatus = GetJobChainStatus(JobList[0].JobChainId);
				if (!chainStatus.Equals(JobChainStatus.Executing))
				{
					AlertResult = CheckAndRaiseAlert(JobList[0].JobChainId, jobchainhistoryid);
				}

			}
			catch (Exception ex)
			{

				Logger.Error("Exception occured while start or stop job " + ex.Message);
				AddUpdateJobChainHistory(JobList[0].JobChainId, JobChainStatus.Error, RunOutcomeChain.Failed,
					DateTime.UtcNow, "Error occurred", jobchainhistoryid);
				UpdateJobChainStatus_JobChain(JobList[0].JobChainId, JobChainStatus.Error,
					RunOutcomeChain.Failed, jobchainhistoryid);

				// Node history status 2 with outcome 0 is the same pair written when a successor
				// fails to start.
				AddUpdateJobChainNodeHistory(jobchainhistoryid, JobList[0].JobChainId, JobList[0].SuccessorNodeID,
							rootjobId, 2, 0, isLeafNode, DateTime.UtcNow, ex.Message);

				UpdateStatusOfJobAndLastTriggered(JobList[0].JobChainId);

				AlertResult = CheckAndRaiseAlert(JobList[0].JobChainId, jobchainhistoryid);
			}
			return AlertResult;
		}

		/// <summary>
		/// History id 0 creates a row, and the procedure returns the new id in its first column. A
		/// nonzero id updates that row, and the returned value replaces it. On failure the method
		/// logs and returns the id it was given, so a failed create returns 0.
		/// </summary>
		private int AddUpdateJobChainHistory(int jobChainId, JobChainStatus jobChainStatus,
			RunOutcomeChain runOutCome, DateTime startRunTime, string message, int jobchainhistoryid = 0)
		{

			try
			{
				using (ISqlConnection sqlConnection =
					SqlServerHelper.OpenConnection(sqlServerConnectionInfo))
				{

					SqlParameter[] parameters = {
						SqlServerHelper.NewParameter("@jobchainid", SqlDbType.Int, jobChainId),
						SqlServerHelper.NewParameter("@status", SqlDbType.Int, jobChainStatus),
						SqlServerHelper.NewParameter("@runoutcome", SqlDbType.Int, runOutCome),
						SqlServerHelper.NewParameter("@startruntime", SqlDbType.DateTime, startRunTime),
						SqlServerHelper.NewParameter("@message", SqlDbType.NVarChar, message),
						SqlServerHelper.NewParameter("@jobchainhistoryid", SqlDbType.Int, jobchainhistoryid)
					};

					SqlDataReader sqlReader =
							SqlServerHelper.ExecuteStoredProcedureQueryR(
								sqlConnection, "p_AddUpdateJobChainHistory",
								parameters);
					using (sqlReader)
					{
						sqlReader.Read();
						jobchainhistoryid = Convert.ToInt32(sqlReader.GetValue(0));
					}
				}
			}
			catch (Exception ex)
			{
				Logger.DebugFormat("Error occured while updating Job Chain History. " + ex.Message);
			}
			return jobchainhistoryid;
		}

		/// <summary>
		/// Writes one node-history entry through p_AddUpdateJobChain_node_History. isLeafNode is 0
		/// or 1, and status and outcome are the remote job's numeric values. Errors are logged at
		/// debug level and the run carries on.
		/// </summary>
		private void AddUpdateJobChainNodeHistory(int jobChainHistoryid, int jobChainId, int nodeId, int jobId,
			int status, int runOutcome, int isLeafNode, DateTime startRunTime, string message)
		{
			try
			{
				using (ISqlConnection sqlConnection =
					SqlServerHelper.OpenConnection(sqlServerConnectionInfo))
				{
					SqlParameter[] parameters = {
							SqlServerHelper.NewParameter("@jobchainhistoryid", SqlDbType.Int, jobChainHistoryid),
							SqlServerHelper.NewParameter("@jobchainid", SqlDbType.Int, jobChainId),
							SqlServerHelper.NewParameter("@nodeid", SqlDbType.Int, nodeId),
							SqlServerHelper.NewParameter("@jobid", SqlDbType.Int, jobId),
							SqlServerHelper.NewParameter("@status", SqlDbType.Int, status),
							SqlServerHelper.NewParameter("@runtoutcome", SqlDbType.Int, runOutcome),
							SqlServerHelper.NewParameter("@isLeafNode", SqlDbType.Int, isLeafNode),
							SqlServerHelper.NewParameter("@startruntime", SqlDbType.DateTime, startRunTime),
							SqlServerHelper.NewParameter("@message", SqlDbType.NVarChar, message)
						};

					SqlServerHelper.ExecuteStoredProcedureQueryR(sqlConnection,
						"p_AddUpdateJobChain_node_History", parameters);
				}
			}
			catch (Exception ex)
			{
				Logger.DebugFormat("Error occured while updating Job Chain Node History. " + ex.Message);
			}
		}

		/// <summary>
		/// Writes the chain's status and last outcome for the given history id; errors are only
		/// logged.
		/// </summary>
		private void UpdateJobChainStatus_JobChain(int jobchainId, JobChainStatus jobChainStatus, RunOutcomeChain jobChainOutcome,
			int jobChainHistoryId)
		{
			try
			{
				using (ISqlConnection sqlConnection =
					SqlServerHelper.OpenConnection(sqlServerConnectionInfo))
				{
					SqlParameter[] parameters = {
							SqlServerHelper.NewParameter("@jobchainid", SqlDbType.Int, jobchainId),
							SqlServerHelper.NewParameter("@status", SqlDbType.Int, jobChainStatus),
							SqlServerHelper.NewParameter("@lastrunoutcome", SqlDbType.Int, jobChainOutcome),
							SqlServerHelper.NewParameter("@jobchainhistoryid", SqlDbType.Int, jobChainHistoryId)
						};

					SqlServerHelper.ExecuteStoredProcedureQueryR(sqlConnection,
						"p_UpdateJobChainStatus_JobChain", parameters);

				}
			}
			catch (Exception ex)
			{
				Logger.DebugFormat("Error occured while updating Job Chain status in job chain. " + ex.Message);
			}
		}

		/// <summary>
		/// Clears multiParentCheck on the given predecessor rows so the counting in
		/// ContinueJobChainExecution can mark them again later.
		/// </summary>
		public void setPredecessorJobsToFalse(List<JobChainRelation> predecessorJobs)
		{
			foreach (JobChainRelation job in predecessorJobs)
			{
				if (job.multiParentCheck)
				{
					job.multiParentCheck = false;
				}
			}
		}

		/// <summary>
		/// Polling engine of a run. RunningJob maps each watched job to the relation rows of its
		/// successors. Every pass waits two seconds, asks each job's instance for its status, and
		/// then either starts eligible successors (which join the next pass), keeps a still-running
		/// job, or drops a suspended or finished one. At the end it checks that a leaf was
		/// triggered, counts failures and, unless StopJobChain cancelled the run, writes Idle with
		/// Unknown, Failed or Succeeded.
		/// </summary>
		private void ContinueJobChainExecution(Dictionary<JobChainRelation, List<JobChainRelation>> RunningJob, IList<JobChainRelation> JobList, JobChainAction jobchainAction, int jobChainHistoryId)
		{
			var Action = new JobAction();
			// Taken one second before polling starts and passed to p_CheckTriggerOfLeafNodeOfChain
			// as @Current_Time; a start at 12:00:00.500 gives 11:59:59.500.
			DateTime currentTime = DateTime.UtcNow.AddSeconds(-1);
			int UpdateChainStatus;

			bool triggerProcess;
			var leafNode = new List<int>();
			var RunStatus = new Dictionary<JobChainRelation, List<JobChainRelation>>();
			var successors = new List<JobChainRelation>();
			int isLeafNode = 0;

			// For each job with several parents, counts how many of them have finished with the
			// outcome that job's condition requires.
			var multiParentJobs = new Dictionary<int, int>();

			try
			{
				while (RunningJob.Count > 0)
				{
					// Jobs queued during the last pass replace the watched set before the next
					// pass.
					if (RunStatus.Count > 0)
					{
						RunningJob.Clear();
						foreach (var item in RunStatus)
						{
							RunningJob.Add(item.Key, item.Value);
						}
						RunStatus.Clear();
					}

					Thread.Sleep(2000);

					foreach (KeyValuePair<JobChainRelation, List<JobChainRelation>> Job in RunningJob)
					{
						triggerProcess = true;
						Dictionary<string, int> CurrentJobStatus = GetJobStatus(Job.Key.InstanceId, Job.Key.JobName);
						// Only an Idle job has its successors evaluated.
						if (CurrentJobStatus["current_execution_status"] == (int)JobStatus.Idle)
						{
							List<JobChainRelation> jobsToRun = Job.Value;

							if (jobsToRun.Count > 0)
							{
								foreach (JobChainRelation jobchainrelation in Job.Value)
								{
									var PredecessorNode = GetPrecedessors(jobchainrelation, JobList);

									bool searchMhost = false;

									foreach (JobChainRelation item in PredecessorNode)
									{
										var jobChainStatus = new Dictionary<string, int>();

										// Looks for an existing node-history row with run_duration
										// 0 for the successor in this chain; finding one counts as
										// already started.
										string cmd = string.Format(CHECK_IF_JOB_STARTED, jobchainrelation.JobId, JobList[0].JobChainId, 0);
										bool ifJobStarted = false;
										ISqlConnection sqlCon = SqlServerHelper.OpenConnection(sqlServerConnectionInfo);
										try
										{
											using (SqlDataReader sqlReader = SqlServerHelper.ExecuteQueryR(
												sqlCon, cmd))
											{
												while (sqlReader.Read())
												{
													ifJobStarted = true;
												}
											}
										}
										finally
										{
											if (sqlCon != null)
											{
												sqlCon.Dispose();
											}
										}

										// With several parents, the successor starts only once
										// each parent has been seen Idle with the required
										// outcome, counted once per parent through
										// multiParentCheck. Example: C has parents A and B and
										// condition 0, so it needs outcome 1. A finishing with 1
										// counts 1 of 2; B later finishing with 1 makes 2 of 2,
										// and C starts.
										if (PredecessorNode.Count > 1)
										{
											if (!ifJobStarted)
											{
												if (!multiParentJobs.ContainsKey(jobchainrelation.JobId))
												{
													multiParentJobs.Add(jobchainrelation.JobId, 0);
												}

												jobChainStatus = GetJobStatus(item.InstanceId, item.JobName);
												// Condition 0 expects last_run_outcome 1 and
												// condition 1 expects 0; any other condition leaves
												// the expected outcome at 0.
												int successorEC = jobchainrelation.successor_Execution_Condition;
												int mapEC = 0;
												if (successorEC == 0)
												{
													mapEC = 1;
												}
												else if (successorEC == 1)
												{
													mapEC = 0;
												}

												if (mapEC == jobChainStatus["last_run_outcome"] && jobChainStatus["current_execution_status"] == (int)JobStatus.Idle)
												{
													if (!item.multiParentCheck)
													{
														item.multiParentCheck = true;
														multiParentJobs[jobchainrelation.JobId] = multiParentJobs[jobchainrelation.JobId] + 1;
													}

													if (multiParentJobs[jobchainrelation.JobId] == PredecessorNode.Count)
													{
														Logger.Debug("The job " + jobchainrelation.JobName + " has " + PredecessorNode.Count + " multiparents");
														setPredecessorJobsToFalse(PredecessorNode);
														searchMhost = true;
														jobchainrelation.IsExecuted = false;
													}
												}
											}
										}
										else
										{
											jobChainStatus = GetJobStatus(item.InstanceId, item.JobName);
											int successorEC = jobchainrelation.successor_Execution_Condition;
											int mapEC = 0;
											if (successorEC == 0)
											{
												mapEC = 1;
											}
											else if (successorEC == 1)
											{
												mapEC = 0;
											}
											// With a single parent that is Idle with the expected
											// outcome, the successor starts only while that parent
											// is the job being processed. Reached from another
											// job, the successor is marked executed instead of
											// started.
											if (mapEC == jobChainStatus["last_run_outcome"] && jobChainStatus["current_execution_status"] == (int)JobStatus.Idle)
											{
												searchMhost = true;

												if (Job.Key.JobId == item.JobId)
												{
													AddUpdateJobChainNodeHistory(jobChainHistoryId, JobList[0].JobChainId,
														item.SuccessorNodeID, item.JobId, CurrentJobStatus["current_execution_status"],
														CurrentJobStatus["last_run_outcome"], 0, DateTime.UtcNow,
														item.JobName + " job Status Updated");
												}
												else
												{
													searchMhost = false;
													jobchainrelation.IsExecuted = true;
												}
											}
										}

										if (searchMhost)
										{
											// A relation already marked executed is not started
											// again, and nothing starts unless the chain action
											// has an "execute" key.
											if (!jobchainrelation.IsExecuted)
											{
												if (jobchainAction.Action.ContainsKey("execute"))
												{
													Action.Action = jobchainAction.Action;
													try
													{
														Logger.Debug("Executing job - " + jobchainrelation.JobName);
														ServiceFacade.Instance.InstanceService.StartOrStopJob(jobchainrelation.InstanceId.ToString(), jobchainrelation.JobId.ToString(), Action);

														successors = GetSuccessors(jobchainrelation.JobId, JobList, jobchainrelation.Level);

														if (successors.Count == 0)
														{
															isLeafNode = 1;
														}
														// Gives the instance two seconds before the started
														// job's status is read.
														Thread.Sleep(2000);

														CurrentJobStatus = GetJobStatus(jobchainrelation.InstanceId, jobchainrelation.JobName);

														AddUpdateJobChainNodeHistory(jobChainHistoryId, JobList[0].JobChainId,
															jobchainrelation.SuccessorNodeID, jobchainrelation.JobId, CurrentJobStatus["current_execution_status"],
															CurrentJobStatus["last_run_outcome"], isLeafNode, DateTime.UtcNow,
															jobchainrelation.JobName + " job Status Updated");
													}
													catch (Exception ex)
													{
														Logger.Error("Error while executing job chain : " + ex.Message);
														AddUpdateJobChainNodeHistory(jobChainHistoryId, JobList[0].JobChainId,
															JobList[0].SuccessorNodeID, jobchainrelation.JobId,
															2, 0, isLeafNode, DateTime.UtcNow, ex.Message);
														// A start failure is recorded as status 2 with
														// outcome 0 for the job, and the rethrow ends the
														// whole run through the outer catch.
														throw new DAOException(ex.Message, ex);
													}


													successors = new List<JobChainRelation>();
													//We are searching, the successors of the remainig RunningJob

													foreach (JobChainRelation isExe in JobList)
													{
														if (isExe.SuccessorJobId == jobchainrelation.JobId && isExe.Level == jobchainrelation.Level)
														{
															isExe.IsExecuted = true;
														}
													}
													successors = GetSuccessors(jobchainrelation.JobId, JobList, jobchainrelation.Level);

													// The started job joins the next pass with its own
													// successors. Dictionary.Add throws if that relation
													// is already queued.
													RunStatus.Add(jobchainrelation, successors);
													triggerProcess = false;
												}
											}
										}
									}
								}

								// An Idle job with successors is handled once and never rejoins
								// RunStatus, so a successor whose condition was not met is not
								// re-checked from this job.
								continue;
							}
							else
							{
								// An Idle job without successors has its final status written as a
								// leaf. The pass stops early only when no watched job still has
								// successors left to evaluate.
								var newlatestStatus = GetJobStatus(Job.Key.InstanceId, Job.Key.JobName);
								AddUpdateJobChainNodeHistory(jobChainHistoryId, JobList[0].JobChainId,
													Job.Key.SuccessorNodeID, Job.Key.JobId, newlatestStatus["current_execution_status"],
													newlatestStatus["last_run_outcome"], 1, DateTime.UtcNow,
													Job.Key.JobName + "job Status Updated");
								UpdateChainStatus = 0;
								foreach (
									KeyValuePair<JobChainRelation, List<JobChainRelation>> pendingjobs in RunningJob)
								{
									if (pendingjobs.Value.Count > 0)
									{
										UpdateChainStatus = 1;
										break;
									}
								}

								if (UpdateChainStatus != 0)
								{
									continue;
								}
								else
								{
									RunningJob.Clear();
									break;
								}
							}
						}

						// A suspended job is recorded and dropped; any other non-idle state keeps
						// the job for the next pass.
						if (CurrentJobStatus["current_execution_status"] == (int)JobStatus.Suspended)
						{

							if (Job.Value.Count == 0)
							{
								isLeafNode = 1;
							}
							AddUpdateJobChainNodeHistory(jobChainHistoryId, JobList[0].JobChainId,
														Job.Key.SuccessorNodeID, Job.Key.JobId, CurrentJobStatus["current_execution_status"],
														CurrentJobStatus["last_run_outcome"], isLeafNode, DateTime.UtcNow,
														"Job Suspended");

						}
						else if (triggerProcess)
						{
							RunStatus.Add(Job.Key, Job.Value);
						}
					}

					// The run ends when a pass queues nothing.
					if (RunStatus.Count == 0)
						break;
				}

				// Both values are bound as NVarChar of 128, so the chain id and the time reach the
				// procedure as text.
				var param = new[]
								{
						SqlServerHelper.NewParameter("@JobChain_ID", SqlDbType.NVarChar, 128,
													 JobList[0].JobChainId),
						SqlServerHelper.NewParameter("@Current_Time", SqlDbType.NVarChar, 128,
													 currentTime)
					};

				ISqlConnection sqlConnection1 = SqlServerHelper.OpenConnection(sqlServerConnectionInfo);
				using (sqlConnection1)
				{
					using (
						var sqlReader = SqlServerHelper.ExecuteStoredProcedureQueryR(
							sqlConnection1, "p_CheckTriggerOfLeafNodeOfChain", param))
					{
						while (sqlReader.Read())
						{
							leafNode.Add(sqlReader.ReadColumn<int>("jobid"));
						}
					}
				}

				// A nonzero count from node history means at least one job in this run failed.
				int failed = this.GetJobChainOutcomefrom_JobChainNodeHistory(JobList[0].JobChainId, jobChainHistoryId);

				var cmdHistory = string.Format(GET_STATUS_OUTCOME_FROM_HISTORY, chainCancelledHistoryId);
				// rstatus stays "dummy" when no history row matches, which counts as not
				// cancelled. The id is then reset, so a later run on this object starts
				// uncancelled.
				var rstatus = "dummy";
				var sqlJobConnection = SqlServerHelper.OpenConnection(sqlServerConnectionInfo);
				using (sqlJobConnection)
				{
					using (SqlDataReader sqlReader = SqlServerHelper.ExecuteQueryR(sqlJobConnection, cmdHistory))
					{
						while (sqlReader.Read())
						{
							rstatus = sqlReader.ReadColumn<string>("message");
						}
					}
					chainCancelledHistoryId = 0;
				}

				if (!rstatus.Equals("Execution Cancelled"))
				{

					// If no leaf was triggered since the start, the chain did not reach its end,
					// so the outcome is Unknown even without failures.
					if (leafNode.Count == 0)
					{
						Logger.Debug("No leaf node was triggered in the chain. The chain did not run completely, hence the status will be unknown");

						AddUpdateJobChainHistory(JobList[0].JobChainId, JobChainStatus.Idle,
							RunOutcomeChain.Unknown, DateTime.UtcNow, "Error occurred while executing jobchain",
							jobChainHistoryId);
						UpdateJobChainStatus_JobChain(JobList[0].JobChainId, JobChainStatus.Idle,
							RunOutcomeChain.Unknown, jobChainHistoryId);
					}

					else if (failed > 0)
					{
						AddUpdateJobChainHistory(JobList[0].JobChainId, JobChainStatus.Idle,
							RunOutcomeChain.Failed, DateTime.UtcNow, "Error occurred while executing jobchain",
							jobChainHistoryId);
						UpdateJobChainStatus_JobChain(JobList[0].JobChainId, JobChainStatus.Idle,
							RunOutcomeChain.Failed, jobChainHistoryId);
					}
					else
					{
						AddUpdateJobChainHistory(JobList[0].JobChainId, JobChainStatus.Idle,
							RunOutcomeChain.Succeeded, DateTime.UtcNow, "JobChain successfully executed",
							jobChainHistoryId);
						UpdateJobChainStatus_JobChain(JobList[0].JobChainId, JobChainStatus.Idle,
							RunOutcomeChain.Succeeded, jobChainHistoryId);
					}
				}

				UpdateStatusOfJobAndLastTriggered(JobList[0].JobChainId);
			}
			catch (Exception exc)
			{
				Logger.DebugFormat("Error occured while running Job Chain. " + exc.Message);
				UpdateStatusOfJobAndLastTriggered(JobList[0].JobChainId);
				AddUpdateJobChainHistory(JobList[0].JobChainId, JobChainStatus.Error, RunOutcomeChain.Unknown,
					DateTime.UtcNow, "Error occurred", jobChainHistoryId);
				UpdateJobChainStatus_JobChain(JobList[0].JobChainId, JobChainStatus.Error,
					RunOutcomeChain.Unknown, jobChainHistoryId);
			}
		}


		/// <summary>
		/// Sets every distinct successor job of the chain to Idle in the local job table. It then
		/// stores now plus ten seconds as the chain's last trigger time, formatted
		/// "yyyy-MM-ddTHH:mm:ss.fff" in the invariant culture; at 08:15:30.250 UTC it stores
		/// 08:15:40.250. TriggerChain compares the root job's last run with this value. Errors are
		/// only logged.
		/// </summary>
		private void UpdateStatusOfJobAndLastTriggered(int jobchainId)
		{
			ISqlConnection sqlCon = SqlServerHelper.OpenConnection(sqlServerConnectionInfo);
			try
			{
				string cmd = String.Format(GET_SUCCESSOR_JOB, jobchainId);

				using (ISqlConnection sqlConnection =
					SqlServerHelper.OpenConnection(sqlServerConnectionInfo))
				{
					var jobids = new List<int>();
					using (SqlDataReader sqlReader = SqlServerHelper.ExecuteQueryR(sqlConnection, cmd))
					{
						while (sqlReader.Read())
						{
							jobids.Add(sqlReader.ReadColumn<int>("successorjob_id"));
						}
					}

					foreach (int id in jobids)
					{
						cmd = String.Format(UPDATE_JOB_STATUS, (int)JobStatus.Idle, id);
						SqlDataReader sqlReader1 = SqlServerHelper.ExecuteQueryR(sqlConnection, cmd);
						while (sqlReader1.Read()) { }
						sqlReader1.Close();
					}
				}
				String formatedTimes = DateTime.UtcNow.AddSeconds(10).ToString("yyyy-MM-ddTHH:mm:ss.fff", CultureInfo.InvariantCulture);

				cmd = string.Format(UPDATE_LAST_TRIGGERED_TIME, formatedTimes, jobchainId);

				using (ISqlConnection sqlConnection =
					SqlServerHelper.OpenConnection(sqlServerConnectionInfo))
				{
					using (SqlDataReader sqlReader = SqlServerHelper.ExecuteQueryR(sqlConnection, cmd))
					{
						while (sqlReader.Read()) { }
					}
				}
			}
			catch (Exception ex)
			{
				Logger.DebugFormat("Error occured while updating status for job and Job Chain. " + ex.Message);
			}
			sqlCon.Close();
		}

		/// <summary>
		/// Returns the first column of the procedure's first row as the count of failed jobs for
		/// that history id. No row, or a value that does not convert, becomes a DAOException.
		/// </summary>
		private int GetJobChainOutcomefrom_JobChainNodeHistory(int jobchainId, int jobChainHistoryId)
		{
			int result = 0;

			try
			{
				using (ISqlConnection sqlConnection =
					SqlServerHelper.OpenConnection(sqlServerConnectionInfo))
				{
					SqlParameter[] parameters = {
							SqlServerHelper.NewParameter("@jobchainid", SqlDbType.Int, jobchainId),
							SqlServerHelper.NewParameter("@jobchainhistoryid", SqlDbType.Int, jobChainHistoryId)
						};

					SqlDataReader sqlReader = SqlServerHelper.ExecuteStoredProcedureQueryR(sqlConnection,
						"p_GetJobChainOutcomefrom_JobChainNodeHistory", parameters);

					using (sqlReader)
					{
						sqlReader.Read();
						result = Convert.ToInt32(sqlReader.GetValue(0));
					}
				}
			}
			catch (Exception ex)
			{
				throw new DAOException(ex.Message, ex.InnerException);
			}
			return result;
		}

		/// <summary>
		/// Returns the relation rows one level below the given level whose predecessor is the given
		/// job; job 5 at level 1 yields the rows with Level 2 and PredecessorJobId 5. Order follows
		/// JobList.
		/// </summary>
		private List<JobChainRelation> GetSuccessors(int rootjobId, IList<JobChainRelation> JobList, int level)
		{
			List<JobChainRelation> result = new List<JobChainRelation>();
			try
			{

				foreach (JobChainRelation Job in JobList)
				{
					if (Job.Level - 1 == level && Job.PredecessorJobId == rootjobId)
					{
						result.Add(Job);
					}
				}
			}
			catch (Exception ex)
			{
				Logger.DebugFormat("Error occured while getting successors for job chain. " + ex.Message);
			}
			return result;
		}

		/// <summary>
		/// Reads current_execution_status and last_run_outcome for a job, by name, from its
		/// instance's msdb. The connection is resolved through the instance service on every call,
		/// which means on every poll. The dictionary always has both keys: a job that is not found
		/// reports 0 and 0, and with several rows the last one wins. Errors are not caught.
		/// </summary>
		private Dictionary<string, int> GetJobStatus(int InstanceId, string JobName)
		{
			var result = new Dictionary<string, int>(2);
			int last_run_status = 0;
			int current_exec_status = 0;

			string cmd = string.Format(SQLQueryUtils.GET_REMOTE_JOB_DATA, JobName);
			InstanceConnection instanceConnection =
				ServiceFacade.Instance.InstanceService.GetInstanceConnectionById
					(InstanceId);
			// This local shadows the field, so the query goes to the job's own instance instead of
			// the repository.
			var sqlServerConnectionInfo = new SqlServerConnectionInfo(instanceConnection.Name, "msdb",
															   instanceConnection.UserCredentials.AuthType,
															   instanceConnection.UserCredentials.Login,
															   EncryptionHelper.DecodePassword(instanceConnection.UserCredentials.Password));
			using (ISqlConnection sqlConnection = SqlServerHelper.OpenConnection(sqlServerConnectionInfo))
			{
				using (SqlDataReader sqlReader = SqlServerHelper.ExecuteQueryR(sqlConnection, cmd))
				{
					while (sqlReader.Read())
					{
						current_exec_status = sqlReader.ReadColumn<int>("current_execution_status");
						last_run_status = sqlReader.ReadColumn<int>("last_run_outcome");
					}
				}
			}

			result.Add("current_execution_status", current_exec_status);
			result.Add("last_run_outcome", last_run_status);
			return result;
		}

		/// <summary>
		/// First collects the rows whose successor is the current job. For each of those, it finds
		/// rows one level above the current job whose successor is that row's predecessor, keeping
		/// one row per job id. Example: C at level 2 with incoming rows A→C and B→C returns the
		/// level-1 rows of A and B. Their count is the parent count used for multi-parent starts.
		/// </summary>
		private List<JobChainRelation> GetPrecedessors(JobChainRelation Currentjob, IList<JobChainRelation> JobList)
		{
			var NodeList = new List<JobChainRelation>();
			var PredecessorNode = new List<JobChainRelation>();
			var Predecessors = new List<int>();

			foreach (JobChainRelation Job in JobList)
			{
				if (Job.SuccessorJobId == Currentjob.JobId)
				{
					PredecessorNode.Add(Job);
				}
			}

			foreach (JobChainRelation Job in PredecessorNode)
			{
				foreach (JobChainRelation job in JobList)
				{
					if (job.SuccessorJobId == Job.PredecessorJobId)
					{
						if ((job.Level == Currentjob.Level - 1) && !Predecessors.Contains(job.JobId))
						{
							Predecessors.Add(job.JobId);
							NodeList.Add(job);
						}
					}
				}
			}

			return NodeList;
		}

		/// <summary>
		/// Loads the chain's relation rows, each with the job's name, instance and run details,
		/// from p_GetJobChainDetail; both TriggerChain and the run loop work from this list. A NULL
		/// original_job_id or job_id fails the casts and surfaces as a DAOException.
		/// </summary>
		public IList<JobChainRelation> GetJobChainDetail(int jobchainId)
		{
			var jobChainRelation = new List<JobChainRelation>(5);

			try
			{
				using (ISqlConnection sqlConnection =
					SqlServerHelper.OpenConnection(sqlServerConnectionInfo))
				{
					var parameters = new[]
					                 	{
					                 		SqlServerHelper.NewParameter("@jobchainid", SqlDbType.Int, jobchainId)
					                 	};

					SqlDataReader sqlReader = SqlServerHelper.ExecuteStoredProcedureQueryR
						(sqlConnection, "p_GetJobChainDetail", parameters);
					using (sqlReader)
					{
						while (sqlReader.Read())
						{
							Guid original_job_id = (Guid)sqlReader["original_job_id"];
							int job_id = (int)sqlReader["job_id"];
							jobChainRelation.Add(new JobChainRelation(jobchainId,
															   sqlReader.ReadColumn<int>("successor_execution_condition"),
															   sqlReader.ReadColumn<int>("predecessorjob_id"),
															   sqlReader.ReadColumn<int>("successorjob_id"),
															   sqlReader.ReadColumn<int>("jobchain_level"),
															   sqlReader.ReadColumn<int>("job_id"),
															   sqlReader.ReadColumn<int>("rootjob_id"),
															   sqlReader.ReadColumn<int>("instance_id"),
															   sqlReader.ReadColumn<string>("job_name"),
															   sqlReader.ReadColumn<int>("successornode_id"),
															   sqlReader.ReadColumn<int>("predecessornode_id"),
															   new JobRunDetails(sqlReader.ReadColumn<DateTime>("next_run"),
																				 sqlReader.ReadColumn<DateTime>("last_run"),
																				 sqlReader.ReadColumn<RunOutcome>("last_run_outcome"),
																				 sqlReader.ReadColumn<long>("last_run_duration"),
																				 sqlReader.ReadColumn<DateTime>("start_datetime"))));
						}
					}
				}
			}
			catch (Exception ex)
			{
				throw new DAOException(ex.Message, ex.InnerException);
			}

			return jobChainRelation;
		}

		/// <summary>
		/// Defaults to Executing when the chain row is missing.
		/// </summary>
		public JobChainStatus GetJobChainStatus(int jobChainId)
		{
			JobChainStatus Currstatus = JobChainStatus.Executing;
			string cmd = string.Empty;

			ISqlConnection sqlJobConnection = SqlServerHelper.OpenConnection(sqlServerConnectionInfo);

			try
			{
				cmd = String.Format(GET_CHAIN_BY_ID, jobChainId);

				using (SqlDataReader sqlReader = SqlServerHelper.ExecuteQueryR(
					sqlJobConnection, cmd))
				{
					while (sqlReader.Read())
					{
						Currstatus = sqlReader.ReadColumn<JobChainStatus>("status");
					}
				}
			}
			catch (Exception ex)
			{
				throw new DAOException(ex.Message, ex.InnerException);
			}
			return Currstatus;
		}

		/// <summary>
		/// Loads a chain, its root job's original GUID, its msdb schedules and its alerts. A
		/// failure while loading the chain or the GUID is only logged. A failure while reading
		/// schedules or alerts becomes a DAOException.
		/// </summary>
		public JobChain GetCompleteJobChain(int JobChainId, InstanceConnection instanceConnection)
		{
			JobChain jobchain = null;
			ISqlConnection sqlJobConnection = SqlServerHelper.OpenConnection(sqlServerConnectionInfo);

			try
			{
				jobchain = GetJobChainByIdFull(JobChainId);

				string cmd = String.Format(GET_ORIGINAL_JOB_ID, jobchain.RootJobID);
				using (SqlDataReader sqlReader = SqlServerHelper.ExecuteQueryR(sqlJobConnection, cmd))
				{
					while (sqlReader.Read())
					{
						jobchain.OriginalJobId = ((Guid)sqlReader["original_job_id"]).ToString();
					}
				}
			}
			catch (Exception ex)
			{
				Logger.ErrorFormat("Error getting the original job id for the job chain {0}", jobchain.Name);
				ExceptionLogger.Log(Logger, ex.Message, ex);
			}

			try
			{
				SqlServerConnectionInfo sqlConnectionInfo = GetSqlConnectionInfo(instanceConnection, "msdb");
				using (ISqlConnection sqlCon = SqlServerHelper.OpenConnection(sqlConnectionInfo))
				{
					ReadJobChainSchedule(jobchain, sqlCon);
					ReadJobChainAlerts(jobchain);
				}
			}
			catch (Exception ex)
			{
				sqlJobConnection.Close();
				throw new DAOException(ex.Message, ex);
			}

			sqlJobConnection.Close();
			return jobchain;
		}

		/// <summary>
		/// Appends the instance's schedules for the chain's original job to RemoteSchedule,
		/// creating the list when it is null, so existing entries are kept.
		/// </summary>
		private void ReadJobChainSchedule(
			JobChain jobChain, ISqlConnection sqlConnection)
		{
			try
			{
				if (jobChain.RemoteSchedule == null)
				{
					jobChain.RemoteSchedule = new List<Schedule>();
				}

				string cmd = String.Format(SQLQueryUtils.GET_REMOTE_JOB_SCHEDULE, jobChain.OriginalJobId);
				using (
					SqlDataReader sqlReader = SqlServerHelper.ExecuteQueryR(
						sqlConnection, cmd))
				{
					while (sqlReader.Read())
					{
						jobChain.RemoteSchedule.Add(new Schedule()
													{
														RemoteId =
															sqlReader.ReadColumn<int>("schedule_id"),
														Name = sqlReader.ReadColumn<string>("name"),
														Enabled = sqlReader.ReadColumn<bool>("enabled"),
														FreqType = sqlReader.ReadColumn<int>("freq_type"),
														FreqInterval = sqlReader.ReadColumn<int>("freq_interval"),
														FreqSubdayType =
															sqlReader.ReadColumn<int>("freq_subday_type"),
														FreqSubdayInterval =
															sqlReader.ReadColumn<int>("freq_subday_interval"),
														FreqRelativeInterval =
															sqlReader.ReadColumn<int>(
																"freq_relative_interval"),
														FreqRecurrenceFactor =
															sqlReader.ReadColumn<int>(
																"freq_recurrence_factor"),
														ActiveStartDate =
															sqlReader.ReadColumn<int>("active_start_date"),
														ActiveStartTime =
															sqlReader.ReadColumn<int>("active_start_time"),
														ActiveEndDate = sqlReader.ReadColumn<int>("active_end_date"),
														ActiveEndTime = sqlReader.ReadColumn<int>("active_end_time"),
														Description = sqlReader.ReadColumn<string>("schedule")
													});
					}
				}
			}
			catch (Exception ex)
			{
				throw new DAOException(ex.Message, ex);
			}
		}

		/// <summary>
		/// Replaces Alerts with the chain's stored alerts from the repository.
		/// </summary>
		private void ReadJobChainAlerts(JobChain jobChain)
		{
			jobChain.Alerts = new List<JobChainAlert>();
			string cmd = string.Empty;

			ISqlConnection sqlCon = SqlServerHelper.OpenConnection(sqlServerConnectionInfo);

			try
			{
				cmd = String.Format(GET_JOBCHAIN_ALERTS, jobChain.Id);

				using (SqlDataReader sqlReader = SqlServerHelper.ExecuteQueryR(
					sqlCon, cmd))
				{
					while (sqlReader.Read())
					{
						jobChain.Alerts.Add(ReadAlertsFromDataReader(sqlReader));
					}
				}
			}
			catch (Exception ex)
			{
				throw new DAOException(ex.Message, ex);
			}
		}

		/// <summary>
		/// Enabled, Subscribed and the per-kind switches are read as ints; CheckAndRaiseAlert
		/// treats 1 as on.
		/// </summary>
		private JobChainAlert ReadAlertsFromDataReader(SqlDataReader sqlReader)
		{
			var jobChainAlert = new JobChainAlert
			                    	{
			                    		Id = sqlReader.ReadColumn<int>("id"),
			                    		Name = sqlReader.ReadColumn<string>("name"),
			                    		Enabled = sqlReader.ReadColumn<int>("enabled"),
			                    		Subscribed = sqlReader.ReadColumn<int>("subscribed"),
			                    		Status = sqlReader.ReadColumn<JobChainAlertsStatus>("status"),
			                    		Memory = sqlReader.ReadColumn<int>("memory"),
			                    		JobChainExecution = sqlReader.ReadColumn<int>("jobchain_execution_alert_enabled"),
			                    		JobChainDuration = sqlReader.ReadColumn<int>("jobchain_duration_alert_enabled"),
			                    		JobChainAverageRun = sqlReader.ReadColumn<int>("jobchain_average_run_alert_enabled"),
			                    		JobChainFrequency = sqlReader.ReadColumn<int>("jobchain_frequency_alert_enabled"),
			                    		JobExecution = sqlReader.ReadColumn<int>("job_execution_alert_enabled"),
			                    		JobDuration = sqlReader.ReadColumn<int>("job_duration_alert_enabled"),
			                    		JobAverageRun = sqlReader.ReadColumn<int>("job_average_run_alert_enabled"),
			                    		JobFrequency = sqlReader.ReadColumn<int>("job_frequency_alert_enabled"),
			                    		JobChainExecutionStatus =
			                    			sqlReader.ReadColumn<JobChainAlertOutcome>("jobchain_alert_for_status"),
			                    		jobChainStartDateTime = sqlReader.ReadColumn<DateTime>("jobchain_start_datetime"),
			                    		jobChainEndDateTime = sqlReader.ReadColumn<DateTime>("jobchain_end_datetime"),
			                    		JobChainFailFrequency = sqlReader.ReadColumn<ChainFailFrequency>("jobchain_fail_for_frequency"),
			                    		JobChainFailFrequencyCount = sqlReader.ReadColumn<int>("jobchain_fail_frequency_count"),
			                    		JobChainFailCount = sqlReader.ReadColumn<int>("jobchain_fail_count"),
			                    		JobChainAverageRunValue = sqlReader.ReadColumn<int>("jobchain_average_run_value"),
			                    		JobExecutionStatus = sqlReader.ReadColumn<JobChainAlertOutcome>("job_alert_for_status"),
			                    		jobStartDateTime = sqlReader.ReadColumn<DateTime>("job_start_datetime"),
			                    		jobEndDateTime = sqlReader.ReadColumn<DateTime>("job_end_datetime"),
			                    		JobFailFrequency = sqlReader.ReadColumn<ChainFailFrequency>("job_fail_for_frequency"),
			                    		JobFailFrequencyCount = sqlReader.ReadColumn<int>("job_fail_frequency_count"),
			                    		JobFailCount = sqlReader.ReadColumn<int>("job_fail_count"),
			                    		JobAverageRunValue = sqlReader.ReadColumn<int>("job_average_run_value")
			                    	};
			return jobChainAlert;
		}

		/// <summary>
		/// Checks every enabled, subscribed alert of the chain against run chainHistoryId: chain
		/// outcome, a run inside a daily window, duration above trend and failure frequency, then
		/// the same four checks per job in the run. Each check that fires adds a title and message
		/// to the alert's setAllAlerts, and each alert with at least one entry adds that dictionary
		/// to the result. Errors during evaluation are logged and the alerts gathered so far are
		/// returned.
		/// </summary>
		private List<Dictionary<string, string>> CheckAndRaiseAlert(int jobChainId, int chainHistoryId)
		{
			String cmd = String.Empty;
			ISqlConnection sqlCon = SqlServerHelper.OpenConnection(sqlServerConnectionInfo);

			var alerts = new List<JobChainAlert>();
			var result = new List<Dictionary<string, string>>();

			JobChain chain = null;

			cmd = string.Format(GET_CHAIN_BY_ID, jobChainId);
			using (SqlDataReader sqlReader = SqlServerHelper.ExecuteQueryR(
				sqlCon, cmd))
			{
				while (sqlReader.Read())
				{
					chain = this.GetJobChainFullFromReader(sqlReader);
				}
			}

			cmd = string.Format(GET_JOBCHAIN_ALERTS, chain.Id);
			using (SqlDataReader sqlReader = SqlServerHelper.ExecuteQueryR(
				sqlCon, cmd))
			{
				while (sqlReader.Read())
				{
					alerts.Add(ReadAlertsFromDataReader(sqlReader));
				}
			}

			try
			{
				foreach (JobChainAlert alert in alerts)
				{
					if (alert.Enabled == 1 && alert.Subscribed == 1)
					{

						//chain
						if (alert.JobChainExecution == 1)
						{
							int chainStatus = 0;
							cmd = string.Format(GET_CHAIN_BY_ID, chain.Id);
							using (SqlDataReader sqlReader = SqlServerHelper.ExecuteQueryR(
								sqlCon, cmd))
							{
								while (sqlReader.Read())
								{
									chainStatus = sqlReader.ReadColumn<int>("last_run_outcome");
								}
							}

							// Only outcomes 0 and 1 are mapped to JobChainAlertOutcome here; any
							// other stored outcome never matches.
							if (chainStatus == 0 || chainStatus == 1)
							{
								JobChainAlertOutcome status = (JobChainAlertOutcome)chainStatus;
								if (alert.JobChainExecutionStatus == status)
									alert.setAllAlerts.Add("Job Chain Execution", "The Chain '" + chain.Name + "' has status : " + alert.JobChainExecutionStatus.ToString());
							}
						}

						if (alert.JobChainDuration == 1)
						{
							var chainAlert = false;
							int historyId = 0;
							var alertStr = "The Chain '" + chain.Name + "' was run at ";
							// The alert's stored times supply only a time of day, set on today's
							// UTC date. When the start is after the end, the window crosses
							// midnight: 22:00 to 02:00 runs from today 22:00 to tomorrow 02:00.
							DateTime alertStartTime = Convert.ToDateTime(alert.jobChainStartDateTime);
							DateTime alertStartTime1 = new DateTime(System.DateTime.UtcNow.Year, System.DateTime.UtcNow.Month, System.DateTime.UtcNow.Day, alertStartTime.Hour, alertStartTime.Minute, alertStartTime.Second, alertStartTime.Millisecond);
							DateTime alertEndTime = Convert.ToDateTime(alert.jobChainEndDateTime);
							DateTime alertEndTime1 = new DateTime(System.DateTime.UtcNow.Year, System.DateTime.UtcNow.Month, System.DateTime.UtcNow.Day, alertEndTime.Hour, alertEndTime.Minute, alertEndTime.Second, alertEndTime.Millisecond);
							if (alertStartTime1 > alertEndTime1)
								alertEndTime1 = alertEndTime1.AddDays(1);

							var param1 = new[]
							                 {
							                 	SqlServerHelper.NewParameter("@Start_Date_Time", SqlDbType.DateTime, 128,
							                 	                             alertStartTime1),
							                 	SqlServerHelper.NewParameter("@End_Date_Time", SqlDbType.DateTime, 128,
							                 	                             alertEndTime1),
							                 	SqlServerHelper.NewParameter("@jobChainId", SqlDbType.Int, chain.Id)
							                 };

							using (SqlDataReader sqlReader = SqlServerHelper.ExecuteQueryR(
								sqlCon, GET_RUN_DATETIME_OF_CHAIN, param1))
							{
								while (sqlReader.Read())
								{
									chainAlert = true;
									alertStr = alertStr + sqlReader.ReadColumn<DateTime>("run_datetime") + " GMT,  ";
									historyId = sqlReader.ReadColumn<int>("jobchain_history_id");
								}
								if (chainAlert)
								{
									alert.setAllAlerts.Add("Job Chain Duration", alertStr);
								}
								chainAlert = false;
							}
							// Only the history id of the last matching row read is marked as
							// alerted; the 1 selects chain history.
							if (historyId > 0)
							{
								UpdateForAlertSent(historyId, 1);
							}

						}

						if (alert.JobChainAverageRun == 1)
						{
							List<int> runDuration = new List<int>(1);

							double average = 0;
							double percentage = 0;
							cmd =
								string.Format(GET_CHAIN_DURATION, chain.Id);

							using (SqlDataReader sqlReader = SqlServerHelper.ExecuteQueryR(
								sqlCon, cmd))
							{
								while (sqlReader.Read())
								{
									runDuration.Add(sqlReader.ReadColumn<int>("run_duration"));
								}
							}

							// Example: durations 100, 50, 60 and 90 average 50, 60 and 90 to
							// 66.67, and (90 - 66.67) / 90 × 100 gives about 25.9 percent, which
							// fires for a configured value of 25. With fewer than two durations
							// the percentage stays 0 and never fires.
							if (runDuration.Count > 1)
							{
								//traverse from second index to last and leave the current one since this current one 
								//will be always greater than the average sometimes.
								average = runDuration.GetRange(1, runDuration.Count - 1).Average();
								percentage = ((runDuration[runDuration.Count - 1] - average) / runDuration[runDuration.Count - 1]) * 100;
							}

							if (percentage > alert.JobChainAverageRunValue)
							{
								alert.setAllAlerts.Add("Job Chain duration greater than % trend",
									"The Chain '" + chain.Name + "' ran for " + percentage + "% more tha Average Chain Trend");
							}
						}

						if (alert.JobChainFrequency == 1)
						{
							int failCount = 0;
							// The window ends today at 23:59:59.999 UTC and starts at midnight N
							// units earlier; Day with a count of 2 covers the two previous days
							// and today. An unknown frequency leaves the start at
							// DateTime.MinValue.
							DateTime endDateTime = System.DateTime.UtcNow;
							endDateTime = new DateTime(endDateTime.Year, endDateTime.Month, endDateTime.Day, 23, 59, 59, 999);
							DateTime startDateTime = default(DateTime);
							if (alert.JobChainFailFrequency == ChainFailFrequency.Day)
							{
								startDateTime = endDateTime.AddDays(-alert.JobChainFailFrequencyCount);
								startDateTime = new DateTime(startDateTime.Year, startDateTime.Month, startDateTime.Day, 0, 0, 0, 0);
							}
							else if (alert.JobChainFailFrequency == ChainFailFrequency.Week)
							{
								int weekCount = alert.JobChainFailFrequencyCount * 7;
								startDateTime = endDateTime.AddDays(-weekCount);
								startDateTime = new DateTime(startDateTime.Year, startDateTime.Month, startDateTime.Day, 0, 0, 0, 0);
							}
							else if (alert.JobChainFailFrequency == ChainFailFrequency.Month)
							{
								startDateTime = endDateTime.AddMonths(-alert.JobChainFailFrequencyCount);
								startDateTime = new DateTime(startDateTime.Year, startDateTime.Month, startDateTime.Day, 0, 0, 0, 0);
							}
							else if (alert.JobChainFailFrequency == ChainFailFrequency.Year)
							{
								startDateTime = endDateTime.AddYears(-alert.JobChainFailFrequencyCount);
								startDateTime = new DateTime(startDateTime.Year, startDateTime.Month, startDateTime.Day, 0, 0, 0, 0);
							}

							var param2 = new[]
							                 {
							                 	SqlServerHelper.NewParameter("@Start_Date_Time",
							                 	                             SqlDbType.DateTime, 128, startDateTime),
							                 	SqlServerHelper.NewParameter("@End_Date_Time",
							                 	                             SqlDbType.DateTime, 128, endDateTime),
							                 	SqlServerHelper.NewParameter("@JobChain_Id", SqlDbType.Int,
							                 	                             chain.Id)
							                 };
							using (SqlDataReader sqlReader = SqlServerHelper.ExecuteQueryR(
								sqlCon, GET_FAIL_CHAIN, param2))
							{
								while (sqlReader.Read())
								{
									failCount = sqlReader.ReadColumn<int>("failCount");
								}
							}

							// A fail threshold of 0 fires whenever this switch is on, since any
							// count is at least 0.
							if (failCount >= alert.JobChainFailCount)
							{
								alert.setAllAlerts.Add("Job Chain Frequency",
								                       "The Chain " + chain.Name + " failed " + failCount + "times in " +
								                       alert.JobChainFailFrequencyCount + " " +
								                       alert.JobChainFailFrequency.ToString());
							}
						}

						// The job checks look only at node history of this run that is not
						// cleared.
						cmd = string.Format(GET_ALL_JOBS_WITHIN_A_CHAIN, chain.Id, chainHistoryId);

						// Each message starts as "Job", so a length above 3 later means at least
						// one job name was appended.
						string Jobstr = "Job";
						string Jobdurcnt = "Job";
						string Jobdurationavg = "Job";
						string JobFailStr = string.Empty;
						DateTime runDateTime = DateTime.MinValue;

						using (SqlDataReader sqlReader = SqlServerHelper.ExecuteQueryR(
							sqlCon, cmd))
						{
							while (sqlReader.Read())
							{
								int alertjobId = sqlReader.ReadColumn<int>("jobid");
								runDateTime = sqlReader.ReadColumn<DateTime>("run_datetime");
								int runOutcome = sqlReader.ReadColumn<int>("run_outcome");
								int jobHistoryId = sqlReader.ReadColumn<int>("jobchain_node_history_id");

								String jobNameAndInstanceName = this.GetJonNameAndInstanceName(alertjobId);
								if (alert.JobExecution == 1)
								{
									int statusCheck = Convert.ToInt32(alert.JobExecutionStatus);
									if (statusCheck == runOutcome)
									{
										Jobstr = Jobstr + " '" + jobNameAndInstanceName + "' , ";
									}
								}

								if (alert.JobDuration == 1)
								{
									DateTime alertJobStartTime = Convert.ToDateTime(alert.jobStartDateTime);
									DateTime alertJobStartTime1 = new DateTime(System.DateTime.UtcNow.Year, System.DateTime.UtcNow.Month, System.DateTime.UtcNow.Day, alertJobStartTime.Hour, alertJobStartTime.Minute, alertJobStartTime.Second, alertJobStartTime.Millisecond);
									DateTime alertJobEndTime = Convert.ToDateTime(alert.jobEndDateTime);
									DateTime alertJobEndTime1 = new DateTime(System.DateTime.UtcNow.Year, System.DateTime.UtcNow.Month, System.DateTime.UtcNow.Day, alertJobEndTime.Hour, alertJobEndTime.Minute, alertJobEndTime.Second, alertJobEndTime.Millisecond);
									if (alertJobStartTime1 > alertJobEndTime1)
										alertJobEndTime1 = alertJobEndTime1.AddDays(1);
									if (runDateTime >= alertJobStartTime1 && runDateTime <= alertJobEndTime1)
									{
										Jobdurcnt = Jobdurcnt + " '" + jobNameAndInstanceName + "' , ";

										// The job's node-history row is marked as alerted; the 0
										// selects node history.
										if (jobHistoryId > 0)
										{
											UpdateForAlertSent(jobHistoryId, 0);
										}
									}
								}

								if (alert.JobAverageRun == 1)
								{

									List<int> runDuration = new List<int>(1);

									double average = 0;
									double percentage = 0;
									cmd =
										string.Format(GET_ALL_JOB_DURATION_IN_CHAIN, chain.Id, alertjobId);

									runDuration = this.GetJobDurationList(cmd);

									if (runDuration.Count > 1)
									{
										//traverse from second index to last and leave the current one since this current one 
										//will be always greater than the average sometimes.
										average = runDuration.GetRange(1, runDuration.Count - 1).Average();
										percentage = ((runDuration[runDuration.Count - 1] - average) / runDuration[runDuration.Count - 1]) * 100;
									}

									if (percentage > alert.JobAverageRunValue)
									{
										Jobdurationavg = Jobdurationavg + " '" + jobNameAndInstanceName + "' , ";
									}
								}

								if (alert.JobFrequency == 1)
								{
									DateTime endDateTime = System.DateTime.UtcNow;
									endDateTime = new DateTime(endDateTime.Year, endDateTime.Month, endDateTime.Day, 23, 59, 59, 999);
									DateTime startDateTime = default(DateTime);
									if (alert.JobFailFrequency == ChainFailFrequency.Day)
									{
										startDateTime = endDateTime.AddDays(-alert.JobFailFrequencyCount);
										startDateTime = new DateTime(startDateTime.Year, startDateTime.Month, startDateTime.Day, 0, 0, 0, 0);
									}
									else if (alert.JobFailFrequency == ChainFailFrequency.Week)
									{
										int weekCount = alert.JobFailFrequencyCount * 7;
										startDateTime = endDateTime.AddDays(-weekCount);
										startDateTime = new DateTime(startDateTime.Year, startDateTime.Month, startDateTime.Day, 0, 0, 0, 0);
									}
									else if (alert.JobFailFrequency == ChainFailFrequency.Month)
									{
										startDateTime = endDateTime.AddMonths(-alert.JobFailFrequencyCount);
										startDateTime = new DateTime(startDateTime.Year, startDateTime.Month, startDateTime.Day, 0, 0, 0, 0);
									}
									else if (alert.JobFailFrequency == ChainFailFrequency.Year)
									{
										startDateTime = endDateTime.AddYears(-alert.JobFailFrequencyCount);
										startDateTime = new DateTime(startDateTime.Year, startDateTime.Month, startDateTime.Day, 0, 0, 0, 0);
									}

									// Failed runs (outcome 0) inside the window add their job ids
									// to the shared jobIds field.
									if (runOutcome == 0)
									{
										if (runDateTime >= startDateTime && runDateTime <= endDateTime)
											this.jobIds.Add(alertjobId);
									}
								}
							}

							if (alert.JobExecution == 1)
							{
								if (Jobstr.Length > 3)
								{
									Jobstr = Jobstr + " has status " + alert.JobExecutionStatus.ToString();
									alert.setAllAlerts.Add("Job Execution", Jobstr);
								}
							}

							if (alert.JobDuration == 1)
							{
								if (Jobdurcnt.Length > 3)
								{
									// The message uses the run time of the last row read, not each
									// job's own time.
									Jobdurcnt = Jobdurcnt + " was run at " + runDateTime + " GMT ";
									alert.setAllAlerts.Add("Job Duration", Jobdurcnt);
								}
							}

							if (alert.JobAverageRun == 1)
							{
								if (Jobdurationavg.Length > 3)
								{
									// The message reports the configured threshold, not the
									// computed percentage.
									Jobdurationavg = Jobdurationavg + " ran for " + alert.JobAverageRunValue + "%  more than Average job trend";
									alert.setAllAlerts.Add("Job duration greater than % trend", Jobdurationavg);
								}
							}

							if (alert.JobFrequency == 1)
							{
								// The message states the configured count and names each collected
								// job once per collected entry.
								if (this.jobIds.Count >= alert.JobFailCount)
								{
									JobFailStr = JobFailStr + "Total jobs failed in chain : " + alert.JobFailCount.ToString() + ".";

									foreach (int jobId in jobIds)
									{
										string jobNameAndInstanceName = GetJonNameAndInstanceName(jobId);

										JobFailStr = JobFailStr + " '" + jobNameAndInstanceName + "' ,";
									}

									JobFailStr = JobFailStr + " failed in " + alert.JobFailFrequencyCount + alert.JobFailFrequency.ToString();
									alert.setAllAlerts.Add("Job Frequency", JobFailStr);
								}

							}

						}
						// Clearing here keeps one alert's failed jobs out of the next alert's
						// count.
						this.jobIds.Clear();
					}

					if (alert.setAllAlerts.Count != 0)
					{
						result.Add(alert.setAllAlerts);
					}
				}
			}
			catch (Exception ex)
			{
				Logger.Error("Error while raising alerts for job chain - " + ex.Message);
				ExceptionLogger.Log(Logger, ex.Message, ex);
			}
			sqlCon.Close();

			return result;
		}

		private void UpdateForAlertSent(int historyId, int chainOrJob)
		{
			ISqlConnection sqlJobConnection = SqlServerHelper.OpenConnection(sqlServerConnectionInfo);
			try
			{
				if (chainOrJob == 1)
				{
					var param = new[]
					                {
					                	SqlServerHelper.NewParameter("@HistoryID", SqlDbType.Int, historyId),
					                	SqlServerHelper.NewParameter("@IsChain", SqlDbType.Int, 1)
					                };
					using (SqlDataReader sqlReader = SqlServerHelper.ExecuteStoredProcedureQueryR(
						sqlJobConnection, "p_UpdateAlertStatusForChain", param))
					{
						while (sqlReader.Read()) { }
					}
				}
				else
				{
					var param = new[]
					                {
					                	SqlServerHelper.NewParameter("@HistoryID", SqlDbType.Int, historyId),
					                	SqlServerHelper.NewParameter("@IsChain", SqlDbType.Int, 0)
					                };
					using (SqlDataReader sqlReader = SqlServerHelper.ExecuteStoredProcedureQueryR(
						sqlJobConnection, "p_UpdateAlertStatusForChain", param))
					{
						while (sqlReader.Read()) { }
					}
				}
			}
			catch (Exception ex)
			{
				Logger.Error("Error while updating alert status for job chain history and node history - " + ex.Message);
				ExceptionLogger.Log(Logger, ex.Message, ex);
			}
			sqlJobConnection.Close();
		}

		/// <summary>
		/// Formats a job as "name(instance)", for example "Backup(SQL01)"; an unknown job gives
		/// "()".
		/// </summary>
		private String GetJonNameAndInstanceName(int jobId)
		{
			String cmd = String.Empty;
			ISqlConnection sqlCon = SqlServerHelper.OpenConnection(sqlServerConnectionInfo);
			string jobNameAndInstanceName = string.Empty;
			String JobName = string.Empty;
			String InstanceName = string.Empty;

			cmd = String.Format(GET_JOBNAME_INSTANCENAME, jobId);
			try
			{
			using (SqlDataReader sqlReader = SqlServerHelper.ExecuteQueryR(
				sqlCon, cmd))
			{
				while (sqlReader.Read())
				{
					JobName = sqlReader.ReadColumn<String>("jobName");
					InstanceName = sqlReader.ReadColumn<String>("instanceName");
				}
			}
			}
			finally
			{
				sqlCon.Dispose();
			}
			jobNameAndInstanceName = JobName + "(" + InstanceName + ")";

			return jobNameAndInstanceName;
		}

		/// <summary>
		/// Runs a ready-formatted query and returns its run_duration values in read order; errors
		/// reach the caller.
		/// </summary>
		private List<int> GetJobDurationList(String cmd)
		{
			ISqlConnection sqlJobConnection = SqlServerHelper.OpenConnection(sqlServerConnectionInfo);
			List<int> runDuration = new List<int>(1);

			using (SqlDataReader sqlReader = SqlServerHelper.ExecuteQueryR(
				sqlJobConnection, cmd))
			{
				while (sqlReader.Read())
				{
					runDuration.Add(sqlReader.ReadColumn<int>("run_duration"));
				}
			}
			sqlJobConnection.Close();
			return runDuration;
		}

		#region Jobchain Job

		/// <summary>
		/// Method to add a particular jobchain to another jobchain.
		/// </summary>
		public bool AddJobChainToJobChain(int jobChainID, JobChainRelation jobChainRelation)
		{
			// Passes jobChainID, the relation's JobChainId as the target and its PredecessorNodeID
			// as the node to p_AddJobChainRelationship. The result is true only when the scalar
			// result is exactly the string "SUCCESS"; null or any other value gives false.
			var result = false;

			try
			{
				var dbParams = new List<SqlParameter>();
				Action<string, SqlDbType, int, object> addParameter = (name, paramType, size, value) =>
				{
					dbParams.Add(size > 0
									 ? SqlServerHelper.NewParameter(name, paramType, size, value)
									 : SqlServerHelper.NewParameter(name, paramType, value));
				};
				using (ISqlConnection sqlConnection = SqlServerHelper.OpenConnection(sqlServerConnectionInfo))
				{
					addParameter("@jobChainId", SqlDbType.Int, 0, jobChainID);
					addParameter("@targetJobChainId", SqlDbType.Int, 0, jobChainRelation.JobChainId);
					addParameter("@jobNodeId", SqlDbType.Int, 0, jobChainRelation.PredecessorNodeID);
					var parameters = dbParams.ToArray();
					object executionResult = SqlServerHelper.ExecuteScalarStoredProc(sqlConnection, "p_AddJobChainRelationship", parameters);
					result = (executionResult != null) && (executionResult.ToString() == "SUCCESS");
				}
			}
			catch (Exception ex)
			{
				throw new DAOException(ex.Message, ex.InnerException);
			}

			return result;
		}

		#endregion
	}

}
