/*
 * Tests QueuedEmailSender and its helpers against an in-process SMTP server on a free port. xunit
 * creates a fresh class instance for each test and disposes it afterward, so every test gets its
 * own server. Queued sends finish in the background, so tests wait through Received, and TestLog
 * collects what the sender logs to serve as failure text. Two tests point the sender at a listener
 * that never speaks SMTP, which keeps a send in flight.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Net.Sockets;
using System.Threading;
using CommonHandlers.EmailSender;
using netDumbster.smtp;
using Xunit;

namespace CommonHandlers.Tests
{
    /// <summary>
    /// The caller's log, as a program hands one in.
    /// </summary>
    public class TestLog : IDebugLogWrapper
    {
        public readonly List<string> Lines = new List<string>();

        public void Write(int message_type, string theme, string body)
        {
            // Locked so that writes from more than one thread do not interleave on the list.
            lock (Lines) Lines.Add($"{message_type} {theme} {body}");
        }

        public void AssertAndLog(string message, Exception ex)
        {
            lock (Lines) Lines.Add($"assert {message} {ex?.Message}");
        }
    }

    public class QueuedEmailSenderTests : IDisposable
    {
        private readonly SimpleSmtpServer _smtp = SimpleSmtpServer.Start(Pop3Server.FreePort());
        private readonly List<SmtpMessage> _received = new List<SmtpMessage>();
        private readonly TestLog _log = new TestLog();

        public QueuedEmailSenderTests()
        {
            // Messages may arrive on another thread, so the list is changed under a lock.
            _smtp.MessageReceived += (s, e) => { lock (_received) _received.Add(e.Message); };
        }

        public void Dispose()
        {
            _smtp.Dispose();
        }

        private static SmtpParams Params(int port)
        {
            return new SmtpParams { Host = "127.0.0.1", Port = (ushort)port, MailAddressFrom = "robot@example.com", MailCriticalNotification = "admin@example.com" };
        }

        private QueuedEmailSender Sender(int port)
        {
            return new QueuedEmailSender(_log) { ServerParams = Params(port) };
        }

        private List<SmtpMessage> Received(int count)
        {
            // Waits up to 300 × 100 ms, which is 30 seconds, and stops early once count messages
            // are in. The equality check then fails on extra messages too, using the sender's log
            // as the failure text.
            for (int i = 0; i < 300 && _received.Count < count; i++)
                Thread.Sleep(100);
            lock (_received)
            {
                Assert.True(count == _received.Count, string.Join("\n", _log.Lines));
                return _received.ToList();
            }
        }

        private static string[] To(SmtpMessage message)
        {
            return message.ToAddresses.Select(a => a.Address).ToArray();
        }

        [Fact]
        public void QueuedMessagesArriveInOrder()
        {
            var sender = Sender(_smtp.Configuration.Port);
            // This entry holds no valid address, so the message is expected never to arrive.
            // Received(2) therefore gets only the next two, in queue order.
            sender.Queue(" ; not an address", "nowhere", "body", null);
            // The blank entry between the semicolons is skipped rather than causing the whole
            // message to be rejected.
            sender.Queue("a@example.com; ;b@example.com", "first", "body one", null);
            sender.Queue("c@example.com", "Line1\r\nLine2" + new string('x', 243) + " " + new string('y', 44), "body two", null);

            var received = Received(2);
            Assert.Equal("first", received[0].Subject);
            Assert.Equal("body one", received[0].MessageParts[0].BodyData.Trim());
            Assert.Equal(new[] { "a@example.com", "b@example.com" }, To(received[0]));
            Assert.Equal("robot@example.com", received[0].FromAddress.Address);
            Assert.NotNull(received[0].Headers["Message-ID"]);
            // The expected subject is the first 255 characters after CR and LF each become a
            // space. "Line1  Line2" is 12 characters, and adding 243 x's makes 255, so the space
            // and the y's are cut off.
            Assert.Equal("Line1  Line2" + new string('x', 243), received[1].Subject);
            Assert.Equal(new[] { "c@example.com" }, To(received[1]));
        }

        [Fact]
        public void SetRecepientsInMsgFollowsItsRules()
        {
            var msg = new MailMessage();
            // An invalid entry makes the result false, yet the valid entries around it are still
            // added. A trailing semicolon is accepted, while input of only blanks, null or empty
            // gives false.
            Assert.False(EmailSenderExtender.SetRecepientsInMsg("a@example.com;not an address;b@example.com", msg));
            Assert.Equal(new[] { "a@example.com", "b@example.com" }, msg.To.Select(a => a.Address));
            Assert.True(EmailSenderExtender.SetRecepientsInMsg("c@example.com;", new MailMessage()));
            Assert.False(EmailSenderExtender.SetRecepientsInMsg(" ; ", new MailMessage()));
            Assert.False(EmailSenderExtender.SetRecepientsInMsg(null, new MailMessage()));
            Assert.False(EmailSenderExtender.SetRecepientsInMsg("", new MailMessage()));
        }

        [Fact]
        public void SendBlockingReturnsOnceTheServerHasTheMessage()
        {
            // No waiting is needed before checking the server. With no listener on the port, the
            // send throws instead of queueing.
            Sender(_smtp.Configuration.Port).SendBlocking("a@example.com", "blocking", "body", null, CancellationToken.None);
            Assert.Equal("blocking", _smtp.ReceivedEmail.Single().Subject);

            var unreachable = Sender(Pop3Server.FreePort());
            Assert.ThrowsAny<Exception>(() => unreachable.SendBlocking("a@example.com", "lost", "body", null, CancellationToken.None));
        }

        [Fact]
        public void CriticalNotificationGoesToItsAddress()
        {
            Sender(_smtp.Configuration.Port).QueueCriticalNotification("Billing", "Disk full");

            var message = Received(1)[0];
            Assert.Equal(new[] { "admin@example.com" }, To(message));
            Assert.Equal("Critical error notification", message.Subject);
            // CR is removed so the checks hold whichever line ending the body uses.
            var body = message.MessageParts[0].BodyData.Replace("\r", "");
            Assert.Contains("Module: Billing\n", body);
            Assert.Contains("Error text:\nDisk full", body);
        }

        [Fact]
        public void ServerParamsAreAppliedAtOnceWhenIdle()
        {
            var sender = new QueuedEmailSender(_log);
            // Without parameters the sender is disabled. With no send running, new parameters take
            // effect at once, as the same instance and Enabled show.
            Assert.False(sender.Enabled);
            var param = Params(_smtp.Configuration.Port);
            sender.ServerParams = param;
            Assert.Same(param, sender.ServerParams);
            Assert.True(sender.Enabled);
        }

        [Fact]
        public void SmtpParamsCompareEveryFieldAndNeedHostAndPort()
        {
            Assert.True(Params(25).Equals(Params(25)));
            Assert.False(Params(25).Equals(null));
            // Each public field is changed in turn and must break equality. Strings become
            // "other", bools are flipped, and any other field is assumed to be a ushort and set to
            // 26, so a field of another type would make SetValue throw.
            foreach (var field in typeof(SmtpParams).GetFields())
            {
                var other = Params(25);
                field.SetValue(other, field.FieldType == typeof(string) ? "other" : field.FieldType == typeof(bool) ? (object)!(bool)field.GetValue(other) : (ushort)26);
                Assert.False(Params(25).Equals(other), field.Name);
            }
            // ValidToUse needs both a nonzero port and a host.
            Assert.True(Params(25).ValidToUse);
            Assert.False(Params(0).ValidToUse);
            Assert.False(new SmtpParams { Port = 25 }.ValidToUse);
        }

        [Fact]
        public void QueueRejectsMessagesPastTheLimit()
        {
            var silent = new TcpListener(IPAddress.Loopback, 0);
            silent.Start();
            try
            {
                var sender = Sender(((IPEndPoint)silent.LocalEndpoint).Port);
                // i runs from 0 to 500, so 501 messages are queued with no rejection logged as
                // type 3. The next message is rejected, and its subject ends the log line.
                for (int i = 0; i <= 500; i++)
                    sender.Queue("a@example.com", "queued " + i, "body", null);
                Assert.DoesNotContain(_log.Lines, line => line.StartsWith("3 "));
                sender.Queue("a@example.com", "overflow", "body", null);
                Assert.Contains("3 EmailSender More than 500 messages are in queue. Message rejected:overflow", _log.Lines);
            }
            finally
            {
                // Stopped here, not in Dispose: xunit waits for the sends in flight to end before
                // the test ends, and they end only when the listener goes.
                silent.Stop();
            }
        }

        [Fact]
        public void ServerParamsSetDuringASendTakeEffectAndTheMessageIsResent()
        {
            var silent = new TcpListener(IPAddress.Loopback, 0);
            silent.Start();
            try
            {
                var sender = Sender(((IPEndPoint)silent.LocalEndpoint).Port);
                sender.Queue("a@example.com", "in flight", "body", null);
                var param = Params(_smtp.Configuration.Port);
                // AcceptTcpClient returns once the sender has connected, so the change lands while
                // a send is in flight. Leaving the using block closes that connection, and the
                // message is then expected exactly once at the new server.
                using (silent.AcceptTcpClient())
                    sender.ServerParams = param;

                Assert.Equal("in flight", Received(1)[0].Subject);
                Assert.Same(param, sender.ServerParams);
            }
            finally
            {
                silent.Stop();
            }
        }
    }
}
