/*
 * Whether a filter includes or excludes matches; Include is the default.
 */
namespace Melretro.SQLEnterpriseJobManager.Core.Domain
{
    public enum FilterAction
    {
        Include,
        Exclude
    }
}
