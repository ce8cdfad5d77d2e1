using System.Windows.Forms;

namespace BelvaVik {
/// <summary>
/// Runs the launcher window as the main form, so the program ends when it closes.
/// </summary>
internal sealed class LauncherStartupContext : ApplicationContext {
    internal LauncherStartupContext() : base(new LauncherForm()) { }
}
}
