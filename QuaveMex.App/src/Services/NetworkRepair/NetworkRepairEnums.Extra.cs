using QuaveMex.App.Services.Network;

namespace QuaveMex.App.Services.NetworkRepair;

/// <summary>Maps the diagnostic's internet availability onto the repair's
/// own connectivity outcome.</summary>
public static class ConnectivityOutcomeMap
{
    /// <summary>
    /// Any availability value not listed, including values added later, maps to Unknown rather than
    /// throwing.
    /// </summary>
    public static ConnectivityOutcome From(InternetAvailability value) => value switch
    {
        InternetAvailability.Available => ConnectivityOutcome.Available,
        InternetAvailability.Limited => ConnectivityOutcome.Limited,
        InternetAvailability.Unavailable => ConnectivityOutcome.Unavailable,
        _ => ConnectivityOutcome.Unknown,
    };
}
