/*
 * Action an alert can trigger; None, the zero value, means no action.
 */
namespace Melretro.SQLEnterpriseJobManager.Core.Domain
{
    public enum AlertAction
    {
        None,
        StartAgent,
        StartJob,
        StartTask
    }
}
