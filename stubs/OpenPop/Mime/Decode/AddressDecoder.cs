// Part of the OpenPop.NET stand-in: address headers decoded by MimeKit, encoded words included.
using System.Collections.Generic;
using MimeKit;
using OpenPop.Mime.Header;

namespace OpenPop.Mime.Decode
{
    internal static class AddressDecoder
    {
        /// <summary>
        /// Every mailbox of every such header, group members included; an unparsable header adds none.
        /// </summary>
        public static List<RfcMailAddress> Decode(HeaderList headers, HeaderId id)
        {
            var result = new List<RfcMailAddress>();
            foreach (var header in headers)
            {
                if (header.Id == id && InternetAddressList.TryParse(ParserOptions.Default, header.RawValue, out var list))
                {
                    foreach (var mailbox in list.Mailboxes)
                        result.Add(new RfcMailAddress(mailbox.Address, mailbox.Name));
                }
            }
            return result;
        }
    }
}
