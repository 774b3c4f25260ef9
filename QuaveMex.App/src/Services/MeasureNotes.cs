using System;
using System.Collections.Generic;

namespace QuaveMex.App.Services;

/// <summary>
/// A note is the reason a number must be read with care, never a claim about what caused it.
/// The caller decides in which conversation a note is useful.
/// </summary>
internal static class MeasureNotes
{
    // An idle share above this means the machine was not idle; the interval says nothing
    // about what the tools cost.
    public const int CpuBusyPercent = 25;

    /// <summary>Two readings this close are noise, not a measurement.</summary>
    public const int ShortIntervalSeconds = 120;

    /// <summary>A before reading this old no longer says what the machine costs now.</summary>
    public const int OldBeforeDays = 7;

    public static IReadOnlyList<string> Build(MeasureCompare compare, MeasureSnapshot? before, MeasureSnapshot? after, DateTime now)
    {
        var notes = new List<string>();

        // Exactly one boot note is always added, so the list is never empty.
        if (compare.SameBoot is true) notes.Add("same-boot");
        else if (compare.SameBoot is false) notes.Add("restarted");
        else notes.Add("boot-unknown");

        if (compare.SecondsBetween is { } seconds && seconds < ShortIntervalSeconds) notes.Add("short-interval");

        // Readings taken with different rights may not have measured the same things.
        if (before is not null && after is not null && before.ConditionsRecorded && after.ConditionsRecorded &&
            before.IsAdmin != after.IsAdmin) notes.Add("admin-differs");

        if (before is not null && after is not null &&
            before.WindowsBuild.Length > 0 && after.WindowsBuild.Length > 0 &&
            before.WindowsBuild != after.WindowsBuild) notes.Add("os-changed");

        var idle = MeasureMetrics.ByKey("CpuIdleAveragePercent")!;
        // A missing snapshot or idle value counts as 0, which never raises the note.
        if ((before?.Value(idle) ?? 0) >= CpuBusyPercent || (after?.Value(idle) ?? 0) >= CpuBusyPercent)
            notes.Add("cpu-busy");

        // The cim method is the fallback way of sampling the CPU, noted when either side used it.
        if (before?.CpuMethod == "cim" || after?.CpuMethod == "cim") notes.Add("cpu-fallback");

        // Only the before time is checked; a missing time adds no note.
        if (compare.BeforeTaken is { } taken && (now - taken).TotalDays >= OldBeforeDays)
            notes.Add("before-old");

        return notes;
    }
}
