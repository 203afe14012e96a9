/*
 * Reads Win32_ComputerSystem through the base collector and keeps the first returned object as a
 * WMIComputerSystem, exposed through CsInfo.
 */
using TracerX;
using Melretro.SQLEnterpriseJobManager.Common.SqlServer;
using Melretro.SQLEnterpriseJobManager.Core.Services.Collectors.WMI;
using System;
using System.Collections.Generic;

namespace Melretro.SQLEnterpriseJobManager.Core.Services.Collectors
{
    internal class WMIComputerSystemCollector : BaseWMIEnumCollector
    {
        private static Logger _logX = Logger.GetLogger("WMIComputerSystemCollector");

        private WMIComputerSystem _csInfo;
        public WMIComputerSystem CsInfo { get { return _csInfo == null ? null : _csInfo; } }

        #region Ctor

        public WMIComputerSystemCollector(SqlServerVersion ver, CollectorState state, int vmajor)
            : base(ver, "Win32_ComputerSystem", WMIComputerSystem.GetPropNames(vmajor), state)
        {
            // Failures are logged and recorded by the base collector instead of being thrown to
            // the caller.
            RetryOnError = false;
        }

        #endregion Ctor

        #region BaseWMIEnumCollector Overrides

        /// <summary>
        /// Only the first object is used. An empty list leaves CsInfo unchanged, and a conversion
        /// error is logged while the earlier value stays.
        /// </summary>
        protected override void AddSnapshot(List<WMIObjectProperties> wmiObjects)
        {
            try
            {
                foreach (var wmiObj in wmiObjects)
                {
                    _csInfo = new WMIComputerSystem(wmiObj);
                    break;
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
