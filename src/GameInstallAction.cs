/*
 * Lists the three outcomes GameInstallPolicy.Plan can pick for a game folder.
 */
namespace BelvaVik {
internal enum GameInstallAction {
    BaseInstall,
    UpToDate,
    PatchUpdate
}
}
