/*
 * Holds the settings of the outgoing mail server and the critical-notification address, with
 * field-by-field equality and a minimal usability check. It also declares the reader and sender
 * interfaces used by the email code, and the choice between queued and blocking sending.
 */
using System;
using System.Security;

namespace CommonHandlers.EmailSender
{
    /// <summary>
    /// Параметры почтового сервера
    /// </summary>
    
    public class SmtpParams : IEquatable<SmtpParams>
    {
        public string Host;
        public ushort Port;
        public bool EnableSSL;
        public string MailAddressFrom;
        public string MailAuthLogin;
        public string MailAuthPassword;
        public string MailCriticalNotification;
        /// <summary>
        /// Starts true for a new instance.
        /// </summary>
        public bool EnableNotification = true;

        /// <summary>
        /// не заполняет данные о том, куда слать уведомления об ошибках
        /// </summary>
        public SmtpParams() { }

        /// <summary>
        /// Every field takes part, including the password and EnableNotification; null is never
        /// equal.
        /// </summary>
        public bool Equals(SmtpParams other )
        {
            if (other is null)
            {
                return false;
            }
            if(Host != other.Host)
            {
                return false;
            }
            if (Port != other.Port)
            {
                return false;
            }
            if (EnableSSL != other.EnableSSL)
            {
                return false;
            }
            if (MailAddressFrom != other.MailAddressFrom)
            {
                return false;
            }
            if (MailAuthPassword != other.MailAuthPassword)
            {
                return false;
            }
            if (MailAuthLogin != other.MailAuthLogin)
            {
                return false;
            }
            if (MailCriticalNotification != other.MailCriticalNotification)
            {
                return false;
            }
            if (EnableNotification != other.EnableNotification)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Only host and port are checked: Port 0 or an empty Host gives false, whatever the
        /// credentials or sender address.
        /// </summary>
        public bool ValidToUse
        {
            get
            {
                return !string.IsNullOrEmpty(Host) && Port != 0;                
            }
        }
    }

    public interface IMailSenderParamReader
    {
        SmtpParams Read();
    }

    public interface IEmailSender
    {
        /// <summary>
        /// On QueuedEmailSender, setting this triggers a cancel and a client rebuild.
        /// </summary>
        SmtpParams ServerParams { get; set; }
        bool Enabled { get; }
        void SendMail(System.Net.Mail.MailMessage msg, SendType send_type, System.Threading.CancellationToken ct);
    }

    public enum SendType
    {
        /// <summary>
        /// Queue returns at once and sends later in the background; Block waits for the send and
        /// throws on failure.
        /// </summary>
        Queue,
        Block
    }
}
