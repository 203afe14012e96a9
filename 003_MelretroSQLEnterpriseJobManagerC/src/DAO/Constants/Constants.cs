namespace Melretro.SQLEnterpriseJobManager.Core.DAO.Constants
{
    /// <summary>
    /// Fixed values shared by the services.
    /// </summary>
    public static class Constants
    {
        /// <summary>
        /// 24 × 60 × 60 × 1000, the period of the daily timers.
        /// </summary>
        public const int MillisecondsInDay = 86400000;
    }
}
