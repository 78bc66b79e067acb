/*
 * Keeps the machine awake from a tray icon. A single running instance owns the icon: a left click
 * toggles the awake state, and the context menu is rebuilt each time it opens. Every state change
 * goes through Set, which reapplies the execution-state flags, rearms the end timer, swaps the
 * icon and tooltip, and saves settings. A timed or app-bound period can end with a 60-second
 * confirmation window before suspend, hibernate or shutdown. Later launches signal the running
 * instance through a named event, and background threads post their work back through the captured
 * UI context.
 */
namespace SolreTor
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Drawing;
    using System.Drawing.Drawing2D;
    using System.IO;
    using System.Linq;
    using System.Media;
    using System.Runtime.InteropServices;
    using System.Threading;
    using System.Windows.Forms;
    using Microsoft.Win32;

    internal static class Program
    {
        /// <summary>
        /// Per-user Run key. The SolreTor value holds the quoted executable path plus --tray, so a
        /// start at login comes up quietly.
        /// </summary>
        const string RUN = @"Software\Microsoft\Windows\CurrentVersion\Run";

        static NotifyIcon tray;
        static Icon iconOff, iconOn;
        static bool on, display;
        /// <summary>
        /// End of a timed period. It is null both for the indefinite mode and for the mode that
        /// waits on an app.
        /// </summary>
        static DateTime? until;
        /// <summary>
        /// Title of the watched window. WatchApp's exit callback compares against it to tell
        /// whether the user has switched modes since.
        /// </summary>
        static string app;
        /// <summary>
        /// Index into Logic.AFTER. Do maps 1 to suspend, 2 to hibernate and 3 to shutdown, and 0
        /// does nothing; it is reset to 0 whenever awake turns off.
        /// </summary>
        static int after;
        /// <summary>
        /// WinForms timer, so its Tick runs on the UI thread and can touch the tray directly.
        /// </summary>
        static readonly System.Windows.Forms.Timer endTimer = new System.Windows.Forms.Timer();
        static SynchronizationContext ui;
        /// <summary>
        /// Set only by --sample-finish. It makes Finish render its window to this file and exit
        /// instead of counting down.
        /// </summary>
        static string samplePath;

        [DllImport("kernel32.dll")] static extern uint SetThreadExecutionState(uint flags);
        [DllImport("kernel32.dll")] static extern bool SetProcessWorkingSetSize(IntPtr p, IntPtr min, IntPtr max);
        [DllImport("shell32.dll")] static extern int SetCurrentProcessExplicitAppUserModelID([MarshalAs(UnmanagedType.LPWStr)] string id);
        [DllImport("user32.dll")] static extern bool DestroyIcon(IntPtr h);
        [DllImport("powrprof.dll")] static extern bool SetSuspendState(bool hibernate, bool force, bool disableWake);

        static void Trim()
        {
            // Passing -1 for both sizes asks Windows to trim the working set. Any failure is
            // ignored.
            try { SetProcessWorkingSetSize(Process.GetCurrentProcess().Handle, new IntPtr(-1), new IntPtr(-1)); }
            catch (Exception) { }
        }

        static string Dir { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SolreTor"); } }

        /// <summary>
        /// Single path for every state change. Turning off clears until and app so stale values
        /// cannot leak into labels or the app-exit check.
        /// </summary>
        static void Set(bool v, DateTime? end, string appName)
        {
            on = v;
            until = v ? end : null;
            app = v ? appName : null;
            SetThreadExecutionState(Logic.Flags(on, display));
            // The timer is stopped before rearming so that a previous deadline cannot fire after a
            // mode change.
            endTimer.Stop();
            // The tick handler re-checks the deadline and rearms if it has not been reached, so
            // this interval need not cover the whole period at once.
            if (on && until.HasValue) { endTimer.Interval = Logic.TimerMs(until.Value, DateTime.Now); endTimer.Start(); }
            tray.Icon = on ? iconOn : iconOff;
            // Clearing after here means the tooltip built below never shows an after-action once
            // awake is off.
            if (!v) after = 0;
            string tip = Logic.Label(on, until, app, DateTime.Now) + (Logic.AfterApplies(after, until, app) ? " " + Logic.AfterLabel(after) : "");
            // NotifyIcon text is limited to 63 characters, so an overlong tip falls back to a
            // short fixed text chosen by the state.
            tray.Text = ("ネコおきてる：" + tip).Length > 63 ? (on ? "ネコおきてる：おきてる" : "ネコおきてる：ふつう") : "ネコおきてる：" + tip;
            // Only display and battery are persisted; the awake state itself is not.
            Save();
        }

        static void Toggle()
        {
            // Turning on from a click always means indefinite, so any timer or watched app is
            // dropped.
            if (on) Set(false, null, null); else Set(true, null, null);
            tray.ShowBalloonTip(1500, "ネコおきてる",
                on ? "おきてます（スリープしません）" + (display ? "。画面も消しません" : "") : "ふつうに戻しました", ToolTipIcon.None);
        }

        // おきてる時は、アイコンの右下に白い縁取りの緑の◯を重ねる
        static Icon Mark(Icon baseIcon, bool awake)
        {
            // The marker is scaled to the bitmap width. For a 32 px icon d is 13, giving a white
            // disk 14 px wide at 18 and a green disk 12 px wide at 19. The off variant is just an
            // unmarked copy.
            using (Bitmap b = baseIcon.ToBitmap())
            {
                using (Graphics g = Graphics.FromImage(b))
                {
                    g.SmoothingMode = SmoothingMode.AntiAlias;
                    int s = b.Width;
                    int d = s * 5 / 12;
                    if (awake)
                    {
                        g.FillEllipse(Brushes.White, s - d - 1, s - d - 1, d + 1, d + 1);
                        using (SolidBrush gr = new SolidBrush(Color.FromArgb(46, 160, 67)))
                            g.FillEllipse(gr, s - d, s - d, d - 1, d - 1);
                    }
                }
                // GetHicon creates an unmanaged handle. The clone is returned and the temporary
                // handle destroyed so it is not leaked.
                IntPtr h = b.GetHicon();
                Icon copy = (Icon)Icon.FromHandle(h).Clone();
                DestroyIcon(h);
                return copy;
            }
        }

        static ContextMenuStrip Menu()
        {
            ContextMenuStrip m = new ContextMenuStrip();
            // Rebuilding on every Opening keeps the header, checkmarks and process list current.
            m.Opening += (s, e) => Build(m);
            return m;
        }

        static void Build(ContextMenuStrip m)
        {
            m.Items.Clear();
            ToolStripMenuItem now = new ToolStripMenuItem(Logic.Label(on, until, app, DateTime.Now) + (Logic.AfterApplies(after, until, app) ? " " + Logic.AfterLabel(after) : "")) { Enabled = false };
            m.Items.Add(now);
            m.Items.Add(new ToolStripSeparator());
            ToolStripMenuItem ever = new ToolStripMenuItem("☕ ずっとおきてる", null, (s, e) => Set(true, null, null));
            // Checked only in the indefinite mode, that is, with no deadline and no watched app.
            ever.Checked = on && !until.HasValue && app == null;
            m.Items.Add(ever);
            int[] mins = { 30, 60, 120, 240 };
            foreach (int mm in mins)
            {
                // For example, 30 becomes "30分" and 120 becomes "2時間". The deadline is computed
                // when the item is clicked, not when the menu is built.
                string name = mm < 60 ? mm + "分" : (mm / 60) + "時間";
                m.Items.Add(new ToolStripMenuItem("⏱ " + name + "だけおきてる", null, (s, e) => Set(true, DateTime.Now.AddMinutes(mm), null)));
            }
            m.Items.Add(new ToolStripMenuItem("🕘 時間・時刻を決める…（例: 25分、18:30）", null, (s, e) => AskTime()));
            ToolStripMenuItem apps = new ToolStripMenuItem("📦 このアプリが終わるまでおきてる");
            // Lists processes that have a main window with a title, excluding this one. A process
            // whose properties throw, for instance because it just exited, is skipped. The list is
            // sorted by name and capped at 25.
            var procs = Process.GetProcesses().Where(p =>
            {
                try { return p.MainWindowHandle != IntPtr.Zero && p.MainWindowTitle.Length > 0 && p.Id != Process.GetCurrentProcess().Id; }
                catch (Exception) { return false; }
            }).OrderBy(p => p.ProcessName).Take(25);
            foreach (var pr in procs)
            {
                string title = pr.MainWindowTitle.Length > 40 ? pr.MainWindowTitle.Substring(0, 40) + "…" : pr.MainWindowTitle;
                // The truncated title becomes the identity WatchApp compares against, so two
                // processes with the same shortened title would match each other.
                apps.DropDownItems.Add(title + "（" + pr.ProcessName + "）", null, (s, e) => WatchApp(pr, title));
            }
            if (apps.DropDownItems.Count == 0) apps.Enabled = false;
            m.Items.Add(apps);
            ToolStripMenuItem afterm = new ToolStripMenuItem("⏻ 終わったら（時間・アプリの時）");
            for (int i = 0; i < Logic.AFTER.Length; i++)
            {
                // A copy of the loop variable, because a for variable is shared across iterations
                // and every lambda would otherwise see its final value.
                int keep = i;
                // When awake, calling Set again refreshes the tooltip. When off, the choice is
                // only stored until the next Set(true).
                ToolStripMenuItem it = new ToolStripMenuItem(Logic.AFTER[i] + (i > 0 ? "（60秒前に知らせます）" : ""), null, (s, e) => { after = keep; if (on) Set(true, until, app); });
                it.Checked = after == i;
                afterm.DropDownItems.Add(it);
            }
            m.Items.Add(afterm);
            m.Items.Add(new ToolStripMenuItem("🌙 ふつうに戻す（スリープしてよい）", null, (s, e) => Set(false, null, null)) { Enabled = on });
            m.Items.Add(new ToolStripSeparator());
            m.Items.Add(new ToolStripMenuItem("画面も消さない", null, (s, e) => { display = !display; if (on) Set(true, until, app); else Save(); }) { Checked = display });
            // Toggles the threshold between 0, which disables the check, and 20 percent.
            m.Items.Add(new ToolStripMenuItem("電池が20%を切ったら、ふつうに戻す", null, (s, e) => { battery = battery > 0 ? 0 : 20; Save(); }) { Checked = battery > 0 });
            m.Items.Add(new ToolStripMenuItem("Windowsの起動時に開く", null, (s, e) => SetStartup(!IsStartup())) { Checked = IsStartup() });
            m.Items.Add("♥ ハナソフトを応援する", null, (s, e) => { try { Process.Start("https://vendor.example/awake/#support"); } catch (Exception) { } });
            m.Items.Add(new ToolStripSeparator());
            // Set(false) runs before exiting so normal sleep is restored. Hiding the tray first
            // keeps a dead icon from lingering.
            m.Items.Add("終わる", null, (s, e) => { Set(false, null, null); tray.Visible = false; Application.Exit(); });
        }

        /// <summary>
        /// Enters awake mode tied to the title, then blocks a background thread until the process
        /// exits and posts the result back to the UI thread. If WaitForExit throws, that is treated
        /// the same as an exit.
        /// </summary>
        static void WatchApp(Process p, string title)
        {
            Set(true, null, title);
            new Thread(() =>
            {
                try { p.WaitForExit(); } catch (Exception) { }
                ui.Post(_ =>
                {
                    if (app == title)
                    {
                        // The action is read before Set(false), because Set resets after to 0.
                        int a = Logic.AfterApplies(after, until, app) ? after : 0;
                        Set(false, null, null);
                        tray.ShowBalloonTip(3000, "ネコおきてる", "「" + title + "」が終わったので、ふつうに戻しました", ToolTipIcon.None);
                        Finish(a);
                    }
                }, null);
            }) { IsBackground = true }.Start();
        }

        // おきてるのが終わるとき：60秒のカウントを刻む確認の窓
        static void Finish(int a)
        {
            // An action of 0 shows nothing. Otherwise the label counts down from 60 in one-second
            // ticks, and reaching 0 runs the action.
            if (a <= 0) return;
            int left = 60;
            Form f = new Form
            {
                Text = "ネコおきてる",
                FormBorderStyle = FormBorderStyle.FixedDialog,
                MaximizeBox = false,
                MinimizeBox = false,
                StartPosition = FormStartPosition.CenterScreen,
                ClientSize = new Size(340, 120),
                Font = new Font("Yu Gothic UI", 11f),
                TopMost = true,
                BackColor = Color.FromArgb(255, 251, 240),
                ShowInTaskbar = true
            };
            Label l = new Label { Text = Logic.Countdown(a, left), AutoSize = false, Location = new Point(12, 14), Size = new Size(316, 40), TextAlign = ContentAlignment.MiddleCenter, Font = new Font("Yu Gothic UI", 13f, FontStyle.Bold) };
            Button no = new Button { Text = "やめる", Location = new Point(70, 70), Size = new Size(100, 34), DialogResult = DialogResult.Cancel };
            Button yes = new Button { Text = "今すぐ", Location = new Point(180, 70), Size = new Size(100, 34) };
            f.Controls.AddRange(new Control[] { l, no, yes });
            f.CancelButton = no;
            // Enter is mapped to cancel as well, so only the "今すぐ" button or the countdown
            // reaching zero triggers the action.
            f.AcceptButton = no;
            System.Windows.Forms.Timer t = new System.Windows.Forms.Timer { Interval = 1000 };
            bool go = false;
            t.Tick += (s, e) => { left--; l.Text = Logic.Countdown(a, left); if (left <= 0) { go = true; f.Close(); } };
            yes.Click += (s, e) => { go = true; f.Close(); };
            no.Click += (s, e) => f.Close();
            // Every close path ends here. Closing from the title bar leaves go false and counts as
            // cancelling.
            f.FormClosed += (s, e) => { t.Stop(); if (go) Do(a); else tray.ShowBalloonTip(2000, "ネコおきてる", "やめました", ToolTipIcon.None); };
            // Sample mode places the window off-screen, saves a picture of it once shown and ends
            // the process; the countdown timer is never started.
            if (samplePath != null)
            {
                f.StartPosition = FormStartPosition.Manual;
                f.Location = new Point(-5000, -5000);
                f.Shown += (s, e) => { Application.DoEvents(); Bitmap bmp = new Bitmap(f.Width, f.Height); f.DrawToBitmap(bmp, new Rectangle(0, 0, f.Width, f.Height)); bmp.Save(samplePath); Environment.Exit(0); };
                f.Show();
                return;
            }
            f.Shown += (s, e) => { f.Activate(); t.Start(); };
            f.Show();
        }

        static void Do(int a)
        {
            try
            {
                // The flags passed to SetSuspendState are hibernate, force and disableWake, so 1
                // sleeps and 2 hibernates. 3 shuts down immediately.
                if (a == 1) SetSuspendState(false, false, false);
                else if (a == 2) SetSuspendState(true, false, false);
                else if (a == 3) Process.Start(new ProcessStartInfo("shutdown.exe", "/s /t 0") { CreateNoWindow = true, UseShellExecute = false });
            }
            catch (Exception) { tray.ShowBalloonTip(3000, "ネコおきてる", "できませんでした", ToolTipIcon.Warning); }
        }

        /// <summary>
        /// Modal dialog. FormClosing vetoes OK while Logic.Until cannot read the text and shows an
        /// error, whereas cancelling always closes.
        /// </summary>
        static void AskTime()
        {
            using (Form f = new Form
            {
                Text = "ネコおきてる",
                FormBorderStyle = FormBorderStyle.FixedDialog,
                MaximizeBox = false,
                MinimizeBox = false,
                StartPosition = FormStartPosition.CenterScreen,
                ClientSize = new Size(300, 110),
                Font = new Font("Yu Gothic UI", 10f),
                TopMost = true,
                BackColor = Color.FromArgb(255, 251, 240)
            })
            {
                Label l = new Label { Text = "どれだけ？（例: 25分、1時間30分、18:30、23時）", AutoSize = true, Location = new Point(12, 12) };
                // The default is the next full hour; at 14:20 the box shows "15:00".
                TextBox t = new TextBox { Location = new Point(12, 38), Width = 276, Text = DateTime.Now.AddHours(1).ToString("H:00") };
                Button ok = new Button { Text = "決める", Location = new Point(132, 72), Width = 75, DialogResult = DialogResult.OK };
                Button no = new Button { Text = "やめる", Location = new Point(213, 72), Width = 75, DialogResult = DialogResult.Cancel };
                Label err = new Label { ForeColor = Color.Firebrick, AutoSize = true, Location = new Point(12, 76) };
                f.Controls.AddRange(new Control[] { l, t, ok, no, err });
                f.AcceptButton = ok;
                f.CancelButton = no;
                f.FormClosing += (s, e) =>
                {
                    if (f.DialogResult == DialogResult.OK && !Logic.Until(t.Text, DateTime.Now).HasValue) { err.Text = "読めません"; e.Cancel = true; }
                };
                // The text is parsed again with a fresh clock, because time has passed since
                // validation.
                if (f.ShowDialog() == DialogResult.OK) Set(true, Logic.Until(t.Text, DateTime.Now), null);
            }
        }

        /// <summary>
        /// Battery threshold in percent, where 0 disables the check. The default of 20 is
        /// overwritten by Load when the file has a battery line.
        /// </summary>
        static int battery = 20;

        // 電力の状態が変わったとき
        static void OnPower(object s, PowerModeChangedEventArgs e)
        {
            // Power events matter only while awake. BatteryLifePercent is a fraction from 0 to 1,
            // passed as-is together with the threshold.
            if (!on) return;
            PowerStatus p = SystemInformation.PowerStatus;
            if (Logic.BatteryStop(p.PowerLineStatus == PowerLineStatus.Offline, p.BatteryLifePercent, battery))
            {
                Set(false, null, null);
                tray.ShowBalloonTip(4000, "ネコおきてる", "電池が少なくなったので、ふつうに戻しました", ToolTipIcon.Warning);
            }
        }

        static void Load()
        {
            try
            {
                foreach (string l in File.ReadAllLines(Path.Combine(Dir, "settings.txt")))
                {
                    if (l == "display=1") display = true;
                    // On a parse failure TryParse sets battery to 0, which turns the battery check
                    // off.
                    if (l.StartsWith("battery=")) int.TryParse(l.Substring(8), out battery);
                }
            }
            catch (Exception) { }
        }

        static void Save()
        {
            try
            {
                Directory.CreateDirectory(Dir);
                // The whole file is rewritten with both keys each time. Errors such as an
                // unwritable folder are swallowed.
                File.WriteAllLines(Path.Combine(Dir, "settings.txt"), new string[] { "display=" + (display ? 1 : 0), "battery=" + battery });
            }
            catch (Exception) { }
        }

        static bool IsStartup()
        {
            // The key is opened read-only and may be missing, so null means not registered.
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(RUN)) return k != null && k.GetValue("SolreTor") != null;
        }

        static void SetStartup(bool v)
        {
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(RUN))
            {
                // Passing false to DeleteValue makes removing an absent value a no-op instead of
                // an error.
                if (v) k.SetValue("SolreTor", "\"" + Application.ExecutablePath + "\" --tray");
                else k.DeleteValue("SolreTor", false);
            }
        }

        [STAThread]
        static void Main(string[] args)
        {
            // Sample mode runs before the single-instance checks and bypasses the tray.
            // Application.Run without a form keeps the message loop alive until the Shown handler
            // exits.
            if (args.Length == 2 && args[0] == "--sample-finish") { Application.EnableVisualStyles(); samplePath = args[1]; Finish(3); Application.Run(); return; }
            bool first;
            // The first process owns the mutex. A later launch signals the auto-reset Toggle
            // event, so each launch toggles the running instance once, unless --tray marks a login
            // start; then it exits.
            using (new Mutex(true, "SolreTor.SingleInstance", out first))
            using (EventWaitHandle ev = new EventWaitHandle(false, EventResetMode.AutoReset, "SolreTor.Toggle"))
            {
                if (!first)
                {
                    if (!args.Contains("--tray")) ev.Set();
                    return;
                }
                try { SetCurrentProcessExplicitAppUserModelID("SolreTor"); } catch (Exception) { }
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Load();
                Icon baseIcon;
                try { baseIcon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); }
                catch (Exception) { baseIcon = SystemIcons.Application; }
                iconOff = Mark(baseIcon, false);
                iconOn = Mark(baseIcon, true);
                tray = new NotifyIcon { Visible = true, Icon = iconOff };
                tray.MouseClick += (s, e) => { if (e.Button == MouseButtons.Left) Toggle(); };
                tray.ContextMenuStrip = Menu();
                // The deadline is accepted up to one second early. Before that, the timer is
                // rearmed from the remaining time, and the action is captured before Set(false)
                // clears it.
                endTimer.Tick += (s, e) => { endTimer.Stop(); if (until.HasValue && DateTime.Now >= until.Value.AddSeconds(-1)) { int a = Logic.AfterApplies(after, until, app) ? after : 0; Set(false, null, null); tray.ShowBalloonTip(3000, "ネコおきてる", "時間になったので、ふつうに戻しました", ToolTipIcon.None); Finish(a); } else if (until.HasValue) { endTimer.Interval = Logic.TimerMs(until.Value, DateTime.Now); endTimer.Start(); } };
                SystemEvents.PowerModeChanged += OnPower;
                // Created on the UI thread before any background thread starts, so Post runs work
                // on this thread's message loop.
                ui = new WindowsFormsSynchronizationContext();
                new Thread(() =>
                {
                    while (ev.WaitOne()) ui.Post(_ => Toggle(), null);
                }) { IsBackground = true }.Start();
                // Sets the initial flags, icon and tooltip before any posted work runs.
                Set(false, null, null);
                if (args.Contains("--demo")) { ui.Post(_ => { Set(true, DateTime.Now.AddMinutes(83), null); var m = tray.ContextMenuStrip; Build(m); m.Show(new Point(300, 200)); }, null); }
                else if (!args.Contains("--tray")) ui.Post(_ => { Set(true, null, null); tray.ShowBalloonTip(4000, "ネコおきてる", "おきてます。右下のネコを押すと、ふつうに戻ります（右クリックで時間を決める）", ToolTipIcon.None); }, null);
                ui.Post(_ => Trim(), null);
                Application.Run();
                SystemEvents.PowerModeChanged -= OnPower;
                // ES_CONTINUOUS alone clears earlier requirements, so the system may sleep again
                // after exit.
                SetThreadExecutionState(Logic.ES_CONTINUOUS);
                tray.Dispose();
            }
        }
    }
}
