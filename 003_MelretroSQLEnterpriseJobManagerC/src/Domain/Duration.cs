/*
 * Time span unit from Day up to Year; Day is the default.
 */
namespace Melretro.SQLEnterpriseJobManager.Core.Domain
{
    public enum Duration
    {
        Day,
        Week,
        Month,
        Year
    }
}
