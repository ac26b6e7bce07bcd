/*
 * Drives a borderless, animated setup window that fetches a release manifest, downloads and checks
 * the release archive, then runs the install engine taken from inside that archive. The UI thread
 * owns the Scene: a 15 ms timer advances and repaints it, and mouse and key handlers map window
 * pixels back to its logical coordinates. Start launches a background worker (Run, or RunDemo in
 * demo mode) that reports only through Step, EngineStep, Done and Fail, which post scene changes
 * to the UI thread. The worker and UI share the cancelled, finished and succeeded flags, and the
 * form deletes the temp work folder on close only after a Done.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Drawing;
using System.Net;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;

namespace ValvoVio.WebInstaller
{
    sealed class InstallerForm : Form
    {
        /// <summary>
        /// Read when Start picks the worker and when RunDemo decides whether to fail.
        /// </summary>
        readonly Options options;
        readonly Scene scene;
        /// <summary>
        /// Device pixels per 96-dpi unit; at 144 dpi this is 1.5, so the 420×400 layout becomes a
        /// 630×600 client area.
        /// </summary>
        readonly float px;
        readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
        /// <summary>
        /// One clock serves the animation deltas and the auto-close deadline set by Done.
        /// </summary>
        readonly Stopwatch clock = Stopwatch.StartNew();
        /// <summary>
        /// Fixed folder under the temp path that holds the manifest download, extracted engine and
        /// progress log across runs.
        /// </summary>
        readonly string workDir = Path.Combine(Path.GetTempPath(), "ValvoVioInstaller");
        double lastTick;
        /// <summary>
        /// Timer-tick time in seconds at which the form closes itself; -1 means no close is
        /// pending.
        /// </summary>
        double closeAt = -1;
        /// <summary>
        /// Set on the UI thread and polled by the worker between steps and download chunks, hence
        /// volatile.
        /// </summary>
        volatile bool cancelled;
        Thread worker;
        /// <summary>
        /// Kept so a confirmed cancel in FormClosing can kill the engine the worker is waiting on.
        /// </summary>
        Process engineProcess;
        bool finished;
        bool succeeded;
        /// <summary>
        /// Number of engine steps seen in this run; feeds the progress curve in EngineStep.
        /// </summary>
        int installSteps;

        [DllImport("user32.dll")] static extern bool ReleaseCapture();
        [DllImport("user32.dll")] static extern IntPtr SendMessage(IntPtr hWnd,int msg,IntPtr wParam,IntPtr lParam);
        [DllImport("dwmapi.dll")] static extern int DwmSetWindowAttribute(IntPtr hwnd,int attr,ref int value,int size);

        /// <summary>
        /// Builds the window at the screen's DPI, starts the animation timer and begins the install
        /// as soon as the form is first shown.
        /// </summary>
        public InstallerForm(Options options)
        {
            this.options=options;
            Text=Localizer.Localize("تثبيت ValvoVio","ValvoVio Setup");
            Icon=System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            FormBorderStyle=FormBorderStyle.None;
            StartPosition=FormStartPosition.CenterScreen;
            BackColor=Color.White;
            AutoScaleMode=AutoScaleMode.None;
            KeyPreview=true;
            SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint |
                ControlStyles.OptimizedDoubleBuffer,true);
            // Scale taken from the horizontal DPI of the form's own graphics; every size below is
            // in 96-dpi units times this factor.
            using(var g=CreateGraphics()) px=g.DpiX/96f;
            ClientSize=new Size((int)Math.Round(420*px),(int)Math.Round(400*px));
            scene=new Scene(px);
            scene.Title=Localizer.Localize("جاري التحضير...","Getting ready...");

            timer.Interval=15;
            timer.Tick+=delegate
            {
                // Each tick advances the scene by the real elapsed time rather than the nominal 15
                // ms, so animation speed does not depend on timer jitter.
                double now=clock.Elapsed.TotalSeconds;
                scene.Advance(now-lastTick);
                lastTick=now;
                Invalidate();
                if(closeAt>0 && now>=closeAt)
                {
                    // Cleared before Close so later ticks do not call Close again while the form
                    // is shutting down.
                    closeAt=-1;
                    Close();
                }
            };
            timer.Start();

            Shown+=delegate{ Start(); };
            FormClosing+=delegate(object sender,FormClosingEventArgs e)
            {
                // Asks only while a run is still in progress. A yes sets the flag, and the worker
                // stops at its next check of it; a running engine, which the worker only waits on,
                // is stopped here.
                if(worker!=null && worker.IsAlive && !finished && !cancelled)
                {
                    if(Ask(Localizer.Localize("هل تريد إلغاء التثبيت؟","Cancel the installation?"),
                        MessageBoxButtons.YesNo,MessageBoxIcon.Question)!=DialogResult.Yes)
                        e.Cancel=true;
                    else
                    {
                        cancelled=true;
                        try { engineProcess?.Kill(); } catch(Exception) { }
                    }
                }
            };
            // A failed or cancelled run leaves the work folder in place; only a Done run removes
            // it.
            FormClosed+=delegate{ if(succeeded) CleanUp(); };
        }

        protected override CreateParams CreateParams
        {
            get { CreateParams cp=base.CreateParams; cp.ClassStyle|=0x00020000; return cp; }
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // Asks the desktop compositor for a corner style on the borderless window; the
            // returned code is ignored and the catch covers a missing dwmapi library.
            try { int corners=2; DwmSetWindowAttribute(Handle,33,ref corners,4); }
            catch(Exception) { }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.ScaleTransform(px,px);
            scene.Paint(e.Graphics);
        }

        /// <summary>
        /// Converts a device-pixel point to the scene's 96-dpi coordinates, the inverse of the
        /// scale applied in OnPaint.
        /// </summary>
        PointF Logical(Point p)
        {
            return new PointF(p.X/px,p.Y/px);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            PointF p=Logical(e.Location);
            scene.CloseHover=scene.CloseBox.Contains(p);
            // The two action buttons react only in the Failed phase, matching when OnMouseClick
            // acts on them.
            bool failed=scene.Phase==Phase.Failed;
            scene.PrimaryHover=failed && scene.PrimaryBox.Contains(p);
            scene.SecondaryHover=failed && scene.SecondaryBox.Contains(p);
            Cursor=scene.CloseHover || scene.PrimaryHover || scene.SecondaryHover?Cursors.Hand:Cursors.Default;
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            scene.CloseHover=scene.PrimaryHover=scene.SecondaryHover=false;
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if(e.Button!=MouseButtons.Left) return;
            PointF p=Logical(e.Location);
            // Presses on the close box or active buttons are left alone so the click still reaches
            // OnMouseClick; a drag would take the mouse-up.
            if(scene.CloseBox.Contains(p)) return;
            if(scene.Phase==Phase.Failed && (scene.PrimaryBox.Contains(p) || scene.SecondaryBox.Contains(p))) return;
            // Any other left press is handed to Windows as a title-bar press, which lets the
            // borderless window be dragged.
            ReleaseCapture();
            SendMessage(Handle,0x00A1,(IntPtr)2,IntPtr.Zero);
        }

        protected override void OnMouseClick(MouseEventArgs e)
        {
            base.OnMouseClick(e);
            if(e.Button!=MouseButtons.Left) return;
            PointF p=Logical(e.Location);
            if(scene.CloseBox.Contains(p)) { Close(); return; }
            if(scene.Phase==Phase.Failed && scene.PrimaryBox.Contains(p)) { Start(); return; }
            if(scene.Phase==Phase.Failed && scene.SecondaryBox.Contains(p)) Close();
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            // Escape goes through Close, so the FormClosing confirmation still applies while a run
            // is active.
            if(e.KeyCode==Keys.Escape) { Close(); return; }
            if(e.KeyCode==Keys.Return && scene.Phase==Phase.Failed) Start();
        }

        DialogResult Ask(string text,MessageBoxButtons buttons,MessageBoxIcon icon)
        {
            MessageBoxOptions rtl=Localizer.Arabic ? MessageBoxOptions.RtlReading | MessageBoxOptions.RightAlign : 0;
            // The second button is the default, so Enter on a Yes/No prompt answers No.
            return MessageBox.Show(this,text,"ValvoVio",buttons,icon,MessageBoxDefaultButton.Button2,rtl);
        }

        /// <summary>
        /// Resets per-run state and starts a new worker; also used by Try again, so a run can
        /// follow a failed one.
        /// </summary>
        void Start()
        {
            finished=false;
            cancelled=false;
            installSteps=0;
            scene.SetPhase(Phase.Running);
            scene.Detail="";
            worker=new Thread(options.Demo ? RunDemo : new ThreadStart(Run));
            worker.IsBackground=true;
            worker.Start();
        }

        /// <summary>
        /// Posts the update to the UI thread without waiting; a worker report that arrives after
        /// the window is gone is dropped.
        /// </summary>
        void Ui(Action update)
        {
            if(IsDisposed) return;
            try { BeginInvoke(update); } catch(InvalidOperationException) { }
        }

        void Step(string text,string sub="",float progress=-1)
        {
            Ui(delegate
            {
                scene.Title=text;
                scene.Detail=sub;
                // Progress is passed through unchanged; -1 is what callers get when they give
                // none.
                scene.Progress=progress;
            });
        }

        void Run()
        {
            try
            {
                Directory.CreateDirectory(workDir);
                Step(Localizer.Localize("جاري البحث عن أحدث إصدار...","Looking for the latest version..."));
                // The manifest is fetched fresh each run; any network failure ends in the
                // WebException branch below.
                ReleaseManifest manifest=ReleaseManifest.Parse(DownloadText(BuildConfig.ManifestUrl));

                string installed=InstalledVersion();
                if(installed.Length>0 && CompareVersions(installed,manifest.Version)>=0)
                {
                    bool again=false;
                    // Invoke waits for the answer, so again is set before the worker reads it.
                    Invoke(new Action(delegate
                    {
                        again=Ask(Localizer.Localize(
                            "ValvoVio مثبّت بالفعل بأحدث إصدار ("+installed+").\nهل تريد إعادة تثبيته؟",
                            "ValvoVio "+installed+" is already installed, the latest version.\nInstall it again?"),
                            MessageBoxButtons.YesNo,MessageBoxIcon.Information)==DialogResult.Yes;
                    }));
                    if(!again)
                    {
                        Done(Localizer.Localize("ValvoVio محدّث بالفعل","ValvoVio is up to date"),
                            Localizer.Localize("الإصدار المثبّت: ","Installed version: ")+installed);
                        return;
                    }
                }

                // Updates released after the end of support are not installed.
                string supportUntil=LicenseSupportUntil();
                // All four conditions must hold; a missing or unparsable date, no license data, or
                // no installed copy lets the install go ahead.
                if(installed.Length>0 && supportUntil.Length>0 &&
                   DateTime.TryParse(supportUntil,out DateTime support) &&
                   DateTime.TryParse(manifest.PublishedAt,out DateTime released) &&
                   released.ToUniversalTime()>support.ToUniversalTime())
                {
                    Invoke(new Action(delegate
                    {
                        Ask(Localizer.Localize(
                            "اشتراك الدعم والتحديثات انتهى يوم "+support.ToString("yyyy-MM-dd")+
                            ".\nالإصدار "+manifest.Version+" صدر بعد هذا التاريخ، لذلك لن يتم تثبيته.\nالبرنامج الحالي ("+
                            installed+") يفضل شغال عادي. جدّد الدعم من GarneNor للحصول على التحديثات.",
                            "Support and updates ended on "+support.ToString("yyyy-MM-dd")+
                            ".\nVersion "+manifest.Version+" came out after that date, so it won't be installed.\n"+
                            "Your current version ("+installed+") keeps working. Renew support with GarneNor to get updates."),
                            MessageBoxButtons.OK,MessageBoxIcon.Information);
                    }));
                    // Passing false gives the longer 4.5 s close delay so the message can be read;
                    // Done still marks the run succeeded.
                    Done(Localizer.Localize("التحديث يحتاج تجديد الدعم","Updates need renewed support"),
                        Localizer.Localize("الإصدار المثبّت: ","Installed version: ")+installed,false);
                    return;
                }

                // Sanitize keeps the version from adding path characters to the file name, e.g.
                // "1.2.3+b" becomes "1.2.3_b".
                string zip=Path.Combine(workDir,"ValvoVio-"+Sanitize(manifest.Version)+".zip");
                DownloadVerified(manifest,zip);

                // Progress bands: download fills 0 to 0.75, preparation shows 0.76, the engine
                // climbs from there toward 0.99, and Done sets 1.
                Step(Localizer.Localize("جاري تجهيز التثبيت...","Preparing to install..."),"",0.76f);
                string engine=Path.Combine(workDir,"ValvoVioInstallEngine.exe");
                using(ZipArchive archive=ZipFile.OpenRead(zip))
                {
                    ZipArchiveEntry entry=archive.GetEntry("ValvoVioInstallEngine.exe");
                    if(entry==null) throw new InstallerException(Localizer.Localize(
                        "حزمة الإصدار لا تحتوي على أداة التثبيت.","The release package has no installer engine."));
                    // Overwrites any engine left by an earlier run.
                    entry.ExtractToFile(engine,true);
                }

                RunEngine(engine,zip,manifest.Version);
                TryDelete(zip);
                TryDelete(engine);
                Done(Localizer.Localize("تم تثبيت ValvoVio","ValvoVio is installed"),
                    Localizer.Localize("البرنامج بيفتح في المتصفح دلوقتي.","It is opening in your browser now."));
            }
            catch(Exception ex)
            {
                // A confirmed cancel makes the worker throw (download) or the engine fail, so
                // errors after cancelling are not reported.
                if(cancelled) return;
                // Installer messages are shown as written, network errors get a connection hint
                // before the raw message, and anything else shows its own message.
                string message=ex is InstallerException ? ex.Message :
                    ex is WebException ? Localizer.Localize(
                        "تعذر الاتصال بخادم التحميل. تأكد من اتصال الإنترنت ثم أعد المحاولة.",
                        "Couldn't reach the download server. Check the internet connection and try again.")+"\n"+ex.Message :
                    ex.Message;
                Fail(message);
            }
        }

        /// <summary>
        /// Plays the same screens with fixed timings and no network or disk work: 1.8 s lookup, 6 s
        /// of download ticks every 80 ms, then seven steps 700 ms apart.
        /// </summary>
        void RunDemo()
        {
            Step(Localizer.Localize("جاري البحث عن أحدث إصدار...","Looking for the latest version..."));
            Thread.Sleep(1800);
            const string version="3.6.2";
            const double sizeMb=142.4;
            var clock=Stopwatch.StartNew();
            while(clock.Elapsed.TotalSeconds<6.0)
            {
                if(cancelled) return;
                double t=clock.Elapsed.TotalSeconds/6.0;
                Step(Localizer.Localize("جاري تحميل ValvoVio "+version,"Downloading ValvoVio "+version),
                    string.Format(Localizer.Localize("{0:0.0} من {1:0.0} ميجابايت  •  {2:0.0} ميجابايت/ث","{0:0.0} of {1:0.0} MB  •  {2:0.0} MB/s"),sizeMb*t,sizeMb,23.7),
                    0.75f*(float)t);
                Thread.Sleep(80);
            }
            if(options.DemoFail)
            {
                Fail(Localizer.Localize("تعذر الاتصال بخادم التحميل. تأكد من اتصال الإنترنت ثم أعد المحاولة.",
                    "Couldn't reach the download server. Check the internet connection and try again."));
                return;
            }
            // The step labels are only in Arabic because EngineStep shows a fixed English line
            // instead of the step text.
            string[] steps={
                "إيقاف النسخة العاملة إن وجدت...","نسخ ملفات البرنامج...","فحص ملفات التشغيل...",
                "حفظ الإعدادات...","تسجيل خدمة ويندوز...","إنشاء الاختصارات...","تشغيل الخدمة..."};
            for(int i=0;i<steps.Length;i++)
            {
                if(cancelled) return;
                EngineStep(version,steps[i]);
                Thread.Sleep(700);
            }
            Done(Localizer.Localize("تم تثبيت ValvoVio","ValvoVio is installed"),
                Localizer.Localize("البرنامج بيفتح في المتصفح دلوقتي.","It is opening in your browser now."));
        }

        // ----- license reading (read only) ---------------------------

        internal static string LicenseSupportUntil()
        {
            try
            {
                string dir=Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                string file=Path.Combine(Path.Combine(dir,"ValvoVio"),"valvovio.lic");
                if(!File.Exists(file)) return "";
                var lines=new List<string>();
                foreach(var line in File.ReadAllText(file).Split('\n'))
                {
                    // Armour lines starting with "-----" and blank lines are dropped, and the rest
                    // are joined into one string.
                    if(line.StartsWith("-----") || line.Trim().Length==0) continue;
                    lines.Add(line.Trim());
                }
                // Only the part before the first dot is decoded, as Base64 into UTF-8 JSON.
                string payload=string.Join("",lines.ToArray()).Split('.')[0];
                byte[] bytes=Convert.FromBase64String(payload);
                string json=Encoding.UTF8.GetString(bytes);
                var serializer=new JavaScriptSerializer();
                var map=serializer.Deserialize<Dictionary<string,object>>(json);
                // A license with trial set to true is treated like no license, so no support date
                // applies.
                if(map.TryGetValue("trial",out object trial) && trial is bool && (bool)trial) return "";
                return map.TryGetValue("support_until",out object until) && until!=null ? Convert.ToString(until) : "";
            }
            catch { return ""; }
        }

        // ----- network ------------------------------------------------

        internal static string DownloadText(string url)
        {
            // A tick-based query value is appended, with ? or & as the URL needs, together with
            // the no-cache header, so each call asks for a new copy.
            var request=(HttpWebRequest)WebRequest.Create(url+(url.Contains("?")?"&":"?")+"t="+DateTime.UtcNow.Ticks);
            request.UserAgent="ValvoVioInstaller";
            request.Headers[HttpRequestHeader.CacheControl]="no-cache";
            request.Timeout=30000;
            using(var response=(HttpWebResponse)request.GetResponse())
            using(var reader=new StreamReader(response.GetResponseStream(),Encoding.UTF8))
                return reader.ReadToEnd();
        }

        /// <summary>
        /// Streams the archive to target while hashing it, failing on cancel, oversize, short
        /// length or hash mismatch; on any failure the partial file stays in the work folder.
        /// </summary>
        void DownloadVerified(ReleaseManifest manifest,string target)
        {
            var request=(HttpWebRequest)WebRequest.Create(manifest.Url);
            request.UserAgent="ValvoVioInstaller";
            request.Timeout=30000;
            request.ReadWriteTimeout=60000;
            using(var response=(HttpWebResponse)request.GetResponse())
            using(var input=response.GetResponseStream())
            using(var output=new FileStream(target,FileMode.Create,FileAccess.Write))
            using(var sha=SHA256.Create())
            {
                byte[] buffer=new byte[81920];
                long total=0;
                var clock=Stopwatch.StartNew();
                long lastShown=0;
                int read;
                // Each chunk is written and hashed in the same pass, so no second read of the file
                // is needed.
                while((read=input.Read(buffer,0,buffer.Length))>0)
                {
                    if(cancelled) throw new OperationCanceledException();
                    output.Write(buffer,0,read);
                    sha.TransformBlock(buffer,0,read,null,0);
                    total+=read;
                    // Stops as soon as the count passes the manifest size instead of reading the
                    // rest of an oversized response.
                    if(total>manifest.Size) throw new InstallerException(Localizer.Localize(
                        "حجم الملف المحمّل أكبر من المتوقع. تم إيقاف التثبيت.","The download is larger than expected. Setup stopped."));
                    // Updates at most every 100 ms, plus once when the expected size is reached,
                    // so the UI queue is not flooded.
                    if(clock.ElapsedMilliseconds-lastShown>=100 || total>=manifest.Size)
                    {
                        lastShown=clock.ElapsedMilliseconds;
                        // The time floor of 0.5 s keeps early speeds sane: 10 MB after 0.2 s shows
                        // 20 MB/s, not 50.
                        double speed=total/1048576.0/Math.Max(0.5,clock.Elapsed.TotalSeconds);
                        Step(Localizer.Localize("جاري تحميل ValvoVio ","Downloading ValvoVio ")+manifest.Version,
                            string.Format(Localizer.Localize("{0:0.0} من {1:0.0} ميجابايت  •  {2:0.0} ميجابايت/ث","{0:0.0} of {1:0.0} MB  •  {2:0.0} MB/s"),total/1048576.0,manifest.Size/1048576.0,speed),
                            0.75f*total/Math.Max(1L,manifest.Size));
                    }
                }
                sha.TransformFinalBlock(buffer,0,0);
                if(total!=manifest.Size) throw new InstallerException(Localizer.Localize(
                    "لم يكتمل تحميل الملف. أعد المحاولة.","The download didn't finish. Try again."));
                string actual=BitConverter.ToString(sha.Hash).Replace("-","").ToLowerInvariant();
                // Compared case-sensitively against the lowercase hex digest built above.
                if(actual!=manifest.Sha256) throw new InstallerException(Localizer.Localize(
                    "الملف المحمّل لا يطابق بصمة الإصدار الموقّعة. تم إيقاف التثبيت حفاظاً على أمان جهازك.",
                    "The download doesn't match the signed release. Setup stopped to keep your PC safe."));
            }
        }

        /// <summary>
        /// Runs the engine silently on the archive and follows its progress file until exit;
        /// success needs exit code 0 and a final line of exactly DONE.
        /// </summary>
        void RunEngine(string engine,string zip,string version)
        {
            string progressFile=Path.Combine(workDir,"progress.log");
            // A stale log from an earlier run is removed so its lines are not mistaken for this
            // run's progress.
            TryDelete(progressFile);
            // Empty text shows the installing heading without counting a step.
            EngineStep(version,"");

            var startInfo=new ProcessStartInfo(engine,
                "--silent --payload \""+zip+"\" --progress \""+progressFile+"\"");
            startInfo.UseShellExecute=false;
            startInfo.CreateNoWindow=true;
            startInfo.WorkingDirectory=workDir;
            string lastLine="";
            using(var process=engineProcess=Process.Start(startInfo))
            {
                while(!process.WaitForExit(300))
                    lastLine=ShowEngineProgress(progressFile,version,lastLine);
                // One more read after exit picks up lines written just before the engine quit.
                lastLine=ShowEngineProgress(progressFile,version,lastLine);
                // An "ERROR:" last line supplies the message shown to the user, without its
                // prefix.
                if(lastLine.StartsWith("ERROR:")) throw new InstallerException(lastLine.Substring(6));
                if(process.ExitCode!=0 || lastLine!="DONE")
                    throw new InstallerException(Localizer.Localize("لم يكتمل التثبيت (رمز "+process.ExitCode+").",
                        "The installation didn't finish (code "+process.ExitCode+")."));
            }
        }

        void EngineStep(string version,string text)
        {
            if(text.Length>0) installSteps++;
            // Eases toward 0.99 without reaching it: 0 steps gives 0.76, 3 gives about 0.905, 7
            // gives about 0.968.
            float progress=0.76f+0.23f*(1f-(float)Math.Exp(-installSteps/3.0));
            Step(Localizer.Localize("جاري تثبيت ValvoVio "+version+"...","Installing ValvoVio "+version+"..."),
                Localizer.Arabic ? text : "This takes a minute or two.",progress);
        }

        /// <summary>
        /// Rereads the whole log and returns its last non-blank trimmed line, counting a step only
        /// when that line changed and starts with "STEP:".
        /// </summary>
        string ShowEngineProgress(string file,string version,string previous)
        {
            string last=previous;
            try
            {
                if(!File.Exists(file)) return previous;
                // Shared read-write access lets the engine keep writing while the file is read.
                using(var stream=new FileStream(file,FileMode.Open,FileAccess.Read,FileShare.ReadWrite))
                using(var reader=new StreamReader(stream,Encoding.UTF8))
                {
                    string line;
                    while((line=reader.ReadLine())!=null)
                    {
                        if(line.Trim().Length>0) last=line.Trim();
                    }
                }
            }
            catch(IOException) { return previous; }
            if(last!=previous && last.StartsWith("STEP:")) EngineStep(version,last.Substring(5));
            return last;
        }

        /// <summary>
        /// Marks the run finished and succeeded at once on the worker thread, then shows the result
        /// and schedules an automatic close 3.2 s or 4.5 s later.
        /// </summary>
        void Done(string title,string sub,bool installedNow=true)
        {
            finished=true;
            succeeded=true;
            Ui(delegate
            {
                scene.Title=title;
                scene.Detail=sub;
                scene.Progress=1;
                scene.SetPhase(Phase.Done);
                closeAt=clock.Elapsed.TotalSeconds+(installedNow ? 3.2 : 4.5);
            });
        }

        /// <summary>
        /// Leaves succeeded false, so the work folder survives, and shows the retry and close
        /// buttons.
        /// </summary>
        void Fail(string message)
        {
            finished=true;
            Ui(delegate
            {
                scene.Title=Localizer.Localize("تعذر إكمال التثبيت","Setup couldn't finish");
                // Long messages are cut to 160 characters plus an ellipsis so they fit the detail
                // area.
                scene.Detail=message.Length>160 ? message.Substring(0,160)+"…" : message;
                scene.PrimaryLabel=Localizer.Localize("إعادة المحاولة","Try again");
                scene.SecondaryLabel=Localizer.Localize("إغلاق","Close");
                scene.SetPhase(Phase.Failed);
            });
        }

        void CleanUp()
        {
            // Removes the whole work folder recursively; errors are ignored.
            try { if(Directory.Exists(workDir)) Directory.Delete(workDir,true); }
            catch(Exception) { }
        }

        /// <summary>
        /// Searches the 64-bit view, checking "ValvoVio" before "BioRatib"; the first non-empty
        /// DisplayVersion wins. "" means not installed, which skips both the reinstall prompt and
        /// the support check.
        /// </summary>
        internal static string InstalledVersion()
        {
            try
            {
                // The 64-bit view is opened explicitly so a 32-bit process is not redirected to
                // the 32-bit uninstall entries.
                using(var baseKey=RegistryKey.OpenBaseKey(RegistryHive.LocalMachine,RegistryView.Registry64))
                {
                    foreach(string name in new[] { "ValvoVio", "BioRatib" })
                    {
                        using(var key=baseKey.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\"+name))
                        {
                            string ver=key==null ? "" : Convert.ToString(key.GetValue("DisplayVersion")??"");
                            if(ver.Length>0) return ver;
                        }
                    }
                    return "";
                }
            }
            catch(Exception) { return ""; }
        }

        /// <summary>
        /// Compares numerically when both sides parse as versions, so "3.6.2" sorts below "3.10.0",
        /// and falls back to ordinal text order otherwise.
        /// </summary>
        internal static int CompareVersions(string a,string b)
        {
            Version va,vb;
            if(Version.TryParse(Numeric(a),out va) && Version.TryParse(Numeric(b),out vb))
                return va.CompareTo(vb);
            return string.CompareOrdinal(a,b);
        }

        /// <summary>
        /// Drops any "-" or "+" suffix and adds ".0" to single numbers so Version.TryParse accepts
        /// them: "3-beta" becomes "3.0", and "3.6.2-rc" compares equal to "3.6.2".
        /// </summary>
        static string Numeric(string version)
        {
            string v=(version??"").Split('-','+')[0];
            return v.Contains(".") ? v : v+".0";
        }

        /// <summary>
        /// Replaces every character other than letters, digits, '.' and '-' with '_'.
        /// </summary>
        internal static string Sanitize(string value)
        {
            var sb=new StringBuilder();
            foreach(char c in value) sb.Append(char.IsLetterOrDigit(c) || c=='.' || c=='-' ? c : '_');
            return sb.ToString();
        }

        /// <summary>
        /// Deletes the file if present and ignores any error, so cleanup never fails a run.
        /// </summary>
        internal static void TryDelete(string path)
        {
            try { if(File.Exists(path)) File.Delete(path); } catch(Exception) { }
        }
    }
}
