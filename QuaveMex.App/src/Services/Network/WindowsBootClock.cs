namespace QuaveMex.App.Services.Network;

/// <summary>Boot time from the system tick count, which counts from boot.</summary>
public sealed class WindowsBootClock : IBootClock
{
    public DateTime GetBootTimeUtc() => DateTime.UtcNow - TimeSpan.FromMilliseconds(Environment.TickCount64);
}
