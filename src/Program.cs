/*
 * Keeps one tray icon per session that launches the bundled Node agent, restarts it when it exits
 * and shows its state in the tray menu. Main starts StartAgent once, then a 4 s UI timer calls
 * Poll, which reads the panel address from dashboard.url in the home folder and asks the agent's
 * ping endpoint for remote, version and update fields. The agent's Exited handler schedules
 * StartAgent again after a delay that grows with the restarts counter, which each successful Poll
 * resets to zero. Quit and ApplicationExit set quitting before killing the agent, so its exit
 * schedules no restart.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

/// Tray-only wrapper. Owns nothing: it only starts, watches and restarts the
/// bundled Node agent, which owns remote access, updates and the panel.
/// Quitting this tray stops remote access for the session; it does not uninstall.
static class Program
{
    /// <summary>
    /// Taken from DESKTOP_STEWARD_HOME when set, otherwise .desktop-steward under the user profile;
    /// panel.token, dashboard.url and agent.log are all read or written here.
    /// </summary>
    static readonly string home = Environment.GetEnvironmentVariable("DESKTOP_STEWARD_HOME")
        ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".desktop-steward");
    static readonly string dir = AppDomain.CurrentDomain.BaseDirectory;
    const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    static NotifyIcon tray;
    /// <summary>
    /// The live agent process; each restart replaces it and disposes the previous one.
    /// </summary>
    static Process child;
    static ToolStripMenuItem status, login, update;
    static string updatePage = "https://updates.example/download/";
    static bool quitting;
    /// <summary>
    /// Consecutive restarts without a successful ping; it sets the backoff delay in the Exited
    /// handler.
    /// </summary>
    static int restarts;
    /// <summary>
    /// Held in a field so the pending one-shot restart timer stays referenced until it fires.
    /// </summary>
    static System.Threading.Timer retry;

    [STAThread]
    static void Main()
    {
        bool created;
        // The mutex is held for the whole of Application.Run; a second launch finds it taken,
        // opens the panel and exits.
        using (new Mutex(true, "DesktopStewardTray", out created))
        {
            if (!created) { OpenPanel(); return; }
            Application.EnableVisualStyles();
            ServicePointManager.Expect100Continue = false;
            Directory.CreateDirectory(home);
            // A missing panel.token marks first run; nothing here creates that file.
            bool firstRun = !File.Exists(Path.Combine(home, "panel.token"));

            var menu = new ContextMenuStrip();
            status = new ToolStripMenuItem("Starting…") { Enabled = false };
            // CheckOnClick is off so the check mark always comes from the registry, re-read after
            // each toggle.
            login = new ToolStripMenuItem("Start at login", null, (s, e) => ToggleLogin()) { CheckOnClick = false };
            menu.Items.Add(status);
            // Hidden until Poll sees a non-empty update field.
            update = new ToolStripMenuItem("", null, (s, e) => Process.Start(updatePage)) { Visible = false };
            menu.Items.Add(update);
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add("Open panel", null, (s, e) => OpenPanel());
            menu.Items.Add("Help", null, (s, e) => Process.Start("https://updates.example/download/#app"));
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add(login);
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add("Quit Desktop Steward", null, (s, e) => Quit());

            string ico = Path.Combine(dir, "icon.ico");
            tray = new NotifyIcon
            {
                Icon = File.Exists(ico) ? new Icon(ico) : SystemIcons.Shield,
                Text = "Desktop Steward",
                Visible = true,
                ContextMenuStrip = menu,
            };
            tray.DoubleClick += (s, e) => OpenPanel();

            // Autostart is registered once, on first run; afterwards the user's choice stands.
            if (firstRun) SetLogin(true);
            login.Checked = GetLogin();

            StartAgent();

            var timer = new System.Windows.Forms.Timer { Interval = 4000 };
            timer.Tick += (s, e) => Poll();
            timer.Start();
            // One-shot timer: it stops itself before opening the panel, so the panel opens once.
            if (firstRun) { var t = new System.Windows.Forms.Timer { Interval = 2500 }; t.Tick += (s, e) => { t.Stop(); OpenPanel(); }; t.Start(); }
            // quitting is set before the kill so the agent's Exited handler schedules no restart.
            Application.ApplicationExit += (s, e) => { quitting = true; KillChild(); tray.Visible = false; };
            Application.Run();
        }
    }

    static void StartAgent()
    {
        // Guards restart timers that fire after quitting began.
        if (quitting) return;
        try
        {
            var psi = new ProcessStartInfo
            {
                FileName = Path.Combine(dir, "node.exe"),
                Arguments = "\"" + Path.Combine(dir, "app", "dist", "agent.js") + "\" --daemon",
                UseShellExecute = false, CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden,
                RedirectStandardOutput = true, RedirectStandardError = true,
                WorkingDirectory = dir,
            };
            psi.EnvironmentVariables["DESKTOP_STEWARD_APP"] = dir;
            psi.EnvironmentVariables["DESKTOP_STEWARD_PARENT_PID"] =
                Process.GetCurrentProcess().Id.ToString();
            string log = Path.Combine(home, "agent.log");
            var p = new Process { StartInfo = psi, EnableRaisingEvents = true };
            // Appends each line to agent.log; null Data marks the end of a stream, and write
            // failures are ignored.
            DataReceivedEventHandler sink = (s, e) =>
            {
                if (e.Data != null)
                    try { File.AppendAllText(log, e.Data + "\r\n"); } catch { }
            };
            p.OutputDataReceived += sink;
            p.ErrorDataReceived += sink;
            p.Exited += (s, e) =>
            {
                if (quitting) return;
                int code = 0;
                try { code = p.ExitCode; } catch { }
                // Exit code 3 retries after a fixed 30 s; others back off exponentially.
                int wait = code == 3 ? 30000 : (int)Math.Min(60000, 1000 * Math.Pow(2, Math.Min(restarts, 6)));
                restarts++;
                retry = new System.Threading.Timer(_ => StartAgent(), null, wait, Timeout.Infinite);
            };
            p.Start();
            p.BeginOutputReadLine();
            p.BeginErrorReadLine();
            if (child != null) child.Dispose();
            child = p;
        }
        catch (Exception e) { status.Text = "Could not start: " + e.Message; }
    }

    static string PanelUrl()
    {
        // Any read failure gives null, so Poll skips the ping and OpenPanel does nothing.
        try { return File.ReadAllText(Path.Combine(home, "dashboard.url")).Trim(); }
        catch { return null; }
    }

    static void Poll()
    {
        string url = PanelUrl();
        if (url == null) return;
        try
        {
            // /api/ping lives on the origin of the panel URL.
            string api = url.Substring(0, url.IndexOf('/', 8)) + "/api/ping";
            using (var wc = new WebClient())
            {
                string json = wc.DownloadString(api);
                restarts = 0;
                string remote = Field(json, "remote"), version = Field(json, "version");
                string line = remote == "online" ? "Remote access: online"
                            : remote == "connecting" ? "Remote access: connecting…"
                            : remote == "offline" ? "Remote access: reconnecting…" : "Remote access: off";
                status.Text = line + (version != "" ? "  ·  v" + version : "");
                string upd = Field(json, "update"), page = Field(json, "updatePage");
                // A page outside the update site prefix is ignored and the previous target kept.
                if (page != "" && page.StartsWith("https://updates.example/")) updatePage = page;
                update.Text = "Update to " + upd + "…";
                update.Visible = upd != "";
                tray.Text = "Desktop Steward — " + line;
            }
        }
        catch { status.Text = "Not running"; }
        // Re-read every tick so registry changes made elsewhere show up.
        login.Checked = GetLogin();
    }

    /// <summary>
    /// A plain text scan: it matches only "key":"value" with no spaces and ends at the next quote;
    /// e.g. for "version" the value starts 11 characters after the match. A missing key gives "".
    /// </summary>
    static string Field(string json, string key)
    {
        int i = json.IndexOf("\"" + key + "\":\"");
        if (i < 0) return "";
        i += key.Length + 4;
        int e = json.IndexOf('"', i);
        return e < 0 ? "" : json.Substring(i, e - i);
    }

    static void OpenPanel() { string u = PanelUrl(); if (!string.IsNullOrEmpty(u)) Process.Start(u); }

    static bool GetLogin()
    {
        // Autostart is on exactly when a value named Desktop Steward exists under the user's Run
        // key.
        using (var k = Registry.CurrentUser.OpenSubKey(RunKey))
            return k != null && k.GetValue("Desktop Steward") != null;
    }

    static void SetLogin(bool on)
    {
        using (var k = Registry.CurrentUser.CreateSubKey(RunKey))
        {
            // The path is quoted for spaces; deleting with false tolerates a missing value.
            if (on) k.SetValue("Desktop Steward", "\"" + Application.ExecutablePath + "\"");
            else k.DeleteValue("Desktop Steward", false);
        }
    }

    static void ToggleLogin() { SetLogin(!GetLogin()); login.Checked = GetLogin(); }

    static void KillChild()
    {
        // Errors such as the process having already exited are ignored.
        try { if (child != null && !child.HasExited) child.Kill(); } catch { }
    }

    static void Quit()
    {
        // Set first, because killing the agent raises Exited, which must see quitting.
        quitting = true;
        KillChild();
        tray.Visible = false;
        Application.Exit();
    }
}
