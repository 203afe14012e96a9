/*
 * Enumerates SQL Server editions, with Unknown as the zero default.
 */
namespace Melretro.SQLEnterpriseJobManager.Common.SqlServer
{
    public enum SqlServerEditionType
    {
        Unknown = 0,
        Desktop = 1,
        Standard = 2,
        Enterprise = 3,
        Express = 4,
        Azure = 5
    }
}
