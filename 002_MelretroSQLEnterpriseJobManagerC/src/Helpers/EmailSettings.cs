/*
 * Holds SMTP connection and addressing settings and keeps the password in two linked forms.
 * Setting either EncryptedPassword or PlainTextPassword recomputes the other through
 * EncryptionHelper, so the two stay in step whichever one a caller assigns. The full constructor
 * assigns the encrypted form, and the plain text is derived from it.
 */
namespace Melretro.SQLEnterpriseJobManager.Common.Helpers
{
    public class EmailSettings
    {
        /// <summary>
        /// Both start empty, so an untouched instance has matching empty passwords.
        /// </summary>
        private string _encryptedPassword = "";
        private string _plainTextPassword = "";

        public string EncryptedPassword
        {
            get { return _encryptedPassword; }
            set
            {
                try
                {
                    _encryptedPassword = value;
                    // Null or empty is copied across without decryption.
                    if (string.IsNullOrEmpty(_encryptedPassword))
                    {
                        _plainTextPassword = _encryptedPassword;
                    }
                    else
                    {
                        _plainTextPassword = EncryptionHelper.QuickDecrypt(_encryptedPassword);
                    }
                }
                catch
                {
                    // If decryption throws, the plain-text field takes the encrypted string as it
                    // is, so a value that cannot be decrypted is kept as given.
                    _plainTextPassword = _encryptedPassword;
                }
            }
        }

        public string PlainTextPassword
        {
            get { return _plainTextPassword; }
            set
            {
                try
                {
                    _plainTextPassword = value;
                    if (string.IsNullOrEmpty(_plainTextPassword))
                    {
                        _encryptedPassword = _plainTextPassword;
                    }
                    else
                    {
                        // Every plain-text assignment re-encrypts, so EncryptedPassword reflects
                        // the latest value.
                        _encryptedPassword = EncryptionHelper.QuickEncrypt(_plainTextPassword);
                    }
                }
                catch
                {
                    // If encryption throws, both fields hold the plain text.
                    _encryptedPassword = _plainTextPassword;
                }
            }
        }

        /// <summary>
        /// Defaults: a server name of "none", port 25, no SSL and empty address lists.
        /// </summary>
        public string SmtpServerName = "none";
        public int SmtpServerPort = 25;
        public bool UseSSL = false;
        public string UserName = "";
        public string FromAddr = "";
        public string ReplyToAddr = "";
        public string ToList = "";
        public string CCList = "";
        public string Footer = "";

        public EmailSettings()
        {
        }

        public EmailSettings(string smtpServerName, int smtpServerPort, bool useSSL, string userName, string encryptedPassword, string fromAddr, string replyToAddr, string toList, string ccList, string footer)
        {
            SmtpServerName = smtpServerName;
            SmtpServerPort = smtpServerPort;
            UseSSL = useSSL;
            UserName = userName;
            EncryptedPassword = encryptedPassword;
            FromAddr = fromAddr;
            ReplyToAddr = replyToAddr;
            ToList = toList;
            CCList = ccList;
            Footer = footer;
        }
    }
}
