/*
 * Reads Win32_OperatingSystem through the base collector and keeps the first returned object as a
 * WMIOperatingSystem, exposed through OsInfo.
 */
using TracerX;
using Melretro.SQLEnterpriseJobManager.Common.SqlServer;
using Melretro.SQLEnterpriseJobManager.Core.Services.Collectors.WMI;
using System;
using System.Collections.Generic;

namespace Melretro.SQLEnterpriseJobManager.Core.Services.Collectors
{
    internal class WMIOperatingSystemCollector : BaseWMIEnumCollector
    {
        private static Logger _logX = Logger.GetLogger("WMIOperatingSystemCollector");

        private WMIOperatingSystem _osInfo;
        public WMIOperatingSystem OsInfo { get { return _osInfo == null ? null : _osInfo; } }

        #region Ctor

        public WMIOperatingSystemCollector(SqlServerVersion ver, CollectorState state)
            : base(ver, "Win32_OperatingSystem", WMIOperatingSystem.GetPropNames(), state)
        {
            // Errors are logged and recorded by the base collector rather than rethrown.
            RetryOnError = false;
        }

        #endregion Ctor

        #region BaseWMIEnumCollector Overrides

        /// <summary>
        /// Takes only the first object. With no objects, OsInfo keeps its previous value, which is
        /// null before any snapshot; a conversion failure is logged without clearing it.
        /// </summary>
        protected override void AddSnapshot(List<WMIObjectProperties> wmiObjects)
        {
            try
            {
                foreach (var wmiObj in wmiObjects)
                {
                    _osInfo = new WMIOperatingSystem(wmiObj);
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
