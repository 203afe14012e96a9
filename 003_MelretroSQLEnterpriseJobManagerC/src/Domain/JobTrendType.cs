/*
 * Ranking used for job trends, such as top failures or longest running.
 */
namespace Melretro.SQLEnterpriseJobManager.Core.Domain
{
    public enum JobTrendType
    {
        TopFailure,
        MostFrequent,
        LongestRunning,
        HighestPercentage
    }
}
