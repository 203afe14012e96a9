using System;
using System.Text;
using Melretro.SQLEnterpriseJobManager.Core.Enums;

namespace Melretro.SQLEnterpriseJobManager.Core.Services.Collectors.WMI
{
    /// <summary>
    /// Holds the operating system fields read from one WMI object. Every property is set once in
    /// the constructor and cannot change afterwards.
    /// </summary>
    internal class WMIOperatingSystem
    {
        public string OperatingSystem { get; private set; }
        public string Version { get; private set; }
        public string SystemDirectory { get; private set; }
        public short ServicePackMajorVersion { get; private set; }
        public short ServicePackMinorVersion { get; private set; }
        public string SystemName { get; private set; }

        // It does not make sense to default construct this class
        private WMIOperatingSystem() { }

        /// <summary>
        /// Instantiates a class that holds the expected values for an operating system
        /// </summary>
        /// <param name="props"></param>
        public WMIOperatingSystem(WMIObjectProperties props)
        {
            // The WMI keys differ from the property names here. "Caption" fills OperatingSystem
            // and "CSName" fills SystemName.
            OperatingSystem = props.GetString("Caption");
            Version = props.GetString("Version");
            SystemDirectory = props.GetString("SystemDirectory");
            ServicePackMajorVersion = props.GetInt16("ServicePackMajorVersion");
            ServicePackMinorVersion = props.GetInt16("ServicePackMinorVersion");
            SystemName = props.GetString("CSName");
        }

        /// <summary>
        /// String array to use for WMI 
        /// </summary>
        /// <returns></returns>
        internal static string[] GetPropNames()
        {
            // These names must match the keys the constructor reads. Add or rename them in both
            // places together.
            return new string[]
            {
                "Caption",
                "Version",
                "SystemDirectory",
                "ServicePackMajorVersion",
                "ServicePackMinorVersion",
                "CSName"
            };
        }
    }
}
