/*
 * Contract for a runnable collector: Run does the work, while the properties and GetExceptions
 * expose execution count, data validity and captured exceptions.
 */
using System.Collections.Generic;

namespace Melretro.SQLEnterpriseJobManager.Core.Services.Collectors
{
    internal interface ICollector
    {
        bool HasException { get; }
        int ExecutionCount { get; }
        bool IsDataValid { get; }
        string ClassName { get; }

        void Run();
        IEnumerable<System.Exception> GetExceptions();
    }
}
