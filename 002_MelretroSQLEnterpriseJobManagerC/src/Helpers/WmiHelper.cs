namespace Melretro.SQLEnterpriseJobManager.Common.Helpers
{
    using System;
    using System.Management;
    using Melretro.SQLEnterpriseJobManager.Common.Security;
    using Microsoft.Win32;

    /// <summary>
    /// Opens WMI scopes on a (remote) machine with optional Windows credentials, and reads the
    /// machine's registry through the WMI StdRegProv provider.
    /// </summary>
    public class WmiHelper
    {
        public const string WMI_Namespace_CIMV2 = @"root\cimv2";
        private const string WMI_Namespace_Default = @"root\default";

        /// <summary>
        /// The Windows credentials for remote connections; null uses the service's own account.
        /// </summary>
        public AuthToken Authentication { get; set; }

        /// <summary>
        /// True reads the 64-bit view of the registry (provider architecture 64).
        /// </summary>
        public bool Use64BitRegistry { get; set; }

        /// <summary>
        /// A scope for the namespace on the machine (empty or null for the local machine). The
        /// credentials are only given for remote machines, since WMI refuses them for local
        /// connections.
        /// </summary>
        public ManagementScope GetManagementScope(string wmiNamespace, string machineName, bool packetPrivacy)
        {
            ConnectionOptions options = new ConnectionOptions();
            options.Impersonation = ImpersonationLevel.Impersonate;
            options.EnablePrivileges = true;
            options.Authentication = packetPrivacy ? AuthenticationLevel.PacketPrivacy : AuthenticationLevel.Default;

            if (Authentication != null && !string.IsNullOrEmpty(Authentication.Username) && !IsLocalMachine(machineName))
            {
                options.Username = Authentication.Username;
                options.Password = Authentication.Password;
            }

            if (Use64BitRegistry)
            {
                options.Context.Add("__ProviderArchitecture", 64);
                options.Context.Add("__RequiredArchitecture", true);
            }

            string host = string.IsNullOrEmpty(machineName) ? "." : machineName;
            return new ManagementScope(string.Format(@"\\{0}\{1}", host, wmiNamespace), options);
        }

        public string[] GetRegistryMultiStringValue(string host, RegistryHive hive, string key, string value)
        {
            return InvokeRegistry(host, "GetMultiStringValue", hive, key, value) as string[];
        }

        public string GetRegistryStringValue(string host, RegistryHive hive, string key, string value)
        {
            return InvokeRegistry(host, "GetStringValue", hive, key, value) as string;
        }

        /// <summary>
        /// Calls a StdRegProv method and returns its sValue; null when the provider reports an
        /// error (e.g. the key or value does not exist).
        /// </summary>
        private object InvokeRegistry(string host, string method, RegistryHive hive, string key, string value)
        {
            ManagementScope scope = GetManagementScope(WMI_Namespace_Default, host, false);
            using (ManagementClass registry = new ManagementClass(scope, new ManagementPath("StdRegProv"), null))
            using (ManagementBaseObject inParams = registry.GetMethodParameters(method))
            {
                inParams["hDefKey"] = unchecked((uint)(int)hive);
                inParams["sSubKeyName"] = key;
                inParams["sValueName"] = value;
                using (ManagementBaseObject outParams = registry.InvokeMethod(method, inParams, null))
                {
                    if (outParams == null || Convert.ToUInt32(outParams["ReturnValue"]) != 0)
                        return null;
                    return outParams["sValue"];
                }
            }
        }

        private static bool IsLocalMachine(string machineName)
        {
            if (string.IsNullOrEmpty(machineName))
                return true;
            string name = machineName.Trim();
            return name == "." || name.Equals("localhost", StringComparison.OrdinalIgnoreCase) ||
                   name.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase);
        }
    }
}
