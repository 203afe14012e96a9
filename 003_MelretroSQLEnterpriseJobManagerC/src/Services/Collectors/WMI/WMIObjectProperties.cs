using System;
using System.Collections.Generic;
using System.Globalization;
using Melretro.SQLEnterpriseJobManager.Common.Extensions;
using Melretro.SQLEnterpriseJobManager.Core.Enums;

namespace Melretro.SQLEnterpriseJobManager.Core.Services.Collectors.WMI
{
    /// <summary>
    /// The properties and raw counters read for one WMI object. Names are matched without regard
    /// to case, and a name added twice keeps the last value. The getters return the type's default
    /// (null, 0) for a name that is absent or a text that does not parse.
    /// </summary>
    internal class WMIObjectProperties
    {
        private readonly Dictionary<string, string> _props = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, WMIPerfCounter> _counters = new Dictionary<string, WMIPerfCounter>(StringComparer.OrdinalIgnoreCase);

        public void AddProp(string name, string value)
        {
            _props[name] = value;
        }

        public void AddCounter(string name, WMIPerfCounter counter)
        {
            _counters[name] = counter;
        }

        public string GetString(string name)
        {
            string value;
            return _props.TryGetValue(name, out value) ? value : null;
        }

        public short GetInt16(string name)
        {
            short value;
            return short.TryParse(GetString(name), NumberStyles.Integer, CultureInfo.InvariantCulture, out value) ? value : (short)0;
        }

        public int GetInt32(string name)
        {
            int value;
            return int.TryParse(GetString(name), NumberStyles.Integer, CultureInfo.InvariantCulture, out value) ? value : 0;
        }

        public long GetInt64(string name)
        {
            long value;
            return long.TryParse(GetString(name), NumberStyles.Integer, CultureInfo.InvariantCulture, out value) ? value : 0;
        }

        /// <summary>
        /// Returns the counter stored under the metric's Description (the WMI property name), marked
        /// with that metric so it can be cooked against an earlier sample. An absent counter comes
        /// back empty (Raw 0), still marked with the metric.
        /// </summary>
        public WMIPerfCounter GetWMICounter(PerformanceMetric metric)
        {
            WMIPerfCounter counter;
            if (!_counters.TryGetValue(metric.GetDescription(), out counter))
                counter = new WMIPerfCounter();

            counter.SetMetric(metric);
            return counter;
        }
    }
}
