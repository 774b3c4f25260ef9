using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace QuaveMex.App.Services.NetworkRepair;

/// <summary>
/// The pending-reboot record stores no payload: it holds only the action code,
/// creation time, product version, plan id, the pre-state reference, and
/// diagnostic fields.
/// </summary>
public sealed record PendingRebootRecord(
    string ActionCode,
    DateTime CreatedUtc,
    string ProductVersion,
    string PlanId,
    string PreStateReference,
    string Reason,
    DateTime BootTimeUtcAtCreation,
    IReadOnlyList<string> VerificationRequirements,
    IReadOnlyList<string> OriginalProblems);
