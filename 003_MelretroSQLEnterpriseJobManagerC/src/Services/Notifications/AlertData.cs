using System.Collections.Generic;

namespace Melretro.SQLEnterpriseJobManager.Core.Services.Notifications
{
    /// <summary>
    /// Holds the data gathered by SQLNotificationQueue for a particular Alert Rule ID.
    /// </summary>
    internal class AlertData
    {
        /// <summary>
        /// Nothing here adds to this list, so GetRequests returns whatever the list holds, which
        /// starts out empty.
        /// </summary>
        private IList<AlertNotificationRequestForJobChain> requests;

        public int AlertId { get; set; }

        internal AlertData()
        {
            requests = new List<AlertNotificationRequestForJobChain>();
        }


        public IEnumerable<AlertNotificationRequestForJobChain> GetRequests()
        {
            return requests;
        }
    }
}
