/*
 * Outcome a chain alert reacts to; Failure, not Success, is zero.
 */
namespace Melretro.SQLEnterpriseJobManager.Core.Domain
{
    public enum JobChainAlertOutcome
    {
        Failure,
        Success
    }
}
