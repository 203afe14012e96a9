using System.ComponentModel;

namespace Melretro.SQLEnterpriseJobManager.Core.Enums
{
    public enum PerformanceMetric
    {
         //Add Description on each Performance metric to use correct Name in Repository Database
        [Description("Unknown")]  Unknown,
        [Description("DiskReadsPerSec")] DiskReadsPerSec,
        [Description("DiskWritesPerSec")] DiskWritesPerSec,
        [Description("AvgDiskQueueLength")] AvgDiskQueueLength,
        [Description("PercentDiskTime")] PercentDiskTime,
        [Description("BytesSentPerSec")] BytesSentPerSec,
        [Description("BytesReceivedPerSec")] BytesReceivedPerSec,
        [Description("PacketsSentPerSec")] PacketsSentPerSec,
        [Description("PacketsReceivedPerSec")] PacketsReceivedPerSec,
        [Description("IDProcess")] IDProcess,
        [Description("PercentProcessorTime")] PercentProcessorTime,
        [Description("WorkingSet")] WorkingSet,
        /// <summary>
        /// From here on, the Description differs from the member name: InstanceLoginsPerSec is
        /// stored as "LoginsPerSec". Look metrics up by Description, not ToString.
        /// </summary>
        [Description("LoginsPerSec")] InstanceLoginsPerSec,
        [Description("LogoutsPerSec")] InstanceLogoutsPerSec,
        [Description("Transactions")] InstanceTransactions,
        [Description("UserConnections")] InstanceUserConnections,
        [Description("TransactionsPerSec")] DatabaseTransactionsPerSec,
        [Description("PercentIdleTime")] PercentIdleTime,
        /// <summary>
        /// Range bounds read by RawPerformanceCounter: each pair (first, last) must stay a
        /// contiguous block in this order. They are appended so the numbers above do not move.
        /// </summary>
        [Description("IoOverallDiskBytesPerSec")] IoOverallDiskBytesPerSec,
        [Description("IoWriteCountPerSec")] IoWriteCountPerSec,
        [Description("IoOverallNetworkBytesPerSec")] IoOverallNetworkBytesPerSec,
        [Description("IoReceivedBytesPerSec")] IoReceivedBytesPerSec,
        [Description("ProcessorTimePercent")] ProcessorTimePercent,
        [Description("RedoCachePages")] RedoCachePages,
    }
}
