using System;
using System.Collections.Generic;
using Melretro.SQLEnterpriseJobManager.Core.Domain;
using Melretro.SQLEnterpriseJobManager.Core.Facade;

namespace Melretro.SQLEnterpriseJobManager.Service.Web
{
    /// <summary>
    /// The operations of ILogResource: the audit log and its on/off setting (LogService).
    /// </summary>
    public partial class SjmResources
    {
        public PaginationWrapper<LogRecord> GetLogHistory(string offset, string limit, string sortProperty, IList<FilterProperty> filterBy)
        {
            return ServiceFacade.Instance.LogService.GetLogs(offset, limit, sortProperty, filterBy);
        }

        public IList<FilterProperty> GetLogHistoryProperties()
        {
            return ServiceFacade.Instance.LogService.GetLogFilters();
        }

        public bool GetAuditLogConfig()
        {
            return ServiceFacade.Instance.LogService.GetAuditLoConfig();
        }

        /// <summary>
        /// Only "true" turns the audit log on.
        /// </summary>
        public void UpdateAuditLogConfig(string flag)
        {
            ServiceFacade.Instance.LogService.UpdateAuditLoConfig(flag);
        }
    }
}
