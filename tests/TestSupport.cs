using Microsoft.Deployment.WindowsInstaller;
using Microsoft.Win32;
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

// The actions share the registry, the environment and standard output.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Each test gets a fresh temporary folder; afterwards the folder, the registry keys the
    /// actions write and the environment variables a test set are removed.
    /// </summary>
    public abstract class ActionTest : IDisposable
    {
        protected readonly string Dir = Path.Combine(Path.GetTempPath(), "cam-" + Guid.NewGuid().ToString("N"));
        private readonly string[] variables = { "PATH", "SystemRoot", "XDG_DESKTOP_DIR", "TELEMETRY_API_SERVER" };
        private readonly string[] saved;

        protected ActionTest()
        {
            Directory.CreateDirectory(Dir);
            saved = variables.Select(Environment.GetEnvironmentVariable).ToArray();
        }

        public virtual void Dispose()
        {
            for (int i = 0; i < variables.Length; i++)
            {
                Environment.SetEnvironmentVariable(variables[i], saved[i]);
            }
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\JalreBex", false);
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\JalreBex", false);
            Directory.Delete(Dir, true);
        }

        /// <summary>
        /// A session holding the given NAME=value properties.
        /// </summary>
        protected static Session Props(params string[] properties)
        {
            var session = new Session();
            foreach (string property in properties)
            {
                string[] pair = property.Split(new[] { '=' }, 2);
                session[pair[0]] = pair[1];
            }
            return session;
        }

        protected static Session Data(string customActionData)
        {
            return Props("CustomActionData=" + customActionData);
        }

        protected string MakeFile(string relativePath, string content = "")
        {
            string path = Path.Combine(Dir, relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, content);
            return path;
        }

        /// <summary>
        /// A program that records "name|arguments|working folder|TMP|TEMP" in calls.txt and exits
        /// with the given code.
        /// </summary>
        protected string MakeProgram(string relativePath, int exitCode = 0)
        {
            string path = MakeFile(relativePath, "#!/bin/sh\necho \"$(basename \"$0\")|$*|$PWD|$TMP|$TEMP\" >> '" + Dir + "/calls.txt'\nexit " + exitCode + "\n");
            Process.Start("chmod", "+x \"" + path + "\"").WaitForExit();
            return path;
        }

        /// <summary>
        /// The recorded calls, waiting up to five seconds for the given count from programs that
        /// the action does not wait for.
        /// </summary>
        protected string[] Calls(int expected = 0)
        {
            string path = Path.Combine(Dir, "calls.txt");
            for (int i = 0; i < 50 && expected > 0 && (!File.Exists(path) || File.ReadAllLines(path).Length < expected); i++)
            {
                Thread.Sleep(100);
            }
            return File.Exists(path) ? File.ReadAllLines(path) : new string[0];
        }

        protected static object RegistryValue(string key, string name)
        {
            return Registry.GetValue(key, name, null);
        }

        /// <summary>
        /// What the action wrote to the session log (standard output).
        /// </summary>
        protected static string Log(Func<ActionResult> action, out ActionResult result)
        {
            var output = new StringWriter();
            TextWriter original = Console.Out;
            Console.SetOut(output);
            try
            {
                result = action();
            }
            finally
            {
                Console.SetOut(original);
            }
            return output.ToString();
        }
    }

    /// <summary>
    /// stubs/TelemetryServer on a free loopback port, with TELEMETRY_API_SERVER pointed at it.
    /// </summary>
    public sealed class TelemetryServerFixture : IDisposable
    {
        private readonly Process server;
        private readonly BlockingCollection<string> lines = new BlockingCollection<string>();
        public readonly string Prefix = "http://127.0.0.1:" + FreePort() + "/";

        public TelemetryServerFixture()
        {
            var start = new ProcessStartInfo("mono", "\"" + typeof(TelemetryServer.Program).Assembly.Location + "\" " + Prefix)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            server = Process.Start(start);
            server.OutputDataReceived += (sender, e) => { if (e.Data != null) lines.Add(e.Data); };
            server.BeginOutputReadLine();
            Assert.True(lines.TryTake(out string ready, 10000) && ready.StartsWith("Listening"), "the telemetry server did not start");
        }

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// The query and the body of the next POST the server received.
        /// </summary>
        public string[] NextPost()
        {
            Assert.True(lines.TryTake(out string query, 10000), "no POST reached the telemetry server");
            Assert.True(lines.TryTake(out string body, 10000));
            return new[] { query, body };
        }

        public void Dispose()
        {
            server.Kill();
            server.Dispose();
        }
    }
}
