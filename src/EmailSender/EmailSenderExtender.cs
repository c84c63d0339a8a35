/*
 * Extension helpers on IEmailSender that build a MailMessage from plain strings and pass it to
 * SendMail, either queued or blocking. Recipients come from a semicolon-separated list, and
 * subjects are flattened to one line and capped at 256 characters. A critical notification
 * assembles a fixed text body about the running process and queues it to the address held in the
 * sender's parameters.
 */
using System;
using System.Net.Mail;
using System.Threading;
using CommonHandlers.Properties;

namespace CommonHandlers.EmailSender
{
    public static class EmailSenderExtender
    {        
        /// <summary>
        /// Splits on ';' and adds each non-blank part. Returns true only if at least one address
        /// was added and none was rejected. For example, "a@x; ;bad" adds a@x, skips the blank and
        /// counts "bad" as an error, giving false while a@x stays in msg.To. A null or empty list
        /// returns false and leaves msg unchanged.
        /// </summary>
        public static bool SetRecepientsInMsg(string to, MailMessage msg)
        {
            if (string.IsNullOrEmpty(to))
                return false;            
            string [] mailsTo = to.Split(';');
            int countErrors = 0;
            int countMails = 0;
            foreach (string s in mailsTo)
            {
                if (!string.IsNullOrEmpty(s.Trim()))
                {
                    try
                    {
                        msg.To.Add(s);
                        countMails++;
                    }
                    catch ( Exception )
                    {
                        countErrors++;
                    }
                }
            }
            if (countErrors == 0 && countMails > 0)
                return true;
            else
                return false;
        }

        /// <summary>
        /// Each CR and LF becomes a space, then the text is cut to 256 characters and trimmed, so a
        /// cut subject can end up shorter than 256. A null subject throws here.
        /// </summary>
        private static string PrepareSubject( string subject )
        {
            // Do not allow crlfs in subject
            string result_subj = subject.Replace('\n', ' ').Replace('\r', ' ');
            if (result_subj.Length > 256)
            {
                result_subj = result_subj.Substring(0, 256).Trim();
            }
            return result_subj;
        }

        public static void Queue(this IEmailSender sender, string to, string subject, string body, Attachment attachment)
        {
            var mm = new MailMessage();
            mm.Subject = PrepareSubject(subject);
            mm.Body = body;
            if (attachment != null)
            {
                mm.Attachments.Add(attachment);
            }
            // The result is ignored: if only some addresses are rejected, the message is still
            // queued to those that were added.
            SetRecepientsInMsg(to, mm);
            // A message with no valid recipient, such as a notification with no address set, is
            // not queued.
            if (mm.To.Count != 0)
                sender.SendMail(mm, SendType.Queue, CancellationToken.None);
        }

        /// <summary>
        /// The body is one "label value" line each for the module, machine name, base directory and
        /// application name, then a blank line, then the error label with the message on the next
        /// line. If ServerParams.MailCriticalNotification yields no valid address, Queue drops the
        /// notification.
        /// </summary>
        public static void QueueCriticalNotification(this IEmailSender sender, string module_name, string message)
        {
            var subject = Resources.CriticalEmailSubject;
            var body = "";
            body += string.Format("{0} {1}\r\n", Resources.CriticalEmailModuleName, module_name);
            body += string.Format("{0} {1}\r\n", Resources.CriticalEmailWorkstation, Environment.MachineName);
            body += string.Format("{0} {1}\r\n", Resources.CriticalEmailApplicationPath, AppDomain.CurrentDomain.BaseDirectory);
            body += string.Format("{0} {1}\r\n\r\n", Resources.CriticalEmailApplication, AppDomain.CurrentDomain.FriendlyName);
            body += string.Format("{0}\r\n{1}", Resources.CriticalEmailErrorText, message);
            sender.Queue(sender.ServerParams.MailCriticalNotification, subject, body, null);
        }

        /// <summary>
        /// Unlike Queue, this does not check that any recipient was added before calling SendMail,
        /// and exceptions from SendMail reach the caller.
        /// </summary>
        public static void SendBlocking( this IEmailSender sender, string to, string subject, string body, Attachment attachment, CancellationToken ct)
        {            
            var mm = new MailMessage();
            mm.Subject = PrepareSubject(subject);
            mm.Body = body;
            if (attachment != null)
            {
                mm.Attachments.Add(attachment);
            }
            SetRecepientsInMsg(to, mm);
            sender.SendMail(mm, SendType.Block, ct);
        }
    }
}
