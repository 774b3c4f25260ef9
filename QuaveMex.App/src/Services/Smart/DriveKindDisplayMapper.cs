namespace QuaveMex.App.Services.Smart;

/// <summary>
/// Подпись бэйджа типа носителя (выбор по типу SSD/HDD, не по оболке USB-имени).
/// </summary>
public static class DriveKindDisplayMapper
{
    /// <summary>
    /// Returns the badge text and a note on how the type was decided; any unlisted kind, including
    /// Unknown, gets the generic "Накопитель" badge.
    /// </summary>
    public static (string Badge, string ClassificationNote) Map(DriveKind driveKind)
    {
        return driveKind switch
        {
            DriveKind.Hdd => ("HDD", "SMART/Windows: rotational HDD"),
            DriveKind.SataSsd => ("SATA SSD", "SMART/Windows: SATA SSD"),
            DriveKind.NvmeSsd => ("NVMe SSD", "SMART/Windows: NVMe SSD"),
            DriveKind.UsbExternal => ("USB / External", "SMART/Windows: USB или внешний накопитель"),
            _ => ("Накопитель", "SMART/Windows: тип не определён")
        };
    }
}
