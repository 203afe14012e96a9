namespace Melretro.SQLEnterpriseJobManager.Common.SqlServer
{
   using System;
   using Melretro.SQLEnterpriseJobManager.Common.Helpers;
   
   /// <summary>
   /// Describes one instance. instanceName may be empty, which gives the plain server name.
   /// </summary>
   [Serializable]
   public sealed class SqlServerInstanceInfo
   {
      readonly string serverName;
      readonly string instanceName;
      readonly string networkName;
      readonly bool isClustered;
      readonly SqlServerVersion version;

      /// <summary>
      /// Passes no network name, so NetworkName falls back to SqlServerName.
      /// </summary>
      public SqlServerInstanceInfo(string serverName, string instanceName, bool isClustered, SqlServerVersion version)
         :
         this(serverName, instanceName, null, isClustered, version)
      {
      }

      public SqlServerInstanceInfo(string serverName, string instanceName, string networkName, bool isClustered, SqlServerVersion version)
      {
         ArgumentHelper.AssertNotNullOrEmpty(serverName, "serverName");
         ArgumentHelper.AssertNotNull(instanceName, "instanceName");
         ArgumentHelper.AssertNotNull(version, "version");

         this.serverName = serverName;
         this.instanceName = instanceName;
         this.networkName = networkName;
         this.isClustered = isClustered;
         this.version = version;
      }

      /// <summary>
      /// Gets the server name.
      /// </summary>
      public string ServerName
      {
         get { return serverName; }
      }

      /// <summary>
      /// Gets the SQL Server instance name.
      /// </summary>
      public string InstanceName
      {
         get { return instanceName; }
      }

      /// <summary>
      /// Gets the network name.
      /// </summary>
      /// <remarks>Only set for clusters and FQDNs.</remarks>
      public string NetworkName
      {
         // Falls back to SqlServerName when no network name was given.
         get { return (networkName ?? SqlServerName); }
      }

      /// <summary>
      /// Indicates if the instance is clustered or stand-alone.
      /// </summary>
      public bool IsClustered
      {
         get { return isClustered; }
      }

      /// <summary>
      /// Gets the version of the instance.
      /// </summary>
      public SqlServerVersion Version
      {
         get { return version; }
      }

      /// <remarks>
      /// Non-default instances will have the form "ServerName\InstanceName".
      /// </remarks>
      public string SqlServerName
      {
         // Trimming backslashes drops the separator for an empty instance name. For example,
         // ("SRV", "") gives "SRV" and ("SRV", "INST") gives "SRV\INST".
         get { return string.Format("{0}\\{1}", serverName, instanceName).Trim(new char[] {'\\'}); }
      }

      public override string ToString()
      {
         return string.Format("SqlServerInstanceInfo [ServerName={0}, InstanceName={1}, IsClustered={2}, Version={3}]", serverName, instanceName, isClustered, version);
      }
   }
}
