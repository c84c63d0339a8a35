/*
 * Declares the logging interface that the email sender writes through, and constant names for the
 * SMTP settings, grouped under the root name SMTP_SERVER_PARAMS.
 */
namespace CommonHandlers.EmailSender
{
    public interface IDebugLogWrapper
    {
        /// <summary>
        /// message_type is a level number: QueuedEmailSender writes 0 for routine events and 3 for
        /// a rejected message.
        /// </summary>
        void Write(int message_type, string theme, string body);
        /// <summary>
        /// Receives null for ex when there is no exception to attach.
        /// </summary>
        void AssertAndLog(string message, System.Exception ex);
    }    

    public static class SmtpParamName
        {
            public const string RootSmtpParam = "SMTP_SERVER_PARAMS";

            public const string SmtpServerAddress = "SmtpServerAddress";
            public const string SmtpServerPort = "SmtpServerPort";
            public const string EnableSSL = "EnableSSL";
            public const string MailFrom = "MailFrom";
            public const string MailAuthLogin = "MailAuthLogin";
            public const string MailAuthPassword = "MailAuthPassword";
            public const string MailCriticalNotification = "MailCriticalNotification";
            public const string EnableNotification = "EnableNotification";            
        }

    
}
