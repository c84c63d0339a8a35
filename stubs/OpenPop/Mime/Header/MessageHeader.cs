// Part of the OpenPop.NET stand-in: only the header fields CommonHandlers reads.
using System.Collections.Generic;
using System.Net.Mail;

namespace OpenPop.Mime.Header
{
    public class MessageHeader
    {
        internal MessageHeader(RfcMailAddress from, List<RfcMailAddress> to, string subject)
        {
            From = from;
            To = to;
            Subject = subject;
        }

        public RfcMailAddress From { get; }
        public List<RfcMailAddress> To { get; }
        public string Subject { get; }
    }

    public class RfcMailAddress
    {
        private readonly string _text;

        internal RfcMailAddress(string address, string displayName)
        {
            try
            {
                _text = new MailAddress(address, displayName).ToString();
            }
            catch (System.FormatException)
            {
                _text = address;
            }
        }

        /// <summary>
        /// The address in a form that System.Net.Mail.MailAddress parses again.
        /// </summary>
        public override string ToString()
        {
            return _text;
        }
    }
}
