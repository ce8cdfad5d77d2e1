/*
 * Checks how settings.ini carries the game folder. BROWSE writes GTAus2InstallPath to the current
 * launcher's settings, and the next start reads it back. When that file is missing, the older
 * launcher's settings are used, and failing both a default data folder. FolderAtStart opens a
 * fresh launcher and returns what pathBox shows.
 */
using System;
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace BelvaVik.Tests {
/// <summary>The game folder in settings.ini: BROWSE saves it, the next start reads it.</summary>
public class SettingsTests {
    private static readonly string Current = Ui.SettingsFolder("Peldelix Games Launcher");
    private static readonly string Older = Ui.SettingsFolder("GARTATO Games Launcher");

    private static string FolderAtStart() {
        string folder = null;
        Ui.Run(() => {
            LauncherForm form = Ui.Launcher();
            folder = Ui.Get<TextBox>(form, "pathBox").Text;
            form.Close();
        });
        return folder;
    }

    [Fact]
    public void BrowseSavesTheChosenFolderForTheNextStart() {
        string chosen = Folders.New("chosen");
        // After saving, Theme is kept, the path is replaced, and the GTAus2Source line is gone.
        Folders.Write(Current, "settings.ini", "Theme=dark\nGTAus2InstallPath=/old\nGTAus2Source=mega\n");
        Ui.Run(() => {
            LauncherForm form = Ui.Launcher();
            using (new Dialogs(dialog => { ((FolderBrowserDialog)dialog).SelectedPath = chosen; return DialogResult.OK; }))
                Ui.Click(Ui.Find(form, "BROWSE"));
            Assert.Equal(chosen, Ui.Get<TextBox>(form, "pathBox").Text);
            form.Close();
        });
        Assert.Equal(new[] { "Theme=dark", "GTAus2InstallPath=" + chosen }, File.ReadAllLines(Path.Combine(Current, "settings.ini")));
        Assert.Equal(chosen, FolderAtStart());
    }

    [Fact]
    public void LoadSettingsMatchesKeysInAnyCaseAndFallsBackToTheOlderLauncher() {
        // The line without a key is ignored, and keys match in any case with spaces trimmed around
        // key and value. The last matching line sets the folder, which gives /last.
        Folders.Write(Current, "settings.ini", "=/no-key\n gtaus2installpath = /first \nGTAus2InstallPath=\nGTAUS2INSTALLPATH=/last\n");
        Assert.Equal("/last", FolderAtStart());

        File.Delete(Path.Combine(Current, "settings.ini"));
        Folders.Write(Older, "settings.ini", "GTAus2InstallPath=/older");
        Assert.Equal("/older", FolderAtStart());

        File.Delete(Path.Combine(Older, "settings.ini"));
        // With neither settings file present, the folder defaults to Peldelix/Games/GTAus2 under
        // XDG_DATA_HOME.
        Assert.Equal(Path.Combine(Environment.GetEnvironmentVariable("XDG_DATA_HOME"), "Peldelix", "Games", "GTAus2"), FolderAtStart());
    }
}
}
