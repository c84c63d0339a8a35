/*
 * Checks PopClient against the shared POP3 fixture: message counts, header decoding with encoded
 * words, raw text read in a chosen charset, deletion across sessions, and failures reported as
 * text in msg. One server serves every test of the class, so each test first calls Put to set the
 * exact mailbox it expects.
 */
using System;
using System.Net.Mail;
using System.Text;
using CommonHandlers.EmailReceiver;
using CommonHandlers.EmailSender;
using Xunit;

namespace CommonHandlers.Tests
{
    public class PopClientTests : IClassFixture<Pop3Server>
    {
        private readonly Pop3Server _server;

        public PopClientTests(Pop3Server server)
        {
            _server = server;
        }

        private PopClient Connected(Coding coding = Coding.UTF8)
        {
            var client = new PopClient(new Pop3Params { Host = "127.0.0.1", Port = _server.Port, MailAuthLogin = "user", MailAuthPassword = Pop3Server.Password }, coding);
            Assert.True(client.Connect(out var msg), msg);
            return client;
        }

        /// <summary>
        /// The whole message, headers included, is encoded in charset, so a reader must use that
        /// same charset to get the Cyrillic text back.
        /// </summary>
        private static byte[] Message(string subject, string body, string charset = "us-ascii")
        {
            return Encoding.GetEncoding(charset).GetBytes($"From: sender@example.com\r\nTo: rcpt@example.com\r\nSubject: {subject}\r\n\r\n{body}\r\n");
        }

        /// <summary>
        /// Builds an RFC 2047 encoded word, Base64 over UTF-8, which is how mail headers carry
        /// non-ASCII text.
        /// </summary>
        private static string EncodedWord(string text)
        {
            return "=?utf-8?B?" + Convert.ToBase64String(Encoding.UTF8.GetBytes(text)) + "?=";
        }

        [Fact]
        public void CountsMessagesAndReadsTheirHeaders()
        {
            var first = Encoding.ASCII.GetBytes($"From: {EncodedWord("Иван Петров")} <ivan@example.com>\r\n" +
                $"To: a@example.com, {EncodedWord("Пётр")} <petr@example.com>\r\nSubject: {EncodedWord("Отчёт за день")}\r\n\r\nbody\r\n");
            _server.Put(first, Message("second", "body"));
            var client = Connected();

            Assert.Equal(2, client.GetMessageCount(out var msg));
            var header = client.GetMessageHeader(1, out msg);
            Assert.Equal("", msg);
            // Display names come back decoded and quoted, bare addresses stay bare, and several
            // receivers are joined with semicolons.
            Assert.Equal("\"Иван Петров\" <ivan@example.com>", header.Sender);
            Assert.Equal("a@example.com;\"Пётр\" <petr@example.com>", header.Receiver);
            Assert.Equal("Отчёт за день", header.Subject);
            Assert.Equal("second", client.GetMessageHeader(2, out msg).Subject);

            // Receiver is fed back into SetRecepientsInMsg to show that the joined text parses
            // again, display names included.
            var reply = new MailMessage();
            Assert.True(EmailSenderExtender.SetRecepientsInMsg(header.Receiver, reply));
            Assert.Equal("Пётр", reply.To[1].DisplayName);
            client.Disconnect();
        }

        [Fact]
        public void RawMessageIsDecodedWithTheChosenCharset()
        {
            _server.Put(Message("koi8", "Привет из KOI8", "koi8-r"), Message("1251", "Привет из 1251", "windows-1251"));

            // Each client decodes with its own Coding. Reading message 1 twice shows that one
            // session can fetch the same message more than once.
            var koi8 = Connected(Coding.KOI8);
            Assert.Contains("Привет из KOI8", koi8.GetRawMessage(1, out var msg));
            Assert.Contains("Subject: koi8", koi8.GetRawMessage(1, out msg));
            koi8.Disconnect();
            var win1251 = Connected(Coding.WINDOWS_1251);
            Assert.Contains("Привет из 1251", win1251.GetRawMessage(2, out msg));
            win1251.Disconnect();
        }

        [Fact]
        public void DeletedMessageIsGoneInTheNextSession()
        {
            _server.Put(Message("first", "1"), Message("second", "2"));
            var client = Connected();
            // Deletion applies only when the session ends. That is why the count drops to 1, and
            // the second message becomes number 1, only in the next session.
            Assert.True(client.DeleteMessage(1, out var msg), msg);
            client.Disconnect();

            client = Connected();
            Assert.Equal(1, client.GetMessageCount(out msg));
            Assert.Equal("second", client.GetMessageHeader(1, out msg).Subject);
            client.Disconnect();
        }

        [Fact]
        public void FailuresComeBackAsTextInMsg()
        {
            _server.Put(Message("only", "1"));
            // A wrong password makes Connect return false. Later calls then return 0 or empty
            // results with a reason instead of throwing.
            var wrong = new PopClient(new Pop3Params { Host = "127.0.0.1", Port = _server.Port, MailAuthLogin = "user", MailAuthPassword = "wrong" }, Coding.UTF8);
            Assert.False(wrong.Connect(out var msg));
            Assert.NotEmpty(msg);
            Assert.Equal(0, wrong.GetMessageCount(out msg));
            Assert.NotEmpty(msg);
            wrong.Disconnect();

            var client = Connected();
            // Numbers 0 and 2 lie outside the mailbox, which holds one message numbered from 1.
            foreach (var number in new[] { 0, 2 })
            {
                var header = client.GetMessageHeader(number, out msg);
                Assert.NotEmpty(msg);
                // Concatenation treats null as empty, so this passes whether the fields are null
                // or empty.
                Assert.Equal("", header.Sender + header.Receiver + header.Subject);
                Assert.Equal("", client.GetRawMessage(number, out msg));
                Assert.NotEmpty(msg);
                Assert.False(client.DeleteMessage(number, out msg));
                Assert.NotEmpty(msg);
            }
            client.Disconnect();
        }
    }
}
