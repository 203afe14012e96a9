/*
 * SMTP settings for email notifications: server, port, SSL, user name, sender, reply-to address,
 * recipients and footer. The password is stored only in encrypted form. PlainTextPassword decrypts
 * it on every read and is not part of the data contract.
 */
using System;
using System.Runtime.Serialization;
using Melretro.SQLEnterpriseJobManager.Common.Helpers;

namespace Melretro.SQLEnterpriseJobManager.Core.Domain
{
    [DataContract()]
    public class EmailNotificationConfiguration
    {
        [DataMember(Name = "smtpServerName")]
        public string SmtpServerName { get; set; }

        [DataMember(Name = "smtpServerPort")]
        public int SmtpServerPort { get; set; }
        
        [DataMember(Name = "useSsl")]
        public bool UseSsl { get; set; }

        [DataMember(Name = "userName")]
        public string UserName { get; set; }

        [DataMember(Name = "encryptedPassword")]
        public string EncryptedPassword { get; set; }

        public string PlainTextPassword
        {
            get
            {
                try
                {
                    // A null or empty stored password is returned as it is, without trying to
                    // decrypt it.
                    return string.IsNullOrEmpty(EncryptedPassword)
                               ? EncryptedPassword
                               : EncryptionHelper.QuickDecrypt(EncryptedPassword);
                }
                catch (Exception ex)
                {
                    // On any exception the message goes to the console and the stored encrypted
                    // text is returned, so this getter does not throw.
                    Console.WriteLine(ex.Message);
                    return EncryptedPassword;
                }
            }
        }

        [DataMember(Name = "fromAddr")]
        public string FromAddr { get; set; }

        [DataMember(Name = "replyToAddr")]
        public string ReplyToAddr { get; set; }

        /// <summary>
        /// To and CC recipients are each held in a single string.
        /// </summary>
        [DataMember(Name = "toList")]
        public string ToList { get; set; }

        [DataMember(Name = "ccList")]
        public string CCList { get; set; }

        [DataMember(Name = "footer")]
        public string Footer { get; set; }
    }
}
