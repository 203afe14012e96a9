using System;
using System.Collections.Generic;
using Melretro.SQLEnterpriseJobManager.Core.Domain;
using Melretro.SQLEnterpriseJobManager.Core.Facade;

namespace Melretro.SQLEnterpriseJobManager.Service.Web
{
    /// <summary>
    /// The operations of INotifications: the e-mail notification settings and the test e-mail
    /// (EmailSuscriptionService).
    /// </summary>
    public partial class SjmResources
    {
        public EmailNotificationConfiguration GetEmailNotificationConfiguration()
        {
            return ServiceFacade.Instance.EmailSuscriptionService.GetEmailNotificationConfiguration();
        }

        public void SetEmailNotificationConfiguration(EmailNotificationConfiguration configuration)
        {
            ServiceFacade.Instance.EmailSuscriptionService.SetEmailNotificationConfiguration(configuration);
        }

        /// <summary>
        /// Sends a test e-mail with the settings given, without saving them.
        /// </summary>
        public void TestEmailNotificationConfiguration(EmailNotificationConfiguration configuration)
        {
            ServiceFacade.Instance.EmailSuscriptionService.TestEmailNotificationConfiguration(configuration);
        }
    }
}
