/*
 * Holds what collectors need to reach one server: an optional SQL connection or its connection
 * info, and a WmiHelper for direct WMI access. GetWmiScope caches one ManagementScope per
 * namespace under a lock. On first use it creates the WmiHelper and resolves the machine name, so
 * one instance reuses both for every later scope request.
 */
using TracerX;
using Melretro.SQLEnterpriseJobManager.Common;
using Melretro.SQLEnterpriseJobManager.Common.Helpers;
using Melretro.SQLEnterpriseJobManager.Common.SqlServer;
using System;
using System.Collections.Generic;
using System.Management;

namespace Melretro.SQLEnterpriseJobManager.Core.Services.Collectors
{
    internal class CollectorState
    {
        public ISqlConnection Connection { get; private set; }
        public SqlServerConnectionInfo ConnectionInfo { get; private set; }
        /// <summary>
        /// True whenever a WmiHelper is present, including one created by GetWmiScope.
        /// </summary>
        public bool UseDirectWmi => null != Wmi;
        public WmiHelper Wmi { get; private set; }
        public string MachineName { get { return _machineName; } }

        private string _machineName;
        private Dictionary<string, ManagementScope> _mapNamespaceToScope;

        #region Ctor

        public CollectorState(SqlServerConnectionInfo info, ISqlConnection conn)
            :this(info, conn, null)
        {
        }

        /// <summary>
        /// Direct-WMI state with a known machine name, so no SQL lookup is needed for it.
        /// </summary>
        public CollectorState(WmiHelper wmi, string machineName)
            : this(null, null, wmi)
        {
            _machineName = machineName;
        }

        private object _lockScope = new object();

        public CollectorState(SqlServerConnectionInfo info, ISqlConnection conn, WmiHelper wmi)
        {
            Connection = conn;
            ConnectionInfo = info;
            Wmi = wmi;
        }

        #endregion Ctor

        #region Wmi

        public ManagementScope GetWmiScope()
        {
            return GetWmiScope(WmiHelper.WMI_Namespace_CIMV2, false);
        }

        /// <summary>
        /// The cache key is the namespace alone. Asking with isPktPrivacy true replaces a cached
        /// scope that lacks packet privacy. Asking with false returns whatever is cached, which may
        /// already be a packet-privacy scope.
        /// </summary>
        public ManagementScope GetWmiScope(string wmiNamespace, bool isPktPrivacy)
        {
            ManagementScope scope;
            lock (_lockScope)
            {
                if (_mapNamespaceToScope == null)
                    _mapNamespaceToScope = new Dictionary<string, ManagementScope>();

                if (Wmi == null)
                    Wmi = new WmiHelper();

                try
                {
                    // A failed lookup leaves the name null, so the next call tries again; an empty
                    // string returned by GetMachineName is kept.
                    if (_machineName == null)
                        _machineName = GetMachineName();
                }
                catch (Exception ex)
                {
                    ExceptionLogger.Log(string.Format("GetWmiScope({0}) Exception:", wmiNamespace), ex);
                    throw;
                }

                if (!_mapNamespaceToScope.TryGetValue(wmiNamespace, out scope))
                    _mapNamespaceToScope.Add(wmiNamespace, scope = Wmi.GetManagementScope(wmiNamespace, _machineName, isPktPrivacy));

                if (isPktPrivacy && scope.Options.Authentication != AuthenticationLevel.PacketPrivacy)
                {
                    logX.DebugFormat("Switching to use Packet Privacy for {0} on machine {1}", wmiNamespace, _machineName);
                    _mapNamespaceToScope[wmiNamespace] = scope = Wmi.GetManagementScope(wmiNamespace, _machineName, isPktPrivacy);
                }

                return scope;
            }
        }

        /// <summary>
        /// Uses the existing connection if there is one; otherwise it opens a temporary connection
        /// from ConnectionInfo and disposes it afterwards. With neither, the name is empty.
        /// </summary>
        private string GetMachineName()
        {
            if (Connection != null)
                return SqlServerHelper.GetMachineName(Connection);

            if (ConnectionInfo == null)
                return string.Empty;

            using (var conn = SqlServerHelper.OpenConnection(ConnectionInfo))
                return SqlServerHelper.GetMachineName(conn);
        }

        private static Logger logX = Logger.GetLogger("CollectorState");

        #endregion Wmi
    }
}
