/*
 * Run result; Failed is zero, so an unset value reads as Failed.
 */
namespace Melretro.SQLEnterpriseJobManager.Core.Domain
{
    public enum RunOutcome
    {
        Failed,
        Succeeded,
        Retry,
        Canceled,
        InProgress,
        Unknown,
    }
}
