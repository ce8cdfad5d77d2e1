using System;
using System.Diagnostics;
using System.IO;

namespace BelvaVik.Tests {
/// <summary>
/// Starts stubs/github/server.py once for the run and points the launcher's web requests at it
/// through http_proxy; publishes releases into it with stubs/github/publish.py.
/// </summary>
internal static class GithubStandIn {
    private static readonly string Root = Folders.New("github");
    private static Process server;

    private static Process Python(string script, string arguments) {
        return Process.Start(new ProcessStartInfo("python3", "\"" + Folders.RepositoryFile("stubs/github/" + script) + "\" " + arguments) {
            UseShellExecute = false,
            RedirectStandardOutput = true
        });
    }

    internal static void Publish(string gameFolder, string version, string previous = null) {
        if (server == null) {
            server = Python("server.py", "\"" + Root + "\" --port 0");
            string line = server.StandardOutput.ReadLine() ?? "";
            if (!line.StartsWith("listening on ")) throw new InvalidOperationException("The GitHub stand-in did not start.");
            Environment.SetEnvironmentVariable("http_proxy", "http://" + line.Substring("listening on ".Length));
        }
        using (Process publish = Python("publish.py", "\"" + Root + "\" \"" + gameFolder + "\" " + version + (previous == null ? "" : " --previous \"" + previous + "\""))) {
            publish.StandardOutput.ReadToEnd();
            publish.WaitForExit();
            if (publish.ExitCode != 0) throw new InvalidOperationException("Publishing " + version + " failed.");
        }
    }

    /// <summary>A game folder with the game stand-in, the player, an assembly of this build and the extra files.</summary>
    internal static string GameFolder(string build, params string[] extra) {
        string folder = Folders.New("release-" + build);
        File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "GrandTheftAus.exe"), Path.Combine(folder, "GrandTheftAus.exe"));
        Folders.Write(folder, "UnityPlayer.dll", "player");
        Folders.Write(folder, "GrandTheftAus_Data/Managed/Assembly-CSharp.dll", "assembly " + build);
        foreach (string file in extra) Folders.Write(folder, file, file + " " + build);
        return folder;
    }
}
}
