/*
 * Exercises the launcher's mods page: switching to it through the nav label, listing mods,
 * installing from a ZIP through the real file dialog, and handing the folder and website to the
 * shell. InstallZip opens the launcher on the page and clicks INSTALL FROM ZIP. Meanwhile Dialogs
 * fills the file dialog through ChooseFile and answers every message box with the given button,
 * and the texts seen are returned. Zip builds archives from path=text strings, so each test states
 * its mod layout inline. Mods go under ModsRoot, and a top-level Mods folder in the game folder is
 * listed too.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace BelvaVik.Tests {
/// <summary>The mods page of the launcher window.</summary>
public class ModsTests {
    private const string ModsRoot = "GrandTheftAus_Data/StreamingAssets/Mods";

    /// <summary>
    /// Asserting the page swap here means later lookups act on the visible mods page.
    /// </summary>
    private static void Open(LauncherForm form) {
        Ui.Click(Ui.Get<Label>(form, "modsNav"));
        Assert.True(Ui.Get<Panel>(form, "modsPage").Visible);
        Assert.False(Ui.Get<Panel>(form, "libraryPage").Visible);
    }

    /// <summary>A ZIP of path=text entries.</summary>
    private static string Zip(string name, params string[] entries) {
        string zip = Path.Combine(Folders.New("zip"), name);
        using (ZipArchive archive = ZipFile.Open(zip, ZipArchiveMode.Create))
            foreach (string entry in entries)
                using (StreamWriter writer = new StreamWriter(archive.CreateEntry(entry.Split('=')[0]).Open())) writer.Write(entry.Split('=')[1]);
        return zip;
    }

    /// <summary>Types the file's path into the file dialog and clicks its Open button.</summary>
    private static Func<CommonDialog, DialogResult> ChooseFile(string path) {
        // Private FileDialog members are reached through reflection with Ui.Private, so this
        // depends on that implementation having a fileNameComboBox field and an
        // OnClickOpenSaveButton method.
        return dialog => {
            ((ComboBox)typeof(FileDialog).GetField("fileNameComboBox", Ui.Private).GetValue(dialog)).Text = path;
            typeof(FileDialog).GetMethod("OnClickOpenSaveButton", Ui.Private).Invoke(dialog, new object[] { null, EventArgs.Empty });
            return DialogResult.None;
        };
    }

    /// <summary>INSTALL FROM ZIP with the file chosen in its dialog; returns the message boxes, answered with the given button.</summary>
    private static List<string> InstallZip(string game, string zip, DialogResult answer = DialogResult.Yes) {
        List<string> seen = null;
        Ui.Run(() => {
            LauncherForm form = Ui.Launcher(game);
            Open(form);
            // The answer goes to every message box, such as the replace question.
            using (Dialogs dialogs = new Dialogs(ChooseFile(zip), answer)) {
                Ui.Click(Ui.Find(form, "INSTALL FROM ZIP"));
                seen = dialogs.Seen;
            }
            form.Close();
        });
        return seen;
    }

    [Fact]
    public void ModsPageListsFirstLevelModsInBothRootsAndRefreshes() {
        string game = Folders.New("game");
        // Cars sits in the data root and Boats in the top-level Mods. NotAMod has no mod.cfg and
        // Pack has its mod.cfg one level deeper, so only 2 mods are listed.
        Folders.Write(game, ModsRoot + "/Cars/mod.cfg", "");
        Folders.Write(game, "Mods/Boats/mod.cfg", "");
        Folders.Write(game, "Mods/NotAMod/readme.txt", "");
        Folders.Write(game, "Mods/Pack/Inner/mod.cfg", "");
        Ui.Run(() => {
            LauncherForm form = Ui.Launcher(game);
            Open(form);
            ListView list = Ui.Get<ListView>(form, "modsList");
            Label summary = Ui.Get<Label>(form, "modsSummary");
            Assert.Equal(new[] { "Cars", "Boats" }, list.Items.Cast<ListViewItem>().Select(item => item.Text));
            Assert.Equal("Installed mods  ·  2", summary.Text);
            // Planes is written after the page opened and only appears once REFRESH rescans, which
            // raises the count to 3.
            Folders.Write(game, "Mods/Planes/mod.cfg", "");
            Ui.Click(Ui.Find(form, "REFRESH"));
            Assert.Equal("Installed mods  ·  3", summary.Text);
            Ui.Click(Ui.Get<Label>(form, "libraryNav"));
            Assert.True(Ui.Get<Panel>(form, "libraryPage").Visible);
            Assert.False(Ui.Get<Panel>(form, "modsPage").Visible);
            form.Close();
        });
    }

    [Fact]
    public void InstallFromZipNamesTheModAfterTheZipOrItsFolder() {
        string game = Folders.New("game");
        // The entries sit at the ZIP's root, so the mod takes the ZIP's file name, and success is
        // reported in exactly one message box.
        Assert.StartsWith("Mod installed: Installed CoolCars.", Assert.Single(InstallZip(game, Zip("CoolCars.zip", "mod.cfg=cars", "cars.dat=data"))));
        // The entries sit in one Trucks folder, so the mod is named after that folder, and the
        // snapshot below shows the root readme.txt is not copied.
        InstallZip(game, Zip("pack.zip", "Trucks/mod.cfg=trucks", "Trucks/truck.dat=data", "readme.txt=read me"));
        Assert.Equal(new Dictionary<string, string> {
            { "CoolCars/mod.cfg", "cars" }, { "CoolCars/cars.dat", "data" }, { "Trucks/mod.cfg", "trucks" }, { "Trucks/truck.dat", "data" }
        }.OrderBy(file => file.Key), Folders.Snapshot(Path.Combine(game, ModsRoot)).OrderBy(file => file.Key));
    }

    [Fact]
    public void ReplacingAnInstalledModAsksFirst() {
        string game = Folders.New("game");
        string config = Path.Combine(game, ModsRoot, "CoolCars/mod.cfg");
        InstallZip(game, Zip("CoolCars.zip", "mod.cfg=one"));
        // Answering No leaves the question as the only dialog and keeps the first config.
        Assert.Equal("Replace mod: A mod named 'CoolCars' is already installed. Replace it?", InstallZip(game, Zip("CoolCars.zip", "mod.cfg=two"), DialogResult.No).Single());
        Assert.Equal("one", File.ReadAllText(config));
        // Answering Yes gives two dialogs, the question and then the success message, and a single
        // CoolCars folder remains.
        Assert.Equal(2, InstallZip(game, Zip("CoolCars.zip", "mod.cfg=two")).Count);
        Assert.Equal("two", File.ReadAllText(config));
        Assert.Equal(new[] { "CoolCars" }, Directory.GetDirectories(Path.Combine(game, ModsRoot)).Select(Path.GetFileName));
    }

    [Fact]
    public void InstallFromZipRefusesZipsWithoutConfigOrLeavingTheFolderAndCleansNames() {
        string game = Folders.New("game");
        string mods = Path.Combine(game, ModsRoot);
        // A ZIP without mod.cfg and a ZIP whose path climbs out of the folder are both refused,
        // the Mods folder stays empty, and nothing is written outside it.
        Assert.Equal("Could not install mod: This ZIP does not contain a mod.cfg file.", InstallZip(game, Zip("empty.zip", "readme.txt=hi")).Single());
        Assert.Equal("Could not install mod: The ZIP contains an unsafe file path.", InstallZip(game, Zip("evil.zip", "../../evil/mod.cfg=x")).Single());
        Assert.Empty(Directory.GetFileSystemEntries(mods));
        Assert.False(Directory.Exists(Path.Combine(game, "GrandTheftAus_Data/evil")));

        // The name "Cool Mod. " loses its trailing dot and spaces, which gives the folder Cool
        // Mod.
        InstallZip(game, Zip("Cool Mod. .zip", "mod.cfg=x"));
        Assert.Equal(new[] { "Cool Mod" }, Directory.GetDirectories(mods).Select(Path.GetFileName));
    }

    [Fact]
    public void ModsFolderAndWebsiteAreHandedToTheShell() {
        string game = Folders.New("game");
        Ui.Run(() => {
            LauncherForm form = Ui.Launcher(game);
            Open(form);
            using (Dialogs dialogs = new Dialogs()) {
                Ui.Click(Ui.Find(form, "OPEN MODS FOLDER"));
                // Mono opens no folder through the shell, so the code's error dialog follows.
                Assert.All(dialogs.Seen, seen => Assert.StartsWith("Could not open Mods folder: ", seen));
            }
            // The Mods root exists after the click even though the shell failed to open it.
            Assert.True(Directory.Exists(Path.Combine(game, ModsRoot)));
            // The same holds for the address: Process.Start throws from the label's click here.
            TargetInvocationException click = Assert.Throws<TargetInvocationException>(() => Ui.Click(Ui.Find(form, "FIND OUT MORE ON GAME-SITE.EXAMPLE")));
            Assert.IsType<Win32Exception>(click.InnerException);
            form.Close();
        });
    }
}
}
