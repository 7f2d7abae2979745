/*
 * Test fixture that starts sshd with generated keys and exposes its port, its host key fingerprint
 * and the client's private key text; Dispose kills it. Its static helpers FreePort, Answers and
 * Run are used by the other test classes as well.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace ag.jalvevo.sshtunnel.client.win.tests
{
    /// <summary>
    /// Debian's sshd on a free loopback port, with its own host key, letting in one new client key
    /// for the account that runs the tests.
    /// </summary>
    public sealed class SshRelay : IDisposable
    {
        public readonly string Dir = Directory.CreateTempSubdirectory().FullName;
        public readonly int Port = FreePort();
        public readonly string Fingerprint;
        public readonly string ClientKey;
        private readonly Process _sshd;

        public SshRelay()
        {
            // sshd refuses to start unless its privilege separation directory exists.
            Directory.CreateDirectory("/run/sshd");
            // An empty passphrase lets both keys be used without a prompt.
            Run("ssh-keygen", "-q", "-t", "ed25519", "-N", "", "-f", Dir + "/host");
            Run("ssh-keygen", "-q", "-t", "ed25519", "-N", "", "-f", Dir + "/client");
            // ssh-keygen -l prints size, fingerprint, comment and type separated by spaces, so the
            // second field is the SHA256 fingerprint.
            Fingerprint = Run("ssh-keygen", "-lf", Dir + "/host.pub").Split(' ')[1];
            ClientKey = File.ReadAllText(Dir + "/client");
            // AuthorizedKeysFile admits only the new client key. StrictModes no avoids sshd
            // rejecting it over the temp directory's permissions.
            File.WriteAllText(Dir + "/sshd_config", $"Port {Port}\nListenAddress 127.0.0.1\nHostKey {Dir}/host\n" +
                $"AuthorizedKeysFile {Dir}/client.pub\nStrictModes no\nUsePAM no\nPidFile none\n");
            // -D keeps sshd in the foreground, so this Process is sshd itself and Kill stops it.
            _sshd = Process.Start("/usr/sbin/sshd", new[] { "-D", "-f", Dir + "/sshd_config" });
            // Waits at most 100 × 100 ms for the port to answer.
            for (var i = 0; i < 100 && !Answers(Port); i++)
            {
                System.Threading.Thread.Sleep(100);
            }
        }

        public static int FreePort()
        {
            // Binding port 0 lets the system pick a free port; the listener is stopped again so
            // the caller can bind it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public static bool Answers(int port)
        {
            try
            {
                new TcpClient("127.0.0.1", port).Dispose();
                return true;
            }
            catch (SocketException)
            {
                return false;
            }
        }

        public static string Run(string file, params string[] arguments)
        {
            // Output is read to the end before WaitForExit, so a full pipe cannot stall the child.
            var process = Process.Start(new ProcessStartInfo(file, arguments) { RedirectStandardOutput = true });
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return output;
        }

        public void Dispose()
        {
            _sshd.Kill();
        }
    }
}
