/*
 * Records hold a run's result: processed items, restricted entries, stage results and a dictionary
 * of named totals. LightOutcome derives its summary numbers from those totals and picks between a
 * listed and a counted restricted figure.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace QuaveMex.App.Services;

internal sealed record LightProcessedItem(string Kind, string Name, string Location, bool Done, string Reason);
internal sealed record LightRestrictedItem(string Id, string Reason);

internal sealed record LightOutcome(LightOutcomeKind Kind, bool SummaryKnown, string Mode,
    IReadOnlyDictionary<string, int> Totals, IReadOnlyList<LightStageResult> Stages,
    IReadOnlyList<LightProcessedItem> Startup, IReadOnlyList<LightProcessedItem> Apps,
    IReadOnlyList<LightRestrictedItem> Restricted, IReadOnlyList<LightProcessedItem> FailedSettings,
    bool StartupVerified, bool AppsVerified, bool RestrictedVerified, string UpdateChoice, int ExitCode)
{
    /// <summary>
    /// A missing key reads as zero, so the derived properties below tolerate absent totals.
    /// </summary>
    public int T(string key) { return Totals.TryGetValue(key, out var v) ? v : 0; }

    public int Problems { get { return T("warn") + T("err"); } }
    public int RestrictedCount { get { return T("rs"); } }
    public IReadOnlyList<LightRestrictedItem> RestrictedDistinct
    {
        // Keeps the first entry per Id, so an entry reported twice counts once.
        get { return Restricted.GroupBy(r => r.Id).Select(g => g.First()).ToArray(); }
    }
    public int RestrictedShown { get { return RestrictedVerified ? RestrictedDistinct.Count : RestrictedCount; } }
    public int Unconfirmed
    {
        // Each term is attempted minus confirmed, floored at zero; pol 5 with polc 7 adds 0, not
        // -2.
        get { return Math.Max(T("pol") - T("polc"), 0) + Math.Max(T("svc") - T("svcc"), 0) + Math.Max(T("task") - T("taskc"), 0); }
    }
    public int ConfirmedChanges { get { return T("polc") + T("svcc") + T("taskc") + T("appx") + T("sod"); } }
    /// <summary>
    /// The key must exist, since T returns 0 for an absent key.
    /// </summary>
    public bool SnapshotKnown { get { return T("snap") >= 0 && Totals.ContainsKey("snap"); } }
    public bool SnapshotUsed { get { return T("snap") == 1; } }

    /// <summary>
    /// Null when no stage matches; the first match wins.
    /// </summary>
    public LightStageResult? Stage(string id) { return Stages.FirstOrDefault(s => s.Id == id); }
}
