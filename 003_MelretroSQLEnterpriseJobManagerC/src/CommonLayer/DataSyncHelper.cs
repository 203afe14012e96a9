/*
 * Tells other registered applications that a user changed or was deleted. Each notifier builds one
 * JSON ChangeNotification, fetches the application list from the user service, and for every
 * active application not abbreviated SQLcs calls CallNotifyChange, which PUTs the body to that
 * application's v1/NotifyChange endpoint. Per-application failures are logged and swallowed, so
 * one unreachable application doesn't stop the rest. The A-suffixed methods run the same work on a
 * thread-pool task without waiting for it.
 */
using System;
using Melretro.SQLEnterpriseJobManager.Core.Domain.Security;
using TracerX;
using Melretro.SQLEnterpriseJobManager.Core.Facade;
using Melretro.SQLEnterpriseJobManager.Common.Rest;
using Melretro.SQLEnterpriseJobManager.Common.Extensions;
using System.Threading.Tasks;

namespace Melretro.SQLEnterpriseJobManager.Core.CommonLayer
{
    public static class DataSyncHelper
    {
        private static readonly Logger LogX = Logger.GetLogger("DataSyncHelper");

        /// <summary>
        /// The task isn't returned, so the caller can't wait on it or see any exception thrown
        /// outside CallNotifyChange.
        /// </summary>
        public static void NotifyUserChangedA(int userId, User user)
        {
            Task.Factory.StartNew(() => NotifyUserChanged(userId, user));
        }

        public static void NotifyUserChanged(int userId, User user)
        {
            using (LogX.DebugCall("NotifyUserChanged"))
            {
                // Prepare JSON notification body.
                string postData = new ChangeNotification {
                    ResourceId = userId,
                    ResourceType = "U",
                    ChangeType = ChangeType.Update,
                    ChangedObject = user
                }.ToJSON();
                
                var applications = ServiceFacade.Instance.UserService.GetApplications();
                foreach (Application application in applications)
                {
                    if (application.IsActive && application.Abbreviation != "SQLcs")
                    {
                        CallNotifyChange(application, postData);
                    }
                }
            }
        }

        public static void NotifyUserDeletedA(int userId)
        {
            Task.Factory.StartNew(() => NotifyUserDeleted(userId));
        }

        /// <summary>
        /// Same flow as NotifyUserChanged, but the notification carries only the id and a Delete
        /// change type, with no changed object.
        /// </summary>
        public static void NotifyUserDeleted(int userId)
        {
            using (LogX.DebugCall("NotifyUserDeleted"))
            {
                // Prepare JSON notification body.
                string postData = new ChangeNotification {
                    ResourceId = userId,
                    ResourceType = "U",
                    ChangeType = ChangeType.Delete
                }.ToJSON();
                
                var applications = ServiceFacade.Instance.UserService.GetApplications();
                foreach (Application application in applications)
                {
                    if (application.IsActive && application.Abbreviation != "SQLcs")
                    {
                        CallNotifyChange(application, postData);
                    }
                }
            }
        }

        public static void CallNotifyChange(Application application, string postData)
        {
            // Prepare URL for application's notification end point.
            string url = application.ServiceBaseUrl;
            // Adds a separator only when missing: a base of 'svc' and a base of 'svc/' both become
            // 'svc/v1/NotifyChange'.
            if (!url.EndsWith("/")) {
                url += "/";
            }
            url += "v1/NotifyChange";

            try {
                // Make notification call.
                new RestClient(url) {
                    Method = HttpVerb.PUT,
                    PostData = postData
                }.MakeRequest();
            } catch (Exception ex) {
                LogX.ErrorFormat("Application notification failed to '{0}': {1}", url, ex);
            }
        }
    }
}
