/*
 * Reads job data from a remote SQL Server instance over a caller-supplied connection and turns it
 * into domain objects; it also makes a few stored-procedure calls against the repository database.
 * GetRemoteJobs drives the remote path. It builds the job list, then fills those same Job objects
 * in place with start times for executing jobs, history rows past a given id, and one schedule
 * query per job. Loading history checks the server version and, when OLE is enabled there,
 * estimates CPU cycles per history row from WMI processor, system and per-process samples. The
 * public members open their own connection from sqlServerConnectionInfo and rethrow any failure as
 * DAOException.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;

using Melretro.SQLEnterpriseJobManager.Common.Exceptions;
using Melretro.SQLEnterpriseJobManager.Common.Extensions;
using Melretro.SQLEnterpriseJobManager.Common.Helpers;
using Melretro.SQLEnterpriseJobManager.Common.SqlServer;

using Melretro.SQLEnterpriseJobManager.Core.Domain;
using Melretro.SQLEnterpriseJobManager.Core.Exceptions;
using Melretro.SQLEnterpriseJobManager.Core.Repository;
using Melretro.SQLEnterpriseJobManager.Core.Services.Collectors;
using Melretro.SQLEnterpriseJobManager.Core.Services.Collectors.WMI;

namespace Melretro.SQLEnterpriseJobManager.Core.DAO.Impl
{
    public partial class InstanceDAO : IInstanceDAO
    {
        #region Private Methods

        /// <summary>
        /// Returns one Job per row of the job query, stamped with the given instance id and name.
        /// The follow-up steps run only after the reader is disposed, so the connection has no open
        /// reader when they reuse it. The steps mutate the listed jobs rather than returning new
        /// ones.
        /// </summary>
        private IList<Job> GetRemoteJobs(ISqlConnection sqlConnection, int instanceId, string instance,
                                         int lastRemoteJobHistoryId, int timeDifference)
        {
            var result = new List <Job> ();
            using (var reader = SqlServerHelper.ExecuteQueryR(sqlConnection, SQL_GET_HELPJOBS))
            {
                while (reader.Read())
                {
                    // The Guid is turned into its string form here. The history and start-date
                    // steps produce their ids the same way, and that is how later rows are matched
                    // back to this job.
                    var jobID = ((Guid)reader["job_id"]).ToString();

                    var job = new Job
                    {
                        InstanceId = instanceId,
                        Instance = instance,
                        RemoteId = jobID,
                        Name = reader.ReadColumn<String>("name"),
                        Enabled = reader.ReadColumn<Boolean>("enabled"),
                        Category = reader.ReadColumn<String>("category"),
                        Owner = new Owner
                        {
                            Sid = string.Empty,
                            Name = reader.ReadColumn<String> ("owner"),
                            Type = string.Empty
                        },
                        JobRunDetails = new JobRunDetails
                        {
                            LastRun = DateTimeHelper.GetUtcdDateTime(reader.ReadColumn<int>("last_run_date"), reader.ReadColumn<int>("last_run_time"), timeDifference), 
                            NextRun = DateTimeHelper.GetUtcdDateTime(reader.ReadColumn<int>("next_run_date"), reader.ReadColumn<int>("next_run_time"), timeDifference),
                            LastRunOutcome = (RunOutcome)reader.ReadColumn<int>("last_run_outcome")
                        },
                        Status = (JobStatus)reader.ReadColumn<int>("current_execution_status"),
                        Scheduled = reader.ReadColumn<Boolean>("has_schedule")
                    };
                    result.Add(job);
                }
            }

            // Start times are attached only to jobs the first query reported as executing. Every
            // other job keeps StartTime unset.
            GetStartExecutionDates(sqlConnection, result);

            // All histories newer than lastRemoteJobHistoryId are loaded in one query and then
            // shared out by job id.
            GetRemoteJobHistories (sqlConnection, result, lastRemoteJobHistoryId);
            foreach (var job in result)
            {
                // This issues one schedule query per job, so N jobs cost N extra round trips on
                // the same connection.
                job.Schedules = GetRemoteJobSchedules(sqlConnection, job.RemoteId);
            }

            return result;
        }

        /// <summary>
        /// Copies start_execution_date onto matching jobs in the given list. The temporary Job
        /// objects built from the reader only carry an id and a start time; they never leave this
        /// method.
        /// </summary>
        private void GetStartExecutionDates(ISqlConnection sqlConnection, IList<Job> jobs)
        {
            var executingJobs = new List <Job>(5);
            using (var reader = SqlServerHelper.ExecuteQueryR(sqlConnection, SQL_GET_JOB_START_DATES))
            {
                while (reader.Read())
                {
                    var jobID = (Guid)reader["job_id"];

                    var job = new Job
                                  {
                                      RemoteId = jobID.ToString(),
                                      JobRunDetails = new JobRunDetails
                                                      {
                                                          StartTime =
                                                              reader.ReadColumn<DateTime>(
                                                                  "start_execution_date")
                                                      }
                                  };
                    executingJobs.Add(job);
                }
            }

            foreach (var job in executingJobs)
            {
                // Matching ignores case and also requires Executing status. A start-date row for a
                // job that is absent or not executing is dropped. When several listed jobs match,
                // only the first gets the time.
                if (jobs.Any(j => j.RemoteId.Equals(job.RemoteId, StringComparison.InvariantCultureIgnoreCase) &&
                                  j.Status == JobStatus.Executing))
                {
                    var existingJob =
                    jobs.First(
                        j =>
                        j.RemoteId.Equals(job.RemoteId, StringComparison.InvariantCultureIgnoreCase) &&
                        j.Status == JobStatus.Executing);
                    if (existingJob.JobRunDetails != null && job.JobRunDetails != null)
                    {
                        existingJob.JobRunDetails.StartTime = job.JobRunDetails.StartTime;
                    }
                }
            }
        }

        /// <summary>
        /// Gives every job a Histories list, which may be empty. The match uses plain string
        /// Equals, which works because both ids come from Guid.ToString in the same format.
        /// </summary>
        private void GetRemoteJobHistories(ISqlConnection sqlConnection, IList<Job> jobs, int lastRemoteJobHistoryID)
        {
            var histories = GetRemoteJobHistories(sqlConnection, lastRemoteJobHistoryID);

            foreach (var job in jobs)
            {
                job.Histories = histories.Where(j => j.RemoteJobId.Equals(job.RemoteId)).ToList();
            }
        }

        /// <summary>
        /// Reads the step id and step name for a single job. The job id is placed into the query
        /// text after its quotes are doubled by EscapeSqlLiteral.
        /// </summary>
        private IList<JobStep> GetRemoteJobSteps(ISqlConnection sqlConnection, string originalJobID)
        {
            var result = new List<JobStep>(5);

            using (var reader = SqlServerHelper.ExecuteQueryR(sqlConnection, String.Format(SQL_GET_JOB_STEP, EscapeSqlLiteral(originalJobID))))
            {
                while (reader.Read())
                {
                    var step = new JobStep
                    {
                        RemoteId = reader.ReadColumn<int>("step_id"),
                        Name = reader.ReadColumn<String> ("step_name")
                    };

                    result.Add(step);
                }
            }

            return result;
        }

        /// <summary>
        /// Loads history rows whose remote id is past lastRemoteOriginalID. The id is an int, so it
        /// is formatted into the query text directly. CPUCycles starts at 0.0 and is only replaced
        /// when CalculateCPUCycles runs.
        /// </summary>
        private IList<JobHistory> GetRemoteJobHistories(ISqlConnection sqlConnection, int lastRemoteOriginalID)
        {
            var result = new List<JobHistory>(5);

            // get native SQL server version
            SqlServerVersion sqlServerVersion;
            // The version is needed later by the WMI collectors. If it cannot be read, this throws
            // before any history query runs, so the caller gets no partial list.
            if (!SqlServerVersion.TryRead(sqlConnection, out sqlServerVersion))
            {
                throw new NotSupportedVersionException(CoreErrorCode.SqlServerVersionReadFailure,
                                                       "Failed to read the version of SQL Server");
            }

            using (var reader = SqlServerHelper.ExecuteQueryR(sqlConnection, String.Format(SQL_GET_JOB_HISTORY, lastRemoteOriginalID)))
            {
                while (reader.Read())
                {
                    var jobId = (Guid)reader["job_id"];
                    var instanceID = reader.ReadColumn<int>("instance_id");
                    // Negative run_duration values are raised to 0, so the CPU estimate below is
                    // never driven by a negative duration.
                    var runDuration = Math.Max(0, reader.ReadColumn<int> ("run_duration"));

                    var history = new JobHistory
                    {
                        RemoteId = instanceID,
                        RemoteJobId = jobId.ToString(),
                        RemoteStepId = reader.ReadColumn<int>("step_id"),
                        Name = reader.ReadColumn<String>("step_name"),
                        Message = reader.ReadColumn<String>("message"),
                        RunStatus = reader.ReadColumn<RunOutcome>("run_status"),
                        Run = reader.ReadColumn<DateTime>("run_datetime"),
                        RunDuration = runDuration,
                        CPUCycles = 0.0
                    };

                    result.Add(history);
                }
            }

            // Without OLE enabled on the server, the WMI-based estimate is skipped and every
            // history keeps CPUCycles at 0.
            if (SqlServerHelper.IsOleEnabled(sqlConnection))
            {
                CalculateCPUCycles(sqlConnection, sqlServerVersion, result);
            }

            return result;
        }

        /// <summary>
        /// Estimates CPU cycles per history as clockSpeed * 1024 * 1024 * RunDuration *
        /// cpuPercentage / 100. For example, clockSpeed 2000, RunDuration 30 and the fallback
        /// cpuPercentage of 10 give 2000*1048576*30*0.1 = 6,291,456,000.
        /// </summary>
        private void CalculateCPUCycles(ISqlConnection connection, SqlServerVersion sqlServerVersion, List<JobHistory> result)
        {
            var cs = new CollectorState(this.sqlServerConnectionInfo, connection);
            var cpu = new WMIProcessorCollector(sqlServerVersion, cs);
            var s = new SQLServerConfiguration();

            var os = new WMIOperatingSystemCollector(sqlServerVersion, cs);
            os.Run();
            // When the OS collector's data is invalid, OsVersion stays empty and the major version
            // below keeps its starting value of 5.
            if (os.IsDataValid)
            {
                s.Os = os.OsInfo.OperatingSystem;
                s.OsVersion = os.OsInfo.Version;
                s.SpMajorVersion = os.OsInfo.ServicePackMajorVersion;
                s.SpMinorVersion = os.OsInfo.ServicePackMinorVersion;
            }

            // assuming that older OS Windows 2003 does not exposes this information so far
            var osMajorVersion = 5;
            if (!string.IsNullOrEmpty(s.OsVersion))
            {
                // Version parsing throws on a string it cannot parse, and the exception is not
                // caught here.
                var v = new Version(s.OsVersion);
                osMajorVersion = v.Major;
            }

            var cs1 = new WMIComputerSystemCollector(sqlServerVersion, cs, osMajorVersion);
            cs1.Run();
            s.Manufacturer = cs1.CsInfo.Manufacturer;
            s.Model = cs1.CsInfo.Model;
            s.TotalPhysicalMemory = cs1.CsInfo.TotalPhysicalMemory;
            // CurrentTimeZone is divided by 60 to get the offset in hours, so 120 becomes 2.0.
            s.UtcOffset = cs1.CsInfo.CurrentTimeZone / 60.0;
            s.IsVirtual = cs1.CsInfo.IsVirtual;

            // Above major version 5, core counts come from the computer-system collector.
            // Otherwise they are asked of SQL Server, and if that call fails LogicalCores keeps
            // its default.
            if (osMajorVersion > 5)
            {
                s.PhysicalCores = cs1.CsInfo.NumberOfProcessors;
                s.LogicalCores = cs1.CsInfo.NumberOfLogicalProcessors;
            } else
            {
                int logicalCores;
                int physicalCores;
                if (SqlServerHelper.GetProcessorInfo(connection, out logicalCores, out physicalCores))
                {
                    s.LogicalCores = logicalCores;
                    s.PhysicalCores = logicalCores / Math.Max(physicalCores, 1);
                }
            }

            // Processor data is only used for the clock speed. If it is invalid or lists no
            // processors, clockSpeed stays 0 and every estimate below comes out as 0.
            cpu.Run();
            var clockSpeed = 0;

            var pp = new WMIPerfProcessCollector(sqlServerVersion, cs);
            // The first process-counter run is a baseline. Its raw values are copied into repo
            // before the second Run replaces them, because cooking a counter needs two samples.
            pp.Run();
            var repo = new RawPerformanceCounterCollection();
            foreach (var p in pp.Processes)
            {
                foreach (var c in p.Counters)
                {
                    repo.Add(new RawPerformanceCounter
                                 {
                                     Metric = c.Metric, 
                                     ObjectID = (int) p.IDProcess.Raw, 
                                     Timestamp = c.Timestamp, 
                                     Value = c.Raw
                                 });
                }
            }

            // The second sample. Its counters are cooked against the baseline values in repo.
            pp.Run();

            // Fallback percentage, used when the process sample is invalid, the SQL Server process
            // is not found, or no logical core count is known.
            decimal cpuPercentage = 10;
            if (cpu.IsDataValid)
            {
                if (cpu.Procs.Count > 0)
                {
                    clockSpeed = cpu.Procs[0].MaxClockSpeed;
                }
            }

            if (pp.IsDataValid)
            {
                foreach (var p in pp.Processes)
                {
                    foreach (var c in p.Counters)
                    {
                        // Each counter is cooked against the first-run sample with the same
                        // metric and the same process id.
                        c.CalculateCooked(repo.Find(x => x.Metric == c.Metric && x.ObjectID == (int) p.IDProcess.Raw));
                    }
                }

                var processID = SqlServerHelper.GetProcessID(connection);
                // The SQL Server process is found by comparing its id with the cooked process-id
                // counter.
                var process = pp.Processes.FirstOrDefault(pr => (int) pr.IDProcess.Cooked == processID);
                if (process != null)
                {
                    // The cooked process time is spread over the logical cores. With
                    // LogicalCores still zero (both core branches failed), the default is kept.
                    if (s.LogicalCores > 0)
                    {
                        // Example: a cooked process time of 80 over 4 logical cores gives 20.
                        cpuPercentage = (decimal) process.PercentProcessorTime.Cooked / s.LogicalCores;
                    }
                }
            }

            foreach (var history in result)
            {
                // The whole computation runs in decimal and is converted to double only at the
                // end.
                history.CPUCycles = Convert.ToDouble((decimal) clockSpeed * 1024 * 1024 * history.RunDuration * cpuPercentage * 0.01M);
                // A negative result is clamped to 0.
                if (history.CPUCycles < 0)
                {
                    history.CPUCycles = 0;
                }
            }
        }

        /// <summary>
        /// Reads a job's schedules. A NULL next_run becomes a null NextRun rather than a default
        /// DateTime.
        /// </summary>
        private IList<JobSchedule> GetRemoteJobSchedules(ISqlConnection sqlConnection, string originalJobID)
        {
            var result = new List <JobSchedule>(5);

            using (var reader = SqlServerHelper.ExecuteQueryR(sqlConnection, String.Format(SQL_GET_JOB_SCHEDULE, EscapeSqlLiteral(originalJobID))))
            {
                while (reader.Read())
                {
                    result.Add(new JobSchedule
                               {
                                   RemoteScheduleId = reader.ReadColumn<int>("schedule_id"),
                                   NextRun = reader.IsDBNull("next_run") ? (DateTime?) null : reader.ReadColumn<DateTime>("next_run")
                               });
                }
            }

            return result;
        }

        /// <summary>
        /// Returns every category from the remote server, each tagged with the given instanceID.
        /// </summary>
        private IList<Category> GetRemoteCategories(ISqlConnection sqlConnection, int instanceID)
        {
            var result = new List<Category>(5);

            using (var reader = SqlServerHelper.ExecuteQueryR(sqlConnection, SQL_GET_CATEGORIES))
            {
                while (reader.Read())
                {
                    result.Add(new Category
                                   {
                                       InstanceId = instanceID,
                                       RemoteId = reader.ReadColumn<Int32>("category_id"),
                                       Name = reader.ReadColumn<String>("name")
                                   });
                }
            }

            return result;
        }

        private static string EscapeSqlLiteral(string value)
        {
            // Doubles single quotes so the value can sit inside a quoted literal of a formatted
            // query. "a'b" becomes "a''b", and null is returned as null.
            return value == null ? null : value.Replace("'", "''");
        }
        #endregion

        #region IInstanceDAO Members

        public PaginationWrapper<Instance> GetFilteredManagedInstances(int offset, int limit, Sorter sorter, IList<FilterProperty> filterBy)
        {
            // Delegates entirely to GetInstances with its first argument set to true.
            var result = GetInstances(true, offset, limit, sorter, filterBy);
            return result;
        }
        
        /// <summary>
        /// Calls p_GetInstanceProperty with the property name, passed as NVarChar(128), and returns
        /// the id/value pairs it yields in reader order.
        /// </summary>
        public IList<FilterTuple> GetPropertySummary(string property)
        {
            var result = new List<FilterTuple>(5);

            try
            {
              using (var sqlConnection = SqlServerHelper.OpenConnection(sqlServerConnectionInfo))
              {
                
                var parameters = new[]
                                        {
                                            SqlServerHelper.NewParameter("@Field_Name",
                                                                         System.Data.SqlDbType.NVarChar, 128,
                                                                         property)
                                        };


                using (var reader = SqlServerHelper.ExecuteStoredProcedureQueryR(sqlConnection, "p_GetInstanceProperty",
                                                                                 parameters))
                {
                    while (reader.Read())
                        {
                            result.Add(new FilterTuple(
                                reader.ReadColumn<string>("id"),
                                reader.ReadColumn<string>("value")
                                ));
                    }
                }
              }
            }
            catch (Exception ex)
            {
                // Any failure, whether opening, executing or reading, is rethrown as a
                // DAOException. The original exception is kept as its inner exception.
                throw new DAOException(ex.Message, ex);
            }
            return result;
        }
        
        /// <summary>
        /// Sets an instance's status through p_UpdateInstanceStatus, sending the enum as its int
        /// value.
        /// </summary>
        public void UpdateInstanceStatus(int id, InstanceStatus status)
        {
            try
            {
                using (var sqlConnection = SqlServerHelper.OpenConnection(sqlServerConnectionInfo))
                {
                    var parameters = new List<SqlParameter>(3);

                    parameters.Add(SqlServerHelper.NewParameter("@Instance_ID", System.Data.SqlDbType.Int, id));
                    parameters.Add(SqlServerHelper.NewParameter("@Status", System.Data.SqlDbType.Int, (int) status));

                    SqlServerHelper.ExecuteNonQueryStoredProc(sqlConnection, "p_UpdateInstanceStatus",
                                                              parameters.ToArray());

                }
            }
            catch (Exception ex)
            {
                // A failure is rethrown as a DAOException carrying the caught message.
                throw new DAOException(ex.Message, ex.InnerException);
            }
        }

        /// <summary>
        /// Saves the schedule through p_AddUpdateSchedule using scheduleTimeOut as the command
        /// timeout. On success it writes the returned schedule_id into the passed object and
        /// returns that same instance.
        /// </summary>
        public Schedule AddSchedule(Schedule schedule)
        {
            Schedule result = null;
            try
            {
                using (var sqlConnection = SqlServerHelper.OpenConnection(sqlServerConnectionInfo))
                {
                    SqlParameter[] parameters =
                        {
                            SqlServerHelper.NewParameter("@Instance_ID", System.Data.SqlDbType.Int,
                                                         schedule.InstanceId),
                            SqlServerHelper.NewParameter("@Original_Schedule_ID", System.Data.SqlDbType.Int,
                                                         schedule.RemoteId),
                            SqlServerHelper.NewParameter("@Name", System.Data.SqlDbType.NVarChar, 128,
                                                         schedule.Name),
                            SqlServerHelper.NewParameter("@Enabled", System.Data.SqlDbType.Bit, schedule.Enabled),
                            SqlServerHelper.NewParameter("@Freq_Type", System.Data.SqlDbType.Int, schedule.FreqType),
                            SqlServerHelper.NewParameter("@Freq_Interval", System.Data.SqlDbType.Int,
                                                         schedule.FreqInterval),
                            SqlServerHelper.NewParameter("@Freq_Subday_Type", System.Data.SqlDbType.Int,
                                                         schedule.FreqSubdayType),
                            SqlServerHelper.NewParameter("@Freq_Subday_Interval", System.Data.SqlDbType.Int,
                                                         schedule.FreqSubdayInterval),
                            SqlServerHelper.NewParameter("@Freq_Relative_Interval", System.Data.SqlDbType.Int,
                                                         schedule.FreqRelativeInterval),
                            SqlServerHelper.NewParameter("@Freq_Recurrence_Factor", System.Data.SqlDbType.Int,
                                                         schedule.FreqRecurrenceFactor),
                            SqlServerHelper.NewParameter("@Active_Start_Datetime",
                                                         System.Data.SqlDbType.DateTime,
                                                         schedule.ActiveStartDateTime),
                            SqlServerHelper.NewParameter("@Active_End_Datetime", System.Data.SqlDbType.DateTime,
                                                         schedule.ActiveEndDateTime),
                            SqlServerHelper.NewParameter("@Datetime_Modified",
                                                         System.Data.SqlDbType.DateTime,
                                                         schedule.DateTimeModified)
                        };

                    using (var reader = SqlServerHelper.ExecuteStoredProcedureQueryR(sqlConnection,
                                                                                     "p_AddUpdateSchedule",
                                                                                     scheduleTimeOut,
                                                                                     parameters))
                    {
                        // Only the first row is read. If the procedure returns no rows, result
                        // stays null and the method returns null.
                        while (reader.Read())
                        {
                            result = schedule;
                            result.Id = reader.ReadColumn<int>("schedule_id");
                            break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures are wrapped as DAOException with the original exception kept as its
                // inner exception.
                throw new DAOException(ex.Message, ex);
            }
            return result;
        }

        #endregion
    }
}
