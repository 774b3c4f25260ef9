/*
 * Defines a fixed catalogue of measured metrics and a lookup by key. Each metric ties a key and id
 * to a group, a unit, a direction, a change threshold and one of four sections.
 */
namespace QuaveMex.App.Services;

/// <summary>
/// Описание одного измеряемого показателя: ключ, id, группа, единица измерения,
/// признак «меньше — лучше», порог изменения и раздел.
/// </summary>
internal sealed record MeasureMetricDef(
    string Key,
    string Id,
    string Group,
    MeasureUnit Unit,
    bool LowerIsBetter,
    double Threshold,
    string Section);

/// <summary>
/// Список всех измеряемых показателей и разделов, к которым они относятся.
/// </summary>
internal static class MeasureMetrics
{
    /// <summary>
    /// Every Section value in All is one of these four names.
    /// </summary>
    public static IReadOnlyList<string> Sections { get; } = new[]
    {
        "load",
        "background",
        "startup",
        "apps"
    };

    /// <summary>
    /// There are thirteen definitions: four load, four background, one startup and four apps. Count
    /// metrics use threshold 0, percent metrics 1 and the gigabyte metric 0.2. Only the two Appx
    /// totals have LowerIsBetter false. Groups repeat across entries, e.g. both RAM metrics share
    /// "ram".
    /// </summary>
    public static readonly IReadOnlyList<MeasureMetricDef> All = new[]
    {
        new MeasureMetricDef("CpuIdleAveragePercent", "cpu", "cpu", MeasureUnit.Percent, true, 1, "load"),
        new MeasureMetricDef("RamUsedGB", "ram_used_gb", "ram", MeasureUnit.Gigabytes, true, 0.2, "load"),
        new MeasureMetricDef("RamUsedPercent", "ram_used_pct", "ram", MeasureUnit.Percent, true, 1, "load"),
        new MeasureMetricDef("ProcessesTotal", "processes", "processes", MeasureUnit.Count, true, 0, "load"),
        new MeasureMetricDef("ServicesRunning", "services_running", "services", MeasureUnit.Count, true, 0, "background"),
        new MeasureMetricDef("ServicesAutoStart", "services_auto", "services-auto", MeasureUnit.Count, true, 0, "background"),
        new MeasureMetricDef("TrackedServicesRunning", "services_tracked", "services", MeasureUnit.Count, true, 0, "background"),
        new MeasureMetricDef("TrackedScheduledTasksEnabled", "tasks_enabled", "tasks", MeasureUnit.Count, true, 0, "background"),
        new MeasureMetricDef("StartupItems", "startup_items", "startup", MeasureUnit.Count, true, 0, "startup"),
        new MeasureMetricDef("TrackedAppxCurrentUser", "appx_tracked_user", "appx-user", MeasureUnit.Count, true, 0, "apps"),
        new MeasureMetricDef("TrackedAppxProvisioned", "appx_tracked_prov", "appx-prov", MeasureUnit.Count, true, 0, "apps"),
        new MeasureMetricDef("AppxCurrentUserTotal", "appx_user", "appx-user", MeasureUnit.Count, false, 0, "apps"),
        new MeasureMetricDef("AppxProvisionedTotal", "appx_prov", "appx-prov", MeasureUnit.Count, false, 0, "apps")
    };

    /// <summary>
    /// Matches Key by ordinal, case-sensitive comparison and returns null for an unknown key. Keys
    /// in All are distinct, so the first match is the only one.
    /// </summary>
    public static MeasureMetricDef? ByKey(string key)
    {
        return All.FirstOrDefault(m => string.Equals(m.Key, key, StringComparison.Ordinal));
    }
}
