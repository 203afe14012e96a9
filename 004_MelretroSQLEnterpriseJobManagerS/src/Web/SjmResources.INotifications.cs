using System;
using System.Collections.Generic;
using Melretro.SQLEnterpriseJobManager.Core.Domain;

namespace Melretro.SQLEnterpriseJobManager.Service.Web
{
    /// <summary>
    /// The operations of INotifications not implemented yet.
    /// </summary>
    public partial class SjmResources
    {
        public EmailNotificationConfiguration GetEmailNotificationConfiguration() { throw new NotImplementedException(); }
        public void SetEmailNotificationConfiguration(EmailNotificationConfiguration configuration) { throw new NotImplementedException(); }
        public void TestEmailNotificationConfiguration(EmailNotificationConfiguration configuration) { throw new NotImplementedException(); }
    }
}
