namespace Melretro.SQLEnterpriseJobManager.Service
{
    /// <summary>
    /// Constants of the Windows service.
    /// </summary>
    public static class Constants
    {
        /// <summary>
        /// The product instance used when the Instance setting is empty (the default install).
        /// </summary>
        public const string DEFAULT_INSTANCE = "Default";
    }
}
