/*
 * Turns alert notification requests into rate-limited emails. AddAlertToNotify passes each request
 * through an incoming queue into a NotificationConsolidator, which groups requests by alert rule
 * ID. Each minute, a timer loads users and email settings from the DAO and takes the grouped data.
 * It resolves subscribers by rule ID and by severity into semicolon-separated address lists,
 * queues one NotificationEmail per rule, and sends at most 100 of them through EmailSender. The
 * users and emailConfiguration fields are refreshed on every tick and must be set before address
 * lists are built or emails are sent.
 */
using Melretro.SQLEnterpriseJobManager.Common;
using Melretro.SQLEnterpriseJobManager.Core.DAO;
using Melretro.SQLEnterpriseJobManager.Core.Domain;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Mail;
using System.Timers;
using TracerX;

namespace Melretro.SQLEnterpriseJobManager.Core.Services.Notifications
{
    public class NotificationSender
    {
        private static Logger logger = Logger.GetLogger(typeof(NotificationSender));
        private static object SyncNotificationObject = new object();
        private static object SyncEmailAlertObject = new object();

        /// <summary>
        /// With the 60-second timer interval, this caps sending at 100 emails per tick; any extra
        /// emails stay in emailsQueue for a later tick.
        /// </summary>
        private const int maxNumberOfEmailsByMinute = 100;

        /// <summary>
        /// Requests stay here only while a consolidation is in progress; otherwise AddAlertToNotify
        /// moves them to the consolidator immediately.
        /// </summary>
        private ConcurrentQueue<AlertNotificationRequest> incomeNotificationsQueue;

        private ConcurrentQueue<NotificationEmail> emailsQueue;
        private Timer timer;
        private INotificationsDAO notificationDAO;

        /// <summary>
        /// Loaded on each tick by SendAlertNotifications and used by GetAddressList to map
        /// subscriber user IDs to email addresses.
        /// </summary>
        private CommonUserCollection users;
        /// <summary>
        /// Shared by every email in a tick; SendEmail overwrites its ToList for each one.
        /// </summary>
        private EmailNotificationConfiguration emailConfiguration;
        private NotificationConsolidator consolidator;
        /// <summary>
        /// Raised while the consolidator is being emptied, so AddAlertToNotify leaves new requests
        /// in the incoming queue.
        /// </summary>
        private bool isConsolidationInProcess;
        /// <summary>
        /// Prevents overlapping timer ticks from running the send process at the same time.
        /// </summary>
        private bool isElapsedEventInProgress;

        /// <summary>
        /// Initializes a new instance of the <see cref="NotificationSender"/> class.
        /// </summary>
        /// <param name="provider">The provider.</param>
        public NotificationSender(IDAOProvider provider)
        {
            notificationDAO = provider.GetNotificationDAO();
            incomeNotificationsQueue = new ConcurrentQueue<AlertNotificationRequest>();
            emailsQueue = new ConcurrentQueue<NotificationEmail>();
            consolidator = new NotificationConsolidator();

            // System.Timers.Timer raises Elapsed on a thread-pool thread every 60000 ms (one
            // minute) and keeps firing even if the previous handler has not finished.
            timer = new Timer() { Interval = 60000 };
            timer.Elapsed += new ElapsedEventHandler(TimeToSendNotifications);
            timer.Start();
        }

        /// <summary>
        /// Adds the alert rule to the notification queue to later analyze if the rule has to be notified.
        /// </summary>
        /// <param name="rule"></param>
        public void AddAlertToNotify(AlertNotificationRequest rule)
        {
            logger.Error("LG - Add Alert To Notify for rule name - " + rule.AlertRuleName);
            AlertNotificationRequest alertNotification;
            lock (SyncNotificationObject)
            {
                // The duplicate check compares rule ID and affected object name
                // (case-insensitive). It only sees requests still waiting in the incoming queue,
                // so a repeat that arrives after its first copy has reached the consolidator is
                // still added.
                if (IsAlreadyInTheQueue(rule)) return;

                incomeNotificationsQueue.Enqueue(rule);
                // Drains the queue into the consolidator, including requests left behind while a
                // consolidation was running. If the flag is set, the new request waits here for a
                // later call.
                while (incomeNotificationsQueue.Count > 0 && !isConsolidationInProcess)
                {
                    if (!incomeNotificationsQueue.TryDequeue(out alertNotification))
                    {
                        logger.Error("Error trying to retrieve the alert notification request from the notification queue.");
                        break;
                    }
                    logger.Error("LG - Add Notification request to the consolidator - " + alertNotification);
                    consolidator.AddNotificationRequest(alertNotification);
                }
            }
        }

        /// <summary>
        /// Determines whether [is already in the queue] [the specified rule].
        /// </summary>
        /// <param name="rule">The rule.</param>
        /// <returns>
        ///   <c>true</c> if [is already in the queue] [the specified rule]; otherwise, <c>false</c>.
        /// </returns>
        private bool IsAlreadyInTheQueue(AlertNotificationRequest rule)
        {
            return incomeNotificationsQueue.Any(notification => notification.AlertRuleId == rule.AlertRuleId &&
                                                notification.AffectedObjectName.Equals(
                                                    rule.AffectedObjectName, StringComparison.InvariantCultureIgnoreCase));
        }

        /// <summary>
        /// Times to send notifications.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="args">The <see cref="System.Timers.ElapsedEventArgs"/> instance containing the event data.</param>
        private void TimeToSendNotifications(object sender, EventArgs args)
        {
            logger.Error("LG - now its Time To Send Notifications");
            // Records whether this tick claimed the in-progress flag, so only that tick clears it
            // in finally; a tick that returned early must not reset the flag of the tick still
            // running.
            bool started = false;
            try
            {
                lock (SyncEmailAlertObject)
                {
                    if (isElapsedEventInProgress)
                    {
                        logger.Error("LG - Returning since elapsed event in progress");
                        return;
                    }

                    isElapsedEventInProgress = true;
                    started = true;
                }

                logger.Error("LG - Sending alert notification");
                SendAlertNotifications();
            }
            catch (Exception ex)
            {
                // Exceptions are logged here and not rethrown from the timer callback.
                logger.Error("LG - Exception thrown while sending notifications,", ex);
            }
            finally
            {
                if (started)
                {
                    isElapsedEventInProgress = false;
                }
            }
        }

        /// <summary>
        /// Sends the alert notifications.
        /// </summary>
        private void SendAlertNotifications()
        {
            logger.Debug("Start notification process");
            logger.Error("LG - Start notification process..");
            // Users and email settings are reloaded every tick. Without users no address can be
            // resolved, so the tick ends before touching the consolidator, and already queued
            // emails stay queued.
            users = notificationDAO.GetUsersFromEJM();
            if (users == null || users.Count == 0)
            {
                logger.Error("LG - Start notification process.. but No users in the melretro core");

                logger.Warn("No users in the melretro core.");
                return;
            }

            emailConfiguration = notificationDAO.GetEmailNotificationConfiguration();
            if (emailConfiguration == null)
            {
                logger.Error("LG - No eail configuration available");

                logger.Warn("No email configuration available.");
                return;
            }

            // The dequeued groups form this tick's batch. Requests arriving during the swap wait
            // in the incoming queue until a later AddAlertToNotify call moves them.
            isConsolidationInProcess = true;
            var consolidatedData = consolidator.DequeueConsolidatedData();
            isConsolidationInProcess = false;

            logger.Error("LG - Adding emails to queue");
            // fill the queue with all the consolidated data by rule ID
            foreach (var data in consolidatedData)
            {
                // A group whose subscribers resolve to no valid address produces no email.
                EnqueueEmail(data);
            }

            logger.Error("LG - Sending Emails");
            //send the max number of email per minute
            SendEmails();

            logger.Error("LG - Emails sent");
        }

        /// <summary>
        /// Enqueues the email.
        /// </summary>
        /// <param name="ruleData">The rule data.</param>
        private void EnqueueEmail(AlertRuleData ruleData)
        {
            string alertAddress = string.Empty;
            string severityAddress = string.Empty;

            // Two subscription sources are combined: users subscribed to this rule ID and users
            // subscribed to its severity.
            IList<UserSubscription> listOfUsersByRuleId = notificationDAO.GetSubscriptionsByRuleId(ruleData.AlertRuleId);
            IList<UserSubscription> listOfUsersBySeverity = notificationDAO.GetSubscriptionsBySeverity(ruleData.AlertSeverity);

            if (listOfUsersByRuleId != null && listOfUsersByRuleId.Count > 0)
            {
                alertAddress = GetAddressList(ref listOfUsersByRuleId);
            }

            if (listOfUsersBySeverity != null && listOfUsersBySeverity.Count > 0)
            {
                severityAddress = GetAddressList(ref listOfUsersBySeverity);
            }

            // Returns without queuing when neither list yields a valid address, for example when
            // subscribers exist but none of them matches a loaded user.
            if (string.IsNullOrEmpty(alertAddress) && string.IsNullOrEmpty(severityAddress))
            {
                logger.Error("LG - alertAddress and severityAddress both are empty or null");
                return;
            }

            emailsQueue.Enqueue(BuildEmail(ruleData, alertAddress, severityAddress));
        }

        /// <summary>
        /// Builds the email.
        /// </summary>
        /// <param name="data">The consolidated rule data.</param>
        /// <param name="alertRecipients">The recipients subscribed to the rule.</param>
        /// <param name="severityRecipients">The recipients subscribed to the severity.</param>
        /// <returns></returns>
        private NotificationEmail BuildEmail(AlertRuleData data, string alertRecipients, string severityRecipients)
        {
            // The subject comes from the first request with a non-empty subject. The body collects
            // every request's body message, each on its own line, and Description ends up holding
            // the last request's description. Example: bodies "A" and "B" give a body of "\nA\nB",
            // because the first Format turns the null Body into an empty string.
            NotificationEmail email = new NotificationEmail();
            foreach (var request in data.GetRequests())
            {
                if (string.IsNullOrEmpty(email.Subject))
                {
                    email.Subject = request.Subject;
                }

                email.Body = string.Format("{0}\n{1}", email.Body, request.BodyMessage);
                email.Description = request.AlertRuleDescription;
            }

            // severity address emails comes first
            string address = severityRecipients;
            // Example: severity list "a@x;b@x" and rule list "c@x" give "a@x;b@x;c@x". An address
            // present in both lists appears twice, because Distinct only runs within each list.
            if (string.IsNullOrEmpty(address))
            {
                address = alertRecipients;
            }
            else if (!string.IsNullOrEmpty(alertRecipients))
            {
                address = string.Format("{0};{1}", address, alertRecipients);
            }

            email.Recipients = address;
            logger.Error("LG - Email Built");

            return email;
        }

        /// <summary>
        /// Sends the emails.
        /// </summary>
        private void SendEmails()
        {
            logger.Error("LG - send the consolidated data to the recipients");
            // Example: with 130 emails queued, 100 are sent now and 30 remain for the next tick.
            for (int i = 0; i < maxNumberOfEmailsByMinute && !emailsQueue.IsEmpty; i++)
            {
                NotificationEmail request;
                if (!emailsQueue.TryDequeue(out request))
                {
                    logger.Error("Error trying to retrieve the email request from the emails queue.");
                    // A failed dequeue ends this tick's sending instead of retrying.
                    return;
                }

                logger.Error("LG - send the current mail - "+request.Body+", receipent - "+request.Recipients);
                SendEmail(request);
            }
        }

        /// <summary>
        /// Gets the address list.
        /// </summary>
        /// <param name="subscribers">The subscribers.</param>
        /// <returns></returns>
        private string GetAddressList(ref IList<UserSubscription> subscribers)
        {
            string list = string.Empty;
            // An inner join on user ID: subscriptions whose user is not in the loaded users
            // collection are dropped.
            var usersEmails = from subscriber in subscribers
                              join user in users on subscriber.UserId equals user.Id
                              select new { user.EmailAddress };

            // Anonymous types compare by value, so this removes repeated addresses only on an
            // exact, case-sensitive match.
            var emailAddressList = usersEmails.Distinct();
            foreach (var emailAddress in emailAddressList)
            {
                if (IsValidEmailAddress(emailAddress.EmailAddress))
                {
                    if (list.Length > 0)
                    {
                        // Entries are joined with semicolons; EmailSender.CreateMessage converts
                        // them to commas before adding them to the To field.
                        list = string.Format("{0};{1}", list, emailAddress.EmailAddress);
                    }
                    else
                    {
                        list = emailAddress.EmailAddress;
                    }
                }
                else
                {
                    logger.Error("LG - Invalid email address - " + emailAddress.EmailAddress);
                }
            }
           
            if (list.Length > 0)
            {
                    return list;
            }
            return string.Empty;
        }

        /// <summary>
        /// Sends the email.
        /// </summary>
        /// <param name="request">The request.</param>
        private void SendEmail(NotificationEmail request)
        {
            logger.Error("LG - Now send the email with the notification request : body - "+request.Body+", Recipients - "+request.Recipients);
            try
            {
                // Changes the shared configuration so that the EmailSender built next sends to
                // this email's recipients.
                emailConfiguration.ToList = request.Recipients;

                // The EmailSender constructor throws SubscriptionsException when the SMTP server
                // or From address is not set; the catch below logs it and the loop continues.
                var emailSender = new EmailSender(emailConfiguration);
                logger.DebugFormat("Try to send notification [{0}]", request.Subject);
                // The description is appended after a blank line below the consolidated body.
                emailSender.SendEmail(request.Subject, string.Format("{0}\n\n{1}", request.Body, request.Description));
                logger.DebugFormat("Notification sent [{0}]", request.Subject);

                logger.Error("LG - Notification sent [{0}]" + request.Subject);
            }
            catch (Exception ex)
            {
                // Each failure is logged and swallowed so SendEmails moves on to the next queued
                // email; the failed email is not requeued.
                logger.Error("LG - Error 1 sending notification messages - " + ex.Message);
                ExceptionLogger.Log(logger, "Error sending messages. ", ex);
            }
        }

        /// <summary>
        /// Job chain counterpart of EnqueueEmail: recipients come only from subscriptions to the
        /// alert ID, and nothing is queued when no valid address is found.
        /// </summary>
        private void EnqueueEmailForJobChain(AlertData alertData)
        {
            string alertAddress = string.Empty;
            IList<JobChainUserSubscription> listOfUsersByAlertId = notificationDAO.GetSubscriptionsByAlertId(alertData.AlertId);
            if (listOfUsersByAlertId != null && listOfUsersByAlertId.Count > 0)
            {
                alertAddress = GetAddressList(ref listOfUsersByAlertId);
            }
            if (string.IsNullOrEmpty(alertAddress)) return;
            emailsQueue.Enqueue(BuildEmail(alertData, alertAddress));
        }

        private NotificationEmail BuildEmail(AlertData data, string alertRecipients)
        {
            NotificationEmail email = new NotificationEmail();
            // Builds the subject, body and description the same way as the rule-based BuildEmail.
            foreach (var request in data.GetRequests())
            {
                if (string.IsNullOrEmpty(email.Subject))
                {
                    email.Subject = request.Subject;
                }

                email.Body = string.Format("{0}\n{1}", email.Body, request.BodyMessage);
                email.Description = request.AlertDescription;
            }

            string address = alertRecipients;
            if (!string.IsNullOrEmpty(alertRecipients))
            {
                address = string.Format("{0};{1}", address, alertRecipients);
            }

            email.Recipients = address;

            return email;
        }

        /// <summary>
        /// Applies the same join, de-duplication and validation as the UserSubscription overload,
        /// here to job chain subscriptions.
        /// </summary>
        private string GetAddressList(ref IList<JobChainUserSubscription> subscribers)
        {
            string list = string.Empty;
            var usersEmails = from subscriber in subscribers
                              join user in users on subscriber.UserId equals user.Id
                              select new { user.EmailAddress };

            var emailAddressList = usersEmails.Distinct();
            foreach (var emailAddress in emailAddressList)
            {
                if (IsValidEmailAddress(emailAddress.EmailAddress))
                {
                    if (list.Length > 0)
                    {
                        list = string.Format("{0};{1}", list, emailAddress.EmailAddress);
                    }
                    else
                    {
                        list = emailAddress.EmailAddress;
                    }
                }
                else
                {
                    logger.Error("LG - Invalid email address - " + emailAddress.EmailAddress);
                }
            }

            if (list.Length > 0)
            {
                return list;
            }
            return string.Empty;
        }

        /// <summary>
        /// Accepts an address when its trimmed form can be parsed by MailAddress; the parsed object
        /// itself is discarded.
        /// </summary>
        public bool IsValidEmailAddress(string emailaddress)
        {
            try
            {
                // A missing or blank address is treated as invalid; malformed ones raise FormatException.
                if (string.IsNullOrWhiteSpace(emailaddress))
                {
                    return false;
                }

                MailAddress m = new MailAddress(emailaddress.Trim());

                return true;
            }
            catch (FormatException)
            {
                return false;
            }
        }
    }
}
