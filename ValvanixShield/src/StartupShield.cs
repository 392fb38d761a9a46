/*
 * Covers each screen with a borderless, topmost window that blocks user close attempts and checks
 * a ready file every 200 ms. A window closes once the deadline passes, or once the file holds a
 * timestamp at or after the start time plus the id of a running process. The program exits when
 * the last window closes.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

class StartupShield : Form {
    private bool finished;
    private readonly long deadline;
    private readonly long started;
    private readonly string ready;
    private readonly Timer clock = new Timer { Interval = 200 };
    private static long Now() { return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalMilliseconds; }
    public StartupShield(Rectangle bounds, long until, long start, string file) {
        // The deadline is capped at 20 seconds after construction, so a distant until value still
        // ends the shield soon.
        deadline = Math.Min(until, Now() + 20000);
        started = start;
        ready = file;
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        Bounds = bounds;
        TopMost = true;
        ShowInTaskbar = false;
        BackColor = Color.FromArgb(20, 37, 32);
        Label label = new Label { Dock = DockStyle.Fill, Text = "正在恢复护肝保护\n\n请稍候，前台恢复后将自动交接", ForeColor = Color.FromArgb(192, 220, 207), Font = new Font("Microsoft YaHei UI", 20), TextAlign = ContentAlignment.MiddleCenter };
        Controls.Add(label);
        clock.Tick += delegate {
            bool ack = Now() >= deadline;
            try {
                // The file is expected to read "milliseconds:pid". A missing or malformed file, or
                // an unknown pid (GetProcessById throws), is swallowed and retried on the next
                // tick.
                string[] parts = File.ReadAllText(ready).Split(':');
                long ackedAt;
                int pid;
                // Ignores acknowledgements older than this start. For example, a stale file
                // stamped 1000 with started 2000 is skipped.
                if (parts.Length == 2 && long.TryParse(parts[0], out ackedAt) && int.TryParse(parts[1], out pid) && ackedAt >= started) {
                    using (var desktop = System.Diagnostics.Process.GetProcessById(pid)) {
                        ack = ack || !desktop.HasExited;
                    }
                }
            } catch { }
            if (ack) { finished = true; clock.Stop(); Close(); }
        };
        clock.Start();
    }
    protected override void OnFormClosing(FormClosingEventArgs e) {
        // Only user-initiated closes are cancelled. The tick handler sets finished before calling
        // Close(), so its own close goes through.
        if (!finished && e.CloseReason == CloseReason.UserClosing) e.Cancel = true;
        base.OnFormClosing(e);
    }
    [STAThread]
    static void Main(string[] args) {
        long until;
        long started;
        // Quits silently on a wrong argument count, unparseable numbers, or a deadline already
        // past.
        if (args.Length != 3 || !long.TryParse(args[0], out until) || !long.TryParse(args[1], out started) || until <= Now()) return;
        string ready;
        // The third argument is the ready-file path as Base64-encoded UTF-8.
        try { ready = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(args[2])); } catch { return; }
        Application.EnableVisualStyles();
        ApplicationContext context = new ApplicationContext();
        // Counts down the open windows so the message loop ends only after every screen's window
        // has closed.
        int remaining = Screen.AllScreens.Length;
        foreach (Screen screen in Screen.AllScreens) {
            StartupShield window = new StartupShield(screen.Bounds, until, started, ready);
            window.FormClosed += delegate { if (--remaining == 0) context.ExitThread(); };
            window.Show();
        }
        Application.Run(context);
    }
}
