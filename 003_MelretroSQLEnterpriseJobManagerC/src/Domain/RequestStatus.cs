/*
 * Result of a request; Succeeded is zero, so it is the default.
 */
namespace Melretro.SQLEnterpriseJobManager.Core.Domain
{
    public enum RequestStatus
    {
        Succeeded,
        AlreadyRequested,
        Invalid,
        Unknow
    }
}
