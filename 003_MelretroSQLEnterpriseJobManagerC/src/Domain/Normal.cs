namespace Melretro.SQLEnterpriseJobManager.Core.Domain
{
    /// <summary>
    /// Value of the instance [in_maintenance] column outside maintenance mode; Maintenance.Mode is
    /// the value inside it.
    /// </summary>
    public enum Normal
    {
        Mode = 0,
    }
}
