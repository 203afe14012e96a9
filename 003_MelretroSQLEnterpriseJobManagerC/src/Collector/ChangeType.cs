/*
 * Names three kinds of change an item can undergo, valued 0 to 2.
 */
namespace Melretro.SQLEnterpriseJobManager.Core.Collector
{
    public enum ChangeType
    {
        Added = 0,
        Removed = 1,
        Updated = 2
    }
}
