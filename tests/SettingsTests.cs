using System;
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace BelvaVik.Tests {
/// <summary>The game folder in settings.ini: BROWSE saves it, the next start reads it.</summary>
public class SettingsTests {
    private static readonly string Settings = Path.Combine(Ui.SettingsFolder("Peldelix Games Launcher"), "settings.ini");
    private static readonly string Older = Path.Combine(Ui.SettingsFolder("GARTATO Games Launcher"), "settings.ini");

    private static string FolderAtStart() {
        string folder = null;
        Ui.Run(() => {
            LauncherForm form = Ui.Launcher();
            folder = Ui.Get<TextBox>(form, "pathBox").Text;
            form.Close();
        });
        return folder;
    }

    private static void Write(string path, string text) {
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, text);
    }

    [Fact]
    public void BrowseSavesTheChosenFolderForTheNextStart() {
        string chosen = Folders.New("chosen");
        Write(Settings, "Theme=dark\nGTAus2InstallPath=/old\nGTAus2Source=mega\n");
        Ui.Run(() => {
            LauncherForm form = Ui.Launcher();
            using (new Dialogs(dialog => { ((FolderBrowserDialog)dialog).SelectedPath = chosen; return DialogResult.OK; }))
                Ui.Click(Ui.Find(form, "BROWSE"));
            Assert.Equal(chosen, Ui.Get<TextBox>(form, "pathBox").Text);
            form.Close();
        });
        Assert.Equal(new[] { "Theme=dark", "GTAus2InstallPath=" + chosen }, File.ReadAllLines(Settings));
        Assert.Equal(chosen, FolderAtStart());
    }

    [Fact]
    public void LoadSettingsMatchesKeysInAnyCaseAndFallsBackToTheOlderLauncher() {
        Write(Settings, "=/no-key\n gtaus2installpath = /first \nGTAus2InstallPath=\nGTAUS2INSTALLPATH=/last\n");
        Assert.Equal("/last", FolderAtStart());

        File.Delete(Settings);
        Write(Older, "GTAus2InstallPath=/older");
        Assert.Equal("/older", FolderAtStart());

        File.Delete(Older);
        Assert.Equal(Path.Combine(Environment.GetEnvironmentVariable("XDG_DATA_HOME"), "Peldelix", "Games", "GTAus2"), FolderAtStart());
    }
}
}
