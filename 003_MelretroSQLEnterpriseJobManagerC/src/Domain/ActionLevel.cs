/*
 * Four action levels in order: Never (zero), OnSuccess, OnFailure, Always.
 */
namespace Melretro.SQLEnterpriseJobManager.Core.Domain
{
    public enum ActionLevel
    {
        Never,
        OnSuccess,
        OnFailure,
        Always
    }
}
