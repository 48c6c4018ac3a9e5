/*
 * Drives the main Window through its buttons against the shared service. The window installs on
 * its own once shown, Play then starts the client, and Open logs hands the install home to
 * explorer.exe. Pump processes window messages while it polls each condition.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace GarreLin.Tests
{
    [Collection("service")]
    public sealed class WindowTests
    {
        private readonly Service service;

        public WindowTests(Service service) { this.service = service; }

        /// <summary>
        /// Polls done every 20 ms and runs pending window messages with Application.DoEvents
        /// between polls; the test fails after 60 seconds.
        /// </summary>
        private static void Pump(Func<bool> done)
        {
            Stopwatch clock = Stopwatch.StartNew();
            while (!done())
            {
                Assert.True(clock.Elapsed < TimeSpan.FromSeconds(60), "The window did not get there in time.");
                Application.DoEvents();
                Thread.Sleep(20);
            }
        }

        [Fact]
        public void InstallsFromTheAddressItShipsWithThenPlaysAndOpensLogs()
        {
            // updates.txt names the root of the service.
            service.Publish(Service.Game, 1, "Window", service.Root);
            string home = Service.Temp(), explorer = Service.Temp(), opened = Path.Combine(explorer, "opened.txt");
            // Records what Open logs hands to Explorer, which is looked up on PATH.
            File.WriteAllText(Path.Combine(explorer, "explorer.exe"), "#!/bin/sh\nprintf '%s' \"$1\" > \"" + opened + "\"\n");
            Service.Run("chmod", "+x \"" + Path.Combine(explorer, "explorer.exe") + "\"");
            // The colon is the Unix PATH separator; putting the folder first means this
            // explorer.exe is found before any other.
            Environment.SetEnvironmentVariable("PATH", explorer + ":" + Environment.GetEnvironmentVariable("PATH"));
            using (Window window = new Window(home, Service.Temp()))
            {
                Button play = window.Controls.OfType<Button>().Single(b => b.Text == "Play");
                window.Show();
                // An enabled Play button alone is not enough; active.txt shows that the install
                // has finished.
                Pump(() => play.Enabled && File.Exists(Path.Combine(home, "active.txt")));
                play.PerformClick();
                // Waits for Play to be enabled again and for the client to have written its single
                // log under home/Logs.
                Pump(() => play.Enabled && Directory.GetFiles(Path.Combine(home, "Logs")).Length == 1);
                window.Controls.OfType<Button>().Single(b => b.Text == "Open logs").PerformClick();
                Pump(() => File.Exists(opened));
                // Open logs passed the install home itself, not its Logs folder.
                Assert.Equal(home, File.ReadAllText(opened));
            }
        }
    }
}
