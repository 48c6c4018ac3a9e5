/*
 * Starts the installed game executable from its own folder with a fresh log file under home/Logs,
 * and blocks until it exits, turning a non-zero exit code into an IOException.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace GarreLin
{
    internal sealed class GameSession
    {
        private readonly string game;
        private readonly string logs;

        public GameSession(string game, string home)
        {
            this.game = game;
            this.logs = Path.Combine(home, "Logs");
            Directory.CreateDirectory(logs);
        }

        public void Run(Action<string, int> progress)
        {
            // A UTC stamp to the second plus six GUID hex characters keeps log names unique for
            // launches within the same second.
            string stamp = DateTime.UtcNow.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N").Substring(0, 6);
            string log = Path.Combine(logs, "client-" + stamp + ".log");
            string arguments = "-cydanorMode Browser -logFile \"" + log + "\"";
            Process process = Process.Start(new ProcessStartInfo(Path.Combine(game, "Cydanor.exe"), arguments)
            {
                WorkingDirectory=game,
                UseShellExecute=false
            });
            try
            {
                progress("Cydanor is running", 100);
                // Blocks the caller until the game exits, so progress stays at 100 for the whole
                // session.
                process.WaitForExit();
                if (process.ExitCode != 0) throw new IOException("The game closed unexpectedly. Check the client log.");
            }
            finally { if (process != null) process.Dispose(); }
        }
    }
}
