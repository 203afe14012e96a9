/*
 * Finds SQL Server instances visible on the network on a repeating schedule and keeps the latest
 * result for callers. The constructor clamps the interval, builds a timer and starts the first
 * scan. Each scan runs SqlDataSourceEnumerator on a background task, and its continuation swaps in
 * the new list and restarts the timer. GetCurrentInstances reads that list under the same lock and
 * returns names sorted by server.
 */
using Melretro.SQLEnterpriseJobManager.Common;
using System;
using System.Collections.Generic;
using System.Data.Sql;
using System.Linq;
using System.Threading.Tasks;
using System.Timers;
using TracerX;

namespace Melretro.SQLEnterpriseJobManager.Core.Services.Discovery
{
    internal class SqlInstance
    {
        public string ServerName { get; set; }
        public string InstanceName { get; set; }

        /// <summary>
        /// A named instance gives "SERVER\INST"; a default instance has an empty InstanceName and
        /// gives just "SERVER".
        /// </summary>
        public override string ToString()
        {
            if (!string.IsNullOrEmpty(InstanceName)) //Si es nomrbrada
            {
                return string.Format("{0}\\{1}", ServerName, InstanceName);
            }
            else
            {
                return ServerName;
            }
        }
    }

    public class NetworkInstanceDiscovery
    {
        /// <summary>
        /// Static, so every NetworkInstanceDiscovery object shares this one lock even though each
        /// has its own list.
        /// </summary>
        private static readonly object SyncInstances = new object();
        private static readonly Logger Logger = Logger.GetLogger(typeof(NetworkInstanceDiscovery));
        private const string ServerName = "ServerName";
        private const string InstanceName = "InstanceName";
        /// <summary>
        /// The upper bound keeps the millisecond product within int range: 34560 * 60 * 1000 =
        /// 2,073,600,000, below int.MaxValue.
        /// </summary>
        private const int MaxIntervalTime = 34560; //24 Days
        private const int MinIntervalTime = 1; //1 minute
        private const int DefaultIntervalTime = 720; //12 Hours

        private IList<SqlInstance> curreSqlInstances;
        private readonly Timer timer;

        public NetworkInstanceDiscovery(int minutesToUpdate)
        {
            Logger.Info("Initialize network instance discovery");

            curreSqlInstances = new List<SqlInstance>();

            if (minutesToUpdate > MaxIntervalTime)
            {
                Logger.WarnFormat("The interval time [{0} minutes] is not valid. Change to max value [{1} minutes]", minutesToUpdate, MaxIntervalTime);
                minutesToUpdate = MaxIntervalTime;
            }

            if (minutesToUpdate <= 0)
            {
                Logger.WarnFormat("The interval time [{0} minutes] is not valid. Change to min value [{1} minutes]", minutesToUpdate, MinIntervalTime);
                minutesToUpdate = MinIntervalTime;
            }

            // The timer is not started here; the first UpdateList starts it, so the first interval
            // counts from the end of the first scan. Example: 720 minutes gives 43,200,000 ms.
            timer = new Timer()
            {
                Interval = minutesToUpdate * 60 * 1000
            };

            timer.Elapsed += TimerElapsed;
            NeedToRetrieveInstances();
        }

        public IList<string> GetCurrentInstances()
        {
            lock (SyncInstances)
            {
                return curreSqlInstances.OrderBy(sqlinstance => sqlinstance.ServerName).Select(curreSqlInstance => curreSqlInstance.ToString()).ToList();
            }
        }

        private void TimerElapsed(object sender, ElapsedEventArgs e)
        {
            // The timer stays stopped while a scan runs, so the next interval begins only after
            // UpdateList restarts it.
            timer.Stop();
            NeedToRetrieveInstances();
        }

        private void NeedToRetrieveInstances()
        {
            Logger.Info("Start retrieve instances from the network");
            var task = RetrieveInstances();
            task.ContinueWith(result =>
            {
                UpdateList(result.Result);
            });
        }

        private Task<IList<SqlInstance>> RetrieveInstances()
        {
            return Task.Factory.StartNew(() =>
            {
                return GetNetworkInstances();
            });
        }

        private IList<SqlInstance> GetNetworkInstances()
        {
            List<SqlInstance> instaces = new List<SqlInstance>();
            try
            {
                var dt = SqlDataSourceEnumerator.Instance.GetDataSources();
                for (int i = 0; i < dt.Rows.Count; i++)
                {
                    // A default instance's InstanceName cell holds DBNull, whose ToString is an
                    // empty string.
                    instaces.Add(new SqlInstance() { ServerName = dt.Rows[i][ServerName].ToString(), InstanceName = dt.Rows[i][InstanceName].ToString() });
                }
            }
            catch (Exception ex)
            {
                // On failure an empty list is returned, so the next update replaces the current
                // instances with nothing.
                Logger.Error("Error trying to retrieve the instances from the network");
                ExceptionLogger.Log(ex);
            }
            return instaces;
        }

        private void UpdateList(IList<SqlInstance> newInstances)
        {
            lock (SyncInstances)
            {
                curreSqlInstances.Clear();
                curreSqlInstances = newInstances;
                Logger.Info("Complete refresh instances from the network");
                timer.Start();
            }
        }
    }
}
