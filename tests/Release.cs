/*
 * Wraps the local release server process and the machine state the installer touches. The static
 * constructor picks a port and sets the environment settings that point the installer at it. Each
 * instance clears the data folder and Uninstall key, starts the server and waits until it answers.
 * Dispose stops the server and clears both again. Update runs the background updater as a separate
 * process and returns its status file.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Web.Script.Serialization;
using Microsoft.Win32;
using ValvoVio.WebInstaller;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization=true)]

namespace ValvoVio.WebInstaller.Tests
{
    /// <summary>
    /// The release server stand-in on a free loopback port, with the program's settings pointed at
    /// it; the shared folder and the Uninstall key are cleared before and after each job.
    /// </summary>
    sealed class Release : IDisposable
    {
        internal static readonly string Bin=AppDomain.CurrentDomain.BaseDirectory;
        internal static readonly string Data=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),"ValvoVio");
        internal static readonly string Folder=Path.Combine(Path.GetTempPath(),"valvovio-test-releases");
        internal static readonly string Url;
        const string Uninstall=@"Software\Microsoft\Windows\CurrentVersion\Uninstall\ValvoVio";
        readonly Process server;
        internal readonly string Zip;

        static Release()
        {
            // Binding to port 0 lets the system pick a free port, which is then released for the
            // server to take.
            var socket=new TcpListener(IPAddress.Loopback,0);
            socket.Start();
            Url="http://127.0.0.1:"+((IPEndPoint)socket.LocalEndpoint).Port+"/releases/latest.json";
            socket.Stop();
            // Child processes inherit these variables, so the updater started by Update sees the
            // same address and key. The second line of test-key.txt holds the public key.
            Environment.SetEnvironmentVariable("VALVOVIO_MANIFEST_URL",Url);
            Environment.SetEnvironmentVariable("VALVOVIO_PUBLIC_KEY",File.ReadAllLines(Path.Combine(Bin,"test-key.txt"))[1]);
        }

        internal Release(bool engine=true)
        {
            Clean();
            Zip=Path.Combine(Folder,"ValvoVio-3.6.2.zip");
            server=Process.Start(new ProcessStartInfo("mono","ReleaseServer.exe "+new Uri(Url).Port+" \""+Folder+"\" 3.6.2 2026-12-01T00:00:00Z"+
                (engine ? " ValvoVioInstallEngine.exe" : "")) { UseShellExecute=false,WorkingDirectory=Bin });
            for(var clock=Stopwatch.StartNew();;)
            {
                // A WebException is retried every 200 ms for up to 30 s. After that the filter is
                // false and the exception reaches the test; any other exception ends the wait at
                // once.
                try { InstallerForm.DownloadText(Url); return; }
                catch(WebException) when(clock.Elapsed.TotalSeconds<30) { System.Threading.Thread.Sleep(200); }
            }
        }

        public void Dispose()
        {
            server.Kill();
            server.WaitForExit();
            Clean();
        }

        /// <summary>Changes the zip on disk after its manifest was signed; a second call restores it.</summary>
        internal void ChangeZip()
        {
            byte[] zip=File.ReadAllBytes(Zip);
            // The server signed the zip's hash at startup but reads the file from disk on every
            // download, so this flipped bit makes the download differ from the signed release.
            zip[zip.Length-1]^=1;
            File.WriteAllBytes(Zip,zip);
        }

        internal static void Clean()
        {
            if(Directory.Exists(Data)) Directory.Delete(Data,true);
            // The 64-bit view is opened explicitly. Passing false makes a missing key a no-op
            // rather than an error.
            using(var machine=RegistryKey.OpenBaseKey(RegistryHive.LocalMachine,RegistryView.Registry64))
                machine.DeleteSubKeyTree(Uninstall,false);
        }

        internal static void Install(string version)
        {
            // Registers a version the way the installer reads it, so a test can start from an
            // older installation.
            using(var machine=RegistryKey.OpenBaseKey(RegistryHive.LocalMachine,RegistryView.Registry64))
            using(var key=machine.CreateSubKey(Uninstall)) key.SetValue("DisplayVersion",version);
        }

        /// <summary>Runs "ValvoVioSetup.exe --update" on a new request and returns status.json.</summary>
        internal static Dictionary<string,object> Update()
        {
            string shared=Path.Combine(Data,"update");
            Directory.CreateDirectory(shared);
            // The updater acts only when this request file exists and is expected to delete it
            // once it is handled.
            File.WriteAllText(Path.Combine(shared,"request.json"),"{}");
            using(var updater=Process.Start(new ProcessStartInfo("mono","ValvoVioSetup.exe --update") { UseShellExecute=false,WorkingDirectory=Bin }))
                Assert.True(updater.WaitForExit(60000));
            Assert.False(File.Exists(Path.Combine(shared,"request.json")));
            return new JavaScriptSerializer().Deserialize<Dictionary<string,object>>(File.ReadAllText(Path.Combine(shared,"status.json")));
        }
    }
}
