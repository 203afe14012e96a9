using System;
using System.Collections.Generic;
using Melretro.SQLEnterpriseJobManager.Core.Domain;

namespace Melretro.SQLEnterpriseJobManager.Service.Web
{
    /// <summary>
    /// The operations of ILogResource not implemented yet.
    /// </summary>
    public partial class SjmResources
    {
        public PaginationWrapper<LogRecord> GetLogHistory(string offset, string limit, string sortProperty, IList<FilterProperty> filterBy) { throw new NotImplementedException(); }
        public IList<FilterProperty> GetLogHistoryProperties() { throw new NotImplementedException(); }
        public bool GetAuditLogConfig() { throw new NotImplementedException(); }
        public void UpdateAuditLogConfig(string flag) { throw new NotImplementedException(); }
    }
}
