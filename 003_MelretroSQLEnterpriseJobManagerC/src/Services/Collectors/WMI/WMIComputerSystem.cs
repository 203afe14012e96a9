/*
 * Turns one Win32_ComputerSystem result, given as WMIObjectProperties, into typed hardware and
 * naming values. It also guesses from the manufacturer and model whether the machine is virtual.
 * GetPropNames supplies the property list to query, chosen by the major version number passed in.
 */
using System;
using System.Linq;
using System.Text;

namespace Melretro.SQLEnterpriseJobManager.Core.Services.Collectors.WMI
{
    internal class WMIComputerSystem
    {
        #region Properties

        public string Manufacturer { get; private set; }

        public int NumberOfProcessors { get; private set; }

        public int NumberOfLogicalProcessors { get; private set; }

        public long TotalPhysicalMemory { get; private set; }

        public string Model { get; private set; }

        public bool IsVirtual { get; private set; }

        public string Name { get; private set; }

        public string DNSHostName { get; private set; }

        public string Domain { get; private set; }

        public short CurrentTimeZone { get; private set; }


        #endregion Properties

        #region Ctor

        private WMIComputerSystem()
        {
        }

        public WMIComputerSystem(WMIObjectProperties props)
        {
            Manufacturer = props.GetString("Manufacturer");
            NumberOfProcessors = props.GetInt32("NumberOfProcessors");
            NumberOfLogicalProcessors = props.GetInt32("NumberOfLogicalProcessors");
            TotalPhysicalMemory = props.GetInt64("TotalPhysicalMemory");
            Model = props.GetString("Model");
            Name = props.GetString("Name");
            DNSHostName = props.GetString("DNSHostName");
            Domain = props.GetString("Domain");
            CurrentTimeZone = props.GetInt16("CurrentTimeZone");
            // Must run after Manufacturer and Model are set, since AmIVirtual reads them.
            IsVirtual = AmIVirtual();

        }

        #endregion Ctor

        #region Methods

        /// <summary>
        /// Matches case-insensitively by substring: a manufacturer containing MICROSOFT or VMWARE,
        /// or a model containing VIRTUAL such as "Virtual Machine", gives true. Empty or null
        /// values never match.
        /// </summary>
        public bool AmIVirtual()
        {
            if (!string.IsNullOrEmpty(Manufacturer))
            {
                if (Manufacturer.ToUpper().Contains("MICROSOFT") || Manufacturer.ToUpper().Contains("VMWARE"))
                    return true;
            }
            if (!string.IsNullOrEmpty(Model))
            {
                if (Model.ToUpper().Contains("VIRTUAL"))
                    return true;
            }
            return false;
        }

        #endregion Methods

        #region Interface

        internal static string[] GetPropNames(int vmajor)
        {
            // Below major version 6 the two processor count properties are not requested.
            if (vmajor < 6) //// No cores on Windows 2003
                return new[] { "Manufacturer", "TotalPhysicalMemory", "Model", "Name", "DNSHostName", "Domain", "CurrentTimeZone" };

            return new[] { "Manufacturer", "NumberOfProcessors", "NumberOfLogicalProcessors", "TotalPhysicalMemory", "Model", "Name", "DNSHostName", "Domain", "CurrentTimeZone" };
        }

        #endregion Interface
    }
}
