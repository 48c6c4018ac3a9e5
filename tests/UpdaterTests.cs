/*
 * Drives Updater end to end against the HTTPS service shared through the "service" collection.
 * Each test publishes signed releases into its own folders under the service root, then reads the
 * result from the install home: active.txt names the active build folder, and builds holds one
 * folder per installed build. xUnit creates a new instance for each test, so every test starts
 * with an empty home and an empty bundle folder. The tests cover a first install, upgrades and
 * cleanup, an unreachable or older service, a local bundle, and records or archives that must be
 * refused while the active install stays untouched.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Xunit;

namespace GarreLin.Tests
{
    [Collection("service")]
    public sealed class UpdaterTests
    {
        private readonly Service service;
        /// <summary>
        /// The bundle folder is read for a local release alongside the online one, as
        /// InstallsABundleReleaseNewerThanOnline shows.
        /// </summary>
        private readonly string home = Service.Temp(), bundle = Service.Temp();
        private readonly Updater updater;

        public UpdaterTests(Service service)
        {
            this.service = service;
            updater = new Updater(home, bundle, (message, percent) => { });
        }

        private string Active { get { return File.ReadAllText(Path.Combine(home, "active.txt")); } }
        /// <summary>
        /// Sorted so that sets of build folder names compare with Assert.Equal in whatever order
        /// the file system lists them.
        /// </summary>
        private string[] Builds { get { return Directory.GetDirectories(Path.Combine(home, "builds")).Select(Path.GetFileName).OrderBy(b => b).ToArray(); } }

        /// <summary>
        /// Publishes a one-file game, whose content differs per folder and build, with an empty Data
        /// folder, which the archive holds as a folder entry, into a folder of the service and
        /// returns that folder's address.
        /// </summary>
        private string Publish(string folder, long build)
        {
            string game = Service.Temp();
            // The content includes the folder and the build, so the same build number published in
            // two folders yields different game content; the conflict case relies on this.
            File.WriteAllText(Path.Combine(game, "Cydanor.exe"), folder + " " + build);
            Directory.CreateDirectory(Path.Combine(game, "Data"));
            service.Publish(game, build, "Build " + build, Path.Combine(service.Root, folder));
            return "https://localhost:8443/" + folder + "/";
        }

        [Fact]
        public void InstallsTheFirstBuildThenNewerOnesAndCleansSupersededBuilds()
        {
            string address = Publish("newer", 1);
            updater.Run(address);
            Assert.Equal("Up to date", updater.Notice);
            Assert.Equal(1, updater.Installed.build);
            string first = Active;
            // The installed game sits under home/builds/<name from active.txt>/Game.
            Assert.Equal(Path.Combine(home, "builds", first, "Game"), updater.Game);
            // The empty Data folder must survive the install even though the archive holds it only
            // as a folder entry.
            Assert.True(Directory.Exists(Path.Combine(updater.Game, "Data")));
            // Running again at the same build adds no build folder.
            updater.Run(address);
            Assert.Equal(new[] { first }, Builds);
            Publish("newer", 2);
            updater.Run(address);
            string second = Active;
            Publish("newer", 3);
            updater.Run(address);
            Assert.Equal(3, updater.Installed.build);
            // Build 1 is superseded; build 2 was active when build 3 was installed, so it stays.
            Assert.Equal(new[] { second, Active }.OrderBy(b => b), Builds);
            Assert.Contains("Up to date Build 3   /   3", File.ReadAllText(updater.Log));
        }

        [Fact]
        public void KeepsTheInstalledBuildWhenTheServiceIsDownOrOlderAndRefusesAConflict()
        {
            // No service is expected to answer at port 1, so this check fails as if the service
            // were down.
            string down = "https://localhost:1/";
            // With nothing installed, an unreachable service is an error rather than a notice.
            Assert.Equal("No verified release is available.", Assert.Throws<InvalidDataException>(() => updater.Run(down)).Message);
            updater.Run(Publish("kept", 2));
            updater.Run(down);
            Assert.Equal("Update service unavailable. Your installed game is ready.", updater.Notice);
            Assert.Equal(2, updater.Installed.build);
            updater.Run(Publish("older", 1));
            Assert.Equal("Your installed build is newer than the server.", updater.Notice);
            // This uses the same build number 2 as "kept" but different content, so the two signed
            // records for build 2 disagree.
            Assert.Equal("Conflicting records for the same build.", Assert.Throws<InvalidDataException>(() => updater.Run(Publish("conflict", 2))).Message);
        }

        [Fact]
        public void InstallsABundleReleaseNewerThanOnline()
        {
            string game = Service.Temp();
            File.WriteAllText(Path.Combine(game, "Cydanor.exe"), "bundle");
            // Build 2 in the bundle is newer than build 1 online, so the bundle's release, named
            // "Bundle", is the one installed.
            service.Publish(game, 2, "Bundle", bundle);
            updater.Run(Publish("online", 1));
            Assert.Equal("Local release is newer than the online version.", updater.Notice);
            Assert.Equal("Bundle", updater.Installed.name);
        }

        [Fact]
        public void RefusedUpdatesLeaveThePreviousInstallActive()
        {
            updater.Run(Publish("base", 1));
            string active = Active;

            // A record changed after it was signed counts as no record.
            string tampered = Publish("tampered", 2), record = Path.Combine(service.Root, "tampered", "latest.json");
            // Changes the build number after signing, so the signature no longer matches; the
            // updater logs the mismatch and keeps the installed build.
            File.WriteAllText(record, File.ReadAllText(record).Replace("\"build\": 2", "\"build\": 9"));
            updater.Run(tampered);
            Assert.Equal("Update service unavailable. Your installed game is ready.", updater.Notice);
            Assert.Contains("Online check: Update signature did not match.", File.ReadAllText(updater.Log));

            string damaged = Publish("damaged", 2), archive = Path.Combine(service.Root, "damaged", "Cydanor-2-Win64.zip");
            byte[] bytes = File.ReadAllBytes(archive);
            // Flips the lowest bit of the middle byte; the size stays the same, so only the
            // archive's content check can catch the damage.
            bytes[bytes.Length / 2] ^= 1;
            File.WriteAllBytes(archive, bytes);
            Assert.Equal("The update download is incomplete or damaged.", Assert.Throws<InvalidDataException>(() => updater.Run(damaged)).Message);

            // The publisher only packs real folders, so this archive and its record are made here.
            string escape = Path.Combine(service.Root, "escape"), package = Path.Combine(escape, "Cydanor-2-Win64.zip");
            Directory.CreateDirectory(escape);
            using (ZipArchive zip = ZipFile.Open(package, ZipArchiveMode.Create)) zip.CreateEntry("../escape.txt");
            // The size and digest are taken from the archive itself, so those checks cannot be
            // what fails, and the entry ../escape.txt is left to be refused.
            Release release = new Release { build = 2, name = "Escape", bytes = new FileInfo(package).Length, archiveHash = Release.FileDigest(package), gameHash = new string('0', 64) };
            // Signs SignedBytes with the service's key through openssl and stores it as base64, so
            // the record counts as signed by the service.
            release.signature = Convert.ToBase64String(Service.Run("openssl", "dgst -sha256 -sign \"" + Path.Combine(Service.UpdateService, "signing-key.pem") + "\"", release.SignedBytes()));
            File.WriteAllBytes(Path.Combine(escape, "latest.json"), release.Encode());
            Assert.Equal("Invalid update path.", Assert.Throws<InvalidDataException>(() => updater.Run("https://localhost:8443/escape/")).Message);

            // After all three refusals, the active folder, the build list and Installed still show
            // build 1 from "base".
            Assert.Equal(active, Active);
            Assert.Equal(new[] { active }, Builds);
            Assert.Equal(1, updater.Installed.build);
        }
    }
}
