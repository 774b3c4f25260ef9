using System.Linq;

namespace QuaveMex.App.Views;

/// Konfigurace jednoho proudu měření / porovnání.
internal sealed record MeasureSpec
{
    /// "compare" = ⚖️ Srovnat s údržbou; "before" = 🔬 Před/Po beze změny.
    public required string Mode { get; init; }
    public required string ActionId { get; init; }
    public required string TitleKey { get; init; }
    public required string ConfirmSubtitleKey { get; init; }
    public required string RunSubtitleKey { get; init; }
    public required string DoneSubtitleKey { get; init; }
    public required string FooterRunningKey { get; init; }
    /// Netechnická značka hlavičky měřicí šablony; prázdné = bez ikony.
    public string IconAssetPath { get; init; } = "Lightening/lightening-header.clean.png";
    public required IReadOnlyList<MeasureStageDef> Stages { get; init; }

    public IReadOnlyList<string> StageIds => Stages.Select(s => s.Id).ToArray();
    public bool IsCompare => Mode == "compare";
}

/// Přednastavené proudy bez zásahu do systému.
internal static class MeasureSpecs
{
    private static MeasureStageDef St(string id) => new(id, "Ms_St_" + id + "_T", "Ms_St_" + id + "_W");

    private static MeasureStageDef[] Collect() =>
    [
        St("system"), St("memory"), St("processes"), St("services"),
        St("startup"), St("apps"), St("tasks"), St("cpu"), St("save"),
    ];

    public static MeasureSpec Before() => new()
    {
        Mode = "before",
        ActionId = "before",
        TitleKey = "R12_Ui_333",                  // Změřit stav Před
        ConfirmSubtitleKey = "Ms_Bf_Sub1",
        RunSubtitleKey = "Ms_Bf_Sub2",
        DoneSubtitleKey = "Ms_Bf_Sub3",
        FooterRunningKey = "Ms_Footer_Bf",
        Stages = Collect(),
    };

    public static MeasureSpec Compare() => new()
    {
        Mode = "compare",
        ActionId = "compare",
        TitleKey = "R12_Ui_334",                  // Srovnat s údržbou
        ConfirmSubtitleKey = "Ms_Cmp_Sub1",
        RunSubtitleKey = "Ms_Cmp_Sub2",
        DoneSubtitleKey = "Ms_Cmp_Sub3",
        FooterRunningKey = "Ms_Footer_Cmp",
        Stages = [St("load"), .. Collect(), St("report")],
    };
}

/// Injektovaný kontext volajícího okna.
internal sealed class MeasureHost
{
    /// Pokus o zahájení běhu; false = běh nyní nelze spustit.
    public Func<string, bool> TryBeginRun { get; init; } = _ => true;

    /// Konec běhu (Cancelled/Failed i Completed) — volající okno odemkne vlastní akce a papíry.
    public Action<MeasureSpec, QuaveMex.App.Services.MeasureOutcome> RunFinished { get; init; } = (_, _) => { };

    /// Okno se zavřelo.
    public Action WindowClosed { get; init; } = () => { };

    /// Cíle proudu měření (cesty dodává volající okno).
    public Func<QuaveMex.App.Services.MeasureFilePaths> Files { get; init; } = () => new(null!, null!, null!);

    /// Příprava proudu srovnání (souborové operace drží volající okno).
    public Func<bool> PrepareCompare { get; init; } = () => true;

    /// Soubor zprávy po úspěšném Srovnat (null = bez zprávy).
    public Func<string?> ReportPath { get; init; } = () => null;

    /// Složka log souborů Před/Po.
    public Func<string?> FilesFolder { get; init; } = () => null;

    public Action<System.Windows.Window, string> ShowMessage { get; init; } =
        (owner, text) => System.Windows.MessageBox.Show(owner, text, "LorvoLio Center",
            System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
}

/// Sdílené zobrazovací formáty měřicí šablony.
internal static class MeasureFormat
{
    private static string L(string key) => QuaveMex.App.Localization.LocalizationService.Get(key);

    /// Číslo v jazyce rozhraní.
    public static string Number(double value, string format = "0.##") =>
        value.ToString(format, System.Globalization.CultureInfo.CurrentUICulture);

    public static string Value(QuaveMex.App.Services.MeasureMetricDef def, double value)
    {
        return def.Unit switch
        {
            QuaveMex.App.Services.MeasureUnit.Gigabytes => Number(value) + " " + L("Ms_Unit_GB"),
            QuaveMex.App.Services.MeasureUnit.Percent => Number(value, "0.#") + " " + L("Ms_Unit_Pct"),
            _ => Number(value, "0"),
        };
    }

    /// Rozdíl se znaménkem; nula bez znaménka.
    public static string Delta(QuaveMex.App.Services.MeasureMetricDef def, double delta)
    {
        string sign = delta > 0 ? "+" : delta < 0 ? "−" : "";
        double abs = Math.Abs(delta);
        return sign + def.Unit switch
        {
            QuaveMex.App.Services.MeasureUnit.Gigabytes => Number(abs) + " " + L("Ms_Unit_GB"),
            QuaveMex.App.Services.MeasureUnit.Percent => Number(abs, "0.#") + " " + L("Ms_Unit_Pct"),
            _ => Number(abs, "0"),
        };
    }

    /// Popisek metriky.
    public static string MetricName(QuaveMex.App.Services.MeasureMetricDef def) =>
        L("Ms_Metric_" + def.Id);

    /// Popisek skupiny.
    public static string GroupName(string group) => L("Ms_Un_" + group.Replace('-', '_'));

    public static string Time(DateTime? time) =>
        time.HasValue ? time.Value.ToString("g", System.Globalization.CultureInfo.CurrentUICulture) : "—";

    public static string Uptime(int? minutes)
    {
        if (!minutes.HasValue || minutes.Value < 0) return "—";
        var cul = System.Globalization.CultureInfo.CurrentUICulture;
        int d = minutes.Value / (60 * 24);
        int h = (minutes.Value % (60 * 24)) / 60;
        int m = minutes.Value % 60;
        if (d > 0) return string.Format(cul, L("Ms_Uptime_DH"), d, h);
        return h > 0
            ? string.Format(cul, L("Ms_Uptime_HM"), h, m)
            : string.Format(cul, L("Ms_Uptime_M"), m);
    }
}
