/*
 * Numbered like JobPerformanceRunOutcome without NoStatus: 0 to 3, then 9 and 10.
 */
namespace Melretro.SQLEnterpriseJobManager.Core.Domain
{
    public enum JobScheduleItemStatus
    {
        Failed,
        Succeeded,
        Retry,
        Canceled,
        Running = 9,
        Scheduled = 10
    }
}
