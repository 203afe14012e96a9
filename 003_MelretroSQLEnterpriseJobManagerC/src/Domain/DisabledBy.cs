/*
 * Source of a disabled state; NotDisabled is the last value, not zero.
 */
namespace Melretro.SQLEnterpriseJobManager.Core.Domain
{
    public enum DisabledBy
    {
        User,
        MaintenanceMode,
        NotDisabled,
    }
}
