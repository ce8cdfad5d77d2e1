/*
 * Chooses between a first install, a patch update and doing nothing by comparing the installed and
 * offered version strings, and rejects unreadable installs or installs newer than the release.
 */
using System;
using System.IO;

namespace BelvaVik {
internal static class GameInstallPolicy {
    /// <summary>
    /// The offered version is checked even for first installs. Example: installed 1.2.0 with
    /// offered 1.3.0 gives PatchUpdate. Note that System.Version treats 1.3 as lower than 1.3.0.
    /// </summary>
    internal static GameInstallAction Plan(bool hasExistingGame, string installed, string offered) {
        Version offeredVersion;
        if (!Version.TryParse(offered, out offeredVersion)) throw new InvalidDataException("The game release version is invalid.");
        if (!hasExistingGame) return GameInstallAction.BaseInstall;
        Version current;
        if (!Version.TryParse(installed, out current))
            throw new InvalidDataException("An existing game was found, but its version could not be read. Select its original installation folder with update-manifest.json. The full game is only downloaded for first-time installs.");
        if (current > offeredVersion) throw new InvalidDataException("This game folder is newer than the latest release.");
        return current == offeredVersion ? GameInstallAction.UpToDate : GameInstallAction.PatchUpdate;
    }
}
}
