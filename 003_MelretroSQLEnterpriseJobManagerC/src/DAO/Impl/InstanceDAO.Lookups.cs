/*
 * Reads and writes instance, schedule and category rows through stored procedures, and syncs
 * instances with a central REST service. Each database method opens its own connection, runs one
 * procedure, reads at most the first row and wraps failures from that work in a DAOException.
 * Lookups return -1 or null when no row comes back, while updates throw when the procedure reports
 * zero affected rows. The REST methods build a new RestClient per request against the configured
 * core services base URL and exchange JSON. Adding instances posts them in one batch and then
 * marks each returned instance as managed through an IInstanceDAO, and product registration first
 * looks each instance up by name through GetInstancesFromMelretroCore.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using Melretro.SQLEnterpriseJobManager.Core.Domain;
using Melretro.SQLEnterpriseJobManager.Common.Rest;
using Melretro.SQLEnterpriseJobManager.Common.Extensions;
using Melretro.SQLEnterpriseJobManager.Core.Facade;
using Melretro.SQLEnterpriseJobManager.Common.Helpers;
using Melretro.SQLEnterpriseJobManager.Common.Exceptions;
using Melretro.SQLEnterpriseJobManager.Common;
using Melretro.SQLEnterpriseJobManager.Core.Exceptions;
using System.Net.NetworkInformation;

// ReSharper disable once CheckNamespace

namespace Melretro.SQLEnterpriseJobManager.Core.DAO.Impl
{
    public partial class InstanceDAO : IInstanceDAO
    {
        public Schedule UpdateSchedule(Schedule schedule)
        {
            Schedule returnSchedule = null;
            int affectedRows = 0;
            try
            {
                using (var connection = SqlServerHelper.OpenConnection(sqlServerConnectionInfo))
                {
                    SqlParameter[] parameters =
                    {
                        SqlServerHelper.NewParameter("@Schedule_ID", SqlDbType.Int, schedule.Id),
                        SqlServerHelper.NewParameter("@Name", SqlDbType.NVarChar, 128, schedule.Name),
                        SqlServerHelper.NewParameter("@Enabled", SqlDbType.Bit, schedule.Enabled),
                        SqlServerHelper.NewParameter("@Freq_Type", SqlDbType.Int, schedule.FreqType),
                        SqlServerHelper.NewParameter("@Freq_Interval", SqlDbType.Int, schedule.FreqInterval),
                        SqlServerHelper.NewParameter("@Freq_Subday_Type", SqlDbType.Int, schedule.FreqSubdayType),
                        SqlServerHelper.NewParameter("@Freq_Subday_Interval", SqlDbType.Int, schedule.FreqSubdayInterval),
                        SqlServerHelper.NewParameter("@Freq_Relative_Interval", SqlDbType.Int, schedule.FreqRelativeInterval),
                        SqlServerHelper.NewParameter("@Freq_Recurrence_Factor", SqlDbType.Int, schedule.FreqRecurrenceFactor),
                        SqlServerHelper.NewParameter("@Active_Start_Datetime", SqlDbType.DateTime, schedule.ActiveStartDateTime),
                        SqlServerHelper.NewParameter("@Active_End_Datetime", SqlDbType.DateTime, schedule.ActiveEndDateTime),
                        SqlServerHelper.NewParameter("@Datetime_Modified", SqlDbType.DateTime, schedule.DateTimeModified),
                    };
                    // The procedure reports the number of changed rows in an affected_rows column;
                    // only the first result row is read, and the loop exits right after it.
                    using (var reader = SqlServerHelper.ExecuteStoredProcedureQueryR(connection, "p_AddUpdateSchedule", scheduleTimeOut, parameters))
                    {
                        while (reader.Read())
                        {
                            affectedRows = reader.ReadColumn<int>("affected_rows");
                            break;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                throw new DAOException(e.Message, e);
            }
            // This check sits outside the try block, so a zero count surfaces as this plain
            // DAOException and is not wrapped again. Example: the procedure returns affected_rows
            // 0, or no row at all, which leaves affectedRows at 0, so the method throws "Schedule
            // wasn't found".
            if (affectedRows > 0)
            {
                returnSchedule = schedule;
            }
            else
            {
                throw new DAOException("Schedule wasn't found");
            }
            return returnSchedule;
        }

        /// <summary>
        /// Maps the id a schedule has on a given instance (its original id there) to the local
        /// schedule id stored by p_GetScheduleIdByOriginalId.
        /// </summary>
        public int GetScheduleIdByRemoteId(int instanceId, int scheduleRemoteId)
        {
            // Stays -1 when the procedure returns no row, so callers must treat -1 as "no local
            // schedule" rather than as a valid id.
            int localScheduleId = -1;
            try
            {
                using (var connection = SqlServerHelper.OpenConnection(sqlServerConnectionInfo))
                {
                    SqlParameter[] parameters =
                    {
                        SqlServerHelper.NewParameter("@Instance_ID", SqlDbType.Int, instanceId),
                        SqlServerHelper.NewParameter("@Original_Schedule_ID", SqlDbType.Int, scheduleRemoteId)
                    };
                    using (var reader = SqlServerHelper.ExecuteStoredProcedureQueryR(connection, "p_GetScheduleIdByOriginalId", parameters))
                    {
                        while (reader.Read())
                        {
                            localScheduleId = reader.ReadColumn<int>("schedule_id");
                            break;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                throw new DAOException(e.Message, e.InnerException);
            }
            return localScheduleId;
        }

        /// <summary>
        /// Loads one managed instance with its maintenance mode settings and remote schedule from a
        /// single result row, or returns null when no row matches.
        /// </summary>
        public Instance GetInstanceById(int instanceId)
        {
            Instance instance = null;
            try
            {
                using (var connection = SqlServerHelper.OpenConnection(sqlServerConnectionInfo))
                {
                    // @Managed is always sent as true, and the built Instance also gets Managed =
                    // true as a fixed value, not from a column.
                    SqlParameter[] parameters =
                    {
                        SqlServerHelper.NewParameter("@Instance_Id", SqlDbType.Int, instanceId),
                        SqlServerHelper.NewParameter("@Managed", SqlDbType.Bit, true)
                    };
                    using (var reader = SqlServerHelper.ExecuteStoredProcedureQueryR(connection, "p_GetInstanceById", parameters))
                    {
                        while (reader.Read())
                        {
                            // Owner, location and comments turn DBNull into an empty string; all
                            // other columns are read with no null check. DisableAlert is true
                            // exactly when maintmode_severity_type is not DBNull: a stored
                            // severity gives 1 == 1, a DBNull gives 0 == 1, which is false. The
                            // nested RemoteSchedule is filled from the same row, so its Name comes
                            // from the same name column as the instance.
                            instance = new Instance
                            {
                                Id = reader.ReadColumn<int>("instance_id"),
                                Name = reader.ReadColumn<string>("name"),
                                Status = reader.ReadColumn<InstanceStatus>("status"),
                                StatusText = reader.ReadColumn<string>("status_text"),
                                UseOleForWmi = reader.ReadColumn<bool>("use_ole_for_wmi"),
                                NumberJobs = reader.ReadColumn<int>("number_jobs"),
                                NumberJobsFailure = reader.ReadColumn<int>("number_jobs_failure"),
                                Version = reader.ReadColumn<string>("version"),
                                Edition = reader.ReadColumn<string>("edition"),
                                AgentStatus = reader.ReadColumn<AgentStatus>("agent_status"),
                                ScheduledSeconds = reader.ReadColumn<ulong>("scheduled_seconds"),
                                Owner = (reader.IsDBNull("owner")) ? string.Empty : reader.ReadColumn<string>("owner"),
                                Location = (reader.IsDBNull("location")) ? string.Empty : reader.ReadColumn<string>("location"),
                                Comments = (reader.IsDBNull("comments")) ? string.Empty : reader.ReadColumn<string>("comments"),
                                Managed = true,
                                GroomingSeconds = reader.ReadColumn<ulong>("grooming_seconds"),
                                MonitoredTask = reader.ReadColumn<bool>("monitor_tasks"),
                                PersistTaskData = reader.ReadColumn<bool>("persist_tasks_data"),
                                MaintenanceMode = new MaintenanceMode
                                {
                                    MaintDuration = reader.ReadColumn<float>("maintmode_duration"),
                                    canDisableNonMaintJob = reader.ReadColumn<bool>("can_disable_nonmaint_jobs"),
                                    canStopMaintJob = reader.ReadColumn<bool>("can_stop_maint_jobs"),
                                    SeverityType = reader.ReadColumn<Severity>("maintmode_severity_type"),
                                    AlertType = reader.ReadColumn<AlertType>("maintmode_alert_type"),
                                    DisableAlert = (reader.IsDBNull("maintmode_severity_type") ? 0 : 1) == 1,
                                    NoEndDateSelected = reader.ReadColumn<bool>("no_endate_selected"),
                                    RemoteSchedule = new Schedule
                                    {
                                        RemoteId = reader.ReadColumn<int>("instance_schedule_id"),
                                        Name = reader.ReadColumn<string>("name"),
                                        Enabled = reader.ReadColumn<bool>("enabled"),
                                        FreqType = reader.ReadColumn<int>("freq_type"),
                                        FreqInterval = reader.ReadColumn<int>("freq_interval"),
                                        FreqSubdayType = reader.ReadColumn<int>("freq_subday_type"),
                                        FreqSubdayInterval = reader.ReadColumn<int>("freq_subday_interval"),
                                        FreqRelativeInterval = reader.ReadColumn<int>("freq_relative_interval"),
                                        FreqRecurrenceFactor = reader.ReadColumn<int>("freq_recurrence_factor"),
                                        ActiveStartDateTime = reader.ReadColumn<DateTime>("active_start_datetime"),
                                        ActiveEndDateTime = reader.ReadColumn<DateTime>("active_end_datetime"),
                                        ActiveStartDate = reader.ReadColumn<int>("active_start_date"),
                                        ActiveStartTime = reader.ReadColumn<int>("active_start_time"),
                                        ActiveEndDate = reader.ReadColumn<int>("active_end_date"),
                                        ActiveEndTime = reader.ReadColumn<int>("active_end_time"),
                                    }
                                }
                            };
                            // Only the first row is mapped; any further rows from the procedure
                            // are ignored.
                            break;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                throw new DAOException(e.Message, e);
            }
            // Null here means the procedure returned no row for this id and the @Managed filter.
            return instance;
        }

        /// <summary>
        /// Same lookup shape as GetInstanceById, keyed by a name of up to 256 characters, but it
        /// maps fewer columns: PersistTaskData and MaintenanceMode are not read and keep their
        /// default values.
        /// </summary>
        public Instance GetInstanceByName(string instanceName)
        {
            Instance instance = null;
            try
            {
                using (var connection = SqlServerHelper.OpenConnection(sqlServerConnectionInfo))
                {
                    SqlParameter[] parameters =
                    {
                        SqlServerHelper.NewParameter("@Instance_Name", SqlDbType.NVarChar, 256, instanceName),
                        SqlServerHelper.NewParameter("@Managed", SqlDbType.Bit, true)
                    };
                    using (var reader = SqlServerHelper.ExecuteStoredProcedureQueryR(connection, "p_GetInstanceByName", parameters))
                    {
                        while (reader.Read())
                        {
                            instance = new Instance
                            {
                                Id = reader.ReadColumn<int>("instance_id"),
                                Name = reader.ReadColumn<string>("name"),
                                Status = reader.ReadColumn<InstanceStatus>("status"),
                                StatusText = reader.ReadColumn<string>("status_text"),
                                UseOleForWmi = reader.ReadColumn<bool>("use_ole_for_wmi"),
                                NumberJobs = reader.ReadColumn<int>("number_jobs"),
                                NumberJobsFailure = reader.ReadColumn<int>("number_jobs_failure"),
                                Version = reader.ReadColumn<string>("version"),
                                Edition = reader.ReadColumn<string>("edition"),
                                AgentStatus = reader.ReadColumn<AgentStatus>("agent_status"),
                                ScheduledSeconds = reader.ReadColumn<ulong>("scheduled_seconds"),
                                Owner = (reader.IsDBNull("owner")) ? string.Empty : reader.ReadColumn<string>("owner"),
                                Location = (reader.IsDBNull("location")) ? string.Empty : reader.ReadColumn<string>("location"),
                                Comments = (reader.IsDBNull("comments")) ? string.Empty : reader.ReadColumn<string>("comments"),
                                Managed = true,
                                GroomingSeconds = reader.ReadColumn<ulong>("grooming_seconds"),
                                MonitoredTask = reader.ReadColumn<bool>("monitor_tasks")
                            };
                            // Only the first matching row is used; null is returned when there is
                            // none.
                            break;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                throw new DAOException(e.Message, e);
            }
            return instance;
        }

        /// <summary>
        /// Maps a category id from a given instance to the local category id, using -1 as the "not
        /// found" value when the procedure returns no row.
        /// </summary>
        public int GetCategoryIdByRemoteId(int instanceId, int categoryRemoteId)
        {
            int localCategoryId = -1;
            try
            {
                using (var connection = SqlServerHelper.OpenConnection(sqlServerConnectionInfo))
                {
                    SqlParameter[] parameters =
                    {
                        SqlServerHelper.NewParameter("@Instance_ID", SqlDbType.Int, instanceId),
                        SqlServerHelper.NewParameter("@Original_Category_ID", SqlDbType.Int, categoryRemoteId)
                    };
                    using (var reader = SqlServerHelper.ExecuteStoredProcedureQueryR(connection, "p_GetCategoryIdByOriginalId", parameters))
                    {
                        while (reader.Read())
                        {
                            localCategoryId = reader.ReadColumn<int>("category_id");
                            break;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                throw new DAOException(e.Message, e);
            }
            return localCategoryId;
        }

        public Category UpdateCategory(Category category)
        {
            Category returnCategory = null;
            int affectedRows = 0;
            try
            {
                using (var connection = SqlServerHelper.OpenConnection(sqlServerConnectionInfo))
                {
                    SqlParameter[] parameters =
                    {
                        SqlServerHelper.NewParameter("@Category_ID", SqlDbType.Int, category.Id),
                        SqlServerHelper.NewParameter("@Name", SqlDbType.NVarChar, 128, category.Name)
                    };
                    using (var reader = SqlServerHelper.ExecuteStoredProcedureQueryR(connection, "p_AddUpdateCategory", parameters))
                    {
                        while (reader.Read())
                        {
                            affectedRows = reader.ReadColumn<int>("affected_rows");
                            break;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                throw new DAOException(e.Message, e.InnerException);
            }
            // Zero affected rows, or no result row at all, means no category had that id, so a
            // plain DAOException is thrown outside the try block.
            if (affectedRows > 0)
            {
                returnCategory = category;
            }
            else
            {
                throw new DAOException("Category wasn't found");
            }
            return returnCategory;
        }

        /// <summary>
        /// Inserts a category for an instance by passing its instance id and original category id,
        /// then reads the new local category_id back.
        /// </summary>
        public Category AddCategory(Category category)
        {
            Category returnCategory = null;
            try
            {
                using (var connection = SqlServerHelper.OpenConnection(sqlServerConnectionInfo))
                {
                    SqlParameter[] parameters =
                    {
                        SqlServerHelper.NewParameter("@Instance_ID", SqlDbType.Int, category.InstanceId),
                        SqlServerHelper.NewParameter("@Original_Category_ID", SqlDbType.Int, category.RemoteId),
                        SqlServerHelper.NewParameter("@Name", SqlDbType.NVarChar, 128, category.Name)
                    };
                    using (var reader = SqlServerHelper.ExecuteStoredProcedureQueryR(connection, "p_AddUpdateCategory", parameters))
                    {
                        while (reader.Read())
                        {
                            // The caller's object is changed in place: its Id is overwritten and
                            // the same reference is returned. If the procedure returns no row, the
                            // method returns null and the object is left untouched.
                            returnCategory = category;
                            returnCategory.Id = reader.ReadColumn<int>("category_id");
                            break;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                throw new DAOException(e.Message, e);
            }
            return returnCategory;
        }

        /// <summary>
        /// Checks that a host answers ICMP echo before it is used, and turns a failed reply into a
        /// typed exception; it returns silently when the check is switched off or no hostname is
        /// given.
        /// </summary>
        private void PingHost(string hostname)
        {
            // A global switch skips the check entirely, so with it set every host passes.
            if (CommonGlobals.DisableIcmpPing)
                return;

            if (string.IsNullOrEmpty(hostname))
                return;

            using (Ping pingSender = new Ping())
            {
                logger.InfoFormat("Ping {0}...", hostname);

                // Waits up to 10000 ms for a reply; exceptions thrown by Send itself are not
                // caught here and reach the caller unchanged.
                PingReply reply = pingSender.Send(hostname, 10000);

                logger.InfoFormat("Ping {0} status:{1} ({2})", hostname, reply.Status.GetDescription(), reply.Status);

                if (reply.Status != IPStatus.Success)
                {
                    // An unreachable destination network gets its own exception type; every other
                    // non-success status, such as TimedOut, becomes a HostUnreachableException
                    // that carries the status.
                    if (reply.Status == IPStatus.DestinationNetworkUnreachable)
                    {
                        throw new NetworkUnreachableException(string.Format("The network for host '{0}' is unreachable.", hostname));
                    }
                    throw new HostUnreachableException(reply.Status, string.Format("The host '{0}' is unreachable.", hostname));
                }
            }
        }

        /// <summary>
        /// Instance entry point that runs the shared static routine with this DAO as the target for
        /// the managed flag updates.
        /// </summary>
        public void AddInstanceToMelretroCore(MelretroCoreInstances instancesAdded)
        {
            AddInstanceToMelretroCore(this, instancesAdded);
        }

        /// <summary>
        /// Posts all new instances to the central service in one request, then marks each returned
        /// instance as managed through the given DAO (the in-memory one shares this code).
        /// </summary>
        internal static void AddInstanceToMelretroCore(IInstanceDAO dao, MelretroCoreInstances instancesAdded)
        {
            RestClient rClient = new RestClient();
            // The admin user and password come from the configuration facade on every call, so a
            // changed setting applies to the next request.
            rClient.SetAuthenticationHeader(Facade.ConfigurationFacade.Instance.ServiceAdminUser, Facade.ConfigurationFacade.Instance.ServiceAdminPassword);
            rClient.EndPoint = string.Format("{0}/Instances", Facade.ConfigurationFacade.Instance.CoreServicesBaseUrl);
            rClient.Method = HttpVerb.POST;
            // All instances go out as one JSON body in a single POST to the Instances endpoint.
            rClient.PostData = instancesAdded.ToJSON();

            // The service answers with one result per created instance; each result's Instance.Id
            // is the id on the central service, not a local database id.
            AddMelretroCoreInstanceResults listCoreInstanceUpdated = JsonHelper.FromJSON<AddMelretroCoreInstanceResults>(rClient.MakeRequest());
            foreach (var AddCoreVariable in listCoreInstanceUpdated)
            {
                // Each created instance is flagged as managed for this application one at a time,
                // so one flag request per instance follows the batch POST.
                SetApplicationInstance(dao, AddCoreVariable.Instance.Id, true);
            }
        }

        /// <summary>
        /// Builds a single-item request that sets the managed flag of one central instance for the
        /// configured application id and sends it through the given DAO.
        /// </summary>
        private static void SetApplicationInstance(IInstanceDAO dao, int common_instance_id, bool managed)
        {
            var productId = Facade.ConfigurationFacade.Instance.ApplicationId;
            try
            {
                SetApplicationInstanceRequests requests = new SetApplicationInstanceRequests
                {
                    new SetApplicationInstanceManaged
                    {
                        InstanceId = common_instance_id,
                        IsManaged = managed
                    }
                };
                // The response is only written to the debug log; its content has no effect on the
                // outcome.
                logger.DebugFormat("ResponseData: {0}", dao.SetApplicationInstances(productId, requests));
            }
            catch (Exception e)
            {
                // Failures are logged and swallowed, so one instance that cannot be flagged does
                // not stop the loop in AddInstanceToMelretroCore.
                ExceptionLogger.Log(logger, string.Format("SetApplicationInstance({0}) Failed!", common_instance_id), e);
            }

        }

        /// <summary>
        /// Lists instances known to the central service; with a null or empty name it asks for all
        /// of them, otherwise it filters by the name as a query parameter.
        /// </summary>
        public CommonInstanceCollection GetInstancesFromMelretroCore(string nameAdded = null)
        {
            RestClient rClientInstance = new RestClient();
            if (string.IsNullOrEmpty(nameAdded))
                rClientInstance.EndPoint = string.Format("{0}/Instances", Facade.ConfigurationFacade.Instance.CoreServicesBaseUrl);
            else
            {
                // The name is encoded before it is inserted into the query string.
                var addedQueryParameter = string.Format("/Instances?name={0}", Uri.EscapeDataString(nameAdded));
                rClientInstance.EndPoint = string.Format("{0}{1}", Facade.ConfigurationFacade.Instance.CoreServicesBaseUrl, addedQueryParameter);
            }

            rClientInstance.Method = HttpVerb.GET;
            // The result can be null, for example when the body deserializes to nothing, so
            // callers must check before they use it.
            CommonInstanceCollection cloudInstances = JsonHelper.FromJSON<CommonInstanceCollection>(rClientInstance.MakeRequest());
            if (cloudInstances != null)
            {
                logger.DebugFormat("There were {0} instances returned by the common layer", cloudInstances.Count);
            }

            return cloudInstances;
        }

        /// <summary>
        /// Registers each instance with a product on the central service, one POST per instance,
        /// after finding that instance's central id by name.
        /// </summary>
        public void AddInstanceProductIdsToMelretroCore(MelretroCoreInstances instancesAdded, int product_id)
        {
            try
            {
                ApplicationInstances applicationInstances = new ApplicationInstances();
                foreach (MelretroCoreInstance instance in instancesAdded)
                {
                    // Only the first match's Id is used, so the name lookup must return at least
                    // one instance; with duplicate names the first one returned wins.
                    CommonInstanceCollection commonInstances = GetInstancesFromMelretroCore(instance.Name);
                    applicationInstances.Add(
                        new ApplicationInstance
                        {
                            InstanceId = commonInstances[0].Id
                        }
                    );

                    RestClient addInstanceProductIdClient = new RestClient();
                    string url = string.Format(@"/Products/{0}/RegisterInstances", product_id);
                    addInstanceProductIdClient.EndPoint = string.Format("{0}{1}", Facade.ConfigurationFacade.Instance.CoreServicesBaseUrl, url);
                    addInstanceProductIdClient.Method = HttpVerb.POST;
                    addInstanceProductIdClient.PostData = applicationInstances.ToJSON();
                    // The list is cleared right after it is serialized, so each POST carries only
                    // the current instance; without this, later requests would resend every
                    // earlier instance.
                    applicationInstances.Clear();

                    ApplicationInstances responseApplicationInstances = JsonHelper.FromJSON<ApplicationInstances>(addInstanceProductIdClient.MakeRequest());
                    // A null response is only logged as an error, and the loop goes on with the
                    // next instance.
                    if (responseApplicationInstances == null)
                    {
                        logger.Error("Cannot add instance-product id pair to Instance-RegisteredProduct");
                    }
                }
            }
            catch (Exception e)
            {
                ExceptionLogger.Log(logger, "Cannot add instance-product id pair to core", e);
                // A bare throw keeps the original stack trace after the error has been logged, so
                // the caller sees the first failure and later instances are not registered.
                throw;
            }
        }
    }
}
