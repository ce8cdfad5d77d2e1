/*
 * Shows a full-screen, top-most splash form on one screen while the game starts, and closes it
 * once the game looks ready. After the form is shown, a stopwatch and a timer drive Tick. Tick
 * waits three seconds (or for Escape), launches the executable with its own log file, then polls
 * every half second for exit, ready markers in that log, or a responsive main window. OnPaint
 * redraws a fixed 1920×1080 layout scaled to the screen on every tick. Preview mode never launches
 * anything. After closing, callers read Failure and GameStarted, and OnFormClosed passes focus to
 * the game window.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

namespace BelvaVik {
internal sealed class BootScreen : Form {
    /// <summary>
    /// Used only in OnFormClosed, to move the game's window to the front once the splash goes away.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(IntPtr window);

    /// <summary>
    /// A 33 ms interval gives about 30 ticks a second, and each tick does both the state checks and
    /// a repaint.
    /// </summary>
    private readonly Timer animation = new Timer { Interval = 33 };
    /// <summary>
    /// Started in the Shown handler, so every time threshold in Tick counts from when the form
    /// became visible, not from construction.
    /// </summary>
    private readonly Stopwatch elapsed = new Stopwatch();
    private readonly string gameFolder;
    private readonly bool preview;
    private Process game;
    /// <summary>
    /// Set just before launch, passed to the game through -logFile, and read back by
    /// ReadStartupStatus.
    /// </summary>
    private string logPath;
    /// <summary>
    /// Time of the last poll, used to limit process and log checks to one every half second.
    /// </summary>
    private double lastCheck;
    /// <summary>
    /// Zero means no main window has been seen yet; otherwise it holds the elapsed seconds when the
    /// window first appeared.
    /// </summary>
    private double windowFoundAt;
    /// <summary>
    /// Once true, ReadStartupStatus is no longer called, so the flag stays set.
    /// </summary>
    private bool playerReady;
    private bool skipIntro;
    private string status = "Preparing Grand Theft Aus 2";
    /// <summary>
    /// Set when the launch throws, the game exits early, or a process query fails; stays null on a
    /// normal close and on the 90-second timeout.
    /// </summary>
    public Exception Failure { get; private set; }
    /// <summary>
    /// True as soon as Process.Start returned a process, even if that process later exited.
    /// </summary>
    public bool GameStarted { get { return game != null; } }
    public BootScreen(string folder, Screen screen, bool previewOnly = false) {
        gameFolder = folder;
        preview = previewOnly;
        Text = "F★ Games · Grand Theft Aus 2";
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        Bounds = screen.Bounds;
        BackColor = Color.Black;
        DoubleBuffered = true;
        KeyPreview = true;
        TopMost = true;
        ShowInTaskbar = true;
        string icon = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Peldelix.ico");
        if (File.Exists(icon)) Icon = new Icon(icon);
        animation.Tick += Tick;
        Shown += delegate {
            elapsed.Start();
            animation.Start();
        };
        // Before launch, Escape only sets skipIntro; the next Tick then launches at once and
        // closes right after. In preview, or after launch, Escape closes the form.
        KeyDown += delegate(object sender, KeyEventArgs args) {
            if (args.KeyCode == Keys.Escape) {
                if (preview || game != null) Close();
                else skipIntro = true;
            }
        };
    }
    private void Tick(object sender, EventArgs args) {
        double now = elapsed.Elapsed.TotalSeconds;
        if (preview) {
            status = "Starting Grand Theft Aus 2";
            if (now >= 12) Close();
        } else {
            // The launch happens once, on the first tick at or after 3 seconds or after Escape.
            if (game == null && (now >= 3 || skipIntro)) {
                try {
                    string logDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Peldelix Games Launcher", "Logs");
                    Directory.CreateDirectory(logDirectory);
                    // The millisecond timestamp gives each launch its own log file, so ready
                    // markers from an earlier run are never read.
                    logPath = Path.Combine(logDirectory, "grand-theft-aus-" + DateTime.Now.ToString("yyyyMMdd-HHmmss-fff") + ".log");
                    ProcessStartInfo startInfo = new ProcessStartInfo {
                        FileName = Path.Combine(gameFolder, "GrandTheftAus.exe"),
                        WorkingDirectory = gameFolder,
                        Arguments = "-force-d3d11 -screen-fullscreen 0 -window-mode borderless -logFile \"" + logPath + "\"",
                        UseShellExecute = false
                    };
                    game = Process.Start(startInfo);
                    // Process.Start can return null without throwing; this turns that case into a
                    // Failure as well.
                    if (game == null) throw new InvalidOperationException("Windows did not start Grand Theft Aus.");
                    status = "Starting Grand Theft Aus 2";
                    // With the intro skipped, the form closes without waiting for readiness.
                    if (skipIntro) {
                        Close();
                        return;
                    }
                } catch (Exception failure) {
                    Failure = failure;
                    Close();
                    return;
                }
            }
            // Throttling example: lastCheck 3.1 and now 3.5 skips the poll; at 3.6 the checks run
            // and lastCheck becomes 3.6.
            if (game != null && now - lastCheck >= 0.5) {
                lastCheck = now;
                try {
                    if (game.HasExited) {
                        Failure = new InvalidOperationException("Grand Theft Aus closed during startup. Startup log:\n" + logPath);
                        Close();
                        return;
                    }
                    // Refresh discards cached process data, so MainWindowHandle and Responding
                    // reflect the current state.
                    game.Refresh();
                    if (!playerReady) ReadStartupStatus();
                    if (game.MainWindowHandle != IntPtr.Zero) {
                        if (windowFoundAt == 0) windowFoundAt = now;
                        // Fallback when no ready marker appears: the window has existed for 20
                        // seconds and responds. If first seen at 8 s, this allows closing at 28 s
                        // at the earliest.
                        bool stableFallback = now - windowFoundAt >= 20 && game.Responding;
                        // The splash stays for at least 6 seconds, even if the game reports ready
                        // sooner.
                        if (now >= 6 && (playerReady || stableFallback)) {
                            status = "Welcome to Melbourne";
                            Close();
                            return;
                        }
                    }
                    // A hard limit of 90 seconds, with no Failure set, so the caller sees a
                    // started game.
                    if (now >= 90) {
                        Close();
                        return;
                    }
                } catch (InvalidOperationException stateChanged) {
                    Failure = stateChanged;
                    Close();
                    return;
                }
            }
        }
        // Repainting every tick animates the spinner and the fade-in.
        Invalidate();
    }
    /// <summary>
    /// Reads only the last 64 KiB of the log. For a 200,000-byte log, reading starts at byte
    /// 134,464. The share flags let the game keep the file open while it is read. A multi-byte
    /// character cut at the seek point becomes a replacement character, not an error. IO and access
    /// errors are ignored, and the next poll retries.
    /// </summary>
    private void ReadStartupStatus() {
        try {
            if (!File.Exists(logPath)) return;
            using (FileStream stream = new FileStream(logPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)) {
                stream.Seek(Math.Max(0, stream.Length - 65536), SeekOrigin.Begin);
                using (StreamReader reader = new StreamReader(stream, Encoding.UTF8)) {
                    string text = reader.ReadToEnd();
                    // Either marker counts as ready.
                    playerReady = text.Contains("PlayerSpawn: Cal at") || text.Contains("Grand Theft Aus 2 main menu ready");
                    if (text.Contains("MelbourneWorld:")) {
                        status = "Loading Melbourne";
                    }
                }
            }
        } catch (IOException) {
        } catch (UnauthorizedAccessException) {
        }
    }
    protected override void OnPaint(PaintEventArgs args) {
        base.OnPaint(args);
        Graphics g = args.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
        // The layout is letterboxed. At 1920×1200 the scale is min(1, 1.11) = 1, and the content
        // is moved down by (1200 − 1080) / 2 = 60 pixels.
        float scale = Math.Min(ClientSize.Width / 1920f, ClientSize.Height / 1080f);
        g.TranslateTransform((ClientSize.Width - 1920f * scale) / 2f, (ClientSize.Height - 1080f * scale) / 2f);
        g.ScaleTransform(scale, scale);
        // Content fades in over 0.7 s; at 0.35 s the alpha is 127, and from 0.7 s on it stays at
        // 255.
        int textAlpha = (int)(255 * Math.Min(1, elapsed.Elapsed.TotalSeconds / 0.7));
        Color accent = Color.FromArgb(textAlpha, 255, 202, 28);
        using (SolidBrush white = new SolidBrush(Color.FromArgb(textAlpha, 236, 236, 236)))
        using (SolidBrush muted = new SolidBrush(Color.FromArgb(textAlpha, 168, 168, 168)))
        using (SolidBrush yellow = new SolidBrush(accent))
        using (SolidBrush black = new SolidBrush(Color.FromArgb(textAlpha, 0, 0, 0)))
        using (Font fFont = new Font("Arial", 69, FontStyle.Bold, GraphicsUnit.Pixel))
        using (Font gamesFont = new Font("Segoe UI", 27, FontStyle.Bold, GraphicsUnit.Pixel))
        using (Font title = new Font("Arial", 57, FontStyle.Bold, GraphicsUnit.Pixel))
        using (Font body = new Font("Segoe UI", 20, FontStyle.Regular, GraphicsUnit.Pixel))
        using (Font small = new Font("Segoe UI", 17, FontStyle.Regular, GraphicsUnit.Pixel)) {
            g.FillRectangle(yellow, 350, 172, 105, 105);
            g.DrawString("F", fFont, black, 363, 174);
            DrawStar(g, black, 428, 247, 17);
            g.DrawString("GAMES", gamesFont, white, 478, 202);
            g.DrawString("GRAND THEFT AUS 2", title, white, 345, 322);
            g.DrawString("Grand Theft Aus 2 is a work of fiction. Characters, dialogue and events are fictional.", body, white, new RectangleF(350, 432, 1220, 66));
            g.DrawString("Your progress is saved on this PC. Use Save game in the pause menu before closing. Community mods may change the game experience and can be managed through the launcher.", body, white, new RectangleF(350, 510, 1150, 110));
            // The spinner turns 190 degrees per second of elapsed time.
            DrawSpinner(g, 362, 722, accent, (float)(elapsed.Elapsed.TotalSeconds * 190));
            g.DrawString(status, body, white, 392, 706);
            DrawSave(g, 352, 767, Color.FromArgb(textAlpha, 167, 167, 167));
            g.DrawString("Keep the game open while saving your progress.", small, muted, 392, 762);
            DrawStar(g, yellow, 362, 827, 10);
            g.DrawString("F★ Games  ·  Grand Theft Aus 2", small, muted, 392, 814);
            g.DrawString("Esc  ·  Continue to game", small, muted, 1335, 972);
        }
    }
    /// <summary>
    /// Builds ten points 36° apart, starting straight up at −π/2. Even points lie at the full
    /// radius and odd points at 0.43 of it, which gives a five-pointed star.
    /// </summary>
    private static void DrawStar(Graphics graphics, Brush brush, float x, float y, float radius) {
        PointF[] points = new PointF[10];
        for (int index = 0; index < points.Length; index++) {
            double angle = -Math.PI / 2 + index * Math.PI / 5;
            float length = index % 2 == 0 ? radius : radius * 0.43f;
            points[index] = new PointF(x + (float)Math.Cos(angle) * length, y + (float)Math.Sin(angle) * length);
        }
        graphics.FillPolygon(brush, points);
    }
    private static void DrawSpinner(Graphics graphics, float x, float y, Color color, float angle) {
        // The full ring is drawn at one fifth of the accent's alpha (255 gives 51), and a 100° arc
        // at full alpha sweeps over it.
        using (Pen track = new Pen(Color.FromArgb(color.A / 5, color.R, color.G, color.B), 3))
        using (Pen pen = new Pen(color, 3)) {
            graphics.DrawEllipse(track, x - 9, y - 9, 18, 18);
            pen.EndCap = pen.StartCap = LineCap.Round;
            graphics.DrawArc(pen, x - 9, y - 9, 18, 18, angle, 100);
        }
    }
    /// <summary>
    /// Outlines a 19×19 square holding a small top rectangle and a larger bottom rectangle.
    /// </summary>
    private static void DrawSave(Graphics graphics, float x, float y, Color color) {
        using (Pen pen = new Pen(color, 1.5f)) {
            graphics.DrawRectangle(pen, x, y, 19, 19);
            graphics.DrawRectangle(pen, x + 4, y, 10, 6);
            graphics.DrawRectangle(pen, x + 4, y + 11, 11, 8);
        }
    }
    protected override void OnFormClosed(FormClosedEventArgs args) {
        // The timer is stopped first so no Tick runs while the form is torn down.
        animation.Stop();
        animation.Dispose();
        if (game != null) {
            try {
                game.Refresh();
                // Focus goes to the game only when it is still running, has a window and startup
                // did not fail.
                if (!game.HasExited && game.MainWindowHandle != IntPtr.Zero && Failure == null) {
                    SetForegroundWindow(game.MainWindowHandle);
                }
            } catch (InvalidOperationException) {
            }
            // Disposing releases only this Process object; the game keeps running.
            game.Dispose();
        }
        base.OnFormClosed(args);
    }
}
}
