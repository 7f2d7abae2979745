/*
 * End-to-end tests that run the built service DLL with dotnet as a child process. They set its
 * HTTP port by writing app.config beside the DLL and drive the page with HttpClient. The service
 * is stopped with SIGTERM, which the console host turns into an orderly stop, and app.config is
 * deleted afterwards.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace ag.jalvevo.sshtunnel.client.win.tests
{
    /// <summary>
    /// Starts the built service as a user does, in a temp working directory, with app.config beside it.
    /// </summary>
    public class ServiceTests
    {
        /// <summary>
        /// Maps the test's output folder to the service project's output folder, keeping the rest
        /// of the path. The service must have been built with the same configuration and layout.
        /// </summary>
        private static readonly string ServiceDir = AppContext.BaseDirectory.Replace(
            Path.Combine("tests", "bin"), Path.Combine("ag.jalvevo.sshtunnel.client.win.service", "bin"));

        private static Process StartService(string port)
        {
            // The port is written as a string, so a test can also pass an unparsable value.
            File.WriteAllText(Path.Combine(ServiceDir, "app.config"), $"<configuration><port>{port}</port></configuration>");
            var start = new ProcessStartInfo("dotnet", Path.Combine(ServiceDir, "ag.jalvevo.sshtunnel.client.win.service.dll"))
            {
                WorkingDirectory = Directory.CreateTempSubdirectory().FullName,
                RedirectStandardOutput = true
            };
            return Process.Start(start);
        }

        private static void Terminate(Process service)
        {
            SshRelay.Run("kill", "-TERM", service.Id.ToString());
            Assert.True(service.WaitForExit(30000), "the service did not stop");
            File.Delete(Path.Combine(ServiceDir, "app.config"));
        }

        [Fact]
        public async Task PageServesTheFormsUntilStopped()
        {
            var port = SshRelay.FreePort();
            var service = StartService(port.ToString());
            // Drains the redirected output asynchronously so the child cannot block on a full pipe
            // while the test only makes HTTP calls.
            service.BeginOutputReadLine();
            var http = new HttpClient { BaseAddress = new Uri($"http://localhost:{port}/") };
            // Polls at most 300 times, 100 ms apart (about 30 seconds), until the port accepts
            // connections.
            for (var i = 0; i < 300 && !SshRelay.Answers(port); i++)
            {
                Thread.Sleep(100);
            }
            Assert.Contains("Add relay", await http.GetStringAsync(""));
            async Task<string> Post(string action, params string[] fields)
            {
                var form = new Dictionary<string, string>();
                // Fields come as name, value pairs: even positions are names and odd positions are
                // values.
                for (var i = 0; i < fields.Length; i += 2)
                {
                    form[fields[i]] = fields[i + 1];
                }
                var response = await http.PostAsync("Config/" + action, new FormUrlEncodedContent(form));
                return await response.Content.ReadAsStringAsync();
            }
            var page = await Post("addRelay", "host", "relay.example", "port", "22", "fingerprint", "SHA256:abc", "displayName", "North");
            Assert.Contains("Relay added", page);
            Assert.Contains("Relay North (relay.example:22, SHA256:abc)", page);
            page = await Post("addUser", "name", "carol", "customerNumber", "12");
            Assert.Contains("User carol (customer number 12)", page);
            Assert.Contains("allready exists", await Post("addUser", "name", "carol", "customerNumber", "13"));
            Terminate(service);
        }

        [Fact]
        public void UnparsablePortIsLoggedAndNothingServed()
        {
            var service = StartService("none");
            string line;
            // Reads output lines until the log line appears or ReadLine returns null because the
            // process closed its output.
            while ((line = service.StandardOutput.ReadLine()) != null && !line.Contains("Invalid Port: none"))
            {
            }
            Assert.NotNull(line);
            // Port 5000 is Kestrel's default; nothing answering there means the service did not
            // fall back to serving anyway.
            Assert.False(SshRelay.Answers(5000));
            Terminate(service);
        }
    }
}
