namespace Melretro.SQLEnterpriseJobManager.Common
{
    public enum ClusterState
    {
        /// <summary>
        /// Values skip numbers (0, 1, 3, 19), so casting an arbitrary integer can give an undefined
        /// member.
        /// </summary>
        NotInstalled = 0,
        //
        // Summary:
        //     The cluster software is installed but no cluster has been configured.
        NotConfigured = 1,
        //
        // Summary:
        //     The cluster has been configured but is not yet running.
        NotRunning = 3,
        //
        // Summary:
        //     The cluster has been configured and is running.
        Running = 19,
    }

    public enum ProductFeature
    {
        /// <summary>
        /// Any is 0, which is also the default value of an unset field.
        /// </summary>
        Any = 0,
        RepositoryDatabase = 1,
        MonitorJobs = 2,
        SqlServerAgentJobManagement = 3,
    }
}
