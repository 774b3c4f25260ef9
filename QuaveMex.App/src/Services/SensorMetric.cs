/*
 * Holds one displayable sensor reading and offers three factories: available with a clamped
 * percent, unavailable, or rejected with a reason.
 */
namespace QuaveMex.App.Services;

public sealed class SensorMetric
{
    public string Value { get; set; } = "нет данных";
    public double Percent { get; set; }
    public string Details { get; set; } = string.Empty;
    public bool IsAvailable { get; set; }
    public bool IsRejected { get; set; }

    /// <summary>
    /// Differs from Unavailable only by setting IsRejected and forcing the no-data Value; both
    /// leave IsAvailable false.
    /// </summary>
    public static SensorMetric Rejected(string reason)
    {
        return new SensorMetric
        {
            Value = "нет данных",
            Percent = 0,
            Details = reason,
            IsAvailable = false,
            IsRejected = true
        };
    }

    /// <summary>
    /// Percent is clamped to 0–100, e.g. 140 becomes 100 and -5 becomes 0.
    /// </summary>
    public static SensorMetric Available(string value, double percent, string details = "")
    {
        return new SensorMetric
        {
            Value = value,
            Percent = Math.Clamp(percent, 0, 100),
            Details = details,
            IsAvailable = true
        };
    }

    public static SensorMetric Unavailable(string value, string details = "")
    {
        return new SensorMetric
        {
            Value = value,
            Percent = 0,
            Details = details,
            IsAvailable = false
        };
    }
}
