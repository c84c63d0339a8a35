// Stand-in for OpenPop.NET's Pop3Client (no registry here serves OpenPop.NET): only the members
// CommonHandlers calls, handed on to MailKit's Pop3Client. Messages are numbered from 1, as in
// POP3; MailKit counts from 0.
using System.IO;
using MailKit.Security;
using OpenPop.Mime;
using OpenPop.Mime.Header;

namespace OpenPop.Pop3
{
    public enum AuthenticationMethod
    {
        UsernameAndPassword
    }

    public class Pop3Client
    {
        private readonly MailKit.Net.Pop3.Pop3Client _client = new MailKit.Net.Pop3.Pop3Client();

        public void Connect(string hostname, int port, bool useSsl)
        {
            _client.Connect(hostname, port, useSsl ? SecureSocketOptions.SslOnConnect : SecureSocketOptions.None);
        }

        public void Authenticate(string username, string password, AuthenticationMethod authenticationMethod)
        {
            _client.Authenticate(username, password);
        }

        public int GetMessageCount()
        {
            return _client.GetMessageCount();
        }

        public MessageHeader GetMessageHeaders(int messageNumber)
        {
            return HeaderReader.Read(_client.GetMessageHeaders(messageNumber - 1));
        }

        public byte[] GetMessageAsBytes(int messageNumber)
        {
            using (var message = _client.GetStream(messageNumber - 1))
            using (var bytes = new MemoryStream())
            {
                message.CopyTo(bytes);
                return bytes.ToArray();
            }
        }

        public void DeleteMessage(int messageNumber)
        {
            _client.DeleteMessage(messageNumber - 1);
        }

        /// <summary>
        /// Ends the session with QUIT, so the server removes the messages marked for deletion.
        /// </summary>
        public void Disconnect()
        {
            _client.Disconnect(true);
        }
    }
}
