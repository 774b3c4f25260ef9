/*
 * Sorts a health percentage into a SmartHealthStatus band, picks the larger of two statuses, and
 * maps a status to a Russian summary text and a hex colour string.
 */
namespace QuaveMex.App.Services.Smart;

public static class SmartHealthStatusMapper
{
    public static SmartHealthStatus MapPercentToStatus(int percent)
    {
        // Thresholds are tested top-down. For example, 85 fails the 90 check and passes 80, giving
        // Attention. Values below 30, including negatives, fall to Critical, and values above 100
        // stay Good.
        if (percent >= 90) return SmartHealthStatus.Good;
        if (percent >= 80) return SmartHealthStatus.Attention;
        if (percent >= 60) return SmartHealthStatus.Warning;
        if (percent >= 30) return SmartHealthStatus.Bad;
        return SmartHealthStatus.Critical;
    }

    public static SmartHealthStatus MaxStatus(SmartHealthStatus current, SmartHealthStatus floor)
    {
        // Compares the underlying enum values, so the result is never below floor.
        return current >= floor ? current : floor;
    }

    public static string MapStatusToSummary(SmartHealthStatus status) => status switch
    {
        SmartHealthStatus.Good => "здоров",
        SmartHealthStatus.Attention => "есть замечания",
        SmartHealthStatus.Warning => "внимание",
        SmartHealthStatus.Bad => "плохое состояние",
        _ => "критическое состояние"
    };

    /// <summary>
    /// Attention and Warning share a colour, as do Bad and the default arm.
    /// </summary>
    public static string MapStatusToColor(SmartHealthStatus status) => status switch
    {
        SmartHealthStatus.Good => "#237A3B",
        SmartHealthStatus.Attention => "#B76006",
        SmartHealthStatus.Warning => "#B76006",
        SmartHealthStatus.Bad => "#B42318",
        _ => "#B42318"
    };
}
