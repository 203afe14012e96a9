/*
 * Chain run result: Failed (zero), Succeeded or Unknown.
 */
namespace Melretro.SQLEnterpriseJobManager.Core.Domain
{
    public enum RunOutcomeChain
    {
        Failed,
        Succeeded,
        Unknown
    }
}
