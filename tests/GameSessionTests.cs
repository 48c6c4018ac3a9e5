/*
 * Runs GameSession against a real client folder and reads back, through the client's own log, what
 * it was started with: the client in Service.Game writes its arguments and working directory into
 * the file named after -logFile. The second test puts a shell script in place of Cydanor.exe to
 * see how a failed exit surfaces.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace GarreLin.Tests
{
    public sealed class GameSessionTests
    {
        [Fact]
        public void RunsTheGameInItsFolderWithANewClientLog()
        {
            string home = Service.Temp();
            new GameSession(Service.Game, home).Run((message, percent) => { });
            // Single also checks that one run created exactly one file under home/Logs.
            string log = Directory.GetFiles(Path.Combine(home, "Logs")).Single();
            string text = File.ReadAllText(log);
            Assert.Contains("arguments: -cydanorMode Browser -logFile " + log + "\n", text);
            Assert.Contains("working directory: " + Service.Game + "\n", text);
        }

        [Fact]
        public void ANonZeroExitIsAnIOException()
        {
            string game = Service.Temp(), client = Path.Combine(game, "Cydanor.exe");
            File.WriteAllText(client, "#!/bin/sh\nexit 3\n");
            Service.Run("chmod", "+x \"" + client + "\"");
            IOException exception = Assert.Throws<IOException>(() => new GameSession(game, Service.Temp()).Run((message, percent) => { }));
            Assert.Equal("The game closed unexpectedly. Check the client log.", exception.Message);
        }
    }
}
