/*
 * No/Yes pair like HasMaintenance, with No as the zero default.
 */
namespace Melretro.SQLEnterpriseJobManager.Core.Domain
{
    public enum HasMaintenanceMode
    {
        No,
        Yes,
    }
}
