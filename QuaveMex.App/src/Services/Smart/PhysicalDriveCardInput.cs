/*
 * Carries one physical drive's gathered values for building a card, set only in object
 * initializers. Nullable numbers mark values that were not obtained; strings default to empty
 * except SystemLabel, and Attributes defaults to an empty array.
 */
namespace QuaveMex.App.Services.Smart;

public sealed class PhysicalDriveCardInput
{
    public DriveKind Kind { get; init; }

    public string Name { get; init; } = string.Empty;

    public string TypeText { get; init; } = string.Empty;

    public SmartHealthResult? Health { get; init; }

    public SmartTemperatureAssessment? Temperature { get; init; }

    public string TemperatureText { get; init; } = string.Empty;

    public double? CapacityBytes { get; init; }

    public string CapacityFallbackText { get; init; } = string.Empty;

    public double? WrittenBytes { get; init; }

    public double? PowerOnHours { get; init; }

    public IReadOnlyList<DriveAttributeRow> Attributes { get; init; } = Array.Empty<DriveAttributeRow>();

    public string SystemLabel { get; init; }

    public bool ProcessingFailed { get; init; }
}
