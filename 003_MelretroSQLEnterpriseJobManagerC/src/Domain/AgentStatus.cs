/*
 * Agent states; Running is zero, so it is the default value.
 */
namespace Melretro.SQLEnterpriseJobManager.Core.Domain
{
    public enum AgentStatus
    {
        Running,
        Stopped,
        Stopping,
        Starting,
        Unknown
    }
}
