/*
 * Yes/no flag kept as an enum; No is zero, Yes is one.
 */
namespace Melretro.SQLEnterpriseJobManager.Core.Domain
{
    public enum HasMaintenance
    {
        No,
        Yes
    }
}
