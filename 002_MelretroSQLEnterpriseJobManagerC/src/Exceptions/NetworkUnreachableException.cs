/*
 * Exception for a ping that reports the destination network unreachable; it passes the matching
 * core error code and IP status to PingStatusException.
 */
namespace Melretro.SQLEnterpriseJobManager.Common.Exceptions
{
    using System.Net.NetworkInformation;

    [System.Serializable]
    public class NetworkUnreachableException : PingStatusException
    {
        public NetworkUnreachableException(string message)
            : base(CoreErrorCode.DestinationNetworkUnreachable, IPStatus.DestinationNetworkUnreachable, message)
        {

        }
    }
}
