/*
 * Change state of chain alerts: None by default, then New, Updated, Deleted.
 */
namespace Melretro.SQLEnterpriseJobManager.Core.Domain
{
    public enum JobChainAlertsStatus
    {
        None,
        New,
        Updated,
        Deleted
    }
}
