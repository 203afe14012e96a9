using System.Collections.Generic;
using System.Text;
using System.Management;
using System.Collections.ObjectModel;
using Melretro.SQLEnterpriseJobManager.Core.Enums;

namespace Melretro.SQLEnterpriseJobManager.Core.Services.Collectors.WMI
{
    /// <summary>
    /// Groups the counters of one process instance. Counters lists them in a fixed order:
    /// IDProcess, PercentProcessorTime, WorkingSet.
    /// </summary>
    internal class WMIPerfProcess
    {
        private List<WMIPerfCounter> _counterList = new List<WMIPerfCounter>();

        /// <summary>
        /// Name of process
        /// </summary>
        public string Name { get; private set; }

        /// <summary>
        /// ID Process counter
        /// </summary>
        public WMIPerfCounter IDProcess { get; private set; }

        /// <summary>
        /// Percent processor counter
        /// </summary>
        public WMIPerfCounter PercentProcessorTime { get; private set; }

        /// <summary>
        /// Working set size counter
        /// </summary>
        public WMIPerfCounter WorkingSet { get; private set; }

        /// <summary>
        /// Should not create this object without specifying properties
        /// </summary>
        private WMIPerfProcess() { }

        /// <summary>
        /// Instantiates a class that holds the expected values for process performance counters
        /// </summary>
        /// <param name="props"></param>
        public WMIPerfProcess(WMIObjectProperties props)
        {
            Name = props.GetString("Name");
            // Each counter is stored both in a named property and in the list as the same
            // instance. Cooking through Counters therefore also updates IDProcess,
            // PercentProcessorTime and WorkingSet.
            _counterList.Add(IDProcess = props.GetWMICounter(PerformanceMetric.IDProcess));
            _counterList.Add(PercentProcessorTime = props.GetWMICounter(PerformanceMetric.PercentProcessorTime));
            _counterList.Add(WorkingSet = props.GetWMICounter(PerformanceMetric.WorkingSet));
        }

        /// <summary>
        /// Yield a read only collection of performance counter instances for this process
        /// </summary>
        public ReadOnlyCollection<WMIPerfCounter> Counters
        {
            get
            {
                if (_counterList == null)
                {
                    return null;
                }
                else
                {
                    // A new read-only wrapper is created on each call. It wraps the live list
                    // rather than a copy.
                    return new ReadOnlyCollection<WMIPerfCounter>(_counterList);
                }
            }
        } // end Counters


        /// <summary>
        /// Yield an array of string values for this process related performance counters
        /// </summary>
        /// <returns></returns>
        internal static string[] GetPropNames()
        {
            // These names must stay in step with the keys and counters read in the constructor.
            List<string> props = new List<string>();
            props.Add("Name");
            props.Add("IDProcess");
            props.Add("PercentProcessorTime");
            props.Add("WorkingSet");

            // need timestamp parameters as well
            props.Add("Frequency_PerfTime");
            // Both clock pairs are requested because each counter picks PerfTime or Sys100NS
            // according to its own counter type.
            props.Add("Frequency_Sys100NS");
            props.Add("Timestamp_PerfTime");
            props.Add("Timestamp_Sys100NS");

            return props.ToArray();
        } // end Process props
    }
}
