/*
 * Holds processor details read by key from a WMIObjectProperties object, with GetPropNames giving
 * the property names to request from WMI.
 */
using System;
using System.Text;

namespace Melretro.SQLEnterpriseJobManager.Core.Services.Collectors.WMI
{
    internal class WMIProcessor
    {
        public string Name { get; private set; }
        public string DeviceID { get; private set; }
        public Int32 MaxClockSpeed { get; private set; }

        private WMIProcessor() { }
        public WMIProcessor(WMIObjectProperties props)
        {
            Name = props.GetString("Name");
            DeviceID = props.GetString("DeviceID");
            MaxClockSpeed = props.GetInt32("MaxClockSpeed");
        }

        /// <summary>
        /// Keep these names in step with the keys the constructor reads, or those values will not
        /// be requested.
        /// </summary>
        internal static string[] GetPropNames()
        {
            return new string[]
            {
                "Name",
                "DeviceID",
                "MaxClockSpeed",
            };
        }
    }
}
