using System;
using System.Collections.Generic;
using System.Linq;

namespace QuaveMex.App.Services.NetworkRepair;

/// <summary>
/// One removal target: a parsed record with its line number, its raw text,
/// and the names that are removed from it.
/// </summary>
public sealed record HostsRemovalTarget(
    int LineNumber,
    string RawLine,
    IReadOnlyList<string> Names);

/// <summary>
/// Exact original bytes of the file and their hashes, for exact rollback.
/// </summary>
public sealed record HostsRollbackState(
    string Path,
    string OriginalBase64,
    string OriginalHash,
    string ExpectedAfterHash,
    DateTime CapturedUtc);
