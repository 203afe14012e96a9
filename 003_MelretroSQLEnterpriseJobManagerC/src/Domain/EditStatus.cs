/*
 * Edit state of an item; Unknown, value zero, is the default.
 */
namespace Melretro.SQLEnterpriseJobManager.Core.Domain
{
    public enum EditStatus
    {
        Unknown,
        New,
        Updated,
        Picked,
        Deleted,
    }
}
