/*
 * Run outcomes 0 to 3, then Running 9, Scheduled 10, NoStatus 11; 4 to 8 have no member.
 */
namespace Melretro.SQLEnterpriseJobManager.Core.Domain
{
    public enum JobPerformanceRunOutcome
    {
        Failed,
        Succeeded,
        Retry,
        Canceled,
        Running = 9,
        Scheduled = 10,
        NoStatus = 11
    }
}
