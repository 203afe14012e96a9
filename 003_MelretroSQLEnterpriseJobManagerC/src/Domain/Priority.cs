/*
 * Priority levels centred on Normal at zero, from Idle at -15 to TimeCritical at 15.
 */
namespace Melretro.SQLEnterpriseJobManager.Core.Domain
{
    public enum Priority
    {
        Idle = -15,
        BelowNormal = -1,
        Normal = 0,
        AboveNormal = 1,
        TimeCritical = 15,
    }
}
