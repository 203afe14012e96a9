using System;
using System.Collections.Generic;
using Melretro.SQLEnterpriseJobManager.Core.Domain;

namespace Melretro.SQLEnterpriseJobManager.Service.Web
{
    /// <summary>
    /// The operations of ICollectorResource not implemented yet.
    /// </summary>
    public partial class SjmResources
    {
        public IList<CollectorRequest> AddCollectorRequest(IList<CollectorRequest> requests) { throw new NotImplementedException(); }
        public CollectedVersion GetCollectedVersion() { throw new NotImplementedException(); }
    }
}
