using System;
using System.Management;

namespace Melretro.SQLEnterpriseJobManager.Core.Services.Collectors.WMI
{
    /// <summary>
    /// This class brutally copied from http://msdn.microsoft.com/en-us/library/system.diagnostics.countersamplecalculator.aspx
    /// </summary>
    internal class WMIPerfCounter
    {
        /// <summary>
        /// All warnings raised while cooking samples go to this one shared logger.
        /// </summary>
        private static TracerX.Logger _logX = TracerX.Logger.GetLogger("WMIPerfCounter");

        /// <summary>
        /// Raw property value
        /// </summary>
        public ulong Raw { get; private set; }

        /// <summary>
        /// Timestamp and Frequency always come from the same clock pair, either PerfTime or
        /// Sys100NS. Only then does timeDiff / Frequency give seconds.
        /// </summary>
        public ulong Timestamp { get; private set; }

        /// <summary>
        /// Ticks per second of the clock that Timestamp was read from.
        /// </summary>
        public ulong Frequency { get; private set; }

        /// <summary>
        /// Raw property counter type
        /// </summary>
        public uint Type { get; private set; }

        /// <summary>
        /// Calculated value from previous sample
        /// </summary>
        public ulong Cooked { get; private set; }

        /// <summary>
        /// Was this already calculated with a previous value? Sometimes we have a twin WMI instance
        /// as in the case for SQLAgent$ named instance and SQLServer$SHILOH Local WMI instance
        /// We want to populate the second one from a predecessor if possible
        /// </summary>
        public bool AlreadyCooked { get; private set; }

        // metric that this property pertains
        public Core.Enums.PerformanceMetric Metric { get; private set; }

        /// <summary>
        /// Does nothing.
        /// </summary>
        public WMIPerfCounter() { }

        /// <summary>
        /// Instantiates a class that holds the expected values for a performance counter
        /// based on wmi data.
        /// </summary>
        /// <param name="data">Raw data</param>
        /// <param name="cimtype">Raw data type</param>
        /// <param name="countertype">Performance counter type</param>
        /// <param name="Timestamp_PerfTime">QPC timestamp</param>
        /// <param name="Frequency_PerfTime">Frequency of QPC</param>
        /// <param name="Timestamp_Sys100NS">System clock timestamp</param>
        /// <param name="Frequency_Sys100NS">Frequency of system clock</param>
        public WMIPerfCounter(ulong data, CimType cimtype, ulong countertype,
            ulong Timestamp_PerfTime, ulong Frequency_PerfTime, 
            ulong Timestamp_Sys100NS, ulong Frequency_Sys100NS)
        {
            // Raw is taken as given. The PerfTime clock pair is the default until the counter type
            // below says otherwise.
            Raw = data;
            Timestamp = Timestamp_PerfTime;
            Frequency = Frequency_PerfTime;

            // if this property has a count down counter
            // (used for remaining elapsed time, I believe)
            // set the timestamp correctly
            if (countertype == PERF_COUNTER_100NS_QUEUELEN_TYPE ||
                countertype == PERF_100NSEC_TIMER ||
                countertype == PERF_PRECISION_100NS_TIMER ||
                countertype == PERF_100NSEC_TIMER_INV ||
                countertype == PERF_100NSEC_MULTI_TIMER ||
                countertype == PERF_100NSEC_MULTI_TIMER_INV)
            {
                // These counter types count in 100 ns units, so they are timed against the 100 ns
                // system clock. Pairing them with the PerfTime clock would skew every time-based
                // ratio.
                Timestamp = Timestamp_Sys100NS;
                Frequency = Frequency_Sys100NS;
            }

            // The type arrives as ulong but is stored as uint. All the counter type constants
            // below fit in 32 bits.
            Type = (uint)countertype;

        } // ctor

        /// <summary>
        /// Simple, and inefficient, method for creating a collector from a raw data point.
        /// </summary>
        /// <param name="obj">Raw collection of data for a WMI instance</param>
        /// <param name="propName">Counter name we want to instantiate</param>
        public WMIPerfCounter(ManagementObject obj, string propName)
        {
            // Raw stays 0 when the property is rejected by IsSupportedProperty. It also stays 0
            // when the value is not an unsigned 16, 32 or 64 bit integer, for example a signed,
            // real, byte-sized or null value.
            PropertyData pd = obj.Properties[propName];

            // cannot handle array values or negative values in this way
            if(IsSupportedProperty(pd))
            {
                if (pd.Value is UInt64)
                {
                    Raw = (ulong)pd.Value;
                }
                else if (pd.Value is UInt32)
                {
                    Raw = (UInt32)pd.Value;
                }
                else if (pd.Value is UInt16)
                {
                    Raw = (UInt16)pd.Value;
                }
            }
            

            // find type
            foreach (QualifierData qd in pd.Qualifiers)
            {
                // Both spellings of the qualifier are accepted, and the last match wins. With no
                // match, Type stays 0 (PERF_COUNTER_RAWCOUNT_HEX), so the value is later cooked as
                // a plain raw count.
                if (qd.Name.CompareTo("CounterType") == 0 || qd.Name.CompareTo("countertype") == 0)
                {
                    // A qualifier value that is not a decimal number makes Parse throw.
                    Type = UInt32.Parse(qd.Value.ToString());
                }
            }

            // set timestamps
            string tsProp = "Timestamp_PerfTime";
            string freqProp = "Frequency_PerfTime";
            
            // if this property has a count down counter
            // (used for remaining elapsed time, I believe)
            // set the timestamp correctly
            if (Type == PERF_COUNTER_100NS_QUEUELEN_TYPE ||
                Type == PERF_100NSEC_TIMER ||
                Type == PERF_PRECISION_100NS_TIMER ||
                Type == PERF_100NSEC_TIMER_INV ||
                Type == PERF_100NSEC_MULTI_TIMER ||
                Type == PERF_100NSEC_MULTI_TIMER_INV)
            {
                tsProp = "Timestamp_Sys100NS";
                freqProp = "Frequency_Sys100NS";
            }

            // A missing timestamp or frequency leaves 0. A present value must be a boxed UInt64
            // for the cast to succeed.
            Timestamp = obj[tsProp] == null ? 0 : (ulong)obj[tsProp];
            Frequency = obj[freqProp] == null ? 0 : (ulong)obj[freqProp];
        } // end single argument ctor

        /// <summary>
        /// Set this before CalculateCooked, which only cooks against a previous sample carrying the
        /// same metric.
        /// </summary>
        public void SetMetric(Core.Enums.PerformanceMetric metric)
        {
            Metric = metric;
        } // end set metric

        // Calculate the value given the raw value from a previous sample
        public WMIPerfCounter CalculateCooked(Core.Repository.RawPerformanceCounter previous)
        {
            // we don't need to do calculations if we're already cooked or it's nothing at all
            if (AlreadyCooked)
            {
                Cooked = Raw;
                return this;
            }

            // cooking without previous value is pointless
            if (previous == null || Metric != previous.Metric)
            {
                // Without a matching previous sample, Cooked and AlreadyCooked are left untouched
                // and the same instance is returned. The first sample of a series therefore
                // reports Cooked as 0.
                return this;
            } // end previous empty

            // we definitely don't want to subtract the previous raw for things
            // that are already cooked for us by WMI
            double calculatedValue = 0;
            // Raw, base and raw fraction types do not subtract the previous value, so they skip this check.
            // For the other types, a previous value above Raw (a counter reset) would wrap the
            // unsigned subtraction. For example, 200 - 500 becomes 2^64 - 300. Such a sample is
            // stored as 0 and marked cooked instead.
            if (Type != PERF_COUNTER_RAWCOUNT &&
                Type != PERF_COUNTER_LARGE_RAWCOUNT &&
                Type != PERF_COUNTER_RAWCOUNT_HEX &&
                Type != PERF_COUNTER_LARGE_RAWCOUNT_HEX &&
                Type != PERF_RAW_BASE &&
                Type != PERF_LARGE_RAW_BASE &&
                Type != PERF_SAMPLE_BASE &&
                Type != PERF_AVERAGE_BASE &&
                Type != PERF_RAW_FRACTION &&
                previous.Value > Raw)
            {
                _logX.WarnFormat("Previous sample {0} is larger than our sample {1} - metric {2} instance ID {3}", previous.Value, Raw, Metric, previous.InstanceID);
                Cooked = 0;
                AlreadyCooked = true;
                return this;
            }
            // these calculations originally came from http://msdn.microsoft.com/en-us/library/system.diagnostics.countersamplecalculator.aspx          
            switch (Type)
            {
                // Instantaneous counts: the previous sample is ignored.
                case PERF_COUNTER_RAWCOUNT_HEX:
                case PERF_COUNTER_LARGE_RAWCOUNT_HEX:
                case PERF_COUNTER_RAWCOUNT:
                case PERF_COUNTER_LARGE_RAWCOUNT:
                    // disregard previous and present raw
                    calculatedValue = Raw;
                    break;

                // Plain difference with no time division. Example: 1200 after 1000 gives 200.
                case PERF_COUNTER_DELTA:
                case PERF_COUNTER_LARGE_DELTA:
                    calculatedValue = Raw - previous.Value;
                    break;

                // Rate per second. Example: values 1000 then 1500 with timestamps 20,000,000 ticks
                // apart at a frequency of 10,000,000 give 500 / 2 s = 250.
                case PERF_SAMPLE_COUNTER:
                case PERF_COUNTER_COUNTER:
                case PERF_COUNTER_BULK_COUNT:
                    {
                        double valueDiff = Raw - previous.Value;
                        double timeDiff = Timestamp - previous.Timestamp;

                        calculatedValue = valueDiff / (timeDiff / Frequency);
                        break;
                    }

                // Average per clock tick, not per second: there is no division by Frequency.
                // Example: a difference of 400 over 100 ticks gives 4.
                case PERF_COUNTER_QUEUELEN_TYPE:
                case PERF_COUNTER_LARGE_QUEUELEN_TYPE:
                case PERF_COUNTER_100NS_QUEUELEN_TYPE:
                case PERF_COUNTER_OBJ_TIME_QUEUELEN_TYPE:
                case PERF_AVERAGE_BULK:
                    {
                        double valueDiff = Raw - previous.Value;
                        double timeDiff = Timestamp - previous.Timestamp;

                        calculatedValue = valueDiff / timeDiff;
                        break;
                    }

                case PERF_RAW_FRACTION:
                    calculatedValue = 100.0 * Raw / Timestamp;
                    break;

                // Percentage of the interval. Example: 30,000,000 busy units over 100,000,000
                // elapsed units gives 30.
                case PERF_OBJ_TIME_TIMER:
                case PERF_PRECISION_OBJECT_TIMER:
                case PERF_SAMPLE_FRACTION:
                case PERF_COUNTER_TIMER:
                case PERF_PRECISION_SYSTEM_TIMER:
                case PERF_100NSEC_TIMER:
                case PERF_PRECISION_100NS_TIMER:
                    {
                        double valueDiff = Raw - previous.Value;
                        double timeDiff = Timestamp - previous.Timestamp;

                        calculatedValue = 100.0 * valueDiff / timeDiff;
                        break;
                    }

                // Inverted percentage. Example: 75 idle units out of 100 elapsed gives 100 * (1 -
                // 0.75) = 25.
                case PERF_COUNTER_TIMER_INV:
                case PERF_100NSEC_TIMER_INV:
                    {
                        double valueDiff = Raw - previous.Value;
                        double timeDiff = Timestamp - previous.Timestamp;

                        calculatedValue = 100.0 * (1.0 - valueDiff / timeDiff);

                        // For the 100 ns variant, a sample reporting more idle time than elapsed
                        // time is held at 0 instead of going negative.
                        if (Type == PERF_100NSEC_TIMER_INV && calculatedValue < 0)
                            calculatedValue = 0;
                        break;
                    }

                // Multi-timers need a base counter that is not carried here. IsSupportedProperty
                // rejects them, so only counters built by the first constructor can reach this
                // branch.
                case PERF_COUNTER_MULTI_TIMER:
                case PERF_100NSEC_MULTI_TIMER:
                case PERF_COUNTER_MULTI_TIMER_INV:
                case PERF_100NSEC_MULTI_TIMER_INV:
                    {
                        _logX.WarnFormat("We don't support multi-timer values when cooking raw WMI performance counters.");
                        calculatedValue = 0;
                        break;
                    }

                case PERF_AVERAGE_TIMER:
                    // calculates time big-fraction 
                    {
                        double valueDiff = Raw - previous.Value;
                        double timeDiff = Timestamp - previous.Timestamp;
                        
                        calculatedValue = (valueDiff / Frequency) / timeDiff;
                        break;
                    }

                // Does not use the previous sample. Raw is a start time on the same clock.
                // Example: Timestamp 50,000,000, Raw 20,000,000 and Frequency 10,000,000 give 3
                // seconds. The cast to double keeps the subtraction from wrapping.
                case PERF_ELAPSED_TIME:
                    // given a count down
                    {
                        double valueDiff = (double)Timestamp - Raw;

                        calculatedValue = valueDiff / Frequency;

                        break;
                    }

                // Base counters are passed through unchanged.
                case PERF_SAMPLE_BASE:
                case PERF_AVERAGE_BASE:
                case PERF_RAW_BASE:
                case PERF_LARGE_RAW_BASE:
                    // We don't care about the value of counter type BASE alone because the regular counter tells us
                    // everything we need directly
                    calculatedValue = Raw;
                    break;

                // Types not listed here throw, including text, double, AVERAGE_BULK2, no-data,
                // precision timestamp and multi-base. The previous-sample check above runs first,
                // so such a type still returns 0 without throwing when previous.Value > Raw.
                default:
                    throw new Exception("Unknown WMI CounterType: " + Type);
            } // end switch

            AlreadyCooked = true;
            // Rounded half away from zero before storing as an integer, so 2.5 becomes 3.
            // Fractional percentages and rates lose their decimals.
            Cooked = (ulong)Math.Round(calculatedValue, MidpointRounding.AwayFromZero);
            return this;
        } // calculate cooked

       
        /// <summary>
        /// Yields a true or false values according to whether a specific property can generate a counter.
        /// </summary>
        /// <param name="pd">Collection of Property data from collected WMI information</param>
        /// <returns>True if the value is valid, false if we don't have to worry, these are ones we don't need</returns>
        public static bool IsSupportedProperty(PropertyData pd)
        {
            // Arrays cannot be turned into a single raw value.
            if(pd.IsArray)
            {
                return false;
            }

            // Signed and real numeric CIM types pass this check. The constructor still copies only
            // unsigned 16, 32 and 64 bit values, so those properties keep Raw at 0.
            switch(pd.Type)
            {
                case CimType.None:
                case CimType.Boolean:
                case CimType.Object:
                case CimType.DateTime:
                case CimType.Reference:
                case CimType.String:
                case CimType.Char16:
                {
                    return false;
                }
            }

            // search for a property named "CounterType"
            uint ctype = PERF_COUNTER_COUNTER;
            // Only the exact "CounterType" spelling is matched here, and a property with no such
            // qualifier is treated as PERF_COUNTER_COUNTER. The constructor also accepts
            // "countertype" and falls back to 0.
            foreach (QualifierData qd in pd.Qualifiers)
            {
                // collect counter type
                if (qd.Name.CompareTo("CounterType") == 0)
                {
                    ctype = UInt32.Parse(qd.Value.ToString());
                    break;
                }
            }

            // Multi-timers are rejected because CalculateCooked cannot compute them.
            switch(ctype)
            {
                // We consider these properties to not be worthy of tracking
                case PERF_COUNTER_MULTI_TIMER:
                case PERF_COUNTER_MULTI_TIMER_INV:
                case PERF_100NSEC_MULTI_TIMER:
                case PERF_100NSEC_MULTI_TIMER_INV:
                {
                    return false;
                }
            }

            return true;
        }

        #region Performance counter types
        // From http://msdn.microsoft.com/en-us/library/system.diagnostics.performancecountertype.aspx

        // Hexadecimal value.
        public const uint PERF_COUNTER_RAWCOUNT_HEX = 0;

        // The large integer hexadecimal value.
        public const uint PERF_COUNTER_LARGE_RAWCOUNT_HEX = 0x100;

        // A text value.
        public const uint PERF_COUNTER_TEXT = 0xB00;

        // An integer.
        public const uint PERF_COUNTER_RAWCOUNT = 0x10000;

        // A large integer.
        public const uint PERF_COUNTER_LARGE_RAWCOUNT = 0x10100;

        // A double-precision floating-point number.
        public const uint PERF_DOUBLE_RAW = 0x12000;

        // An average counter that shows the amount of time that a resource was used during each execution of a thread.
        //  Divide the calculated value by the base to do an average computation.
        public const uint PERF_COUNTER_DELTA = 0x400400;

        // An average counter that shows the amount of time that a resource was used during each execution of a thread.
        //  Divide the calculated value by the base to do an average computation.
        public const uint PERF_COUNTER_LARGE_DELTA = 0x400500;

        // Special counter data that shows the difference between statistical sampling. The computation that measures 
        //  the difference between samples includes the end time of the sample and the system clock frequency. Therefore, 
        //  the clock calculation type is not necessary.
        public const uint PERF_SAMPLE_COUNTER = 0x410400;

        // The average number of items in a queue that are waiting for a non-idle thread so that they can execute 
        //  (number of items).
        public const uint PERF_COUNTER_QUEUELEN_TYPE = 0x450400;

        // The average number of items in a queue that are waiting for a non-idle thread so that they can execute 
        //  (number of items).
        public const uint PERF_COUNTER_LARGE_QUEUELEN_TYPE = 0x450500;

        // The average number of items in a queue that are waiting for a non-idle thread so that they can execute 
        //  (number of items).
        public const uint PERF_COUNTER_100NS_QUEUELEN_TYPE = 0x550500;

        // The average number of items in a queue that are waiting for a non-idle thread so that they can execute 
        //  (number of items).
        public const uint PERF_COUNTER_OBJ_TIME_QUEUELEN_TYPE = 0x650500;

        // A primary performance counter that measures the number of items, operations, or related logical entities
        //  that exist during one or more computer operations. The counter data is always a calculated difference, which
        //  is obtained by calculating the difference between two successive statistical samples, Nskip the first statistical sample, and 
        //  then dividing by the difference in the sample times. Therefore, the sample is designed such that its sampling boundaries match the end of the operation or operations
        //  for which the counter measures. The system clock frequency is also used in the computation; therefore, the
        //  clock calculation type is not used.
        //
        // Counters of  this counter type show average activity per second for the sample interval.
        //  30 samples taken every 2 seconds yield average activity per second throughout the entire 60-second collection time.
        public const uint PERF_COUNTER_COUNTER = 0x10410400;

        // A primary performance counter that measures the number of items, operations, or related logical entities
        //  that exist during one or more computer operations. The counter data is always a calculated difference, which
        //  is obtained by calculating the difference between two successive statistical samples, Nskip the first statistical sample, and 
        //  then dividing by the difference in the sample times.
        public const uint PERF_COUNTER_BULK_COUNT = 0x10410500;

        // An instantaneous percentage value.
        public const uint PERF_RAW_FRACTION = 0x20020400;

        // A counter value that tracks the average behavior of two related data items, for example the cache hit ratio.
        //  This counter requires another counter of type PERF_AVERAGE_BASE to act as the denominator during the counter
        //  value computation.
        public const uint PERF_AVERAGE_BULK2 = 0x20020500;

        // An average counter that measures the time it takes, on average, to complete a process or operation. Counters
        //  of this type display a ratio of the total elapsed time of the sample interval to the number of processes or
        //  operations completed during that time. This counter type measures time in ticks of the system clock.
        public const uint PERF_COUNTER_TIMER = 0x20410500;

        // An average counter that measures the time it takes, on average, to complete a process or operation. Counters
        //  of this type display a ratio of the total elapsed time of the sample interval to the number of processes or
        //  operations completed during that time. This counter type measures time in ticks of the system clock.
        public const uint PERF_PRECISION_SYSTEM_TIMER = 0x20470500;

        // An average counter that measures the time it takes, on average, to complete a process or operation. Counters
        //  of this type display a ratio of the total elapsed time of the sample interval to the number of processes or
        //  operations completed during that time. This counter type measures time in 100 nanosecond units. 
        public const uint PERF_100NSEC_TIMER = 0x20510500;

        // An average counter that measures the time it takes, on average, to complete a process or operation. Counters
        //  of this type display a ratio of the total elapsed time of the sample interval to the number of processes or
        //  operations completed during that time. This counter type measures time in 100 nanosecond units. 
        public const uint PERF_PRECISION_100NS_TIMER = 0x20570500;

        // An average counter that measures the time it takes, on average, to complete a process or operation. Counters
        //  of this type display a ratio of the total elapsed time of the sample interval to the number of processes or
        //  operations completed during that time. This counter type measures time in units of the system's object timer. 
        public const uint PERF_OBJ_TIME_TIMER = 0x20610500;

        // An average counter that measures the time it takes, on average, to complete a process or operation. Counters
        //  of this type display a ratio of the total elapsed time of the sample interval to the number of processes or
        //  operations completed during that time. This counter type measures time in units of the system's object timer. 
        public const uint PERF_PRECISION_OBJECT_TIMER = 0x20670500;

        // Special counter data that shows the difference between statistical samples. Only the first statistical sample
        //  is used in the computation. When used with the x/y ratio, this counter type shows the ratio of hits to all
        //  operations; for example, the cache-hit ratio.
        public const uint PERF_SAMPLE_FRACTION = 0x20C20400;

        // The same as the PERF_COUNTER_TIMER counter, except that the result is inverted; for example, this counter type
        //  would be used to show an average wait time, where the PERF_COUNTER_TIMER counter type would be used to show the 
        //  amount of time the resource is in use. This counter requires another counter of type PERF_AVERAGE_BASE 
        //  as well.
        public const uint PERF_COUNTER_TIMER_INV = 0x21410500;

        // The same as the PERF_100NSEC_TIMER counter, except that the result is inverted; for example, this counter type
        //  would be used to show an average wait time, where the PERF_COUNTER_TIMER counter type would be used to show the 
        //  amount of time the resource is in use. This counter requires another counter of type PERF_AVERAGE_BASE 
        //  as well.
        public const uint PERF_100NSEC_TIMER_INV = 0x21510500;

        // An average counter that measures the time a given component or process was operating out of a given set of 
        //  components or processes related to the base counter. The ratio will measure the fraction of the average time 
        //  range for which the counter was active. The magnitude of this counter indicates the intensity of the activity, 
        //  relative to the previous time interval. The base counter could track several separate instances of the monitored 
        //  event, potentially using different units of measure. For example: the disk counter "% Disk Time" reports 
        //  the fraction of time that disk is busy. The base counter keeps track of how many disks are available over time.
        //  Counters of this type display the percentage of elapsed time that the resource was in use as measured by the 
        //  system clock. This counter type measures time in ticks of the system clock. Additionally, the monitored 
        //  component can service more than one request at a time.
        public const uint PERF_COUNTER_MULTI_TIMER = 0x22410500;

        // An average counter that measures the time a given component or process was operating out of a given set of 
        //  components or processes related to the base counter. The ratio will measure the fraction of the average time 
        //  range for which the counter was active. The magnitude of this counter indicates the intensity of the activity, 
        //  relative to the previous time interval. The base counter could track several separate instances of the monitored 
        //  event, potentially using different units of measure. For example: the disk counter "% Disk Time" reports 
        //  the fraction of time that disk is busy. The base counter keeps track of how many disks are available over time.
        //  Counters of this type display the percentage of elapsed time that the resource was in use as measured by the 
        //  system clock. This counter type measures time in 100 nanosecond. Additionally, the monitored component can service 
        //  more than one request at a time.
        public const uint PERF_100NSEC_MULTI_TIMER = 0x22510500;

        // Same as PERF_COUNTER_MULTI_TIMER, except that the numerator is inverted so that the method calculates (1 - 
        //   counter value/ base value).
        //  In this formula, the base might be the number of disks installed. For example, the disk counter % Idle Time measures 
        //  the idle time of multiple disks. If the resulting percentage is 75%, in reality it is the idle time of all disks
        //  running the workload. This counter does not compute the idle time of a specific disk.
        //  This counter type displays the percentage of elapsed time that the resource was in use, as measured by the system
        //  clock. This counter type measures time in ticks of the system clock. Additionally, the monitored component
        //  can service more than one request at a time.
        public const uint PERF_COUNTER_MULTI_TIMER_INV = 0x23410500;

        // Same as PERF_100NSEC_MULTI_TIMER, except that the numerator is inverted so that the method calculates 
        //  (1 - counter value/ base value).
        //  In this formula, the base might be the number of disks installed. For example, the disk counter % Idle Time measures 
        //  the idle time of multiple disks. If the resulting percentage is 75%, in reality it is the idle time of all disks
        //  running the workload. This counter does not compute the idle time of a specific disk.
        //  This counter displays the percentage of elapsed time that the resource was in use, as measured by the system
        //  clock. This counter type measures time in 100 nanosecond increments. Additionally, the monitored component
        //  can service more than one request at a time.
        public const uint PERF_100NSEC_MULTI_TIMER_INV = 0x23510500;

        // An average counter that measures the time it takes, on average, to complete a process or operation.
        public const uint PERF_AVERAGE_TIMER = 0x30020400;

        // The total time between when the component or process started and the time when this value is calculated.
        public const uint PERF_ELAPSED_TIME = 0x30240500;

        // A counter that holds no data and is not displayed.
        public const uint PERF_COUNTER_NODATA = 0x40000200;

        // An average counter that shows how many items are processed, on average, during an operation. Counters of this
        //  type display a ratio of the items processed (such as bytes sent) to the number of operations completed. The
        //  ratio is calculated by comparing the number of items processed during the last interval to the number of operations 
        //  completed during the last interval.
        public const uint PERF_AVERAGE_BULK = 0x40020500;

        // The base counter that accompanies sampling time counters such as the PERF_SAMPLE_FRACTION counter type.
        public const uint PERF_SAMPLE_BASE = 0x40030401;

        // The base counter that accompanies average counters such as the PERF_AVERAGE_TIMER or PERF_AVERAGE_BULK type.
        public const uint PERF_AVERAGE_BASE = 0x40030402;

        // A base counter that is used with PERF_RAW_FRACTION. This counter type is a base counter for future counters,
        //  and is never actually used to compute a value. 
        //
        // Define RAW_BASE counter - not for external use
        public const uint PERF_RAW_BASE = 0x40030403;

        // A base counter that is used with PERF_SAMPLE_FRACTION. This counter type is a high-precision, 64-bit counter
        //  value.
        //
        // Define a high-precision, 64-bit counter - not for external use
        public const uint PERF_PRECISION_TIMESTAMP = 0x40030500;

        // The base counter that accompanies the other counter types that end with LARGE_RAWCOUNT. This counter type
        //  is a base counter for future counters, and is never actually used to compute a value. 
        public const uint PERF_LARGE_RAW_BASE = 0x40030503;

        // Counter property values not defined as counter type values, or counter property modifiers (not for external use)
        public const uint PERF_COUNTER_MULTI_BASE = 0x42030500;

        // The item is a histogram; counters of this type display the range of measured values in addition to the last 
        //  measured value.
        public const uint PERF_COUNTER_HISTOGRAM_TYPE = 0x80000000;
        #endregion
    }
}
