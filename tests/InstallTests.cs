using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace BelvaVik.Tests {
/// <summary>INSTALL GAME and CHECK / UPDATE through the launcher window, against the GitHub stand-in.</summary>
public class InstallTests {
    /// <summary>
    /// The click only starts the work, so this blocks until isDownloading turns false, whether the
    /// run finished or was cancelled, before the caller reads any label.
    /// </summary>
    private static void ClickInstall(LauncherForm form) {
        Ui.Click(Ui.Get<Button>(form, "installButton"));
        Ui.WaitFor(() => !Ui.Get<bool>(form, "isDownloading"));
    }

    /// <summary>Runs the launcher on the folder, clicks the install button and returns the dialogs and the labels.</summary>
    private static List<string> Install(string folder) {
        List<string> seen = new List<string>();
        Ui.Run(() => {
            LauncherForm form = Ui.Launcher(folder);
            // Dialogs is disposed before the labels are read, so the list holds dialog texts first
            // and the two labels last.
            using (Dialogs dialogs = new Dialogs()) {
                ClickInstall(form);
                seen.AddRange(dialogs.Seen);
            }
            seen.Add(Ui.Get<Label>(form, "statusLabel").Text);
            seen.Add(Ui.Get<Label>(form, "detailsLabel").Text);
            form.Close();
        });
        return seen;
    }

    private static string NewInstallFolder() {
        // The install folder is a child of a fresh folder and is not created here, so a test can
        // inspect its parent for anything left behind.
        return Path.Combine(Folders.New("install"), "Grand Theft Aus 2");
    }

    [Fact]
    public void FirstInstallDownloadsChecksAndAppliesTheRelease() {
        GithubStandIn.Publish(GithubStandIn.GameFolder("1", "data/city.bin", "readme.txt"), "1.0.0");
        string folder = NewInstallFolder();
        Assert.Equal(new[] { "Installed v1.0.0 · ready to play", "5 files installed or updated, 0 old files removed." }, Install(folder));
        Assert.Equal("assembly 1", File.ReadAllText(Path.Combine(folder, "GrandTheftAus_Data/Managed/Assembly-CSharp.dll")));
        Assert.Equal("1.0.0", GameUpdate.ReadInstalledVersion(folder));
        Assert.True(File.Exists(Path.Combine(folder, "data/city.bin")));
        // Release staging folders named .peldelix-game-release-* beside the install folder must be
        // gone once the install ends.
        Assert.Empty(Directory.GetDirectories(Path.GetDirectoryName(folder), ".peldelix-game-release-*"));
    }

    [Fact]
    public void FirstInstallAfterAModWasAddedStillDownloadsTheRelease() {
        GithubStandIn.Publish(GithubStandIn.GameFolder("1"), "1.0.0");
        string folder = NewInstallFolder();
        // A mod written before any release is installed makes the folder non-empty, yet the
        // install must still download and must keep the mod file.
        Folders.Write(folder, "GrandTheftAus_Data/StreamingAssets/Mods/Cars/mod.cfg", "mod");
        Assert.Equal("Installed v1.0.0 · ready to play", Install(folder)[0]);
        Assert.Equal("mod", File.ReadAllText(Path.Combine(folder, "GrandTheftAus_Data/StreamingAssets/Mods/Cars/mod.cfg")));
    }

    [Fact]
    public void CheckWhenCurrentChangesNothing() {
        GithubStandIn.Publish(GithubStandIn.GameFolder("1"), "1.0.0");
        string folder = NewInstallFolder();
        Install(folder);
        Dictionary<string, string> before = Folders.Snapshot(folder);
        // A second run on a current folder reports 0 files changed, and the snapshot comparison
        // proves nothing was rewritten.
        Assert.Equal(new[] { "Installed v1.0.0 · ready to play", "0 files installed or updated, 0 old files removed." }, Install(folder));
        Assert.Equal(before, Folders.Snapshot(folder));
    }

    [Fact]
    public void UpdateAppliesThePatchToTheNewerRelease() {
        string first = GithubStandIn.GameFolder("1", "dropped.txt", "kept.txt");
        GithubStandIn.Publish(first, "1.0.0");
        string folder = NewInstallFolder();
        Install(folder);
        string second = GithubStandIn.GameFolder("2", "added.txt");
        // kept.txt is copied byte for byte, so it is the only file left as it was, while
        // dropped.txt is missing from the second release and makes up the 1 removal.
        File.Copy(Path.Combine(first, "kept.txt"), Path.Combine(second, "kept.txt"));
        GithubStandIn.Publish(second, "1.1.0", first);
        Assert.Equal(new[] { "Installed v1.1.0 · ready to play", "2 files installed or updated, 1 old files removed." }, Install(folder));
        Assert.Equal("1.1.0", GameUpdate.ReadInstalledVersion(folder));
        Assert.Equal("assembly 2", File.ReadAllText(Path.Combine(folder, "GrandTheftAus_Data/Managed/Assembly-CSharp.dll")));
        Assert.Equal("added.txt 2", File.ReadAllText(Path.Combine(folder, "added.txt")));
        Assert.Equal("kept.txt 1", File.ReadAllText(Path.Combine(folder, "kept.txt")));
        Assert.False(File.Exists(Path.Combine(folder, "dropped.txt")));
    }

    [Fact]
    public void CancelLeavesTheFolderAsItWas() {
        GithubStandIn.Publish(GithubStandIn.GameFolder("1"), "1.0.0");
        string folder = NewInstallFolder();
        Ui.Run(() => {
            LauncherForm form = Ui.Launcher(folder);
            Button button = Ui.Get<Button>(form, "installButton");
            // The first click starts the download and turns the button into CANCEL DOWNLOAD, and
            // the second click through ClickInstall cancels it and waits.
            Ui.Click(button);
            Assert.Equal("CANCEL DOWNLOAD", button.Text);
            ClickInstall(form);
            Assert.Equal("Download cancelled", Ui.Get<Label>(form, "statusLabel").Text);
            form.Close();
        });
        // An empty parent means the cancelled run created neither the install folder nor any
        // staging folder.
        Assert.Empty(Directory.GetFileSystemEntries(Path.GetDirectoryName(folder)));
    }

    [Fact]
    public void RefusalsExplainThemselvesAndKeepTheGame() {
        // A blank folder path is refused before any download starts.
        Assert.Contains("Install folder: Choose a game folder first.", Install(" "));

        GithubStandIn.Publish(GithubStandIn.GameFolder("2"), "2.0.0");
        string newer = NewInstallFolder();
        Install(newer);
        GithubStandIn.Publish(GithubStandIn.GameFolder("1"), "1.0.0");
        // The published 1.0.0 is older than the installed 2.0.0, so the run is refused and the
        // version file still reads 2.0.0.
        Assert.Contains("Game download failed: This game folder is newer than the latest release.", Install(newer));
        Assert.Equal("2.0.0", GameUpdate.ReadInstalledVersion(newer));

        string old = NewInstallFolder();
        // The latest release is 1.0.0 at this point, so this folder starts at 1.0.0, and 3.0.0 is
        // then published without a base that a patch chain could start from.
        Install(old);
        GithubStandIn.Publish(GithubStandIn.GameFolder("3"), "3.0.0");
        Assert.Contains(Install(old), line => line.StartsWith("Game download failed: No compatible patch chain is available from installed version 1.0.0 to 3.0.0."));
        Assert.Equal("assembly 1", File.ReadAllText(Path.Combine(old, "GrandTheftAus_Data/Managed/Assembly-CSharp.dll")));
    }
}
}
