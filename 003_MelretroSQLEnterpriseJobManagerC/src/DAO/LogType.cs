/*
 * Kinds of logged event; Unknown is zero, so it is the default.
 */
namespace Melretro.SQLEnterpriseJobManager.Core.DAO
{
    public enum LogType
    {
        Unknown,
        Added,
        Delete,
        Modify,
        ServerStartup,
        ServerStop
    }
}
