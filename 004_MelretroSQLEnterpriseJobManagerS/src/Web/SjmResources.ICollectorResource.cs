/*
 * Forwards collection requests to CollectorService through ServiceFacade.Instance.
 * AddCollectorRequest asks for an immediate collection and returns the list the service gives
 * back, and GetCollectedVersion reads the collected version; nothing is checked or kept here.
 */
using System;
using System.Collections.Generic;
using Melretro.SQLEnterpriseJobManager.Core.Domain;
using Melretro.SQLEnterpriseJobManager.Core.Facade;

namespace Melretro.SQLEnterpriseJobManager.Service.Web
{
    /// <summary>
    /// The operations of ICollectorResource (CollectorService).
    /// </summary>
    public partial class SjmResources
    {
        public IList<CollectorRequest> AddCollectorRequest(IList<CollectorRequest> requests)
        {
            return ServiceFacade.Instance.CollectorService.CollectNow(requests);
        }

        public CollectedVersion GetCollectedVersion()
        {
            return ServiceFacade.Instance.CollectorService.GetCollectedVersion();
        }
    }
}
