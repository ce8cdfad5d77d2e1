// Stand-in for the game's player (GrandTheftAus.exe, a Unity player in real life), so the launcher's
// PLAY can start something here. It opens a window, appends a ready marker to the file given after
// -logFile, and stays open until it is closed.
using System;
using System.IO;
using System.Windows.Forms;

namespace GameStandIn {
internal static class GameStandIn {
    [STAThread]
    private static void Main(string[] args) {
        int log = Array.IndexOf(args, "-logFile");
        Form window = new Form { Text = "Grand Theft Aus 2 (stand-in)" };
        window.Shown += delegate {
            if (log >= 0 && log + 1 < args.Length) File.AppendAllText(args[log + 1], "Grand Theft Aus 2 main menu ready" + Environment.NewLine);
        };
        Application.Run(window);
    }
}
}
