/*
 * Decides which game build to run and installs it when needed. Run first reads the build named in
 * active.txt through Current, then gets release records over HTTPS or from the bundle folder
 * through Check and Fetch, picks a candidate, and calls Install only when no verified copy of that
 * build exists. Install downloads into a fresh builds folder, checks the archive's size and hash,
 * unpacks it, verifies the file tree, and switches active.txt last, then deletes superseded builds
 * through Clear. Game and Installed are the shared result and are set only after a build passes
 * the integrity check.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Cache;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace GarreLin
{
    internal sealed class Updater
    {
        public readonly string Home;
        public readonly string Bundle;
        /// <summary>
        /// Receives a status message and an overall percentage from 0 to 100; Copy maps download
        /// progress into 5 to 75 and Install maps unpacking into 78 to 95.
        /// </summary>
        public readonly Action<string, int> Progress;
        /// <summary>
        /// Set only after a build passes Healthy, either in Current or at the end of Install; Run
        /// clears it first, so null means no verified build this run.
        /// </summary>
        public Release Installed;
        public string Game;
        public string Notice;
        /// <summary>
        /// True when the online check failed or when Run keeps the installed build instead of
        /// installing.
        /// </summary>
        public bool Offline;

        public string Log { get { return Path.Combine(Home, "launcher.log"); } }
        public string Setting { get { return Path.Combine(Home, "updates.txt"); } }
        private string Active { get { return Path.Combine(Home, "active.txt"); } }
        private string Builds { get { return Path.Combine(Home, "builds"); } }

        public Updater(string home, string bundle, Action<string, int> progress)
        {
            // Made absolute so that Builds is the exact string Clear compares parent folders
            // against.
            Home = Path.GetFullPath(home);
            Bundle = bundle;
            Directory.CreateDirectory(Builds);
            Progress = progress;
        }

        public void Record(string message)
        {
            // Logging failures are swallowed so a locked or read-only log never interrupts an
            // update; timestamps are UTC in sortable form.
            try { File.AppendAllText(Log, DateTime.UtcNow.ToString("s") + "  " + message + Environment.NewLine); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        internal static Uri Endpoint(string input)
        {
            // Blank input means no online source and Run skips the online check; any other
            // unusable address throws instead.
            if (String.IsNullOrWhiteSpace(input)) return null;
            Uri value;
            if (Uri.TryCreate(input.Trim().TrimEnd('/') + "/", UriKind.Absolute, out value)
                && value.UserInfo == "" && value.Query == "" && value.Fragment == ""
                && value.Scheme == Uri.UriSchemeHttps)
                return value;
            throw new InvalidDataException("Enter an HTTPS folder address without a file name or login.");
        }

        private void Fetch(Uri url, string leaf, Stream output, long limit)
        {
            // A null url reads the same leaf from the bundle folder under the same length cap.
            if (url == null)
            {
                using (FileStream local = File.OpenRead(Path.Combine(Bundle, leaf))) Copy(local, output, limit);
                return;
            }
            Uri source = new Uri(url, leaf);
            // Only the release record gets a unique query and a shorter timeout, so each check
            // bypasses caches and fails fast.
            if (leaf == "latest.json") source = new Uri(source.AbsoluteUri + "?check=" + DateTime.UtcNow.Ticks);
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(source);
            request.Timeout = leaf == "latest.json" ? 9000 : 30000;
            request.ReadWriteTimeout = 30000;
            request.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);
            request.UserAgent = "GarreLin/1";
            // With redirects off, any response other than 200 is rejected below.
            request.AllowAutoRedirect = false;
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            {
                // ContentLength is -1 when the server sends no length, which passes here; Copy
                // still enforces the limit while streaming.
                if (response.StatusCode != HttpStatusCode.OK || response.ContentLength > limit)
                    throw new InvalidDataException("Unexpected file from update service.");
                using (Stream body = response.GetResponseStream()) Copy(body, output, limit);
            }
        }

        private void Copy(Stream from, Stream to, long limit)
        {
            byte[] buffer = new byte[128 * 1024];
            long total = 0;
            int last = -1, count;
            while ((count = from.Read(buffer, 0, buffer.Length)) > 0)
            {
                total += count;
                // The cap is checked before writing, so at most limit bytes ever reach the output.
                if (total > limit) throw new InvalidDataException("Download exceeds its expected length.");
                to.Write(buffer, 0, count);
                int percent = (int)(total * 100 / limit);
                // Reports only when the whole percent changes, and never for the 8192-byte record
                // checks; for example 100 of 200 MB gives 50, reported as 5 + 50 * 70 / 100 = 40.
                if (limit > 8192 && last != percent)
                {
                    Progress(String.Format("Downloading   {0:0.0} / {1:0.0} MB", total / 1000000.0, limit / 1000000.0), 5 + percent * 70 / 100);
                    last = percent;
                }
            }
        }

        private Release Check(Uri url)
        { using (MemoryStream body = new MemoryStream()) { Fetch(url, "latest.json", body, 8192); return Release.Read(body.ToArray()); } }

        private static bool Healthy(Release release, string game)
        { return File.Exists(Path.Combine(game, "Cydanor.exe")) && Release.TreeHash(game, Release.Files(game)) == release.gameHash; }

        private static bool IsFolderName(string name)
        { return Regex.IsMatch(name, @"\A[0-9]{1,19}-[a-f0-9]{32}\z"); }

        private Release Current(out string previous)
        {
            previous = null;
            // A missing active.txt means nothing is installed and is not an error.
            if (!File.Exists(Active)) return null;
            string id = File.ReadAllText(Active).Trim();
            if (!IsFolderName(id)) throw new InvalidDataException("Invalid install folder.");
            string folder = Path.Combine(Builds, id);
            Release value = Release.Read(File.ReadAllBytes(Path.Combine(folder, "latest.json")));
            string game = Path.Combine(folder, "Game");
            // Set even when the build fails verification, so cleanup still spares the folder
            // active.txt points to.
            previous = id;
            try { if (Healthy(value, game)) { Game = game; Installed = value; } }
            catch (IOException exception) { Record(exception.Message); }
            // The record is returned even when unhealthy, so Run can still compare builds and
            // reinstall the same build.
            return value;
        }

        public void Run(string address)
        {
            // Resets shared state so results never carry over from an earlier Run.
            Notice = null; Offline = false; Game = null; Installed = null;
            Progress("Checking installed files", 1);
            string previous = null;
            Release local = null, online = null, bundle = null;
            // Failures are only logged; Run then proceeds as if nothing were installed.
            try { local = Current(out previous); }
            catch (Exception exception) { Record("Install check: " + exception.Message); }
            Progress("Checking for updates", 4);
            Uri url = Endpoint(address);
            if (url != null)
            {
                try { online = Check(url); }
                catch (Exception exception) { Record("Online check: " + exception.Message); Offline = true; }
            }
            if (File.Exists(Path.Combine(Bundle, "latest.json")))
            {
                try { bundle = Check(null); }
                catch (Exception exception) { Record("Bundle check: " + exception.Message); }
            }
            // The bundle wins only when online is missing or its build is strictly higher; bundle
            // 12 over online 11 installs from the bundle, while equal builds use online.
            bool bundleNewer = bundle != null && (online == null || bundle.build > online.build);
            Release candidate = bundleNewer ? bundle : online;
            // An older candidate never replaces the installed build; without a verified install
            // there is nothing to fall back to, so Run throws.
            if (candidate == null || (local != null && candidate.build < local.build))
            {
                if (Installed == null) throw new InvalidDataException("No verified release is available.");
                Notice = candidate == null ? "Update service unavailable. Your installed game is ready." : "Your installed build is newer than the server.";
                Offline = true; return;
            }
            // The same build number with a different game hash is an error rather than a choice
            // between the two.
            if (local != null && local.build == candidate.build && local.gameHash != candidate.gameHash)
                throw new InvalidDataException("Conflicting records for the same build.");
            // Installs when nothing verified exists or the builds differ; a local build 12 that
            // fails verification with candidate 12 is reinstalled into a new folder. A null url
            // makes Fetch read from the bundle.
            if (Installed == null || Installed.build != candidate.build) Install(candidate, bundleNewer ? null : url, previous);
            Notice = Offline ? "Update service unavailable. Using the verified local release."
                     : (url == null ? "Local release ready. Set an update address for online checks." : bundleNewer ? "Local release is newer than the online version." : "Up to date");
            Record(Notice + " " + Installed.Label);
            Progress(Notice, 100);
        }

        private void Install(Release release, Uri url, string previous)
        {
            // A new GUID per attempt means no install writes into an existing folder, which the
            // CreateNew below relies on.
            string id = release.build + "-" + Guid.NewGuid().ToString("N");
            string folder = Path.Combine(Builds, id), game = Path.Combine(folder, "Game");
            Directory.CreateDirectory(game);
            bool committed = false;
            try
            {
                string archive=Path.Combine(folder,"download.part");
                using(FileStream local=new FileStream(archive,FileMode.CreateNew,FileAccess.Write)) Fetch(url,release.Package,local,release.bytes);
                Progress("Verifying download",76);
                // Length and archive hash are both checked before the zip is opened.
                if(new FileInfo(archive).Length!=release.bytes||Release.FileDigest(archive)!=release.archiveHash) throw new InvalidDataException("The update download is incomplete or damaged.");
                long expanded=0; int entries=0;
                using (ZipArchive package=ZipFile.OpenRead(archive)){
                    foreach(ZipArchiveEntry zipEntry in package.Entries){
                        const long limit=8L*1024*1024*1024;
                        // Written as Length > limit - expanded so the running total cannot
                        // overflow; total unpacked size is capped at 8 GiB.
                        if(zipEntry.Length>limit-expanded||entries>50000) throw new InvalidDataException("Game archive exceeds installation limits.");
                        // A folder entry, as many zip tools write, ends in a slash and only
                        // creates its folder. Overwrite is false, so duplicate file entries throw
                        // and abort the install.
                        expanded+=zipEntry.Length;
                        if(zipEntry.FullName.EndsWith("/",StringComparison.Ordinal)) Directory.CreateDirectory(Release.SafePath(game,zipEntry.FullName.Remove(zipEntry.FullName.Length-1)));
                        else { string destination=Release.SafePath(game,zipEntry.FullName); Directory.CreateDirectory(Path.GetDirectoryName(destination)); zipEntry.ExtractToFile(destination, false); }
                        Progress("Installing "+release.name,78+17*++entries/package.Entries.Count);
                    }
                }
                File.Delete(archive); Progress("Checking game integrity",96);
                if(!Healthy(release,game)) throw new InvalidDataException("Installed game integrity check failed.");
                File.WriteAllBytes(Path.Combine(folder,"latest.json"),release.Encode());
                // active.txt is switched only after the files and record are in place, and
                // committed is set right after; any failure before this deletes the new folder in
                // finally and leaves the old build active.
                Release.AtomicWrite(Active,Encoding.ASCII.GetBytes(id)); committed=true; Game=game; Installed=release;
            } finally { if (!committed) Clear(folder); }
            // Cleanup failures are logged, not thrown, because the new build is already committed.
            try{
                foreach(string existing in Directory.GetDirectories(Builds)){
                    string name=Path.GetFileName(existing);
                    // Skips the new and the previously active build, foreign folder names, and
                    // folders without a record.
                    if(name==id||name==previous||!IsFolderName(name)||!File.Exists(Path.Combine(existing,"latest.json"))) continue;
                    Release old=Release.Read(File.ReadAllBytes(Path.Combine(existing,"latest.json")));
                    // Only folders whose name prefix matches their record's build and that still
                    // verify are deleted; others are kept.
                    if(name.StartsWith(old.build+"-",StringComparison.Ordinal)&&Healthy(old,Path.Combine(existing,"Game"))) Clear(existing);
                }
            }catch(Exception exception){ Record("Cleanup deferred: "+exception.Message); }
        }

        private void Clear(string path)
        {
            // Deletes only direct children of Builds with a build folder name; errors are logged
            // rather than thrown.
            try{ if(Path.GetDirectoryName(path)==Builds&&IsFolderName(Path.GetFileName(path))){ Release.Files(path).Count(); Directory.Delete(path,true); } }
            catch(Exception exception){ Record("Cleanup deferred: "+exception.Message); }
        }
    }
}
