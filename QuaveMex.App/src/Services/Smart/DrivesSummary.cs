using System.Collections.Generic;
using System.Linq;

namespace QuaveMex.App.Services.Smart;

/// <summary>
/// Итог по всем накопителям: одна строка для плитки сводки и слова в письменном отчёте.
/// Выводы с разными правилами строились бы из разных наборов накопителей.
/// </summary>
public sealed record DrivesSummary(
    DriveVerdict Verdict,
    string Label,
    int Total,
    int WithoutData,
    int Ok,
    int Notice,
    int Problem,
    int Critical)
{
    /// <summary>
    /// <paramref name="drives"/> – вердикты всех накопителей компьютера.
    /// Всех, а не проверенных: компьютер без снятых SMART иначе выглядел бы как
    /// ясное заключение.
    /// </summary>
    public static DrivesSummary Build(IReadOnlyList<DriveDiagnosis> drives)
    {
        var total = drives.Count;
        // Each drive counts in exactly one bucket, so these counts add up to total.
        var withoutData = drives.Count(d => d.Verdict == DriveVerdict.NoData);
        var ok = drives.Count(d => d.Verdict == DriveVerdict.Ok);
        var notice = drives.Count(d => d.Verdict == DriveVerdict.Notice);
        var problem = drives.Count(d => d.Verdict == DriveVerdict.Problem);
        var critical = drives.Count(d => d.Verdict == DriveVerdict.Critical);

        // An empty list or all drives without data gives NoData; a mix of data and no-data drives
        // is at least Notice, never Ok.
        var verdict = total == 0 || withoutData == total
            ? DriveVerdict.NoData
            : critical > 0 ? DriveVerdict.Critical
            : problem > 0 ? DriveVerdict.Problem
            // Накопитель без данных не позволяет назвать итог «Все накопители в норме».
            : notice > 0 || withoutData > 0 ? DriveVerdict.Notice
            : DriveVerdict.Ok;

        return new DrivesSummary(verdict, LabelOf(verdict), total, withoutData, ok, notice, problem, critical);
    }

    public static string LabelOf(DriveVerdict verdict)
        => verdict switch
        {
            DriveVerdict.Ok => "Все накопители в норме",
            DriveVerdict.Notice => "Есть замечания",
            DriveVerdict.Problem => "Есть проблемы",
            DriveVerdict.Critical => "Критическое состояние",
            _ => "Недостаточно данных",
        };

    /// <summary>Вторая строка плитки – тот же вывод короче.</summary>
    public string TileText
        => Verdict switch
        {
            DriveVerdict.Ok => "в норме",
            DriveVerdict.Notice => "есть замечания",
            DriveVerdict.Problem => "есть проблемы",
            DriveVerdict.Critical => "критическое состояние",
            _ => "недостаточно данных",
        };
}
