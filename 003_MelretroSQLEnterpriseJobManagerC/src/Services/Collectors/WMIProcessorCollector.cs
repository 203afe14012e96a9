/*
 * Reads Win32_Processor through the base collector and keeps one WMIProcessor per device ID,
 * exposed as a read-only copy through Procs. Later snapshots replace entries with the same ID, and
 * this class never removes entries.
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
    internal class WMIProcessorCollector : BaseWMIEnumCollector
    {
        private static Logger _logX = Logger.GetLogger("WMIProcessorCollector");

        public ReadOnlyCollection<WMIProcessor> Procs
        {
            get
            {
                if (_procs == null)
                    return null;

                if (_procs.Values == null)
                    return null;

                return new ReadOnlyCollection<WMIProcessor>(_procs.Values.ToList());
            }
        }

        #region Ctor

        private Dictionary<string, WMIProcessor> _procs = new Dictionary<string, WMIProcessor>();

        public WMIProcessorCollector(SqlServerVersion ver, CollectorState state)
            : base(ver, "Win32_Processor", WMIProcessor.GetPropNames(), state)
        {
            // Errors are logged and recorded by the base collector rather than rethrown.
            RetryOnError = false;
        }

        #endregion Ctor

        #region BaseWMIEnumCollector Overrides

        /// <summary>
        /// Device IDs are lower-cased before use, so "CPU0" and "cpu0" share an entry. An exception
        /// ends the loop, and entries already stored are kept.
        /// </summary>
        protected override void AddSnapshot(List<WMIObjectProperties> wmiObjects)
        {
            try
            {
                foreach (var wmiObj in wmiObjects)
                {
                    var proc = new WMIProcessor(wmiObj);
                    var procId = proc.DeviceID.ToLower();
                    if (_procs.ContainsKey(procId))
                        _procs.Remove(procId);
                    _procs.Add(procId, proc);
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
