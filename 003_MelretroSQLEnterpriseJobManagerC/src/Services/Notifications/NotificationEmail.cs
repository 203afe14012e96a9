namespace Melretro.SQLEnterpriseJobManager.Core.Services.Notifications
{
    /// <summary>
    /// Email ready to be sent to the subscribers.
    /// </summary>
    public class NotificationEmail
    {
        public string Subject { get; set; }

        public string Body { get; set; }

        /// <summary>
        /// Semicolon-separated addresses; EmailSender turns the semicolons into commas before
        /// sending.
        /// </summary>
        public string Recipients { get; set; }

        /// <summary>
        /// Taken from the last request in the group.
        /// </summary>
        public string Description { get; set; }
    }
}
