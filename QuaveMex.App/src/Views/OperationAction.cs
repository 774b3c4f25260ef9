using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace QuaveMex.App.Views;

/// <summary>
/// Eine Schaltfläche der Aktionsleiste im Operations-Fenster: Beschriftung, Stil, Aktion und
/// ob sie aktiviert ist.
/// </summary>
internal sealed record OperationAction(
    string Text, OpButtonKind Kind, Action? Click = null)
{
    public OperationAction(string Text, OpButtonKind Kind, Action? Click, bool enabled) : this(Text, Kind, Click) => Enabled = enabled;

    public bool Enabled { get; init; } = true;
}
