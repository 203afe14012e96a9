/*
 * Condition linking chained jobs; Success is zero and Failure one.
 */
namespace Melretro.SQLEnterpriseJobManager.Core.Domain
{
    public enum JobChainRelationCondition
    {
        Success,
        Failure,
    }
}
