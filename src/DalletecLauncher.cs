/*
 * Runs a fixed-size Windows Forms launcher that does a patch pass over its own install folder on a
 * worker thread, first when the window is shown and again on each button press, and reports the
 * outcome in the window. Check lets only one pass run at a time through the busy flag and keeps
 * both buttons disabled until the pass ends. The play button also hides the window, runs the game
 * bridge and shows the window again when that returns. UpdateGame holds an exclusive lock file in
 * the .dalletec-updater folder for the whole pass and sends engine progress back to the UI thread.
 * Failures become a user-facing message and are appended to a size-capped log in the same folder.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Dalletec.Patching;

internal sealed class LauncherForm : Form
{
    /// <summary>
    /// The executable's base directory. It is both the patch target and the parent of the updater
    /// folder, the lock file and the log.
    /// </summary>
    private readonly string root;
    private readonly Label status, version, release;
    private readonly ProgressBar progress;
    private readonly Button play, retry;
    /// <summary>
    /// busy is true during a patch pass and gameActive while the game bridge runs. Either one stops
    /// the form from closing.
    /// </summary>
    private bool busy, gameActive;

    public LauncherForm()
    {
        root = AppDomain.CurrentDomain.BaseDirectory;
        Text = "EVVAVIK • Auto Update";
        ClientSize = new Size(700, 440);
        // Setting both limits to the current size pins the window at its 700×440 client area plus
        // borders, so it cannot be resized.
        MinimumSize = MaximumSize = Size;
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Color.FromArgb(14, 20, 25);
        ForeColor = Color.White;
        Font = new Font("Tahoma", 10);
        Panel top = new Panel { BackColor = Color.FromArgb(197, 165, 92), Location = new Point(0, 0), Size = new Size(700, 5) };
        Controls.Add(top);
        Label brand = new Label { Text = "EVVAVIK", Font = new Font("Segoe UI", 40, FontStyle.Bold), ForeColor = Color.FromArgb(229, 201, 134), Location = new Point(34, 28), Size = new Size(400, 78) };
        Controls.Add(brand);
        Controls.Add(new Label { Text = "HIGH FIVE  /  ORIGINAL ×1", ForeColor = Color.FromArgb(119, 195, 202), Location = new Point(39, 111), AutoSize = true });
        Controls.Add(new Label { Text = "โลกจริงคนจริง พร้อมย้อนอดีตไปด้วยกัน", Font = new Font("Tahoma", 13), Location = new Point(39, 147), Size = new Size(620, 30) });
        version = new Label { Text = "กำลังเชื่อมต่อ…", ForeColor = Color.FromArgb(156, 172, 185), Location = new Point(40, 194), Size = new Size(610, 24) };
        Controls.Add(version);
        release = new Label { Location = new Point(40, 225), Size = new Size(620, 42), ForeColor = Color.FromArgb(156, 172, 185) };
        Controls.Add(release);
        status = new Label { Location = new Point(40, 282), Size = new Size(620, 30), AutoEllipsis = true };
        Controls.Add(status);
        progress = new ProgressBar { Location = new Point(40, 318), Size = new Size(620, 12) };
        Controls.Add(progress);
        play = new Button { Text = "เข้าเกม", Location = new Point(440, 352), Size = new Size(220, 53), BackColor = Color.FromArgb(217, 185, 112), ForeColor = Color.FromArgb(18, 24, 28), FlatStyle = FlatStyle.Flat, Font = new Font("Tahoma", 14, FontStyle.Bold), Enabled = false };
        play.FlatAppearance.BorderSize = 0;
        Controls.Add(play);
        retry = new Button { Text = "ตรวจสอบอีกครั้ง", Location = new Point(40, 352), Size = new Size(180, 53), BackColor = Color.FromArgb(31, 43, 52), FlatStyle = FlatStyle.Flat };
        retry.FlatAppearance.BorderColor = Color.FromArgb(55, 75, 86);
        Controls.Add(retry);
        LinkLabel site = new LinkLabel { Text = "evvavik.example", LinkColor = Color.FromArgb(119, 195, 202), Location = new Point(248, 371), AutoSize = true };
        Controls.Add(site);
        site.LinkClicked += delegate { Process.Start(new ProcessStartInfo("https://evvavik.example/") { UseShellExecute = true }); };
        play.Click += async delegate { await Check(true); };
        retry.Click += async delegate { await Check(false); };
        // The first check does not launch the game, so the play button stays disabled until a pass
        // succeeds.
        Shown += async delegate { await Check(false); };
        FormClosing += delegate(object sender, FormClosingEventArgs e)
        {
            // Closing is refused while a pass or the game is running, but the user only gets an
            // explanation during a pass.
            if (busy || gameActive)
            {
                e.Cancel = true;
                if (busy) status.Text = "กำลังตรวจสอบหรืออัปเดต กรุณารอสักครู่…";
            }
        };
    }

    private async Task Check(bool launch)
    {
        // A click while a pass is running returns at once instead of starting a second, concurrent
        // update.
        if (busy) return;
        busy = true;
        play.Enabled = retry.Enabled = false;
        try
        {
            try
            {
                PatchResult result = await Task.Run(UpdateGame);
                version.Text = "เวอร์ชัน " + result.Version + "  •  " + (result.ChangedFiles == 0 ? "ไฟล์เกมเป็นเวอร์ชันล่าสุดแล้ว" : "อัปเดตแล้ว " + result.ChangedFiles + " ไฟล์");
                release.Text = result.Message;
                status.Text = "พร้อมเข้าเกม";
                progress.Value = 100;
                play.Enabled = true;
                if (launch)
                {
                    // busy hands over to gameActive, so the form stays uncloseable without the
                    // "updating" notice. The outer finally still runs after the game exits and
                    // re-enables retry.
                    busy = false;
                    gameActive = true;
                    Hide();
                    try { await Task.Run(Go); }
                    finally
                    {
                        gameActive = false;
                        Show();
                    }
                }
            }
            catch (Exception ex)
            {
                string message = ex.Message;
                // Network failures get a fixed connection message. Other exceptions keep their own
                // text only if it contains a Thai character (range ก to ๙); otherwise a generic
                // message replaces it.
                if (ex is WebException) message = "เชื่อมต่ออัปเดตไม่ได้ กรุณาตรวจสอบอินเทอร์เน็ตแล้วลองใหม่";
                else if (!Regex.IsMatch(message, "[ก-๙]")) message = "ตรวจสอบแพตช์ไม่สำเร็จ กรุณาลองใหม่หรือติดต่อแอดมิน";
                status.Text = message;
                progress.Value = 0;
                try
                {
                    string log = Path.Combine(root, ".dalletec-updater", "updater.log");
                    // Once the log passes 1048576 bytes it is emptied before the new entry, so it
                    // stays near that size plus one exception dump.
                    if (File.Exists(log) && new FileInfo(log).Length > 1048576) File.WriteAllText(log, "");
                    File.AppendAllText(log, DateTime.Now.ToString("s") + " " + ex + Environment.NewLine);
                }
                catch { }
            }
        }
        finally
        {
            busy = false;
            retry.Enabled = true;
        }
    }

    private PatchResult UpdateGame()
    {
        PatchEngine engine = new PatchEngine(root, "https://evvavik.example/patch/", TrustedKey.Xml, false);
        string working = Path.Combine(root, ".dalletec-updater");
        // CreateDirectory also succeeds when the folder already exists. The attribute check then
        // rejects the folder if it is a reparse point such as a junction or symbolic link.
        Directory.CreateDirectory(working); if ((File.GetAttributes(working) & FileAttributes.ReparsePoint) != 0) throw new IOException("โฟลเดอร์อัปเดตไม่ถูกต้อง");
        // With FileShare.None, a second launcher that tries to open this file during the pass gets
        // an IOException, which lands in Check's catch.
        using (FileStream gate = new FileStream(Path.Combine(working, "update.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
        {
            engine.IsGameRunning = delegate { return Process.GetProcessesByName("l2").Length > 0; };
            // The engine calls this from the worker thread, so UI changes are posted with
            // BeginInvoke. The IsDisposed test avoids posting to a form that is already gone.
            engine.Progress = delegate(PatchProgress p) { if (!IsDisposed) BeginInvoke((Action)(() => { status.Text = p.Text; progress.Value = p.Percent; })); };
            return engine.Update();
        }
    }

    private void Go() { GameBridge.Run(root); }
}

internal static class LauncherProgram
{
    [STAThread]
    private static int Main(string[] args)
    {
        // Sets TLS 1.2 as the protocol for ServicePointManager connections before any request is
        // made.
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        // "--check" exits without showing any window: 0 if system\l2.exe exists under the base
        // directory, otherwise 1.
        if (args.Length == 1 && args[0] == "--check") return File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "system", "l2.exe")) ? 0 : 1;
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new LauncherForm());
        return 0;
    }
}
