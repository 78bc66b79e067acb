/*
 * Starts the real program once per test class and drives it through its tray icon, menus and
 * dialogs. It checks the tooltip, the execution state, the settings file, the registry and the
 * standard error log. Running is an xUnit class fixture: its constructor runs Main on its own
 * thread and waits until the tray is up. Its static helpers reach Program's private members by
 * reflection and marshal each UI access onto the program's "ui" SynchronizationContext. Every
 * JobTests case shares that one program, so cases run in declaration order and Quit, which ends
 * Main, must stay last. Command-line switches are tested in separate processes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;
using Xunit.Abstractions;
using Xunit.Sdk;
using static SolreTor.Tests.Running;

namespace SolreTor.Tests
{
    /// <summary>Program.Main started once, with no arguments, as a user starts it; its standard error goes to a file.</summary>
    public sealed class Running
    {
        /// <summary>
        /// Program's fields and methods used here are private and static, so every reflection
        /// lookup uses these flags.
        /// </summary>
        const BindingFlags Any = BindingFlags.NonPublic | BindingFlags.Static;
        public static readonly Type P = typeof(Logic).Assembly.GetType("SolreTor.Program");
        /// <summary>
        /// A fresh folder per run, so the settings file and log never collide with another run or
        /// with real user settings.
        /// </summary>
        public static readonly string Dir = Path.Combine(Path.GetTempPath(), "solretor-tests-" + Guid.NewGuid().ToString("N"));
        public static readonly string Settings = Path.Combine(Dir, "SolreTor", "settings.txt");
        static readonly string ErrFile = Path.Combine(Dir, "stderr.txt");
        public readonly Thread Main;
        readonly FileStream err;

        [DllImport("libc")] static extern int dup2(int from, int to);

        public Running()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Settings));
            // Both options start off, so SettingsAreReadAtStart can expect the battery item to be
            // unchecked.
            File.WriteAllLines(Settings, new[] { "display=0", "battery=0" });
            // Set before Main starts, so the program finds its settings under Dir/SolreTor, the
            // path that Settings points to.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Dir);
            err = new FileStream(ErrFile, FileMode.Create, FileAccess.Write, FileShare.ReadWrite);
            // Points descriptor 2 of the whole test process at the log file, so whatever the
            // program writes to standard error lands there; FileShare.ReadWrite lets Log read it
            // while it is still open.
            dup2((int)err.SafeFileHandle.DangerousGetHandle(), 2);
            // Background, so a Main that never returns cannot keep the test host alive; WinForms
            // needs the STA apartment set before Start.
            Main = new Thread(() => P.GetMethod("Main", Any).Invoke(null, new object[] { new string[0] })) { IsBackground = true };
            Main.SetApartmentState(ApartmentState.STA);
            Main.Start();
            // Returns only once the program has published its "ui" context and the tray text shows
            // the awake-with-no-end state; otherwise Wait throws TimeoutException after 15
            // seconds.
            Wait(() => Get<SynchronizationContext>("ui") != null && Ui(() => Tray.Text).Contains("ずっと"));
        }

        public static T Get<T>(string name) { return (T)P.GetField(name, Any).GetValue(null); }
        public static object Call(string name, params object[] args) { return P.GetMethod(name, Any).Invoke(null, args); }
        public static NotifyIcon Tray { get { return Get<NotifyIcon>("tray"); } }
        /// <summary>
        /// Opens the file anew on each read and returns everything written so far.
        /// </summary>
        public static string Log { get { using (var r = new StreamReader(new FileStream(ErrFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))) return r.ReadToEnd(); } }

        public static void Ui(Action a) { Ui(() => { a(); return 0; }); }
        /// <summary>
        /// Send blocks the test thread until f has run on the UI thread, so v holds f's result when
        /// it is returned.
        /// </summary>
        public static T Ui<T>(Func<T> f)
        {
            T v = default(T);
            Get<SynchronizationContext>("ui").Send(_ => v = f(), null);
            return v;
        }

        public static void Wait(Func<bool> done, int seconds = 15)
        {
            // The condition is checked before the deadline, so one that is already true returns at
            // once; otherwise it is polled every 100 ms.
            for (var end = DateTime.Now.AddSeconds(seconds); !done(); Thread.Sleep(100))
                if (DateTime.Now > end) throw new TimeoutException();
        }

        /// <summary>The state that the stand-in's SetThreadExecutionState keeps, read and put back.</summary>
        public static uint State()
        {
            // Called with ES_CONTINUOUS alone, it returns the state that was in force. If the
            // program had set 0x80000001, s is 0x80000001 and the state briefly becomes 0x80000000
            // until the next call restores it.
            uint s = (uint)Call("SetThreadExecutionState", Logic.ES_CONTINUOUS);
            Call("SetThreadExecutionState", s);
            return s;
        }

        /// <summary>The menu as its Opening handler builds it, items of the submenus included.</summary>
        public static List<ToolStripItem> Menu()
        {
            return Ui(() =>
            {
                ContextMenuStrip m = Tray.ContextMenuStrip;
                // OnOpening is protected, so it is invoked by reflection: this runs the program's
                // Opening handler and rebuilds the items without showing the menu.
                typeof(ToolStrip).Assembly.GetType("System.Windows.Forms.ToolStripDropDown")
                    .GetMethod("OnOpening", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(m, new object[] { new CancelEventArgs() });
                var all = m.Items.Cast<ToolStripItem>().ToList();
                // Adds one level of submenu items. The inner ToList is taken before AddRange, so
                // the list is not changed while it is being enumerated.
                all.AddRange(all.OfType<ToolStripMenuItem>().SelectMany(i => i.DropDownItems.Cast<ToolStripItem>()).ToList());
                return all;
            });
        }

        /// <summary>
        /// Matches the first item whose text starts with the given prefix, in menu order. First
        /// throws if nothing matches.
        /// </summary>
        public static ToolStripMenuItem Item(string text) { return (ToolStripMenuItem)Menu().First(i => i.Text.StartsWith(text)); }
        public static void Click(string text) { var i = Item(text); Ui(() => i.PerformClick()); }

        /// <summary>The open form that has a button with this text.</summary>
        public static Form Open(string button)
        {
            // Returns null while no such form is visible, which lets Wait poll on it.
            return Ui(() => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Visible && f.Controls.OfType<Button>().Any(b => b.Text == button)));
        }

        public static void Press(Form f, string button) { Ui(() => f.Controls.OfType<Button>().First(b => b.Text == button).PerformClick()); }

        public static bool Balloon(string text)
        {
            // Matches visible forms by runtime type name, so no reference to that form type is
            // needed.
            return Ui(() => Application.OpenForms.Cast<Form>().Any(f => f.GetType().Name == "BalloonWindow" && f.Visible && f.Text.Contains(text)));
        }
    }

    /// <summary>Runs the jobs in the order that they are written: 終わる comes last.</summary>
    public class InOrder : ITestCaseOrderer
    {
        public IEnumerable<T> OrderTestCases<T>(IEnumerable<T> cases) where T : ITestCase
        {
            // Sorts cases by the metadata token of the test method.
            return cases.OrderBy(c => c.TestMethod.Method.ToRuntimeMethod().MetadataToken);
        }
    }

    [TestCaseOrderer("SolreTor.Tests.InOrder", "SolreTor.Tests")]
    public class JobTests : IClassFixture<Running>
    {
        /// <summary>
        /// The exact tooltip text of the normal state.
        /// </summary>
        const string Normal = "ネコおきてる：ふつう（Windows の設定どおりスリープします）";
        readonly Running app;

        public JobTests(Running app) { this.app = app; }

        static string Tip { get { return Ui(() => Tray.Text); } }

        [Fact]
        public void StartKeepsAwakeWithNoEnd()
        {
            Assert.Equal("ネコおきてる：ずっと、おきてる", Tip);
            // Continuous plus system-required (0x1): the program keeps the machine awake but lets
            // the display sleep.
            Assert.Equal(0x80000001u, State());
            Assert.True(Balloon("おきてます。右下のネコを押すと"));
            Assert.True(Ui(() => Tray.Visible));
        }

        [Fact]
        public void SettingsAreReadAtStart()
        {
            Assert.False(Item("電池が20%を切ったら").Checked); // settings.txt says battery=0
        }

        [Fact]
        public void LeftClickToggles()
        {
            // OnMouseClick is protected; invoking it with a left-button event acts like a left
            // click on the icon. Each click flips between normal and awake.
            MethodInfo onClick = typeof(NotifyIcon).GetMethod("OnMouseClick", BindingFlags.NonPublic | BindingFlags.Instance);
            Action click = () => Ui(() => onClick.Invoke(Tray, new object[] { new MouseEventArgs(MouseButtons.Left, 1, 0, 0, 0) }));
            click();
            Assert.Equal(Normal, Tip);
            Assert.Equal(Logic.ES_CONTINUOUS, State());
            Assert.True(Balloon("ふつうに戻しました"));
            click();
            Assert.Equal(0x80000001u, State());
            Assert.True(Balloon("おきてます（スリープしません）"));
        }

        [Fact]
        public void MenuFirstLineShowsTheState()
        {
            Click("⏱ 2時間だけおきてる");
            ToolStripItem first = Menu()[0];
            // The hour may have one or two digits, and "（明日）" appears when the end falls after
            // midnight.
            Assert.Matches(@"^\d{1,2}:\d\d(（明日）)? まで、おきてる（あと1時間59分）$", first.Text);
            Assert.False(first.Enabled);
            Assert.Equal("ネコおきてる：" + first.Text, Tip);
        }

        [Fact]
        public void AwakeWithNoEnd()
        {
            Click("☕ ずっとおきてる");
            Assert.Equal("ネコおきてる：ずっと、おきてる", Tip);
            Assert.True(Item("☕ ずっとおきてる").Checked);
            Assert.Equal(0x80000001u, State());
        }

        [Fact]
        public void AwakeForAWhileThenNormal()
        {
            Click("⏱ 30分だけおきてる");
            Assert.EndsWith("まで、おきてる（あと30分）", Tip);
            // Moves the end to one second ahead through Program's private Set, so the timer fires
            // soon instead of after 30 minutes.
            Ui(() => Call("Set", true, (DateTime?)DateTime.Now.AddSeconds(1), null));
            Wait(() => Tip == Normal);
            Assert.True(Balloon("時間になったので、ふつうに戻しました"));
            Assert.Equal(Logic.ES_CONTINUOUS, State());
        }

        [Fact]
        public void TimeDialog()
        {
            Click("☕ ずっとおきてる");
            ToolStripMenuItem ask = Item("🕘 時間・時刻を決める");
            Func<Form> open = () =>
            {
                Form d = null;
                // Post, not Send: Send would not return until the modal dialog closed.
                Get<SynchronizationContext>("ui").Post(_ => ask.PerformClick(), null); // ShowDialog holds the UI thread
                Wait(() => (d = Open("決める")) != null);
                return d;
            };
            Form f = open();
            Ui(() => f.Controls.OfType<TextBox>().First().Text = "そのうち");
            // Text that cannot be read leaves the dialog open and shows an error label.
            Press(f, "決める");
            Assert.True(Ui(() => f.Visible));
            Assert.Contains("読めません", Ui(() => f.Controls.OfType<Label>().Select(l => l.Text).ToList()));
            Ui(() => f.Controls.OfType<TextBox>().First().Text = "25分");
            Press(f, "決める");
            Wait(() => Tip.EndsWith("まで、おきてる（あと25分）"));

            string before = Tip;
            // Cancelling a freshly opened dialog must leave the state as it was.
            Press(open(), "やめる");
            Wait(() => Open("決める") == null);
            Assert.Equal(before, Tip);
        }

        [Fact]
        public void AwakeUntilAProgramEnds()
        {
            // sleep exits after about a second, which ends the watch and returns the program to
            // normal.
            Process p = Process.Start(new ProcessStartInfo("sleep", "1") { UseShellExecute = false });
            Ui(() => Call("WatchApp", p, "sleep"));
            Assert.Equal("ネコおきてる：「sleep」が終わるまで、おきてる", Tip);
            Assert.Equal(0x80000001u, State());
            Wait(() => Tip == Normal);
            Assert.True(Balloon("「sleep」が終わったので、ふつうに戻しました"));
        }

        /// <summary>
        /// Chooses the after-action item, then pulls the end one second ahead; the countdown form
        /// is found by its "今すぐ" button.
        /// </summary>
        static Form CountdownAfterATimedEnd(string after)
        {
            Click(after);
            Ui(() => Call("Set", true, (DateTime?)DateTime.Now.AddSeconds(1), null));
            Form f = null;
            Wait(() => (f = Open("今すぐ")) != null);
            return f;
        }

        [Fact]
        public void CountdownAtTheEnd()
        {
            Click("☕ ずっとおきてる");
            Click("スリープ（60秒前に知らせます）");
            Ui(() => Call("Set", true, (DateTime?)DateTime.Now.AddMinutes(30), null));
            // The after-action suffix shows only once an end exists, hence Set with a 30-minute
            // end first.
            Assert.EndsWith("まで、おきてる（あと30分） → 終わったらスリープ", Tip);
            Form f = CountdownAfterATimedEnd("スリープ（60秒前に知らせます）");
            Assert.Matches(@"^あと \d+ 秒でスリープします$", Ui(() => f.Controls.OfType<Label>().First().Text));
            Press(f, "やめる");
            Wait(() => Open("今すぐ") == null);
            Assert.True(Balloon("やめました"));
            // Cancelling must not reach the suspend call, which would appear in the log.
            Assert.DoesNotContain("SetSuspendState", Log);

            f = CountdownAfterATimedEnd("スリープ（60秒前に知らせます）");
            Press(f, "今すぐ");
            Wait(() => Log.Contains("SetSuspendState(0, 0, 0)"));
        }

        [Fact]
        public void ShutdownAtTheEnd()
        {
            Click("☕ ずっとおきてる");
            Form f = CountdownAfterATimedEnd("シャットダウン（60秒前に知らせます）");
            Press(f, "今すぐ");
            Wait(() => Log.Contains("shutdown.exe /s /t 0"));
        }

        [Fact]
        public void BackToNormal()
        {
            Click("☕ ずっとおきてる");
            Click("🌙 ふつうに戻す");
            Assert.Equal(Normal, Tip);
            Assert.Equal(Logic.ES_CONTINUOUS, State());
            Assert.False(Item("🌙 ふつうに戻す").Enabled);
        }

        [Fact]
        public void KeepTheScreenOn()
        {
            Click("☕ ずっとおきてる");
            Click("画面も消さない");
            Assert.Equal(0x80000003u, State());
            Assert.Contains("display=1", File.ReadAllLines(Settings));
            Click("画面も消さない");
            Assert.Equal(0x80000001u, State());
            Assert.Contains("display=0", File.ReadAllLines(Settings));
        }

        [Fact]
        public void StopOnLowBatterySetting()
        {
            Click("電池が20%を切ったら");
            Assert.True(Item("電池が20%を切ったら").Checked);
            Assert.Contains("battery=20", File.ReadAllLines(Settings));
            Click("電池が20%を切ったら");
            Assert.Contains("battery=0", File.ReadAllLines(Settings));
        }

        [Fact]
        public void OpenAtWindowsStart()
        {
            // Returns null when the Run key or the value is absent. The test works from whatever
            // state was there before and returns to it.
            Func<object> run = () => { using (RegistryKey k = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run")) return k == null ? null : k.GetValue("SolreTor"); };
            bool was = run() != null;
            Click("Windowsの起動時に開く");
            // Registering writes the quoted executable path followed by --tray.
            Assert.Equal(was ? null : "\"" + Application.ExecutablePath + "\" --tray", run());
            Click("Windowsの起動時に開く");
            Assert.Equal(was, run() != null);
            Assert.Equal(was, Item("Windowsの起動時に開く").Checked);
        }

        [Fact]
        public void SupportPageLeavesTheStateAlone()
        {
            Click("☕ ずっとおきてる");
            Click("♥ ハナソフトを応援する"); // Mono cannot open the page; the program goes on
            Assert.Equal(0x80000001u, State());
        }

        [Fact]
        public void SecondStartToggles()
        {
            Click("☕ ずっとおきてる");
            // Signals the same named event that a second start of the program would set.
            using (var ev = new EventWaitHandle(false, EventResetMode.AutoReset, "SolreTor.Toggle")) ev.Set();
            Wait(() => Tip == Normal);
            Assert.Equal(Logic.ES_CONTINUOUS, State());
        }

        /// <summary>
        /// Runs the assembly as its own process and collects standard error lines until one starts
        /// with until; that line is not kept. If until is null, all lines are read and exit code 0
        /// is required. A process still running is killed, and any exit within 30 seconds is
        /// accepted.
        /// </summary>
        static string RunExe(string args, string until)
        {
            var p = Process.Start(new ProcessStartInfo(typeof(Logic).Assembly.Location, args) { UseShellExecute = false, RedirectStandardError = true });
            var lines = new List<string>();
            string l;
            while ((l = p.StandardError.ReadLine()) != null && !(until != null && l.StartsWith(until))) lines.Add(l);
            if (!p.HasExited) p.Kill();
            Assert.True(p.WaitForExit(30000));
            if (until == null) Assert.Equal(0, p.ExitCode);
            return string.Join("\n", lines);
        }

        [Fact]
        public void StartQuietly()
        {
            string log = RunExe("--tray", "SetProcessWorkingSetSize");
            // Started with --tray, the program sets only the continuous flag, never the
            // system-required flag.
            Assert.Contains("SetThreadExecutionState(0x80000000)", log);
            Assert.DoesNotContain("SetThreadExecutionState(0x80000001)", log);
        }

        [Fact]
        public void Demo()
        {
            Assert.Contains("SetThreadExecutionState(0x80000001)", RunExe("--demo", "SetProcessWorkingSetSize"));
        }

        [Fact]
        public void PictureOfTheCountdown()
        {
            string png = Path.Combine(Dir, "finish.png");
            // --sample-finish writes a picture of the countdown to the given path; only its
            // minimum size is checked.
            RunExe("--sample-finish " + png, null);
            using (var b = new Bitmap(png)) Assert.True(b.Width >= 340 && b.Height >= 120);
        }

        [Fact]
        public void Quit()
        {
            Click("☕ ずっとおきてる");
            Click("終わる");
            // Main must return within 15 seconds, leave only the continuous flag set and hide the
            // icon. Because the program then stops, this case must run last.
            Assert.True(app.Main.Join(15000));
            Assert.Equal(Logic.ES_CONTINUOUS, State());
            Assert.False(Tray.Visible);
        }
    }
}
