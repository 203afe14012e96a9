namespace Melretro.SQLEnterpriseJobManager.Common.Helpers
{
    /// <summary>
    /// This enumerator specifies the list of recovery models that can be set on a SQL Server.
    /// </summary>
    public enum RecoveryModel
    {
        /// <summary>
        /// Log space is reclaimed automatically; no log backups are taken.
        /// </summary>
        Simple = 0,
        /// <summary>
        /// Enables the database to recover to the point of failure.
        /// </summary>
        Full = 1,
        /// <summary>
        /// Bulk operations are minimally logged.
        /// </summary>
        BulkLogged = 2
    }
}
