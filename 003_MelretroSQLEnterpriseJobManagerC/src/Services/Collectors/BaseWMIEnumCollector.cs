/*
 * Gathers the instances of one WMI class and hands them to subclasses as a list of
 * WMIObjectProperties through the AddSnapshot hook. RunInternal picks the route. Without a
 * direct-WMI state it runs the SQL batch given to the base constructor, and CommandComplete parses
 * the text rows of a reader. Otherwise RunWmiQuery queries WMI through a scope taken from the
 * shared CollectorState. For classes whose name starts with Win32_PerfRawData, non-string values
 * become WMIPerfCounter objects instead of text. Failures are softened in steps: access denied
 * retries once with packet privacy, an invalid query falls back to one query per property, and a
 * single unreadable property is stored as an empty string.
 */
using TracerX;
using Melretro.SQLEnterpriseJobManager.Common;
using Melretro.SQLEnterpriseJobManager.Common.Extensions;
using Melretro.SQLEnterpriseJobManager.Common.Helpers;
using Melretro.SQLEnterpriseJobManager.Common.SqlServer;
using Melretro.SQLEnterpriseJobManager.Core.Batches;
using Melretro.SQLEnterpriseJobManager.Core.Services.Collectors.WMI;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Management;
using System.Text;
using System.Threading;

namespace Melretro.SQLEnterpriseJobManager.Core.Services.Collectors
{
    internal abstract class BaseWMIEnumCollector : BaseSqlCollector
    {
        #region Fields

        private string _wmiNamespace;
        private string _wmiClassName;
        /// <summary>
        /// Requested property names; they form the select list, and each object gets an entry per
        /// name.
        /// </summary>
        private string[] _wmiProperties;
        /// <summary>
        /// Starts false and is set once access is denied; it then stays true for every later query
        /// of this instance and is passed to GetWmiScope.
        /// </summary>
        private bool _usePktPrivacy;
        /// <summary>
        /// True when the class name starts with Win32_PerfRawData, e.g.
        /// Win32_PerfRawData_PerfProc_Process; numeric values are then kept as counters rather than
        /// strings.
        /// </summary>
        private bool _rawData;

        #endregion Fields

        protected override int CommandTimeout => SqlServerHelper.DefaultCommandTimeout;

        /// <summary>
        /// Passes the batch that BatchFinder builds from the same version, namespace, class and
        /// properties to the base collector; RunInternal uses that batch when WMI is not queried
        /// directly.
        /// </summary>
        public BaseWMIEnumCollector(SqlServerVersion ver, string wmiNamespace, string wmiClassName, string[] wmiProperties, CollectorState state)
            : base(BatchFinder.GetEnumWMI(ver, wmiNamespace, wmiClassName, wmiProperties), state)
        {
            _wmiNamespace = wmiNamespace;
            _wmiClassName = wmiClassName;
            _wmiProperties = wmiProperties;
            _rawData = _wmiClassName.StartsWith("Win32_PerfRawData");
        }

        /// <summary>
        /// Defaults the namespace to WmiHelper.WMI_Namespace_CIMV2.
        /// </summary>
        public BaseWMIEnumCollector(SqlServerVersion ver, string wmiClassName, string[] wmiProperties, CollectorState state)
           :this(ver, WmiHelper.WMI_Namespace_CIMV2, wmiClassName, wmiProperties, state)
        {
            
        }

        protected override void RunInternal()
        {
            // The batch route is taken when there is no state or the state has no WmiHelper.
            // GetWmiScope creates a WmiHelper, so after any scope request on the same state,
            // UseDirectWmi reads true.
            var runWithBatch = false;
            if (State == null)
                runWithBatch = true;
            else if (!State.UseDirectWmi)
                runWithBatch = true;

            if (runWithBatch)
            {
                base.RunInternal();
                return;
            }

            try
            {
                try
                {
                    RunWmiQuery();
                }
                catch (ManagementException mex)
                {
                    // Only access denied is retried; any other WMI error goes to the outer
                    // handler.
                    if (mex.ErrorCode != ManagementStatus.AccessDenied)
                        throw;

                    ExceptionLogger.Log(ClassName + " Exception: ", mex);
                    LogDebug("Retry request do to access denied with the 'UsePktPrivacy' option");
                    // Set before the second attempt so GetWmiScope returns a packet-privacy scope;
                    // if this retry fails as well, it is not retried again.
                    _usePktPrivacy = true;
                    RunWmiQuery();
                }
            }
            catch (Exception ex)
            {
                // With RetryOnError false, the error is logged and recorded through AddException
                // and the run ends normally; otherwise it propagates to the caller.
                if (!RetryOnError)
                {
                    LogDebug("Wmi Class: " + _wmiClassName);
                    ExceptionLogger.Log(ClassName + " Exception: ", ex);
                    AddException(ex);
                }
                else
                    throw;
            }
        }

        private void RunWmiQuery()
        {
            // If the state returns no scope, the collector falls back to the SQL batch route and
            // returns without calling AddSnapshot itself.
            var mscope = State.GetWmiScope(_wmiNamespace, _usePktPrivacy);
            if (mscope == null)
            {
                base.RunInternal();
                return;
            }

            // Builds a query such as "select Name, Model from Win32_ComputerSystem"; GetTimeout
            // supplies the enumeration timeout in seconds.
            var query = new ObjectQuery(GetWQL(GetPropertyList()));
            var wmiObjs = new List<WMIObjectProperties>();
            var opts = new EnumerationOptions();
            opts.Timeout = TimeSpan.FromSeconds(GetTimeout());

            try
            {
                using (var searcher = new ManagementObjectSearcher(mscope, query, opts))
                {
                    // Points at the object being filled; each returned management object starts a
                    // new entry in wmiObjs.
                    WMIObjectProperties wmiObj = null;
                    searcher.ForEachAndDispose(mo =>
                    {
                        wmiObjs.Add(wmiObj = new WMIObjectProperties());
                        foreach (var prop in _wmiProperties)
                        {
                            try
                            {
                                // Strings, and every value of a non-raw class, are stored as text:
                                // null becomes empty and an array is comma-joined, e.g. {1,2,3}
                                // gives "1,2,3". Other raw-class values become a WMIPerfCounter
                                // read from the object.
                                if (!_rawData || mo.Properties[prop].Type == CimType.String)
                                    wmiObj.AddProp(prop, mo[prop] == null ? string.Empty : mo.Properties[prop].IsArray ? string.Join(",", ((Array)mo[prop]).Cast<object>()) : mo[prop].ToString());
                                else
                                    wmiObj.AddCounter(prop, new WMIPerfCounter(mo, prop));

                            }
                            catch (Exception ex)
                            {
                                ExceptionLogger.Log(string.Concat(ClassName, string.Format(" - Failed to get property " + prop)), ex);
                                // A property that cannot be read still gets an empty entry, so
                                // each object carries every requested name.
                                wmiObj.AddProp(prop, string.Empty);
                            }
                        }
                    });
                }
            }
            catch (ManagementException mex)
            {
                // A pending thread abort is passed on rather than turned into a retry.
                if (Thread.CurrentThread.ThreadState == ThreadState.AbortRequested)
                {
                    throw;
                }

                // Only an invalid query triggers the per-property fallback; other WMI errors
                // propagate to RunInternal.
                if (mex.ErrorCode != ManagementStatus.InvalidQuery)
                    throw;

                // Drops objects gathered before the failure so the fallback starts from an empty
                // list.
                wmiObjs.Clear();
                ExceptionLogger.Log(ClassName + string.Format(" - Failed query wmi: {0}", query.QueryString), mex);
                RetryQueryForEachProperty(wmiObjs);
            }

            // Runs after either the full query or the fallback, so subclasses receive one list in
            // both cases.
            AddSnapshot(wmiObjs);
        }

        /// <summary>
        /// Queries each property on its own, as "select &lt;prop&gt; from &lt;class&gt;", so one
        /// property that fails does not lose the rest. Every value from every returned instance is
        /// written into the single WMIObjectProperties added at the start, so the result holds one
        /// object even for classes with many instances.
        /// </summary>
        private void RetryQueryForEachProperty(List<WMIObjectProperties> wmiObjs)
        {
            LogDebug("RetryQueryForEachProperty() start");
            var mscope = State.GetWmiScope(_wmiNamespace, _usePktPrivacy);
            var opts = new EnumerationOptions();
            opts.Timeout = TimeSpan.FromSeconds(GetTimeout());
            WMIObjectProperties wmiObj = null;
            wmiObjs.Add(wmiObj = new WMIObjectProperties());
            foreach (var prop in _wmiProperties)
            {
                try
                {
                    var query = new ObjectQuery(GetWQL(prop));
                    using (var searcher = new ManagementObjectSearcher(mscope, query, opts))
                    {
                        searcher.ForEachAndDispose(mo =>
                        {
                            try
                            {
                                if (!_rawData || mo.Properties[prop].Type == CimType.String)
                                    wmiObj.AddProp(prop, mo[prop] == null ? string.Empty : mo.Properties[prop].IsArray ? string.Join(",", ((Array)mo[prop]).Cast<object>()) : mo[prop].ToString());
                                else
                                    wmiObj.AddCounter(prop, new WMIPerfCounter(mo, prop));
                            }
                            catch (Exception ex)
                            {
                                ExceptionLogger.Log(string.Concat(ClassName, string.Format(" - Failed to get property " + prop)), ex);
                                wmiObj.AddProp(prop, string.Empty);
                            }
                        });
                    }
                }
                catch (Exception ex)
                {
                    // Apart from a pending thread abort, a failed property query is logged and
                    // recorded as an empty value, and the loop moves on to the next property.
                    if (Thread.CurrentThread.ThreadState == ThreadState.AbortRequested)
                    {
                        throw;
                    }

                    ExceptionLogger.Log(ClassName + string.Format(" - Failed to get property " + prop), ex);
                    wmiObj.AddProp(prop, string.Empty);
                }
            }
            LogDebug("RetryQueryForEachProperty() complete");
        }

        private string GetWQL(string props)
        {
            var sb = new StringBuilder(256);
            sb.Append("select ");
            sb.Append(props);
            sb.Append(" from ");
            sb.Append(_wmiClassName);
            return sb.ToString();
        }

        /// <summary>
        /// Skips null or empty names and separates the rest with ", ", e.g. {"Name", "", "Model"}
        /// gives "Name, Model"; a null array yields an empty list.
        /// </summary>
        private string GetPropertyList()
        {
            if (_wmiProperties == null)
                return string.Empty;

            var sb = new StringBuilder(256);
            foreach (var prop in _wmiProperties)
            {
                if (string.IsNullOrEmpty(prop))
                    continue;

                if (sb.Length > 0)
                    sb.Append(", ");

                sb.Append(prop);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Holds one raw counter row from the batch route until all rows of its object are read,
        /// because each counter needs the object's timestamp and frequency rows, which can appear
        /// anywhere among them.
        /// </summary>
        private class CounterData
        {
            public string Name { get; set; }

            public string CIMType { get; set; }

            public string Value { get; set; }

            public string CounterType { get; set; }
        }

        /// <summary>
        /// The first column of each row is text of the form "name:cimtype:&lt;one char&gt;value",
        /// optionally prefixed by "CounterType:n:". A row named ObjectInfoAsOf opens a new object,
        /// and rows before the first such row are ignored. Even if reading fails partway, the
        /// objects parsed so far are still passed to AddSnapshot.
        /// </summary>
        protected override void CommandComplete(SqlDataReader rd, long ellapsed)
        {
            var wmiObjs = new List<WMIObjectProperties>();
            var counters = new List<CounterData>();
            try
            {
                string propName;
                string cimTypeStr, propValue, counterType;
                WMIObjectProperties wmiObj = null;
                while (rd.Read())
                {
                    var infoMsg = rd.GetString(0);
                    if (infoMsg.StartsWith("CounterType:")) //// break out counter type
                    {
                        // Strips the prefix: "CounterType:7:Busy:21: 500" gives counterType "7"
                        // and leaves "Busy:21: 500". A prefix without a second colon skips the
                        // whole row.
                        int firstColon = infoMsg.IndexOf(':');
                        if (firstColon <= 0)
                            continue;

                        int secondColon = infoMsg.IndexOf(':', firstColon + 1);
                        if (secondColon <= 0)
                            continue;

                        counterType = infoMsg.Substring(firstColon + 1, secondColon - (firstColon + 1));
                        infoMsg = infoMsg.Substring(secondColon + 1);
                    }
                    else
                        counterType = string.Empty;

                    if (infoMsg.Contains(':'))
                    {
                        int prop1Pos = infoMsg.IndexOf(':');
                        if (prop1Pos > 0)
                        {
                            int prop2Pos = infoMsg.IndexOf(':', prop1Pos + 1);
                            if (prop2Pos > 0)
                            {
                                // For "Busy:21: 500" this gives name "Busy", CIM type "21" and
                                // value "500"; the +2 skips the second colon and the one character
                                // after it. Rows with fewer than two colons, or with a leading
                                // colon, are skipped.
                                propName = infoMsg.Substring(0, prop1Pos);
                                cimTypeStr = infoMsg.Substring(prop1Pos + 1, prop2Pos - (prop1Pos + 1));
                                propValue = infoMsg.Substring(prop2Pos + 2);
                                // The ObjectInfoAsOf row closes the previous object by turning its
                                // deferred counters into WMIPerfCounter values, then starts a new
                                // one. The marker row itself is then stored on the new object like
                                // any other row.
                                if (string.Compare(propName, "ObjectInfoAsOf", true) == 0)
                                {
                                    if (wmiObj != null)
                                        UpdateCounters(wmiObj, counters);
                                    counters.Clear();
                                    wmiObjs.Add(wmiObj = new WMIObjectProperties());
                                }

                                if (wmiObj != null)
                                {
                                    // CIM types arrive as numbers, so a string is recognised by
                                    // comparing with the numeric value of CimType.String. Non-raw
                                    // classes, rows without a CIM type and string rows are stored
                                    // as text; other raw-class rows wait until the object is
                                    // complete.
                                    if (!_rawData || string.IsNullOrEmpty(cimTypeStr) || cimTypeStr == ((int)CimType.String).ToString()) //// if not a raw data class, or the value is not a counter proceed normally
                                        wmiObj.AddProp(propName, propValue);
                                    else
                                        counters.Add(new CounterData{Name = propName, CIMType = cimTypeStr, CounterType = counterType, Value = propValue});
                                }
                            }
                        }
                    }
                }
                // Flushes the counters of the last object, which has no following marker row.
                if (wmiObj != null)
                    UpdateCounters(wmiObj, counters);
            }
            catch (Exception ex)
            {
                HandleError("EnumWMISnapshotsBase.CommandComplete", ex);
            }

            AddSnapshot(wmiObjs);
        }
        
        /// <summary>
        /// Reads the object's two timestamp/frequency pairs, then builds a WMIPerfCounter for every
        /// deferred row, those four included. Missing or unparsable pairs count as 0, and a CIM
        /// type that does not parse is left as None. A row whose value or counter type is not a
        /// UInt64 is dropped silently.
        /// </summary>
        private void UpdateCounters(WMIObjectProperties wmiObj, List<CounterData> data)
        {
            var timPerf = GetUInt64Value(data, "Timestamp_PerfTime");
            var freqPerf = GetUInt64Value(data, "Frequency_PerfTime");
            var timSys = GetUInt64Value(data, "Timestamp_Sys100NS");
            var freqSys = GetUInt64Value(data, "Frequency_Sys100NS");
            foreach (var cd in data)
            {
                try
                {
                    var cimType = CimType.None;
                    Enum.TryParse(cd.CIMType, out cimType);
                    wmiObj.AddCounter(cd.Name, new WMIPerfCounter(string.IsNullOrEmpty(cd.Value) ? (ulong)0 : Convert.ToUInt64(cd.Value), cimType, string.IsNullOrEmpty(cd.CounterType) ? (ulong)0 : Convert.ToUInt64(cd.CounterType), timPerf, freqPerf, timSys, freqSys));
                }
                catch (Exception)
                {
                }
            }
        }

        private ulong GetUInt64Value(List<CounterData> data, string name)
        {
            if (data.IsNullOrEmpty())
                return (ulong)0;

            try
            {
                // Names match case-insensitively and the first match wins; an absent name, an
                // empty value or a conversion error all give 0.
                var cd = data.Find((d) => 0 == string.Compare(d.Name, name, true));
                if (cd != null)
                    return string.IsNullOrEmpty(cd.Value) ? (ulong)0 : Convert.ToUInt64(cd.Value);
            }
            catch (Exception)
            {
            }
            return (ulong)0;
        }

        /// <summary>
        /// Hook for subclasses; the base version does nothing, so results are discarded unless it
        /// is overridden.
        /// </summary>
        protected virtual void AddSnapshot(List<WMIObjectProperties> wmiObjects)
        {
        }
    }
}
