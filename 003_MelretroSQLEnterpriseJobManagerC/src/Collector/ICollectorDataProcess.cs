/*
 * Processes instance data asynchronously, signals by event when its digester fills or frees, and
 * lets digested instances be cancelled or checked by id.
 */
using System;
using System.Threading.Tasks;

namespace Melretro.SQLEnterpriseJobManager.Core.Collector
{
    public interface ICollectorDataProcess
    {
        event EventHandler<EventArgs> OnDigesterIsFull;
        event EventHandler<EventArgs> OnDigesterIsFree;
        Task ProcessData(Domain.Instance data);
        void CancelDigestedInstances(int[] instanceIds);
        bool IsInstanceInDigesterProcess(int id);
    }
}
