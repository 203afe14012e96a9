/*
 * Event data that carries a list of instance changes. The constructor starts the list empty, so
 * AddInstanceChange can append without a null check; UpdateConfigurationChanges in
 * CollectorManager consumes such a list.
 */
using System;
using System.Collections.Generic;

namespace Melretro.SQLEnterpriseJobManager.Core.Collector
{
    public class ConfigurationChangeArgs : EventArgs
    {
        #region Properties
        public IList<InstanceChange> InstanceChanges { get; set; }
        #endregion Properties
        #region Constructor and Destructor

        public ConfigurationChangeArgs()
        {
            this.InstanceChanges = new List<InstanceChange>();
        }

        #endregion Constructor and Destructor

        #region Public Methods
        public void AddInstanceChange(InstanceChange change)
        {
            this.InstanceChanges.Add(change);
        }
        #endregion Public Methods
    }
}
