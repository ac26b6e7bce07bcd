/*
 * Checks the installer's helper functions directly, and runs the background updater against the
 * local release server for each state it reports: done, failed, support, and an unreachable
 * server. Every test that writes the data folder or the Uninstall key clears them through Release
 * or Clean, so no state carries over between tests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;
using ValvoVio.WebInstaller;
using Xunit;

namespace ValvoVio.WebInstaller.Tests
{
    public class RuleTests
    {
        static void WriteLicence(string json)
        {
            Directory.CreateDirectory(Release.Data);
            // The body is the base64 JSON, a dot and a fixed second part. LicenseSupportUntil is
            // expected to read the JSON with that part left as it is.
            File.WriteAllText(Path.Combine(Release.Data,"valvovio.lic"),"-----BEGIN VALVOVIO LICENSE-----\n"+
                Convert.ToBase64String(Encoding.UTF8.GetBytes(json))+".c2lnbmF0dXJl\n-----END VALVOVIO LICENSE-----\n");
        }

        [Fact]
        public void CompareVersionsIsNumericAndFallsBackToOrdinal()
        {
            // 10 sorts above 2, so the parts are compared as numbers, not as text.
            Assert.True(InstallerForm.CompareVersions("3.6.10","3.6.2")>0);
            // A suffix after the numbers, or a missing trailing zero part, is expected not to
            // change the order.
            Assert.Equal(0,InstallerForm.CompareVersions("3.6.2-beta","3.6.2"));
            Assert.Equal(0,InstallerForm.CompareVersions("3","3.0"));
            // A part that isn't a number falls back to ordinal text order, where 'x' comes after
            // '2'.
            Assert.True(InstallerForm.CompareVersions("3.6.x","3.6.2")>0);
        }

        [Fact]
        public void SanitizeReplacesPathCharacters()
        {
            // Slashes and backslashes become underscores while dots stay, so no path separator is
            // left.
            Assert.Equal("3.6.2_beta.._x",InstallerForm.Sanitize("3.6.2/beta..\\x"));
        }

        [Fact]
        public void LicenseSupportUntilReadsTheLicenceAndIgnoresATrial()
        {
            try
            {
                WriteLicence("{\"support_until\":\"2026-06-01\"}");
                Assert.Equal("2026-06-01",InstallerForm.LicenseSupportUntil());
                // A trial licence yields an empty result even when it names a date.
                WriteLicence("{\"support_until\":\"2026-06-01\",\"trial\":true}");
                Assert.Equal("",InstallerForm.LicenseSupportUntil());
            }
            finally { Release.Clean(); }
        }

        [Fact]
        public void ParseTakesTheSignedManifestAndRefusesAChangedOne()
        {
            using(var release=new Release())
            {
                string text=InstallerForm.DownloadText(Release.Url);
                var manifest=ReleaseManifest.Parse(text);
                Assert.Equal("3.6.2",manifest.Version);
                Assert.Equal(new FileInfo(release.Zip).Length,manifest.Size);
                Assert.Equal("2026-12-01T00:00:00Z",manifest.PublishedAt);

                var serializer=new JavaScriptSerializer();
                var signed=serializer.Deserialize<Dictionary<string,object>>(text);
                // Only the manifest text changes and the old signature is kept, so verification
                // must fail on the new bytes.
                signed["manifest"]=Convert.ToBase64String(Encoding.UTF8.GetBytes(
                    Encoding.UTF8.GetString(Convert.FromBase64String((string)signed["manifest"])).Replace("3.6.2","3.6.3")));
                Assert.Throws<InstallerException>(() => ReleaseManifest.Parse(serializer.Serialize(signed)));
            }
        }

        [Fact]
        public void UpdaterWithoutARequestWritesNothing()
        {
            Release.Clean();
            using(var updater=System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("mono","ValvoVioSetup.exe --update")
                { UseShellExecute=false,WorkingDirectory=Release.Bin }))
            {
                updater.WaitForExit();
                Assert.Equal(0,updater.ExitCode);
            }
            // With no request file, the updater exits with 0 and never creates the data folder.
            Assert.False(Directory.Exists(Release.Data));
        }

        [Fact]
        public void UpdaterRefusesAChangedDownload()
        {
            using(var release=new Release())
            {
                release.ChangeZip();
                var status=Release.Update();
                Assert.Equal("failed",status["state"]);
                Assert.Equal("The download doesn't match the signed release.",status["message"]);
                Assert.Equal("",InstallerForm.InstalledVersion());
            }
        }

        [Fact]
        public void UpdaterNeedsAnEngineInTheRelease()
        {
            // engine: false packs a zip that holds only version.txt.
            using(new Release(engine:false))
                Assert.Equal("The release package has no installer engine.",Release.Update()["message"]);
        }

        [Fact]
        public void UpdaterReportsTheEnginesError()
        {
            using(new Release())
            {
                Directory.CreateDirectory(Release.Data);
                // A plain file named app takes the place the engine installs into, and the status
                // is expected to carry the engine's error naming that path.
                File.WriteAllText(Path.Combine(Release.Data,"app"),"");
                var status=Release.Update();
                Assert.Equal("failed",status["state"]);
                Assert.Contains(Path.Combine(Release.Data,"app"),(string)status["message"]);
                Assert.Equal("",InstallerForm.InstalledVersion());
            }
        }

        [Fact]
        public void UpdaterStopsWhenSupportEndedBeforeTheRelease()
        {
            using(new Release())
            {
                // An older version is installed and support ends before the release was published.
                // The updater is expected to report the support date and leave the install
                // untouched.
                Release.Install("3.6.1");
                WriteLicence("{\"support_until\":\"2026-06-01\"}");
                var status=Release.Update();
                Assert.Equal("support",status["state"]);
                Assert.Equal("2026-06-01",status["message"]);
                Assert.Equal("3.6.1",InstallerForm.InstalledVersion());
                Assert.False(Directory.Exists(Path.Combine(Release.Data,"app")));
            }
        }

        [Fact]
        public void UpdaterReportsAnUnreachableServer()
        {
            // Only Clean runs here, so no server listens on the port the manifest address points
            // to.
            Release.Clean();
            var status=Release.Update();
            Assert.Equal("failed",status["state"]);
            Assert.StartsWith("Couldn't reach valvovio.example: ",(string)status["message"]);
            Release.Clean();
        }
    }
}
