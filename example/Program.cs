/*
 * Sends one message over SMTP synchronously, one through the queue and one critical notification,
 * then polls a POP3 mailbox until three messages are there or about 30 seconds pass. Each message
 * it finds is printed with its header fields and raw text, then marked for deletion, and a last
 * session shows how many remain. Positional arguments override the defaults. The POP3 calls report
 * problems as text in their out msg rather than by throwing.
 */
using System;
using System.Threading;
using CommonHandlers.EmailReceiver;
using CommonHandlers.EmailSender;

namespace Example
{
    /// <summary>
    /// The caller's log: everything the sender reports goes to the console.
    /// </summary>
    class ConsoleLog : IDebugLogWrapper
    {
        public void Write(int message_type, string theme, string body)
        {
            Console.WriteLine($"[log {message_type}] {theme}: {body}");
        }

        public void AssertAndLog(string message, Exception ex)
        {
            Console.WriteLine($"[assert] {message} {ex?.Message}");
        }
    }

    /// <summary>
    /// Sends a message over SMTP three ways, then reads the mailbox back over POP3.
    /// Arguments: recipients subject body smtp-host smtp-port pop3-host pop3-port login password.
    /// </summary>
    class Program
    {
        static int Main(string[] args)
        {
            // Returns the fallback when fewer than i + 1 arguments are given. For example, with
            // three arguments, Arg(3, ...) yields 127.0.0.1. A port argument that ushort.Parse
            // rejects throws before anything is sent.
            string Arg(int i, string fallback) => args.Length > i ? args[i] : fallback;
            var to = Arg(0, "alice@example.com;bob@example.com");
            var subject = Arg(1, "Hello from CommonHandlers");
            var body = Arg(2, "This message was sent by the example.");

            var sender = new QueuedEmailSender(new ConsoleLog());
            sender.ServerParams = new SmtpParams
            {
                Host = Arg(3, "127.0.0.1"),
                Port = ushort.Parse(Arg(4, "2525")),
                MailAddressFrom = "example@example.com",
                MailCriticalNotification = "admin@example.com"
            };
            // Returns only once the server holds the message, so this one can be counted first.
            sender.SendBlocking(to, subject + " (blocking)", body, null, CancellationToken.None);
            sender.Queue(to, subject + " (queued)", body, null);
            sender.QueueCriticalNotification("Example", "Nothing is wrong, this is a demonstration.");

            var pop = new PopClient(new Pop3Params
            {
                Host = Arg(5, "127.0.0.1"),
                Port = ushort.Parse(Arg(6, "1110")),
                MailAuthLogin = Arg(7, "user"),
                MailAuthPassword = Arg(8, "secret")
            }, Coding.UTF8);
            if (!pop.Connect(out var msg))
            {
                Console.WriteLine("Connect failed: " + msg);
                return 1;
            }
            var count = 0;
            // Runs up to 30 rounds, one second apart, and ends early once at least three messages
            // are counted, the number sent above.
            for (int i = 0; i < 30 && count < 3; i++)
            {
                // Starts a new session each round, because POP3 fixes the message list at login
                // and would not show mail that arrived later. A failed Connect is ignored, since
                // GetMessageCount then returns 0 and the loop simply tries again.
                pop.Disconnect();
                Thread.Sleep(1000);
                pop.Connect(out msg);
                count = pop.GetMessageCount(out msg);
            }
            Console.WriteLine($"Messages in the mailbox: {count} {msg}");
            for (int n = 1; n <= count; n++)
            {
                var header = pop.GetMessageHeader(n, out msg);
                Console.WriteLine($"--- Message {n} {msg}");
                Console.WriteLine("Sender:   " + header.Sender);
                Console.WriteLine("Receiver: " + header.Receiver);
                Console.WriteLine("Subject:  " + header.Subject);
                Console.WriteLine(pop.GetRawMessage(n, out msg) + msg);
                // The deletion takes effect only when the session ends at Disconnect, which the
                // fresh session below shows.
                pop.DeleteMessage(n, out msg);
                Console.Write(msg);
            }
            pop.Disconnect();

            pop.Connect(out msg);
            Console.WriteLine($"Messages in a new session: {pop.GetMessageCount(out msg)} {msg}");
            pop.Disconnect();
            return 0;
        }
    }
}
