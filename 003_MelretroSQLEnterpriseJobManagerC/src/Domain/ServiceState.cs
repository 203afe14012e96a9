using System.ComponentModel;

namespace Melretro.SQLEnterpriseJobManager.Core.Domain
{
    /// <summary>
    /// State of a service part reported by ServiceStatus, which sends the number as State and the
    /// description as Message. Ok is 0, so an unset state reads as Ok.
    /// </summary>
    public enum ServiceState
    {
        [Description("OK")] Ok = 0,
        [Description("Warning")] Warning = 1,
        [Description("Error")] Error = 2,
    }
}
