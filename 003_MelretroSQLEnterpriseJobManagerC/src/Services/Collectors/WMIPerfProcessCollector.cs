/*
 * Reads raw process performance data and keeps only processes whose name contains sqlservr, keyed
 * by process ID. Each snapshot replaces entries with the same ID. Entries are not removed in any
 * other way, so IDs from earlier snapshots remain in Processes.
 */
using TracerX;
using Melretro.SQLEnterpriseJobManager.Common.SqlServer;
using Melretro.SQLEnterpriseJobManager.Core.Services.Collectors.WMI;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace Melretro.SQLEnterpriseJobManager.Core.Services.Collectors
{
    internal class WMIPerfProcessCollector : BaseWMIEnumCollector
    {
        private static Logger _logX = Logger.GetLogger("WMIPerfProcessCollector");

        /// <summary>
        /// Returns a fresh read-only copy of the current entries on each call.
        /// </summary>
        public ReadOnlyCollection<WMIPerfProcess> Processes
        {
            get
            {
                if (_processes == null)
                    return null;

                if (_processes.Values == null)
                    return null;

                return new ReadOnlyCollection<WMIPerfProcess>(_processes.Values.ToList());
            }
        }

        #region Ctor

        private Dictionary<int, WMIPerfProcess> _processes = new Dictionary<int, WMIPerfProcess>();

        public WMIPerfProcessCollector(SqlServerVersion ver, CollectorState state)
            : base(ver, "Win32_PerfRawData_PerfProc_Process", WMIPerfProcess.GetPropNames(), state)
        {
            RetryOnError = false;
        }

        #endregion Ctor

        #region BaseWMIEnumCollector Overrides

        /// <summary>
        /// Names match case-insensitively, e.g. "SQLSERVR#1" is kept. An exception stops the loop:
        /// processes already added stay, and the rest of this snapshot is skipped.
        /// </summary>
        protected override void AddSnapshot(List<WMIObjectProperties> wmiObjects)
        {
            try
            {
                foreach (var wmiObj in wmiObjects)
                {
                    var proc = new WMIPerfProcess(wmiObj);
                    var name = proc.Name.ToLower();
                    if (name.Contains("sqlservr"))
                    {
                        // The raw process ID, cast to Int32, is the key; removing it first lets a
                        // newer reading replace the old one.
                        if (_processes.ContainsKey((Int32)proc.IDProcess.Raw))
                            _processes.Remove((Int32)proc.IDProcess.Raw);
                        _processes.Add((Int32)proc.IDProcess.Raw, proc);
                    }
                }
            }
            catch (Exception ex)
            {
                _logX.Error(ex);
            }

            base.AddSnapshot(wmiObjects);
        }

        #endregion BaseWMIEnumCollector Overrides
    }
}
