using System;
using System.Collections.Generic;
using System.Linq;

namespace QuaveMex.App.Services
{
    /// <summary>
    /// One saved measurement: the measurable metrics of a single computer state, frozen after
    /// the snapshot is taken (never re-walked). Values and unavailability are tracked
    /// separately so "not measured" is never shown as a measured zero, and "could not measure"
    /// never reads as "better".
    /// </summary>
    internal sealed record MeasureSnapshot(
        string Type,
        DateTime? Taken,
        DateTime? Boot,
        int? UptimeMinutes,
        bool IsAdmin,
        string WindowsCaption,
        string WindowsBuild,
        IReadOnlyDictionary<string, double> Values,
        IReadOnlySet<string> Unavailable,
        int CpuSampleSeconds,
        int CpuSamples,
        string CpuMethod,
        double? CpuMin,
        double? CpuMax,
        bool ConditionsRecorded)
    {
        /// <summary>True when the value was actually measured: present and its group succeeded.</summary>
        public bool Has(MeasureMetricDef def) => Values.ContainsKey(def.Key) && !Unavailable.Contains(def.Group);

        /// <summary>
        /// Returns null rather than zero for anything not measured, including a value whose group
        /// is marked unavailable. Has already requires the key, so the indexer cannot throw here.
        /// </summary>
        public double? Value(MeasureMetricDef def) => Has(def) ? Values[def.Key] : null;
    }

    internal sealed record MeasureRow(
        MeasureMetricDef Def,
        double? Before,
        double? After,
        double? Delta,
        bool Comparable,
        MeasureVerdict Verdict);

    /// <summary>
    /// Keeps both sides' unavailable groups separately, so each snapshot's gaps can be reported on
    /// their own.
    /// </summary>
    internal sealed record MeasureCompare(
        DateTime? Taken,
        DateTime? BeforeTaken,
        DateTime? AfterTaken,
        bool? SameBoot,
        int? SecondsBetween,
        IReadOnlyList<MeasureRow> Rows,
        IReadOnlySet<string> BeforeUnavailable,
        IReadOnlySet<string> AfterUnavailable)
    {
        /// <summary>
        /// Counts every row with this verdict, whatever the metric's direction.
        /// </summary>
        public int Count(MeasureVerdict v) => Rows.Count(r => r.Verdict == v);

        /// <summary>Informational metrics (LowerIsBetter false) are never counted either way.</summary>
        public int Judged => Rows.Count(r => r.Verdict != MeasureVerdict.NotComparable && r.Def.LowerIsBetter);
        public int BetterCount => Count(MeasureVerdict.Better);
        public int WorseCount => Count(MeasureVerdict.Worse);
        /// <summary>
        /// Unlike the plain verdict counts, an unchanged value only counts when the metric has a
        /// direction, so informational rows with a Same verdict stay out of this total.
        /// </summary>
        public int SameCount => Rows.Count(r => r.Def.LowerIsBetter && r.Verdict == MeasureVerdict.Same);
        public int NotComparableCount => Count(MeasureVerdict.NotComparable);
        public int ChangedCount => Count(MeasureVerdict.Changed);
    }
}
