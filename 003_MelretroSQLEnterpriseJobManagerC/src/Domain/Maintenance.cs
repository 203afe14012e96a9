namespace Melretro.SQLEnterpriseJobManager.Core.Domain
{
    /// <summary>
    /// Value of the instance [in_maintenance] column while the instance is in maintenance mode;
    /// Normal.Mode is the value outside it.
    /// </summary>
    public enum Maintenance
    {
        Mode = 1,
    }
}
