using System;
using System.IO;
using System.Net.Mail;
using TracerX;
using Melretro.SQLEnterpriseJobManager.Common;
using Melretro.SQLEnterpriseJobManager.Core.Exceptions;
using Melretro.SQLEnterpriseJobManager.Core.Domain;

namespace Melretro.SQLEnterpriseJobManager.Core.Services.Notifications
{
    /// <summary>
    /// Alert information to build the message.
    /// </summary>
    public class AlertNotificationRequestForJobChain
    {
        /// <summary>
        /// Gets the alert ID.
        /// </summary>
        /// <value>
        /// The alert ID.
        /// </value>
        public int AlertId { get; set; }

        /// <summary>
        /// Gets the name of the alert.
        /// </summary>
        /// <value>
        /// The name of the alert.
        /// </value>
        public string AlertName { get; set; }

        /// <summary>
        /// Gets the alert description.
        /// </summary>
        /// <value>
        /// The alert description.
        /// </value>
        public string AlertDescription { get; set; }

        /// <summary>
        /// Name of the object that is the target for the alert.
        /// </summary>
        public string AffectedObjectName { get; set; }

        /// <summary>
        /// Gets the name of the instance where the affected SQL object is running
        /// </summary>
        public string InstanceName { get; set; }

        /// <summary>
        /// Gets the email subject.
        /// </summary>
        /// <value>
        /// The subject.
        /// </value>
        public string Subject
        {
            // The alert name is wrapped in square brackets; a null name gives "[]" because
            // string.Format writes null as empty.
            get
            {
                return string.Format("SQL Enterprise Job Manager Notification [{0}]", AlertName);
            }
        }

        /// <summary>
        /// Gets the body message.
        /// </summary>
        /// <value>
        /// The body message.
        /// </value>
        public string BodyMessage
        {
            // With no instance name, the instance part of the sentence is dropped instead of
            // printing empty brackets.
            get
            {
                if (string.IsNullOrEmpty(InstanceName))
                {
                    return string.Format("[{0}] has been affected by Alert [{1}]", AffectedObjectName, AlertName);
                }
                return string.Format("[{0}] from Instance [{1}] has been affected by Alert [{2}]",
                                     AffectedObjectName, InstanceName, AlertName);
            }
        }
    }

    /// <summary>
    /// Email sender.
    /// </summary>
    public class EmailSender
    {
        /// <summary>
        /// Send progress is logged at Error level, so it shows even when the tracer filters out
        /// Debug output.
        /// </summary>
        private static readonly TracerX.Logger logger = TracerX.Logger.GetLogger(typeof(EmailSender));

        EmailNotificationConfiguration emailSettings;

        /// <summary>
        /// Writes go straight into the shared settings object, so every holder of that
        /// configuration sees the new recipients.
        /// </summary>
        public string ToList
        {
            get { return emailSettings.ToList; }
            set { emailSettings.ToList = value; }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="EmailSender"/> class.
        /// </summary>
        /// <param name="settings">The email settings.</param>
        /// <exception cref="T:SubscriptionsException">Email notification configuration.</exception>
        public EmailSender(EmailNotificationConfiguration settings)
        {
            // The settings are kept by reference and are not copied.
            emailSettings = settings;

            // Construction fails fast, so an instance always has a server name and a sender
            // address.
            if (!IsEmailConfigured(emailSettings))
            {
                throw new SubscriptionsException("Invalid email settings");
            }
        }

        /// <summary>
        /// Reads the bool.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <returns></returns>
        public static bool ReadBool(string value)
        {
            // Accepts only "true", "1" or "yes", ignoring case; any other text is false, and a
            // null value throws.
            return value.Equals("true", StringComparison.InvariantCultureIgnoreCase)
                || value.Equals("1", StringComparison.InvariantCultureIgnoreCase)
                || value.Equals("yes", StringComparison.InvariantCultureIgnoreCase);
        }

        /// <summary>
        /// Determines whether [is email configured] [the specified email settings].
        /// </summary>
        /// <param name="emailSettings">The email settings.</param>
        /// <returns>
        /// 	<c>true</c> if [is email configured] [the specified email settings]; otherwise, <c>false</c>.
        /// </returns>
        public static bool IsEmailConfigured(EmailNotificationConfiguration emailSettings)
        {
            // The literal "none" is treated as no server, and the comparison is case-sensitive.
            if (string.IsNullOrEmpty(emailSettings.SmtpServerName)
                || (emailSettings.SmtpServerName.CompareTo("none") == 0))
            {
                return false;
            }

            if (string.IsNullOrEmpty(emailSettings.FromAddr))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Sends the email.
        /// </summary>
        /// <param name="subject">The subject.</param>
        /// <param name="body">The body.</param>
        /// <exception cref="T:SubscriptionsException">Undefined email recipient.</exception>
        public void SendEmail(string subject, string body)
        {
            // Only the recipient list is checked here; the sender address and server were checked
            // in the constructor.
            logger.Error("LG - Send Email with subject - "+subject);
            if (string.IsNullOrEmpty(emailSettings.ToList))
            {
                logger.Error("LG - But the recipient is empty");
                throw new SubscriptionsException("An email recipient is required to send emails.");
            }

            try
            {
                SmtpClient client = CreateClient();
                logger.Error("LG - Sending Mail...");
                client.Send(CreateMessage(subject, body));
            }
            catch (Exception ex)
            {
                logger.Error("LG - There was internal error sending email - " + ex.Message);
                // Any send failure, including an SmtpException, is rethrown as
                // SubscriptionsException with the original kept as the inner exception.
                throw new SubscriptionsException(string.Format("Error sending the email. {0}", ex.Message), ex);
            }
        }

        public void SendEmail(string subject, string body, string attachmentFileName)
        {
            logger.Error("LG - Send Email with attachments - " + attachmentFileName);
            if (string.IsNullOrEmpty(emailSettings.ToList))
            {
                throw new SubscriptionsException("An email recipient is required to send emails.");
            }

            try
            {
                SmtpClient client = CreateClient();
                logger.Debug("Creating mail message");
                var message = CreateMessage(subject, body, attachmentFileName);
                logger.Debug("Sendind mail");

                logger.Error("LG - Sending Mail with attachments...");
                client.Send(message);
            }
            catch (Exception ex)
            {
                logger.Error("LG - Error sending Email with attachments - "+ex.Message);
                ExceptionLogger.Log(logger, string.Format("Error sending the email. {0}", ex.Message), ex);
                throw new SubscriptionsException(string.Format("Error sending the email. {0}", ex.Message), ex);
            }
        }

        /// <summary>
        /// Unlike the plain-text overloads, SMTP failures here reach the caller unwrapped.
        /// </summary>
        public void SendHtmlEmail(string subject, string body)
        {
            if (string.IsNullOrEmpty(emailSettings.ToList))
            {
                throw new SubscriptionsException("An email recipient is required to send emails.");
            }

            // configure mail client
            SmtpClient client = CreateClient();
            MailMessage message = CreateMessage(subject, body);
            message.IsBodyHtml = true;
            client.Send(message);
        }

        public void SendHtmlEmail(string subject, string body, string attachmentFileName)
        {
            if (string.IsNullOrEmpty(emailSettings.ToList))
            {
                throw new SubscriptionsException("An email recipient is required to send emails.");
            }

            // configure mail client
            SmtpClient client = CreateClient();
            MailMessage message = CreateMessage(subject, body, attachmentFileName);
            message.IsBodyHtml = true;
            client.Send(message);
        }

        /// <summary>
        /// Creates the a mail message.
        /// </summary>
        /// <returns></returns>
        protected MailMessage CreateMessage(string subject, string body)
        {
            MailMessage message = new MailMessage();
            try
            {
                message.From = new MailAddress(emailSettings.FromAddr);
                // Added as given when set, with no separator handling like the To list gets.
                if (!string.IsNullOrEmpty(emailSettings.ReplyToAddr))
                {
                    message.ReplyToList.Add(emailSettings.ReplyToAddr);
                }
                message.Sender = message.From;
                message.Subject = subject;
                // The footer and the sending machine's name are appended after three line breaks,
                // for example "body\n\n\nfooter\n\nSent from HOST".
                message.Body = body + "\n\n\n" + string.Format("{0}\n\nSent from {1}",
                                emailSettings.Footer, Environment.MachineName);

                // to has to be a comma-separated list
                string to = emailSettings.ToList.Replace(';', ',');
                message.To.Add(to);

                // cc has to be a comma-separated list
                if (!string.IsNullOrEmpty(emailSettings.CCList))
                {
                    string cc = emailSettings.CCList.Replace(';', ',');
                    message.CC.Add(cc);
                }
            }
            catch (Exception ex)
            {
                // A malformed From, To or CC address surfaces here as SubscriptionsException.
                ExceptionLogger.Log(logger, string.Format("Error creating the message. {0}", ex.Message), ex);
                throw new SubscriptionsException(string.Format("Error creating the message. {0}", ex.Message), ex);
            }
            return message;
        }

        protected MailMessage CreateMessage(string subject, string body, string attachmentFileName)
        {
            MailMessage mailMessage = CreateMessage(subject, body);
            // The whole file is read into memory and attached as UTF-8 text, so a missing file
            // throws before the client sends anything.
            var fileData = File.ReadAllText(attachmentFileName);

            mailMessage.Attachments.Add(Attachment.CreateAttachmentFromString(fileData,
                new System.Net.Mime.ContentType("text/plain; charset=UTF-8")));

            return mailMessage;
        }

        /// <summary>
        /// Creates the smtp client.
        /// </summary>
        /// <returns></returns>
        protected SmtpClient CreateClient()
        {
            SmtpClient client;
            // A port of 0 means "not set"; the SmtpClient default port is used instead.
            if (emailSettings.SmtpServerPort != 0)
            {
                logger.DebugFormat("Create cliente with port: {0}", emailSettings.SmtpServerPort);
                client = new SmtpClient(emailSettings.SmtpServerName, emailSettings.SmtpServerPort);
            }
            else
            {
                logger.Debug("Create cliente without");
                client = new SmtpClient(emailSettings.SmtpServerName);
            }

            // Mail always goes over the network, never to a pickup directory.
            client.DeliveryMethod = SmtpDeliveryMethod.Network;

            // set up ssl
            if (emailSettings.UseSsl)
            {
                logger.Debug("Create cliente using SSL");
                client.EnableSsl = true;
            }

            // set up credentials
            client.UseDefaultCredentials = false;
            if (!string.IsNullOrEmpty(emailSettings.UserName)
                && (emailSettings.UserName.CompareTo("none") != 0))
            {
                logger.Debug("Create cliente using credentials");
                string[] spl = emailSettings.UserName.Split(new char[] { '\\' });
                if (spl.Length > 1)
                {
                    client.Credentials = new System.Net.NetworkCredential(spl[1],
                        emailSettings.PlainTextPassword, spl[0]);
                }
                else
                {
                    client.Credentials = new System.Net.NetworkCredential(emailSettings.UserName,
                        emailSettings.PlainTextPassword);
                }
            }
            else
            {
                logger.Debug("Create cliente using anonymous access");
                client.Credentials = null;
            }

            return client;
        }
    }
}
