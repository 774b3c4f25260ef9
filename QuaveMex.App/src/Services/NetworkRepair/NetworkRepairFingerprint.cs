namespace QuaveMex.App.Services.NetworkRepair;

/// <summary>
/// A deterministic fingerprint of the system state an action and its reviewed
/// plan were built from. Three parts:
///
/// <c>Identity</c> — what would be changed. A change here means the target moved.
///
/// <c>Safety</c> — why that change is safe. A change here means the plan's
///   claimed safety no longer holds.
///
/// <c>Volatile</c> — noise. Recorded, never compared.
/// </summary>
public sealed record NetworkRepairFingerprint(string Identity, string Safety, string Volatile)
{
    /// <summary>
    /// Empty has all three parts zero-length. IsEmpty requires every part to be empty, not just
    /// one.
    /// </summary>
    public static NetworkRepairFingerprint Empty { get; } = new(string.Empty, string.Empty, string.Empty);

    /// <summary>
    /// Volatile counts toward IsEmpty even though IsStale never compares it.
    /// </summary>
    public bool IsEmpty => Identity.Length == 0 && Safety.Length == 0 && Volatile.Length == 0;

    /// <summary>The concrete target changed underneath the reviewed plan.</summary>
    public bool IdentityChanged(NetworkRepairFingerprint fresh) =>
        !string.Equals(Identity, fresh.Identity, StringComparison.Ordinal);

    /// <summary>The plan's claimed safety is no longer true.</summary>
    public bool SafetyChanged(NetworkRepairFingerprint fresh) =>
        !string.Equals(Safety, fresh.Safety, StringComparison.Ordinal);

    /// <summary>Whether anything that must block the plan changed.</summary>
    public bool IsStale(NetworkRepairFingerprint fresh) => IdentityChanged(fresh) || SafetyChanged(fresh);

    /// <summary>Log rendering.</summary>
    public override string ToString() => "identity[" + Identity + "] safety[" + Safety + "] volatile[" + Volatile + "]";
}
