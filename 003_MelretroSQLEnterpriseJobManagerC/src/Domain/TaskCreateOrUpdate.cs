/*
 * Chooses between creating (0) and updating (1) a task.
 */
namespace Melretro.SQLEnterpriseJobManager.Core.Domain
{
    public enum TaskCreateOrUpdate
    {
        Create = 0,
        Update = 1,
    }
}
