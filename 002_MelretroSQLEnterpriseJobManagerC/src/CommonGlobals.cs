namespace Melretro.SQLEnterpriseJobManager.Common
{
    /// <summary>
    /// Process-wide settings shared by the parts of the service.
    /// </summary>
    public static class CommonGlobals
    {
        /// <summary>
        /// When true, hosts are not pinged (ICMP) before connecting to them.
        /// </summary>
        public static bool DisableIcmpPing { get; set; }
    }
}
