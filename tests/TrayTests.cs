/*
 * Drives the tray program in-process through reflection, with its files, port and login
 * registration pointed at a private temp folder and a deliberately taken port. The static
 * constructor sets up the environment, starts Main on an STA thread and adds a WinForms timer that
 * drains a queue of test actions, so every menu and field check runs on the tray's own thread
 * through Ui and Until. The steps observe the agent only through the lines it appends to agent.log
 * and the ping.json and dashboard.url files it reads. The Run registry value found before the run
 * is put back after the steps that change it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;
using Xunit.Abstractions;
using Xunit.Sdk;

[assembly: TestCaseOrderer("ByName", "DesktopSteward.Tests")]

// Program's state is static and a quit tray starts no agent again, so the steps share one tray, a
// first run, and run in the order of their names.
public class ByName : ITestCaseOrderer
{
    /// <summary>
    /// The default string order sorts Step10 before Step2, so the step numbers stay single digits.
    /// </summary>
    public IEnumerable<T> OrderTestCases<T>(IEnumerable<T> cases) where T : ITestCase =>
        cases.OrderBy(c => c.TestMethod.Method.Name);
}

public class TrayTests
{
    const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    const BindingFlags Static = BindingFlags.NonPublic | BindingFlags.Static;
    /// <summary>
    /// A fresh folder per run, so log lines and ping files from earlier runs never count.
    /// </summary>
    static readonly string home = Path.Combine(Path.GetTempPath(), "steward-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Filled from test threads and drained only by the timer on the tray's thread.
    /// </summary>
    static readonly BlockingCollection<Action> work = new BlockingCollection<Action>();
    static readonly Type program;
    /// <summary>
    /// The user's own login registration, read before Main can register one, so PutBackLogin can
    /// restore it.
    /// </summary>
    static readonly object foundLogin;
    /// <summary>
    /// Port 0 lets the system pick a free port; the listener then holds it so the agent finds it
    /// busy.
    /// </summary>
    static readonly TcpListener taken = new TcpListener(IPAddress.Loopback, 0);
    static readonly Thread ui;

    // The first agent finds its port taken, so the first run's 2.5 s timer finds no panel to open.
    static TrayTests()
    {
        // Set before Main is invoked, so Main and the agents it starts can see them.
        Environment.SetEnvironmentVariable("DESKTOP_STEWARD_HOME", home);
        taken.Start();
        Environment.SetEnvironmentVariable("DESKTOP_STEWARD_PORT", Port(taken));
        program = Assembly.Load("DesktopSteward").GetType("Program");
        foundLogin = RunValue();
        // Main runs on an STA thread; a timer made there first runs the test's actions in its loop.
        ui = new Thread(() =>
        {
            var pump = new System.Windows.Forms.Timer { Interval = 50 };
            pump.Tick += (s, e) => { while (work.TryTake(out var a)) a(); };
            pump.Start();
            // Invoke blocks for the life of the tray, so the thread ends only when Main returns,
            // which Step6 waits for.
            program.GetMethod("Main", Static).Invoke(null, null);
        }) { IsBackground = true };
        ui.SetApartmentState(ApartmentState.STA);
        ui.Start();
    }

    static string Port(TcpListener l) => ((IPEndPoint)l.LocalEndpoint).Port.ToString();

    /// <summary>
    /// Runs f on the tray's thread and rethrows any exception from it on the test thread; WaitAny
    /// returns -1 after 20 s, for example when Main has already returned.
    /// </summary>
    static T Ui<T>(Func<T> f)
    {
        var done = new TaskCompletionSource<T>();
        work.Add(() => { try { done.SetResult(f()); } catch (Exception e) { done.SetException(e); } });
        Assert.True(Task.WaitAny(new Task[] { done.Task }, 20000) == 0, "the tray's loop has ended");
        return done.Task.GetAwaiter().GetResult();
    }

    /// <summary>
    /// The deadline is checked only after a failed check, with 100 ms between checks, so a 10 s
    /// wait makes at most about 100 checks.
    /// </summary>
    static void Until(Func<bool> ok, int seconds, string what)
    {
        var end = DateTime.Now.AddSeconds(seconds);
        while (!Ui(ok)) { Assert.True(DateTime.Now < end, "timed out waiting: " + what); Thread.Sleep(100); }
    }

    static object Get(string field) => program.GetField(field, Static).GetValue(null);
    static NotifyIcon Tray => (NotifyIcon)Get("tray");
    static ToolStripItem Item(int i) => Tray.ContextMenuStrip.Items[i];
    /// <summary>
    /// Menu indexes follow the order asserted in Step1: 0 status, 1 update, 3 Open panel, 6 Start
    /// at login and 8 Quit.
    /// </summary>
    static ToolStripMenuItem Login => (ToolStripMenuItem)Item(6);
    static Process Agent => (Process)Get("child");
    static void Ping(string json) => File.WriteAllText(Path.Combine(home, "ping.json"), json);

    static string[] Log(string start)
    {
        string log = Path.Combine(home, "agent.log");
        // A missing log counts as no lines, so start counts begin at zero.
        return File.Exists(log) ? File.ReadAllLines(log).Where(l => l.StartsWith(start)).ToArray() : new string[0];
    }

    static object RunValue()
    {
        using (var k = Registry.CurrentUser.OpenSubKey(RunKey)) return k?.GetValue("Desktop Steward");
    }

    static void PutBackLogin()
    {
        using (var k = Registry.CurrentUser.CreateSubKey(RunKey))
            if (foundLogin != null) k.SetValue("Desktop Steward", foundLogin); else k.DeleteValue("Desktop Steward", false);
    }

    [Fact]
    public void FieldReadsTheStringValueOfTheExactKeyOnly()
    {
        Func<string, string, string> field = (json, key) => (string)program.GetMethod("Field", Static).Invoke(null, new object[] { json, key });
        // A key that merely ends in the name, such as xremote, does not match.
        Assert.Equal("online", field("{\"xremote\":\"no\",\"remote\":\"online\"}", "remote"));
        // A number is not a string value, so the result is empty.
        Assert.Equal("", field("{\"version\":2}", "version"));
        Assert.Equal("", field("{\"remote\":\"online\"}", "update"));
        // An unterminated string also yields empty.
        Assert.Equal("", field("{\"update\":\"1.5", "update"));
    }

    [Fact]
    public void Step1_FirstRunShowsTheMenuRegistersLoginAndRetriesATakenPortAfter30s()
    {
        try
        {
            Until(() => Tray.Visible && Login.Checked, 10, "icon and check mark");
            Assert.NotNull(RunValue());
            Assert.Equal(new[] { "Starting…", "", "", "Open panel", "Help", "", "Start at login", "", "Quit Desktop Steward" },
                Ui(() => Tray.ContextMenuStrip.Items.Cast<ToolStripItem>().Select(i => i.Text).ToArray()));
            string takenLine = "port " + Port(taken) + " is taken";
            Until(() => Log(takenLine).Length == 1, 10, "exit code 3");
            // Five seconds with still only one line shows the agent is not restarted at once after
            // exit code 3.
            Thread.Sleep(5000);
            Assert.Single(Log(takenLine));
            taken.Stop();
            // Freeing the port and clearing the variable lets the retried agent start normally.
            Environment.SetEnvironmentVariable("DESKTOP_STEWARD_PORT", null);
            // 35 s covers the 30 s delay plus the time the agent takes to start.
            Until(() => Log("agent stand-in").Length == 1, 35, "agent start 30 s after exit code 3");
        }
        finally { taken.Stop(); PutBackLogin(); }
    }

    [Fact]
    public void Step2_AgentGetsItsSettingsAndIsRestartedWhenItDies()
    {
        Until(() => Item(0).Text.StartsWith("Remote access"), 20, "a good ping");
        // Index 0 is the first start, the agent from Step1.
        Assert.Contains("args --daemon, app " + AppDomain.CurrentDomain.BaseDirectory + ", parent " + Process.GetCurrentProcess().Id, Log("agent stand-in")[0]);
        // A panel URL that no agent answers any more.
        var gone = new TcpListener(IPAddress.Loopback, 0);
        // Starting and stopping at once yields a port that nothing listens on.
        gone.Start();
        gone.Stop();
        string file = Path.Combine(home, "dashboard.url");
        File.WriteAllText(file, "http://127.0.0.1:" + Port(gone) + "/?token=t");
        Until(() => Item(0).Text == "Not running", 10, "failed ping");
        int starts = Log("agent stand-in").Length;
        Agent.Kill();
        // Four seconds leaves room for the 1 s restart delay.
        Until(() => Log("agent stand-in").Length == starts + 1, 4, "restart after 1 s");
        Until(() => Item(0).Text.StartsWith("Remote access"), 10, "ping of the new agent");
        // An empty or half-written panel URL neither opens a panel nor ends the tray.
        string good = File.ReadAllText(file);
        File.WriteAllText(file, "");
        // Ui rethrows anything the click throws, so returning at all shows an empty URL is
        // ignored.
        Ui(() => { Item(3).PerformClick(); return 0; });
        File.WriteAllText(file, "http://127.0.0.1");
        // The status still changing shows the tray's loop survived the half-written URL.
        Until(() => Item(0).Text == "Not running", 10, "URL without a path");
        File.WriteAllText(file, good);
    }

    [Fact]
    public void Step3_StatusAndTooltipFollowThePing()
    {
        Ping("{\"remote\":\"online\",\"version\":\"1.4.2\"}");
        Until(() => Item(0).Text == "Remote access: online  ·  v1.4.2" && Tray.Text == "Desktop Steward — Remote access: online", 10, "online");
        Ping("{\"remote\":\"offline\"}");
        Until(() => Item(0).Text == "Remote access: reconnecting…", 10, "reconnecting");
        File.Delete(Path.Combine(home, "ping.json"));
        Until(() => Item(0).Text == "Remote access: off" && Tray.Text == "Desktop Steward — Remote access: off", 10, "off");
    }

    [Fact]
    public void Step4_UpdateIsOfferedAndOnlyAPageOfTheUpdateHostIsTaken()
    {
        Ping("{\"remote\":\"online\",\"update\":\"1.5.0\",\"updatePage\":\"https://elsewhere.example/1.5.0\"}");
        Until(() => Item(1).Available && Item(1).Text == "Update to 1.5.0…", 10, "offer");
        // The page from another host is dropped and the default page is kept.
        Assert.Equal("https://updates.example/download/", Get("updatePage"));
        Ping("{\"remote\":\"online\",\"update\":\"1.5.0\",\"updatePage\":\"https://updates.example/download/1.5.0\"}");
        Until(() => (string)Get("updatePage") == "https://updates.example/download/1.5.0", 10, "update page");
        Ping("{\"remote\":\"online\"}");
        Until(() => !Item(1).Available, 10, "no offer");
    }

    [Fact]
    public void Step5_StartAtLoginTogglesTheRunValueAndFollowsIt()
    {
        bool found = foundLogin != null;
        try
        {
            Assert.Equal(found, Ui(() => Login.Checked));
            Ui(() => { Login.PerformClick(); return 0; });
            Assert.Equal(!found, Ui(() => Login.Checked));
            Assert.Equal(!found, RunValue() != null);
        }
        finally { PutBackLogin(); }
        // PutBackLogin changes the registry behind the tray's back, and the check mark must catch
        // up.
        Until(() => Login.Checked == found, 10, "check mark after a change made elsewhere");
    }

    [Fact]
    public void Step6_QuitStopsTheAgentForGoodAndEndsTheTray()
    {
        var agent = Agent;
        var tray = Tray;
        Ui(() => { Item(8).PerformClick(); return 0; });
        // Join succeeds only once Main has returned.
        Assert.True(ui.Join(10000));
        Assert.True(agent.WaitForExit(5000));
        Assert.False(tray.Visible);
        int starts = Log("agent stand-in").Length;
        // Two seconds is longer than the 1 s restart delay, so a restart would have logged a new
        // start.
        Thread.Sleep(2000);
        Assert.Equal(starts, Log("agent stand-in").Length);
    }
}
