/*
 * Drives the installer window end to end, mostly against the local release server from Release.
 * Each test goes through RunWindow, which gives the window its own STA thread and message loop.
 * Most tests only check the title shown when the window closes. The others act through a watch
 * callback, reaching the private scene field and OnKeyDown by reflection, and then check the
 * installed version.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using ValvoVio.WebInstaller;
using Xunit;

namespace ValvoVio.WebInstaller.Tests
{
    public class JobTests
    {
        /// <summary>
        /// Runs the window as Main does and returns the title it shows when it closes; watch, if
        /// given, sees the window every 100 ms on its own thread.
        /// </summary>
        internal static string RunWindow(Action<InstallerForm,Scene> watch,params string[] args)
        {
            string title=null;
            var thread=new Thread(delegate()
            {
                var form=new InstallerForm(new Options(args));
                // The scene field is private, so it is read by reflection. If that field is
                // renamed, GetValue fails and every test here fails with it.
                var scene=(Scene)typeof(InstallerForm).GetField("scene",BindingFlags.NonPublic|BindingFlags.Instance).GetValue(form);
                form.FormClosed+=delegate{ title=scene.Title; };
                // A Windows Forms timer ticks on the window's own thread, so watch can read the
                // scene and call into the form directly.
                var timer=new System.Windows.Forms.Timer { Interval=100 };
                if(watch!=null) timer.Tick+=delegate{ watch(form,scene); };
                timer.Start();
                Application.Run(form);
            });
            // Windows Forms needs a single-threaded apartment, so the thread is set to STA before
            // it starts.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            // A window that hasn't closed within 90 s fails the test instead of hanging it. title
            // is read only after Join returns.
            Assert.True(thread.Join(90000),"the window didn't close itself");
            return title;
        }

        [Fact]
        public void DemoRunsToInstalledAndClosesItself()
        {
            Assert.Equal("ValvoVio is installed",RunWindow(null,"--demo"));
        }

        [Fact]
        public void WindowInstallsTheReleaseAndClosesItself()
        {
            using(new Release())
            {
                Assert.Equal("ValvoVio is installed",RunWindow(null));
                Assert.Equal("3.6.2",InstallerForm.InstalledVersion());
                Assert.Equal("3.6.2",File.ReadAllText(Path.Combine(Release.Data,"app","version.txt")));
                Assert.False(Directory.Exists(Path.Combine(Path.GetTempPath(),"ValvoVioInstaller")));
            }
        }

        [Fact]
        public void WindowRefusesAChangedDownloadThenTriesAgain()
        {
            using(var release=new Release())
            {
                release.ChangeZip();
                string failure=null;
                string title=RunWindow((form,scene) =>
                {
                    // Acts only once. On the first failure it records the detail, restores the zip
                    // and presses Return, and the run is then expected to reach the installed
                    // title.
                    if(scene.Phase!=Phase.Failed || failure!=null) return;
                    failure=scene.Detail;
                    release.ChangeZip();
                    typeof(InstallerForm).GetMethod("OnKeyDown",BindingFlags.NonPublic|BindingFlags.Instance)
                        .Invoke(form,new object[] { new KeyEventArgs(Keys.Return) });
                });
                Assert.StartsWith("The download doesn't match the signed release.",failure);
                Assert.Equal("ValvoVio is installed",title);
            }
        }

        [Fact]
        public void WindowCancelledWhileTheEngineRunsInstallsNothing()
        {
            using(new Release())
            {
                bool closed=false;
                RunWindow((form,scene) =>
                {
                    // The cancel question is open: answer Yes. The window is closed from its message
                    // loop, as the × does, so this keeps being called while the question is open.
                    var question=Application.OpenForms.Cast<Form>().FirstOrDefault(open => open!=form);
                    if(question!=null) question.Controls.OfType<Button>().First(button => button.Text=="Yes").PerformClick();
                    else if(!closed && scene.Title.StartsWith("Installing") && File.Exists(Path.Combine(Path.GetTempPath(),"ValvoVioInstaller","progress.log")))
                    {
                        // closed keeps the close request from going out twice. The progress log in
                        // the temporary folder shows the engine has started.
                        closed=true;
                        form.BeginInvoke(new Action(form.Close));
                    }
                });
                // Time for the engine stand-in to finish, had it gone on.
                Thread.Sleep(3000);
                // An empty string is what the tests here expect from InstalledVersion when nothing
                // is registered.
                Assert.Equal("",InstallerForm.InstalledVersion());
            }
        }

        [Fact]
        public void UpdaterInstallsThenReportsUpToDate()
        {
            using(new Release())
            {
                Assert.Equal("done",Release.Update()["state"]);
                Assert.Equal("3.6.2",InstallerForm.InstalledVersion());
                // The second run finds the release version already installed and is expected to
                // report it without installing again.
                var status=Release.Update();
                Assert.Equal("uptodate",status["state"]);
                Assert.Equal("3.6.2",status["version"]);
            }
        }
    }
}
