namespace Melretro.SQLEnterpriseJobManager.Core.Domain
{
    /// <summary>
    /// Values assigned to the int Job.DisableBy by the bulk enable and disable of JobService. They
    /// are the values the single-job enable and disable write (JobDAO EnableDisableJob): 2
    /// (DisabledBy.NotDisabled) on enable and 0 (DisabledBy.User) on disable.
    /// </summary>
    public static class JobDisableState
    {
        /// <summary>
        /// Written by BulkDisable: the job was disabled by a user of the manager.
        /// </summary>
        public const int No = (int)DisabledBy.User;

        /// <summary>
        /// Written by BulkEnable: the job is enabled again from the manager, so nothing disables it.
        /// </summary>
        public const int Manager = (int)DisabledBy.NotDisabled;
    }
}
