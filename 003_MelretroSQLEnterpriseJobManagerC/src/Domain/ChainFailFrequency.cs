/*
 * Calendar period, Day up to Year, for counting chain failures.
 */
namespace Melretro.SQLEnterpriseJobManager.Core.Domain
{
    public enum ChainFailFrequency
    {
        Day,
        Week,
        Month,
        Year
    }
}
