using System.Text.Json;

namespace QuaveMex.App.Services.Smart;

/// <summary>
/// Level sets the severity of a single metric shown to the user.
/// </summary>
public sealed record DriveMetric(string Label, string Value, string Hint, DriveLevel Level);

public sealed record DriveReason(DriveLevel Level, string Text);

/// <summary>
/// Строка «название — значение»; при <see cref="IsProblem"/> строка может выделяться (ошибки/секторы).
/// </summary>
public sealed record DriveDetailRow(string Label, string Value, bool IsProblem);

/// <summary>
/// Every column is text, so values reach the screen preformatted; the last three may stay empty.
/// </summary>
public sealed record DriveAttributeRow(
    string Id,
    string Name,
    string Value,
    string Worst,
    string Raw,
    string Threshold = "",
    string FriendlyName = "",
    string Note = "");
