/*
 * Four more SMART diagnostics scales: temperature source and level, finding category and severity,
 * each numbered explicitly from zero.
 */
namespace QuaveMex.App.Services.Smart;

/* Источник температуры. */
public enum SmartTemperatureSource
{
    /// <summary>
    /// None is zero, so an unset source defaults to None.
    /// </summary>
    None = 0,
    Drive = 1,
    Fallback = 2
}

/* Уровень температуры. */
public enum SmartTemperatureLevel
{
    /// <summary>
    /// Unknown is zero, so an unset level reads as Unknown.
    /// </summary>
    Unknown = 0,
    Normal = 1,
    Elevated = 2,
    High = 3,
    Critical = 4
}

/* Категория finding-а. */
public enum SmartFindingCategory
{
    Media = 0,
    Interface = 1,
    Wear = 2,
    Temperature = 3,
    Interpretation = 4
}

/* Важность finding-а. */
public enum SmartFindingSeverity
{
    Info = 0,
    Notice = 1,
    Warning = 2,
    Serious = 3,
    Critical = 4
}
