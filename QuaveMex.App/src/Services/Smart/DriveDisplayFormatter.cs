/*
 * Turns byte counts and power-on hours into short Russian-labelled strings for screens and
 * reports. FormatDecimal and FormatBinary pick the largest unit the value reaches and share Number
 * for the digits. FormatCapacity rounds to label-style sizes, and FormatPowerOn steps from hours
 * to days, months and years. Methods that take a culture use the current culture when none is
 * passed, and no state is kept between calls.
 */
using System.Globalization;

namespace QuaveMex.App.Services.Smart;

/// <summary>
/// Общий формат объёмов и наработки для экрана и отчётов (без зависимости от WPF).
/// </summary>
public static class DriveDisplayFormatter
{
    public const double Terabyte = 1e12;
    public const double Gigabyte = 1e9;
    /// <summary>
    /// Binary units: 2^40 and 2^30 bytes, used only by FormatBinary.
    /// </summary>
    public const double Tebibyte = 1099511627776d;
    public const double Gibibyte = 1073741824d;

    public static string FormatDecimal(double bytes, CultureInfo? culture = null)
    {
        culture ??= CultureInfo.CurrentCulture;
        if (bytes >= Terabyte)
        {
            return Number(bytes / Terabyte, culture) + " ТБ";
        }

        if (bytes >= Gigabyte)
        {
            return Number(bytes / Gigabyte, culture) + " ГБ";
        }

        if (bytes >= 1e6)
        {
            return Number(bytes / 1e6, culture) + " МБ";
        }

        // There is no kilobyte step, so anything under a million bytes prints as whole bytes, e.g.
        // 999999 gives "999999 байт".
        return bytes.ToString("0", culture) + " байт";
    }

    public static string FormatBinary(double bytes, CultureInfo? culture = null)
    {
        culture ??= CultureInfo.CurrentCulture;
        if (bytes >= Tebibyte)
        {
            return Number(bytes / Tebibyte, culture) + " ТиБ";
        }

        if (bytes >= Gibibyte)
        {
            return Number(bytes / Gibibyte, culture) + " ГиБ";
        }

        if (bytes >= 1024.0 * 1024.0)
        {
            return Number(bytes / (1024.0 * 1024.0), culture) + " МиБ";
        }

        return bytes.ToString("0", culture) + " байт";
    }

    /// <summary>
    /// Объём для пометки после имени: часто выглядит как паспорт диска (включая ТБ для 1000–1072 ГБ).
    /// </summary>
    public static string FormatCapacity(double bytes, CultureInfo? culture = null)
    {
        culture ??= CultureInfo.CurrentCulture;
        if (bytes <= 0)
        {
            return string.Empty;
        }

        // From 950 GB up the value is shown in TB with one decimal dropped when whole: 960e9 gives
        // 0.96, rounded to 1.0, printed "1 ТБ"; 1.5e12 gives "1,5 ТБ" in a comma culture.
        if (bytes >= 0.95e12)
        {
            var tb = Math.Round(bytes / Terabyte, 1, MidpointRounding.AwayFromZero);
            return (tb % 1 == 0 ? tb.ToString("0", culture) : tb.ToString("0.#", culture)) + " ТБ";
        }

        var gb = bytes / Gigabyte;
        // At 100 GB or more the value is rounded to the nearest ten: 256e9 gives 25.6, rounded to
        // 26, times 10, so "260 ГБ"; below 100 GB it rounds to whole GB.
        var rounded = gb >= 100
            ? Math.Round(gb / 10, MidpointRounding.AwayFromZero) * 10
            : Math.Round(gb, MidpointRounding.AwayFromZero);
        return rounded.ToString("0", culture) + " ГБ";
    }

    public static string FormatPowerOn(double hours)
    {
        if (hours < 0)
        {
            return string.Empty;
        }

        if (hours < 48)
        {
            return $"{Math.Round(hours, MidpointRounding.AwayFromZero):0} ч";
        }

        var days = hours / 24;
        if (days < 60)
        {
            return $"{Math.Floor(days):0} дн.";
        }

        // 30.4375 is 365.25 / 12. Example: 10000 h is 416.67 days, 13.69 months floored to 13, so
        // "1 г. 1 мес.".
        var months = (int)Math.Floor(days / 30.4375);
        if (months < 12)
        {
            return $"{months} мес.";
        }

        var years = months / 12;
        var rem = months % 12;
        if (rem == 0)
        {
            return $"{years} г.";
        }

        return $"{years} г. {rem} мес.";
    }

    public static string FormatHours(double hours, CultureInfo? culture = null)
    {
        culture ??= CultureInfo.CurrentCulture;
        // N0 adds the culture's thousands grouping with no decimals, e.g. 12345.6 becomes "12 346
        // ч" in a culture that groups with spaces.
        return Math.Round(hours, MidpointRounding.AwayFromZero).ToString("N0", culture) + " ч";
    }

    private static string Number(double value, CultureInfo culture)
    {
        // Values of 100 or more lose their fraction, smaller ones keep one decimal: 123.4 gives
        // "123", 12.34 gives "12.3" with the culture's separator.
        return value >= 100 ? value.ToString("0", culture) : value.ToString("0.0", culture);
    }
}
