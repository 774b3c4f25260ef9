/*
 * Carries the result of verifying a pending-reboot record, with its status, outcomes, notes and an
 * optional result path.
 */
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Win32;

namespace QuaveMex.App.Services.NetworkRepair;

/// <summary>
/// Record and ResultPath are nullable, so a verification can be returned without a stored record or
/// result path.
/// </summary>
public sealed record PendingRebootVerification(
    PendingRebootStatus Status,
    PendingRebootRecord? Record,
    NetworkRepairOutcome Outcome,
    ConnectivityOutcome Connectivity,
    IReadOnlyList<string> Notes,
    string? ResultPath);
