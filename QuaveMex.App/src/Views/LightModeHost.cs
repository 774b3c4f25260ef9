/*
 * Bundles the callbacks a light-mode window uses to reach its owner; each has a harmless default,
 * so a host sets only the ones it needs.
 */
using System;
using QuaveMex.App.Services;

namespace QuaveMex.App.Views;

internal sealed class LightModeHost
{
    /// <summary>
    /// By default every run is allowed to begin.
    /// </summary>
    public Func<string, bool> TryBeginRun { get; init; } = _ => true;
    public Action<LightModeSpec, LightOutcome> RunFinished { get; init; } = (_, _) => { };
    public Func<bool> CanCompare { get; init; } = () => false;
    public Action OpenCompare { get; init; } = () => { };
    public Func<bool> IsRestartPending { get; init; } = () => false;
    public Action WindowClosed { get; init; } = () => { };
    /// <summary>
    /// By default shows an information box with one OK button, owned by the given window.
    /// </summary>
    public Action<System.Windows.Window, string> ShowMessage { get; init; } =
        (owner, text) => System.Windows.MessageBox.Show(
            owner, text, "LorvoLio Center",
            System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
}
