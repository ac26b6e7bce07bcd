/*
 * Runs either an installer window or, with the update option, a headless updater that acts only
 * when a request file exists in a machine-wide data folder. The updater holds a global mutex so
 * only one instance works at a time. It then fetches a release manifest and skips the update if
 * the installed version is current or the release falls outside license support. Otherwise it
 * downloads the package while checking its size and SHA-256, extracts the install engine and runs
 * it silently. Every stage is reported by rewriting status.json in that shared folder. The running
 * executable is renamed to .old for the install and renamed back if nothing took its place.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace ValvoVio.WebInstaller
{
    internal static class Program
    {
        /// <summary>
        /// With --update it runs the background updater and returns its exit code; otherwise it
        /// shows the installer window.
        /// </summary>
        [STAThread]
        private static int Main(string[] args)
        {
            Options options = new Options(args);
            if (options.Update)
            {
                return Updater.Run();
            }
            Application.EnableVisualStyles();
            Application.Run(new InstallerForm(options));
            return 0;
        }
    }

    /// <summary>
    /// Performs one unattended update pass and reports every outcome through status.json, not
    /// through any window; the exit code is 0 except when an exception reaches the catch, which
    /// yields 1.
    /// </summary>
    internal static class Updater
    {
        public static int Run()
        {
            string executable = Path.GetFullPath(Application.ExecutablePath);
            // An earlier run may have left the previous executable renamed to .old, so each run
            // first tries to clear it.
            InstallerForm.TryDelete(executable + ".old");
            string request = Path.Combine(Shared, "request.json");
            // With no request file, nothing was asked for, so the run exits quietly with 0.
            if (!File.Exists(request))
            {
                return 0;
            }
            bool createdNew;
            // A Global\ name spans all sessions; a second updater finds createdNew false and
            // returns without consuming the request, which is deleted only once the lock is held.
            using (new Mutex(true, @"Global\ValvoVioUpdater", out createdNew))
            {
                if (!createdNew)
                {
                    return 0;
                }
                InstallerForm.TryDelete(request);
                string work = Path.Combine(Path.GetDirectoryName(executable), "work");
                // Starts empty so a failure before the manifest is parsed reports an empty
                // version.
                string version = "";
                try
                {
                    Status("checking", "", "");
                    ReleaseManifest manifest = ReleaseManifest.Parse(InstallerForm.DownloadText(BuildConfig.ManifestUrl));
                    version = manifest.Version;
                    string installed = InstallerForm.InstalledVersion();
                    // An empty installed version counts as not installed and proceeds; an equal or
                    // newer installed version stops with "uptodate".
                    if (installed.Length > 0 && InstallerForm.CompareVersions(installed, manifest.Version) >= 0)
                    {
                        Status("uptodate", version, "");
                        return 0;
                    }
                    string support = InstallerForm.LicenseSupportUntil();
                    DateTime until;
                    // Both dates must parse for this check to apply; an empty or unparseable value
                    // skips it, so the update proceeds.
                    if (support.Length > 0 && DateTime.TryParse(support, out until) && DateTime.TryParse(manifest.PublishedAt, out DateTime published)
                        && published.ToUniversalTime() > until.ToUniversalTime())
                    {
                        Status("support", version, support);
                        return 0;
                    }
                    // Recreating the folder keeps files from an earlier attempt out of this
                    // package and its progress log.
                    if (Directory.Exists(work))
                    {
                        Directory.Delete(work, true);
                    }
                    Directory.CreateDirectory(work);
                    string zip = Path.Combine(work, "ValvoVio-" + InstallerForm.Sanitize(version) + ".zip");
                    Download(manifest, zip);
                    string extractedEngine = Path.Combine(work, "ValvoVioInstallEngine.exe");
                    using (ZipArchive archive = ZipFile.OpenRead(zip))
                    {
                        ZipArchiveEntry entry = archive.GetEntry("ValvoVioInstallEngine.exe");
                        if (entry == null)
                        {
                            throw new InstallerException("The release package has no installer engine.");
                        }
                        entry.ExtractToFile(extractedEngine, true);
                    }
                    // Windows lets a running EXE move aside. Swap it out for the duration
                    // of the install, and back however it ends.
                    File.Move(executable, executable + ".old");
                    try
                    {
                        RunEngine(extractedEngine, zip, work, version);
                    }
                    finally
                    {
                        // If the engine put a new executable at this path, the renamed copy stays
                        // behind as .old for the next run to clear; otherwise the original is
                        // restored.
                        if (!File.Exists(executable))
                        {
                            File.Move(executable + ".old", executable);
                        }
                    }
                    Status("done", version, "");
                    return 0;
                }
                catch (Exception e)
                {
                    // Web failures get a connection prefix; any other exception, including
                    // InstallerException from the checks, passes its own message through.
                    Status("failed", version, e is WebException
                        ? "Couldn't reach valvovio.example: " + e.Message : e.Message);
                    return 1;
                }
                finally
                {
                    // Cleanup errors are swallowed so they cannot replace the exit code or the
                    // status already written; this also runs after the early returns inside the
                    // try.
                    try
                    {
                        if (Directory.Exists(work))
                        {
                            Directory.Delete(work, true);
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Lives under CommonApplicationData so the request and status files are shared by all
        /// users and sessions.
        /// </summary>
        private static readonly string Shared = Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ValvoVio"), "update");

        /// <summary>
        /// Writes a full snapshot each time, with progress -1 meaning no percentage. Writing a .tmp
        /// file and then moving it means a reader never sees a half-written status.json, only the
        /// old file, none, or the new one. All errors are swallowed, so status reporting can never
        /// abort an update.
        /// </summary>
        private static void Status(string state, string version, string message, int progress = -1)
        {
            try
            {
                Directory.CreateDirectory(Shared);
                Dictionary<string, object> data = new Dictionary<string, object>();
                data["state"] = state;
                data["version"] = version;
                data["message"] = message;
                data["progress"] = progress;
                data["at"] = DateTime.UtcNow.ToString("o");
                string file = Path.Combine(Shared, "status.json");
                string temporary = file + ".tmp";
                // UTF8Encoding(false) writes no byte-order mark, keeping the JSON plain for
                // readers.
                File.WriteAllText(temporary, new JavaScriptSerializer().Serialize(data), new UTF8Encoding(false));
                if (File.Exists(file))
                {
                    File.Delete(file);
                }
                File.Move(temporary, file);
            }
            catch (Exception)
            {
            }
        }

        private static void Download(ReleaseManifest manifest, string target)
        {
            // Streams the body to disk and into the hash in one pass, so the file is never read
            // back for verification.
            HttpWebRequest http = (HttpWebRequest)WebRequest.Create(manifest.Url);
            http.UserAgent = "ValvoVioUpdater";
            http.Timeout = 30000;
            http.ReadWriteTimeout = 60000;
            using (HttpWebResponse response = (HttpWebResponse)http.GetResponse())
            using (Stream stream = response.GetResponseStream())
            using (FileStream file = new FileStream(target, FileMode.Create, FileAccess.Write))
            using (SHA256 sha = SHA256.Create())
            {
                byte[] bytes = new byte[81920];
                long total = 0;
                int percent = -1;
                int read;
                while ((read = stream.Read(bytes, 0, bytes.Length)) > 0)
                {
                    file.Write(bytes, 0, read);
                    sha.TransformBlock(bytes, 0, read, null, 0);
                    total += read;
                    // Stops as soon as the body outgrows the manifest size instead of downloading
                    // the rest.
                    if (total > manifest.Size)
                    {
                        throw new InstallerException("The download is larger than the signed release.");
                    }
                    // Math.Max avoids division by zero. With Size 1000 and 450 bytes read, value
                    // is 45, a multiple of 5, so it is reported once. A chunk that jumps from 43
                    // to 47 reports nothing.
                    int value = (int)(total * 100 / Math.Max(1, manifest.Size));
                    if (value != percent && value % 5 == 0)
                    {
                        percent = value;
                        Status("downloading", manifest.Version, "", value);
                    }
                }
                // A zero-length final block completes the hash so sha.Hash can be read.
                sha.TransformFinalBlock(bytes, 0, 0);
                if (total != manifest.Size)
                {
                    throw new InstallerException("The download didn't finish.");
                }
                // Compares lowercase hex with no separators, so the manifest hash only matches if
                // written in that form.
                if (BitConverter.ToString(sha.Hash).Replace("-", "").ToLowerInvariant() != manifest.Sha256)
                {
                    throw new InstallerException("The download doesn't match the signed release.");
                }
            }
        }

        /// <summary>
        /// Polls the engine once a second, forwarding STEP: lines from its progress log as status
        /// messages. Success needs exit code 0 and a last line of exactly DONE; an ERROR: last line
        /// becomes the failure message.
        /// </summary>
        private static void RunEngine(string engine, string zip, string work, string version)
        {
            string progress = Path.Combine(work, "progress.log");
            Status("installing", version, "");
            ProcessStartInfo info = new ProcessStartInfo(engine,
                "--silent --unattended --payload \"" + zip + "\" --progress \"" + progress + "\"");
            info.UseShellExecute = false;
            info.CreateNoWindow = true;
            info.WorkingDirectory = work;
            string last = "";
            using (Process process = Process.Start(info))
            {
                for (; ; )
                {
                    // Reading the log after each wait, including the one that sees the exit,
                    // catches the final line written just before the engine quits.
                    bool exited = process.WaitForExit(1000);
                    string line = LastLine(progress);
                    // Only a changed STEP: line is forwarded, so status.json is not rewritten
                    // every second with the same step.
                    if (line != last && line.StartsWith("STEP:"))
                    {
                        Status("installing", version, line.Substring(5));
                    }
                    last = line;
                    if (exited)
                    {
                        break;
                    }
                }
                // An ERROR: line takes precedence over the exit code, giving the engine's own
                // message.
                if (last.StartsWith("ERROR:"))
                {
                    throw new InstallerException(last.Substring(6));
                }
                if (process.ExitCode != 0 || last != "DONE")
                {
                    throw new InstallerException("The installation didn't finish (code " + process.ExitCode + ").");
                }
            }
        }

        /// <summary>
        /// Rereads the whole file on every call and keeps the last non-blank line, trimmed. A
        /// missing file gives "", and an IOException returns whatever was read before it.
        /// FileShare.ReadWrite lets the engine keep writing while this reads.
        /// </summary>
        private static string LastLine(string file)
        {
            string result = "";
            try
            {
                if (!File.Exists(file))
                {
                    return "";
                }
                using (FileStream stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (StreamReader reader = new StreamReader(stream, Encoding.UTF8))
                {
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        if (line.Trim().Length > 0)
                        {
                            result = line.Trim();
                        }
                    }
                }
            }
            catch (IOException)
            {
            }
            return result;
        }
    }
}
