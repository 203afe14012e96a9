/*
 * Instance state: Unknown by default, Online, or one of four failure kinds.
 */
namespace Melretro.SQLEnterpriseJobManager.Core.Domain
{
    public enum InstanceStatus
    {
        Unknown,
        Online,
        ConnectionFailure,
        VersionNotSupported,
        AuthenticationFailure,
        GeneralError
    }
}
