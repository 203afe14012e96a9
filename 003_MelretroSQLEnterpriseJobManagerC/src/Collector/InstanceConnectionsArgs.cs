/*
 * Event data for a schedule group that needs collecting; CollectorManager queues Instances and
 * registers their ids with WorkChecker under GroupId.
 */
namespace Melretro.SQLEnterpriseJobManager.Core.Collector
{
    using Domain;
    using Exceptions;
    using System;
    using System.Collections.Generic;

    public class InstanceConnectionsArgs : EventArgs
    {
        #region Properties
        public IList<InstanceConnection> Instances { get; set; }
        public ulong GroupId { get; set; }
        #endregion Properties
        #region Constructor and Destructor

        public InstanceConnectionsArgs()
        {
        }

        #endregion Constructor and destructor
    }
}
