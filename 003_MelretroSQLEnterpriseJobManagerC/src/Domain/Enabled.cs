namespace Melretro.SQLEnterpriseJobManager.Core.Domain
{
    /// <summary>
    /// Values of the job [enabled] column of the repository: 0 disabled, 1 enabled.
    /// </summary>
    public enum Enabled
    {
        Disabled = 0,
        Enable = 1,
    }
}
