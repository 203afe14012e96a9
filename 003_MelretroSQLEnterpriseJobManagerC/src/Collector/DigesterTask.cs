/*
 * Holds an instance id together with a Task and the CancellationTokenSource for it.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Melretro.SQLEnterpriseJobManager.Core.Collector {
    class DigesterTask {

        public int InstanceId { get; set; }
        public Task Task { get; set; }
        public CancellationTokenSource CancellationSource { get; set; }

    }
}
