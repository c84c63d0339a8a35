// Part of the OpenPop.NET stand-in: turns the header MailKit read into a MessageHeader.
using MimeKit;
using OpenPop.Mime.Decode;
using OpenPop.Mime.Header;

namespace OpenPop.Mime
{
    internal static class HeaderReader
    {
        /// <summary>
        /// Subject is null when the message has none, From is null when it has no sender.
        /// </summary>
        public static MessageHeader Read(HeaderList headers)
        {
            var from = AddressDecoder.Decode(headers, HeaderId.From);
            return new MessageHeader(from.Count > 0 ? from[0] : null, AddressDecoder.Decode(headers, HeaderId.To), headers[HeaderId.Subject]);
        }
    }
}
