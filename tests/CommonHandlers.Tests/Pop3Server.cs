/*
 * A test fixture that runs a POP3 server for one Maildir under a fresh temporary folder. The
 * constructor starts the server through the shell script, Dispose stops it, and both wait for the
 * script to exit. Put rewrites the mailbox between tests, so a fixture shared by several tests
 * needs no restart.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace CommonHandlers.Tests
{
    /// <summary>
    /// dovecot on a port of its own, started and stopped through scripts/servers.sh, serving a
    /// Maildir into which the tests put their messages as raw bytes.
    /// </summary>
    public sealed class Pop3Server : IDisposable
    {
        public const string Password = "secret";
        /// <summary>
        /// Field initializers run before the constructor body, so Folder and Port are already set
        /// when the script starts the server.
        /// </summary>
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "commonhandlers-" + Guid.NewGuid().ToString("N"));
        public readonly ushort Port = FreePort();

        public Pop3Server()
        {
            Script("start", Folder, Port.ToString());
        }

        public void Dispose()
        {
            Script("stop", Folder);
        }

        /// <summary>
        /// Empties the mailbox, then puts the messages in, numbered in the order given.
        /// </summary>
        public void Put(params byte[][] messages)
        {
            // Both subfolders are cleared, since Maildir moves messages that a session has seen
            // from new to cur.
            foreach (var sub in new[] { "new", "cur" })
                foreach (var file in Directory.GetFiles(Path.Combine(Folder, "Maildir", sub)))
                    File.Delete(file);
            // The ten-digit prefix grows with i at a fixed width, so the names sort in the given
            // order. For example, the third message is named 1000000002.M2.test.
            for (int i = 0; i < messages.Length; i++)
                File.WriteAllBytes(Path.Combine(Folder, "Maildir", "new", $"{1000000000 + i}.M{i}.test"), messages[i]);
        }

        public static ushort FreePort()
        {
            // Port 0 lets the system pick an unused loopback port. The listener is stopped before
            // returning so the server can bind that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return (ushort)port;
        }

        private static void Script(params string[] args)
        {
            var dir = AppDomain.CurrentDomain.BaseDirectory;
            // Climbs from the output folder until scripts/servers.sh is found. TrimEnd is needed
            // because BaseDirectory ends in a separator, and GetDirectoryName would otherwise
            // return the same folder.
            while (!File.Exists(Path.Combine(dir, "scripts", "servers.sh")))
                dir = Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar));
            var start = new ProcessStartInfo("bash", Path.Combine(dir, "scripts", "servers.sh") + " " + string.Join(" ", args)) { UseShellExecute = false };
            using (var process = Process.Start(start))
            {
                // Waiting means the server is up, or gone, before the constructor or Dispose
                // returns.
                process.WaitForExit();
                if (process.ExitCode != 0)
                    throw new InvalidOperationException("scripts/servers.sh " + args[0] + " failed");
            }
        }
    }
}
