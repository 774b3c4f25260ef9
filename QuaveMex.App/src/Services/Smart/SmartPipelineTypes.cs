namespace QuaveMex.App.Services.Smart;

/// <summary>
/// Заявленная полнота данных об устройстве памяти.
/// </summary>
public enum SmartDataCompleteness
{
    /// <summary>Есть температура и обязательный минимум SMART-атрибутов.</summary>
    Complete,
    /// <summary>Какой-то значимый источник дал только часть данных.</summary>
    Partial,
    /// <summary>Ни один источник не дал ничего пригодного (коннектор не проходит детекцию АТА и т.п.).</summary>
    None
}

/// <summary>
/// Тип носителя так, как его понимает программа здоровья.
/// </summary>
public enum DriveKind
{
    /// <summary>
    /// Unknown is the zero value, so an undetected drive type stays Unknown.
    /// </summary>
    Unknown,
    Hdd,
    SataSsd,
    NvmeSsd,
    /// <summary>Внешний диск USB: SMART по таким каналам нельзя выдавать за SMART самого носителя.</summary>
    UsbExternal
}

public enum DriveIssueKind
{
    Smart,
    Wear,
    Temperature,
    Interface
}

/// <summary>
/// Declared from NoData up to Critical. NoData is the zero value, so an unset level means no data.
/// </summary>
public enum DriveLevel
{
    NoData,
    Good,
    Notice,
    Warning,
    Serious,
    Critical
}

/// <summary>
/// NoData is the zero value. Ok has to be assigned explicitly.
/// </summary>
public enum DriveVerdict
{
    NoData,
    Ok,
    Notice,
    Problem,
    Critical
}

/// <summary>
/// These are SMART attribute ids as read from the drive, written in decimal. They are not in
/// ascending order, and they must not be renumbered.
/// </summary>
public static class SmartAttributeIds
{
    public const int ReallocatedSectorCount = 5;
    public const int SpinRetryCount = 10;
    public const int EndToEndError = 184;
    public const int ReportedUncorrectable = 187;
    public const int CommandTimeout = 188;
    public const int ReallocatedEventCount = 196;
    public const int CurrentPendingSector = 197;
    public const int OfflineUncorrectable = 198;
    public const int UdmaCrcErrorCount = 199;
    public const int WearLevelingCount = 177;
    public const int SsdLifeLeft = 231;
    public const int PercentageUsedEndurance = 233;
    public const int MediaWearoutIndicator = 245;
}
