/*
 * Job states with fixed numbers; 6 has no member, so PerformingCompletionActions is 7.
 */
namespace Melretro.SQLEnterpriseJobManager.Core.Domain
{
    public enum JobStatus
    {
        NotIdleOrSuspended = 0,
        Executing = 1,
        WaitingForThread = 2,
        BetweenRetries = 3,
        Idle = 4,
        Suspended = 5,
        PerformingCompletionActions = 7
    }
}
