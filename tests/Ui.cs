using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BelvaVik.Tests {
/// <summary>
/// Runs a test body on a UI thread of its own, pumps messages while it waits, and reaches the
/// launcher's private controls the way a user would see them.
/// </summary>
internal static class Ui {
    internal const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;

    static Ui() {
        // Every launcher in the run reads and writes settings and logs under this folder.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Folders.New("xdg"));
    }

    internal static string SettingsFolder(string launcher) {
        return Path.Combine(Environment.GetEnvironmentVariable("XDG_DATA_HOME"), launcher);
    }

    /// <summary>
    /// Mono's WindowsFormsSynchronizationContext posts to the first thread that made one, so
    /// every window of the run lives on this one thread.
    /// </summary>
    private static readonly BlockingCollection<Action> Work = StartUiThread();

    private static BlockingCollection<Action> StartUiThread() {
        BlockingCollection<Action> work = new BlockingCollection<Action>();
        Exception failure = null;
        ManualResetEventSlim ready = new ManualResetEventSlim();
        Thread thread = new Thread(() => {
            // Without a display this fails, and every window test fails with it at once.
            try { SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext()); }
            catch (Exception exception) { failure = exception; }
            ready.Set();
            if (failure == null) foreach (Action action in work.GetConsumingEnumerable()) action();
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        ready.Wait();
        if (failure != null) throw new InvalidOperationException("No window can be opened.", failure);
        return work;
    }

    internal static void Run(Action body) {
        Exception failure = null;
        ManualResetEventSlim done = new ManualResetEventSlim();
        Work.Add(() => {
            try { body(); } catch (Exception exception) { failure = exception; }
            done.Set();
        });
        if (!done.Wait(TimeSpan.FromMinutes(4))) throw new TimeoutException("The window test did not finish.");
        if (failure != null) ExceptionDispatchInfo.Capture(failure).Throw();
    }

    internal static void WaitFor(Func<bool> condition, int seconds = 60) {
        Stopwatch watch = Stopwatch.StartNew();
        while (!condition()) {
            if (watch.Elapsed.TotalSeconds > seconds) throw new TimeoutException("Waited in vain for the window.");
            Application.DoEvents();
            Thread.Sleep(20);
        }
    }

    internal static T Get<T>(object owner, string field) {
        return (T)owner.GetType().GetField(field, Private).GetValue(owner);
    }

    /// <summary>Clicks a button, or raises Click on a label as a mouse click does.</summary>
    internal static void Click(Control control) {
        if (control is Button button) button.PerformClick();
        else typeof(Control).GetMethod("OnClick", Private).Invoke(control, new object[] { EventArgs.Empty });
    }

    internal static Control Find(Control root, string text) {
        foreach (Control child in root.Controls) {
            if (child.Text == text) return child;
            Control found = Find(child, text);
            if (found != null) return found;
        }
        return null;
    }

    /// <summary>A launcher window, shown, with the game folder box set when a folder is given.</summary>
    internal static LauncherForm Launcher(string gameFolder = null) {
        LauncherForm form = new LauncherForm();
        form.Show();
        if (gameFolder != null) Get<TextBox>(form, "pathBox").Text = gameFolder;
        Application.DoEvents();
        return form;
    }
}

/// <summary>
/// Answers every dialog that opens while it is in use: a message box with its default button or
/// the answer given, a file or folder dialog through the chooser, which returns its result or None when it clicked a button itself. Records each message box
/// as "caption: text".
/// </summary>
internal sealed class Dialogs : IDisposable {
    internal readonly List<string> Seen = new List<string>();
    private readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 100 };

    internal Dialogs(Func<CommonDialog, DialogResult> chooser = null, DialogResult messageAnswer = DialogResult.OK) {
        timer.Tick += delegate {
            foreach (Form form in Application.OpenForms.Cast<Form>().ToList()) {
                if (!form.Visible || form.DialogResult != DialogResult.None) continue;
                if (form.GetType().Name == "MessageBoxForm") {
                    Seen.Add(form.Text + ": " + Ui.Get<string>(form, "msgbox_text"));
                    form.DialogResult = messageAnswer;
                } else if (form.GetType().Name == "DialogForm") {
                    CommonDialog dialog = Ui.Get<CommonDialog>(form, "owner");
                    DialogResult result = chooser == null ? DialogResult.Cancel : chooser(dialog);
                    if (result != DialogResult.None) form.DialogResult = result;
                }
            }
        };
        timer.Start();
    }

    public void Dispose() {
        timer.Dispose();
    }
}

internal static class Folders {
    private static readonly string Root = Path.Combine(Path.GetTempPath(), "belvavik-tests-" + Guid.NewGuid().ToString("N"));

    internal static string New(string name) {
        string path = Path.Combine(Root, name + "-" + Guid.NewGuid().ToString("N").Substring(0, 8));
        Directory.CreateDirectory(path);
        return path;
    }

    internal static string RepositoryFile(string relative) {
        string folder = AppDomain.CurrentDomain.BaseDirectory;
        while (!Directory.Exists(Path.Combine(folder, "stubs"))) folder = Path.GetDirectoryName(folder.TrimEnd('/'));
        return Path.Combine(folder, relative);
    }

    internal static void Write(string root, string relative, string text) {
        string path = Path.Combine(root, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, text);
    }

    /// <summary>Every file below the folder with its text, paths relative with '/'.</summary>
    internal static Dictionary<string, string> Snapshot(string root) {
        if (!Directory.Exists(root)) return new Dictionary<string, string>();
        return Directory.GetFiles(root, "*", SearchOption.AllDirectories)
            .ToDictionary(path => path.Substring(root.Length + 1), File.ReadAllText);
    }
}
}
