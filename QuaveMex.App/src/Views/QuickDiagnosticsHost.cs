using QuaveMex.App.Models;
using QuaveMex.App.Services;

namespace QuaveMex.App.Views;

/// <summary>Alle Seiten-Effekte, die der Schnellcheck von der Aufrufer-App braucht — gebündelt als
/// init-Eigenschaften. Die Effekte haben sichere Voreinstellungen, sodass ein Aufrufer nur setzt,
/// was er tatsächlich braucht.</summary>
internal sealed class QuickDiagnosticsHost
{
    /// <summary>Schnellcheck ausführen.</summary>
    public required Func<IProgress<string>?, CancellationToken, Task<QuickPcCheck>> CheckPc { get; init; }

    /// <summary>Stresstest — null, wenn keiner verdrahtet ist.</summary>
    public Func<Action<QuickStressTick>?, CancellationToken, Task<DiagnosticsStressRunResult>>? RunStress { get; init; }

    /// <summary>Analyse aus Schnellcheck und optionalem Stresstest-Ergebnis.</summary>
    public Func<QuickPcCheck, DiagnosticsStressRunResult?, IProgress<string>?, Task<DiagnosticsCompositeResult>>? Analyze { get; init; }

    /// <summary>PRO-Zusatzfunktionen aktiv; Standard <c>false</c>.</summary>
    public bool ProExtras { get; init; }

    /// <summary>Anlauf-Schutz: false → kein zweiter Lauf. Standard: Start immer erlaubt.</summary>
    public Func<string, bool>? TryBeginRun { get; init; } = _ => true;

    /// <summary>Lauf-Ausgang an die Aufrufer-App.</summary>
    public Action<DiagnosticsCompositeResult, QuickDiagVerdict>? RunFinished { get; init; } = (_, _) => { };

    /// <summary>Rückruf beim Schließen des Fensters.</summary>
    public Action? WindowClosed { get; init; } = () => { };

    /// <summary>Meldung an den Benutzer; Standard: Hinweis-Meldungsfenster.</summary>
    public Action<System.Windows.Window?, string>? ShowMessage { get; init; } = (owner, text) =>
        System.Windows.MessageBox.Show(owner, text, "LorvoLio Center",
            System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);

    /// <summary>Navigation in der App zu einem Ziel.</summary>
    public Action<QuickDiagnosticsNavigationTarget>? Navigate { get; init; } = _ => { };

    /// <summary>Ob der technische Bericht angeboten werden darf; Standard <c>false</c>.</summary>
    public Func<bool>? TechnicalReportAllowed { get; init; } = () => false;

    /// <summary>Öffnet den technischen Bericht.</summary>
    public Action<System.Windows.Window?, string>? OpenTechnicalReport { get; init; } = (_, _) => { };

    /// <summary>Zeigt das PRO-Angebot.</summary>
    public Action<System.Windows.Window?>? OfferPro { get; init; } = _ => { };

    /// <summary>Öffnet den Berichtsordner.</summary>
    public Action? OpenReportsFolder { get; init; } = () => { };

    /// <summary>Pfad des Berichtsordners; Standard leer.</summary>
    public string ReportsFolder { get; init; } = string.Empty;
}
