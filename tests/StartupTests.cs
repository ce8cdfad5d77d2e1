/*
 * Starts the launcher the way a user does. LauncherStartupContext runs inside the test process,
 * and a separate mono process is used for the command-line switches. Mono passes the quoted exe
 * path and one argument without the shell, so ExitCode is the launcher's own exit code. The tests
 * check the opening page and saved folder, a dependency check from a lone copy of the exe, and
 * that the boot preview closes by itself.
 */
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace BelvaVik.Tests {
public class StartupTests {
    internal static Process Mono(string exe, string argument) {
        return Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" " + argument) { UseShellExecute = false });
    }

    [Fact]
    public void LauncherOpensOnTheLibraryPageWithTheFolderFromSettings() {
        string folder = Folders.New("game");
        Folders.Write(Ui.SettingsFolder("Peldelix Games Launcher"), "settings.ini", "GTAus2InstallPath=" + folder);
        Ui.Run(() => {
            LauncherStartupContext context = new LauncherStartupContext();
            bool ended = false;
            // ThreadExit sets ended, which shows that closing the main form ends the startup
            // context.
            context.ThreadExit += delegate { ended = true; };
            LauncherForm form = Assert.IsType<LauncherForm>(context.MainForm);
            form.Show();
            Application.DoEvents();
            Assert.True(Ui.Get<Panel>(form, "libraryPage").Visible);
            Assert.False(Ui.Get<Panel>(form, "modsPage").Visible);
            Assert.Equal(folder, Ui.Get<TextBox>(form, "pathBox").Text);
            // The folder from settings is empty, so the play button reads NOT INSTALLED.
            Assert.Equal("NOT INSTALLED", Ui.Get<Button>(form, "launchButton").Text);
            form.Close();
            Assert.True(ended);
        });
    }

    [Fact]
    public void CheckDependenciesLoadsBothLibrariesFromTheExeAlone() {
        string folder = Folders.New("exe-alone");
        string exe = Path.Combine(folder, "BelvaVik.exe");
        // The exe is copied alone into a new folder, so --check-dependencies has no library files
        // beside it and must load both from the exe.
        File.Copy(Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "BelvaVik.exe"), exe);
        using (Process check = Mono(exe, "--check-dependencies")) {
            Assert.True(check.WaitForExit(60000));
            Assert.Equal(0, check.ExitCode);
        }
    }

    [Fact]
    public void BootPreviewClosesByItself() {
        Stopwatch watch = Stopwatch.StartNew();
        using (Process preview = Mono(Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "BelvaVik.exe"), "--preview-boot")) {
            Assert.True(preview.WaitForExit(60000));
            Assert.Equal(0, preview.ExitCode);
        }
        // The preview must stay open for at least 12 seconds before it closes with code 0.
        Assert.True(watch.Elapsed.TotalSeconds >= 12);
    }
}
}
