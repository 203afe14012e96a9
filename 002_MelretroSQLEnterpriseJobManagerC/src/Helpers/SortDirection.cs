namespace Melretro.SQLEnterpriseJobManager.Common.Helpers
{
    /// <summary>
    /// This enumeration provides constants for sorting direction
    /// </summary>
    public enum SortDirection
    {
        /// <summary>
        /// No direction has been set
        /// </summary>
        None = 0,
        /// <summary>
        /// Ascending
        /// </summary>
        Asc = 1,
        /// <summary>
        /// Descending
        /// </summary>
        Desc = 2
    }
}
