using System.Globalization;
using System.Linq;

namespace QuaveMex.App.Services;

/// <summary>
/// One checked temperature reading. ValueC is null unless the state is Valid; Reason says why a
/// reading was rejected and stays empty when the sensor simply gave nothing.
/// </summary>
public sealed record SensorReading(SensorReadingState State, double? ValueC, string Reason)
{
    public bool IsValid => State == SensorReadingState.Valid && ValueC.HasValue;
}

/// <summary>
/// Checks temperatures before they feed the stress test's limits and the live snapshot: a value
/// outside 5..125 °C (a stuck 0, a negative or an overflowed sensor) is not a real temperature.
/// </summary>
public static class SensorReadingValidator
{
    private const double MinPlausibleC = 5;
    private const double MaxPlausibleC = 125;

    public static SensorReading Cpu(double value) => Check(value, "CPU");

    public static SensorReading Gpu(double value) => Check(value, "GPU");

    public static SensorReading Drive(double value, string driveName) =>
        Check(value, string.IsNullOrWhiteSpace(driveName) ? "накопителя" : "накопителя " + driveName);

    /// <summary>
    /// Reads a display value such as "45,5 °C" and hands the number to the given check; an
    /// unavailable metric is Missing, text without a number is a ReadError.
    /// </summary>
    public static SensorReading FromDisplay(string display, bool isAvailable, Func<double, SensorReading> validate)
    {
        if (!isAvailable || string.IsNullOrWhiteSpace(display))
        {
            return new SensorReading(SensorReadingState.Missing, null, string.Empty);
        }

        var numeric = new string(display.Replace("°C", string.Empty, StringComparison.OrdinalIgnoreCase)
            .Replace(',', '.')
            .Where(ch => char.IsDigit(ch) || ch == '.' || ch == '-')
            .ToArray());
        return double.TryParse(numeric, NumberStyles.Float, CultureInfo.InvariantCulture, out var value)
            ? validate(value)
            : new SensorReading(SensorReadingState.ReadError, null, $"не удалось прочитать значение датчика: «{display}».");
    }

    private static SensorReading Check(double value, string sensor)
    {
        return value is >= MinPlausibleC and <= MaxPlausibleC
            ? new SensorReading(SensorReadingState.Valid, value, string.Empty)
            : new SensorReading(
                SensorReadingState.Unreliable,
                null,
                $"датчик температуры {sensor} вернул неправдоподобное значение {value.ToString("0.#", CultureInfo.GetCultureInfo("ru-RU"))} °C.");
    }
}
