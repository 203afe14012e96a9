/*
 * Carries the group code of a work set whose instances have all completed.
 */
using System;

namespace Melretro.SQLEnterpriseJobManager.Core.Collector
{
    public class WorkCheckerArgs : EventArgs
    {
        public ulong GroupId { get; set; }
    }
}
