/*
 * The actions a request can ask for on items.
 */
namespace Melretro.SQLEnterpriseJobManager.Core.Domain
{
    public enum ItemAction
    {
        Enable,
        Disable,
        Delete,
        Dismiss,
        Refresh
    }
}
