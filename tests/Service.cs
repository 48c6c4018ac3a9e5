/*
 * Starts the stand-in update service of stubs/update-service on a fresh release folder for the
 * tests that go through HTTPS, trusting its certificate first, and runs the helper programs the
 * tests need: the service's publisher, openssl and chmod.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace GarreLin.Tests
{
    public sealed class Service : IDisposable
    {
        public static readonly string UpdateService = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "stubs", "update-service"));
        /// <summary>
        /// The folder of the stand-in game client that the test project builds.
        /// </summary>
        public static readonly string Game = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "game");
        public readonly string Root = Temp();
        private readonly Process server;

        public Service()
        {
            Run("cert-sync", "--user " + Path.Combine(UpdateService, "tls-cert.pem"));
            server = Process.Start(new ProcessStartInfo("python3", "\"" + Path.Combine(UpdateService, "serve.py") + "\" \"" + Root + "\"") { UseShellExecute = false });
            // The first test may ask before the server listens.
            for (int tries = 0; ; tries++)
            {
                try { using (new TcpClient("localhost", 8443)) return; }
                catch (SocketException) { if (tries == 100) throw; Thread.Sleep(100); }
            }
        }

        public void Publish(string game, long build, string name, string release)
        { Run("python3", "\"" + Path.Combine(UpdateService, "publish.py") + "\" \"" + game + "\" " + build + " \"" + name + "\" \"" + release + "\""); }

        public static string Temp()
        {
            string path = Path.Combine(Path.GetTempPath(), "garrelin-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }

        /// <summary>
        /// Runs a program with the given standard input and returns its standard output.
        /// </summary>
        public static byte[] Run(string file, string arguments, byte[] input = null)
        {
            using (Process process = Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true }))
            using (MemoryStream output = new MemoryStream())
            {
                if (input != null) process.StandardInput.BaseStream.Write(input, 0, input.Length);
                process.StandardInput.Close();
                process.StandardOutput.BaseStream.CopyTo(output);
                process.WaitForExit();
                if (process.ExitCode != 0) throw new InvalidOperationException(file + " " + arguments + " failed.");
                return output.ToArray();
            }
        }

        public void Dispose() { server.Kill(); server.Dispose(); }
    }

    [CollectionDefinition("service")]
    public sealed class ServiceCollection : ICollectionFixture<Service> { }
}
