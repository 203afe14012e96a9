/*
 * Chain execution state; Executing is zero, so it is the default.
 */
namespace Melretro.SQLEnterpriseJobManager.Core.Domain
{
    public enum JobChainStatus
    {
        Executing,
        Idle,
        Error,
        Canceled,
        Unknown
    }
}
