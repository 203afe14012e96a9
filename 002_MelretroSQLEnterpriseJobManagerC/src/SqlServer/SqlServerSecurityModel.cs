namespace Melretro.SQLEnterpriseJobManager.Common.SqlServer
{
    /// <summary>
    /// This enum provides security modes for connecting to a SQL Server instance
    /// </summary>
    [System.Serializable]
    public enum SqlServerSecurityModel
    {
        /// <summary>
        /// Use trusted windows connection
        /// </summary>
        Integrated,  

        /// <summary>
        /// Use Sql Server security (username and password)
        /// </summary>
        User,        

        /// <summary>
        /// Use integrated security with impersonation
        /// </summary>
        IntegratedWindowsImpersonation    
    }

}
