using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace BelvaVik.Tests {
/// <summary>PLAY through the launcher window and its boot screen, with the game stand-in.</summary>
public class PlayTests {
    [Fact]
    public void PlayStartsTheGameBehindTheBootScreenAndMinimizes() {
        string folder = GithubStandIn.GameFolder("1");
        // A gameId of 0 means the id was never captured, and finally then kills nothing.
        int gameId = 0;
        try {
            Ui.Run(() => {
                LauncherForm form = Ui.Launcher(folder);
                Button play = Ui.Get<Button>(form, "launchButton");
                Assert.Equal("PLAY", play.Text);
                using (Timer escape = new Timer { Interval = 200 })
                using (Dialogs dialogs = new Dialogs()) {
                    // Esc once the game has written its ready marker to the log that BootScreen gave it.
                    escape.Tick += delegate {
                        BootScreen boot = Application.OpenForms.OfType<BootScreen>().FirstOrDefault();
                        string log = boot == null ? null : Ui.Get<string>(boot, "logPath");
                        if (log == null || !File.Exists(log) || !File.ReadAllText(log).Contains("main menu ready")) return;
                        escape.Stop();
                        gameId = Ui.Get<Process>(boot, "game").Id;
                        // The protected OnKeyDown is invoked through reflection to stand in for a
                        // real Escape key press.
                        typeof(Control).GetMethod("OnKeyDown", Ui.Private).Invoke(boot, new object[] { new KeyEventArgs(Keys.Escape) });
                    };
                    escape.Start();
                    Ui.Click(play);
                    Assert.Empty(dialogs.Seen);
                }
                Ui.WaitFor(() => form.WindowState == FormWindowState.Minimized, 10);
                form.Close();
            });
            // GetProcessById would throw if the process were already gone, and HasExited must also
            // be false.
            using (Process game = Process.GetProcessById(gameId)) Assert.False(game.HasExited);
        } finally {
            if (gameId != 0) using (Process game = Process.GetProcessById(gameId)) game.Kill();
        }
    }

    [Fact]
    public void GameThatExitsDuringStartupIsReported() {
        string folder = Folders.New("broken-game");
        string exe = Path.Combine(folder, GameUpdate.GameExe);
        // The script exits at once with code 3, and chmod makes it executable, so this test needs
        // a Unix-like host. The failure must be reported and the window must stay Normal rather
        // than minimize.
        File.WriteAllText(exe, "#!/bin/sh\nexit 3\n");
        Process.Start("chmod", "+x \"" + exe + "\"").WaitForExit();
        Ui.Run(() => {
            LauncherForm form = Ui.Launcher(folder);
            using (Dialogs dialogs = new Dialogs()) {
                Ui.Click(Ui.Get<Button>(form, "launchButton"));
                Assert.StartsWith("Could not launch game: Grand Theft Aus closed during startup.", Assert.Single(dialogs.Seen));
            }
            Assert.Equal(FormWindowState.Normal, form.WindowState);
            form.Close();
        });
    }
}
}
