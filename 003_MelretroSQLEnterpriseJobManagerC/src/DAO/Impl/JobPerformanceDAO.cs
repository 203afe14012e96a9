/*
 * Reads job run history from SQL Server through stored procedures and shapes it for trend display.
 * GetPropertySummary returns id/value pairs for one named field. GetJobPerformanceData maps caller
 * filters to procedure parameters and reads two result sets from one procedure: per-run rows are
 * grouped into one JobPerformance per job and instance, and duration summaries are then matched to
 * those groups. It then sets a shared CPU scale and wraps all jobs in one page. Each call opens
 * and disposes its own connection from the stored connection info, which is the only state kept
 * between calls.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using Melretro.SQLEnterpriseJobManager.Common;
using Melretro.SQLEnterpriseJobManager.Common.Extensions;
using Melretro.SQLEnterpriseJobManager.Common.Helpers;
using Melretro.SQLEnterpriseJobManager.Common.Security;
using Melretro.SQLEnterpriseJobManager.Common.SqlServer;
using Melretro.SQLEnterpriseJobManager.Core.Domain;
using Melretro.SQLEnterpriseJobManager.Core.Exceptions;
using TracerX;

namespace Melretro.SQLEnterpriseJobManager.Core.DAO.Impl
{
	internal class JobPerformanceDAO : IJobPerformanceDAO
	{
		private static readonly Logger Logger = Logger.GetLogger(typeof(JobPerformanceDAO));

		/// <summary>
		/// Connection settings given at construction; each query method opens a fresh connection
		/// from them.
		/// </summary>
		private SqlServerConnectionInfo sqlServerConnectionInfo;

		/// <summary>
		/// Constructor.
		/// </summary>
		public JobPerformanceDAO(SqlServerConnectionInfo sqlServerConnectionInfo)
		{
			this.sqlServerConnectionInfo = sqlServerConnectionInfo;
		}

		/// <summary>
		/// Get list of Properties.
		/// </summary>
		/// <returns>Database Property Data.</returns>
		public IList<FilterTuple> GetPropertySummary(string property)
		{
			IList<FilterTuple> filterProperties = new List<FilterTuple>(5);
			try
			{
				// Opening happens inside the try, so a failed open is also rethrown as
				// DAOException here.
				using (var connection = SqlServerHelper.OpenConnection(this.sqlServerConnectionInfo))
				{
					SqlParameter[] parameters =
					{
						SqlServerHelper.NewParameter("@Field_Name",System.Data.SqlDbType.NVarChar, 128, property)
					};

					using (SqlDataReader reader = SqlServerHelper.ExecuteStoredProcedureQueryR(connection, "p_GetJobTrendProperty", parameters))
					{
						//Read the propreties list.
						while (reader.Read())
						{
							// One tuple per row, in the order the procedure returns them.
							filterProperties.Add(new FilterTuple(reader.ReadColumn<string>("id"), reader.ReadColumn<string>("value")));
						}
					}
				}
			}
			catch (Exception ex)
			{
				throw new DAOException(ex.Message, ex.InnerException);
			}

			return filterProperties;
		}
		public PaginationWrapper<JobPerformance> GetJobPerformanceData(DateTime startDateTime, DateTime endDateTime, IList<FilterProperty> filterBy)
		{
			// Opened outside the try, so a failure to connect is neither logged nor wrapped in
			// DAOException; the finally below only runs once this succeeded.
			var connection = SqlServerHelper.OpenConnection(this.sqlServerConnectionInfo);
			IList<JobPerformance> jobperformance = new List<JobPerformance>();
			try
			{
				var parameters = new List<SqlParameter>
				{
					SqlServerHelper.NewParameter("@Start_Date_Time", System.Data.SqlDbType.DateTime, 128, startDateTime),
					SqlServerHelper.NewParameter("@End_Date_Time", System.Data.SqlDbType.DateTime, 128, endDateTime)
				};

				if (filterBy != null)
				{
					foreach (var property in filterBy)
					{
						string columnname = string.Empty;
						// Matching is case-insensitive because the property name is lowered before
						// comparison.
						switch (property.Property.ToLower())
						{
							case "name":
								columnname = "@Filter_JobName";
								break;
							case "instance":
								columnname = "@Filter_Instance";
								break;
							case "category":
								columnname = "@Filter_Category";
								break;
							case "runduration":
								columnname = "@Filter_Duration";
								break;
							default:
								break;
						}

						// Commas in each value's Key and Display become '♫' before the values are
						// turned into parameters; this changes the caller's FilterProperty objects
						// in place. Display may be null, but Key is not null-checked, so a null
						// Key throws and surfaces as DAOException.
						foreach (var val in property.Values)
						{
							val.Display = val.Display?.Replace(',', '♫');
							val.Key = val.Key.Replace(',', '♫');
						}

						DaoUtils.Instance.AddFilteringParameters(parameters, columnname, property.Values);
					}
				}

				#region FirstResultSet
				using (SqlDataReader reader = SqlServerHelper.ExecuteStoredProcedureQueryR(connection, "p_GetJobPerformanceData", parameters.ToArray()))
				{
					while (reader.Read())
					{
						#region Read Job Performance Details
						var jpJobId = reader.ReadColumn<int>("job_id");
						var instanceId = reader.ReadColumn<int>("instance_id");

						// Rows are grouped by the pair (job_id, instance_id) with a linear search
						// of the list. The first row of a pair creates the JobPerformance and
						// fills its job-level fields; later rows only add a data point.
						if (jobperformance.Where(x => x.JobId == jpJobId && x.InstanceId == instanceId).Count() > 0)
						{
							JobPerformance jp = jobperformance.Where(x => x.JobId == jpJobId && x.InstanceId == instanceId).First();
							jp.JobPerformanceDataPointList.Add(new JobPerformanceDataPoint()
							{
								CPUCycles = reader.ReadColumn<Double>("cpuCycles"),
								RunStatus = reader.ReadColumn<JobPerformanceRunOutcome>("run_status"),
								StartPointDate = reader.ReadColumn<DateTime>("run_datetime"),
								EndPointDate = reader.ReadColumn<DateTime>("run_datetime").AddSeconds(reader.ReadColumn<int>("run_duration")),
								MidPointDate = reader.ReadColumn<DateTime>("run_datetime").AddSeconds(reader.ReadColumn<int>("run_duration")/2)
							});
						}
						else
						{

							// Job-level fields such as LastRunDate and RunDuration come from the
							// first row read for the pair, and that row also becomes the first
							// data point.
							var newPerformanceItem = new JobPerformance
							{
								Instance = reader.ReadColumn<string>("name"),
								InstanceId = instanceId,
								JobId = jpJobId,
								JobName = reader.ReadColumn<string>("jobName"),
								LastRunDate = reader.ReadColumn<DateTime>("last_run"),
								Category = reader.ReadColumn<string>("categoryName"),
								RunDuration = reader.ReadColumn<int>("run_duration"),
								CPUCycles = reader.ReadColumn<Double>("cpuCycles"),
								JobPerformanceDataPointList = new List<JobPerformanceDataPoint>()
								{
									new JobPerformanceDataPoint()
									{
										CPUCycles = reader.ReadColumn<Double>("cpuCycles"),
										RunStatus = reader.ReadColumn<JobPerformanceRunOutcome>("run_status"),
										StartPointDate = reader.ReadColumn<DateTime>("run_datetime"),
										EndPointDate = reader.ReadColumn<DateTime>("run_datetime").AddSeconds(reader.ReadColumn<int>("run_duration")),
										MidPointDate = reader.ReadColumn<DateTime>("run_datetime").AddSeconds(reader.ReadColumn<int>("run_duration")/2)
									}
								}
							};

							jobperformance.Add(newPerformanceItem);
						}
						#endregion
					}
				#endregion FirstResultSet

				#region SecondResultSet
					// Moves the same reader to the procedure's second result set, which holds
					// per-job duration statistics.
					reader.NextResult();

					while (reader.Read())
					{
						#region Read Duration Summary Informations
						var jpJobId = reader.ReadColumn<int>("job_id");
						var instanceid = reader.ReadColumn<int>("instance_id");
						var summary = jobperformance.Where(x => x.JobId == jpJobId && x.InstanceId == instanceid).FirstOrDefault();

						// Summary rows with no matching job are ignored, and jobs without a
						// summary row keep the default Min, Max and Avg durations.
						if (summary != null)
						{
							summary.MinDuration = reader.ReadColumn<int>("minimum");
							summary.MaxDuration = reader.ReadColumn<int>("maximum");
							summary.AvgDuration = reader.ReadColumn<double>("average");
						}
						#endregion Read Duration Summary Informations
					}
				#endregion SecondResultSet

				#region Set Min Max Average CPU
					// Min, Max and Average are taken over every data point of every job, so all
					// jobs share one CPU scale for the trend chart. On an empty result the scale
					// is skipped, as Min over no items would throw InvalidOperationException.
					if (jobperformance.Count > 0)
					{
						// Each job is created with at least one data point, so the inner Min and
						// Max always have items. Convert.ToInt64 rounds to the nearest whole
						// number, with halves going to the even one, so 2.5 becomes 2.
						Int64 MinCpuCycle = Convert.ToInt64(jobperformance.Min(r => r.JobPerformanceDataPointList.Min(x => x.CPUCycles)));
						Int64 MaxCpuCycle = Convert.ToInt64(jobperformance.Max(r => r.JobPerformanceDataPointList.Max(x => x.CPUCycles)));
						// This is the mean of the per-job means, so each job counts equally: job A
						// with points 10 and 20 and job B with 40 give 27.5, not 23.33.
						Double Average = jobperformance.Average(r => r.JobPerformanceDataPointList.Average(x => x.CPUCycles));

						foreach (JobPerformance handle in jobperformance)
						{
							handle.MinCPUCycles = MinCpuCycle;
							handle.MaxCPUCycles = MaxCpuCycle;
							handle.AvgCPUCycles = Average;
						}
					}
				#endregion Set Min Max Average CPU
				}

			}
			catch (Exception ex)
			{
				// Errors are logged and rethrown as a DAOException, so a failed query is not
				// returned to the caller as an empty or partly filled page.
				Logger.ErrorFormat("Error getting the list of jobs performance data");
				ExceptionLogger.Log(Logger, ex.Message, ex);
				throw new DAOException(ex.Message, ex);
			}
			finally
			{
				// Disposal in finally closes the connection whether reading succeeded or threw.
				connection?.Dispose();
			}

			//Populate paged Object
			return GetJobPerformancePagedData(jobperformance);
		}

		private PaginationWrapper<JobPerformance> GetJobPerformancePagedData(IList<JobPerformance> jobPerformance)
		{
			// Every job goes into a single page, and the total is the number of jobs.
			var result = new PaginationWrapper<JobPerformance>(new List<JobPerformance>(5), jobPerformance.Count);
			try
			{
				//Populate PaginationWrapper to the Paged List of Job Performance items.
				foreach (var job in jobPerformance)
				{
					// Jobs keep the order in which their pair first appeared in the first result
					// set.
					result.Page.Add(job);
				}
			}
			catch
			{
				throw;
			}

			return result;
		}
	}
}
