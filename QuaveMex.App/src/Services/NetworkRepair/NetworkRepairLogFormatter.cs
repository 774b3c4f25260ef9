/*
 * Renders a finished repair transaction as one block of plain text built in a single pass with a
 * StringBuilder. The sections appear in a fixed order: a header, the plan and its skipped
 * findings, one entry per action result, the whole-run verification, late completions of earlier
 * calls, the full before and after diagnostic reports from NetworkReportFormatter, and a closing
 * summary. Optional parts are written only when their value is present or their list is non-empty.
 * The class holds no state, and the Join helper turns an empty code list into "none".
 */
using System.Text;
using QuaveMex.App.Services.Network;

namespace QuaveMex.App.Services.NetworkRepair;

/// <summary>
/// Text rendering of a repair transaction for the report panel and the
/// exported file. Lists the plan, every action that ran with its detail,
/// the snapshots taken before each change, the rollback and verification
/// results, late completions of earlier timed-out calls, and the diagnosis
/// before and after the changes.
/// </summary>
public static class NetworkRepairLogFormatter
{
    public static string Format(NetworkRepairTransaction transaction)
    {
        var builder = new StringBuilder();
        // The plan is read once here and used for both the header line and the per-action plan
        // entries.
        var plan = transaction.Plan;

        builder.AppendLine("LorvoLio Center network repair (Phase 2: targeted, low-risk actions only)");
        builder.AppendLine($"Started (UTC): {transaction.StartedUtc:yyyy-MM-dd HH:mm:ss}");
        builder.AppendLine($"Completed (UTC): {transaction.CompletedUtc:yyyy-MM-dd HH:mm:ss}");
        builder.AppendLine($"Result: {transaction.Result}");
        builder.AppendLine();

        builder.AppendLine("== Repair plan ==");
        builder.AppendLine($"plan-id={plan.PlanId} status={plan.Status} created-utc={plan.CreatedUtc:yyyy-MM-dd HH:mm:ss} actions={plan.Actions.Count}");
        foreach (var action in plan.Actions)
        {
            builder.AppendLine(
                $"{action.ActionCode} id={action.ActionId} reason-finding={action.ReasonFindingCode} " +
                $"risk={action.Risk} confirmation={action.RequiresConfirmation} reboot={action.RequiresReboot} " +
                $"rollback={action.CanRollback}/{action.RollbackKind}");
            // Missing targets are shown as "-", so every target line has the same four fields even
            // when an action has no interface or service.
            builder.AppendLine($"    target: interface={action.AffectedInterface ?? "-"} guid={action.TargetInterfaceGuid ?? "-"} index={action.TargetInterfaceIndex?.ToString() ?? "-"} service={action.TargetServiceName ?? "-"}");
            // Unlike Join, an empty precondition list leaves nothing after the colon rather than
            // printing "none".
            builder.AppendLine($"    preconditions: {string.Join(", ", action.Preconditions)}");
            // This uses the fingerprint record's ToString override, which prints the identity,
            // safety and volatile parts in brackets.
            builder.AppendLine($"    fingerprint: {action.TargetFingerprint}");
            builder.AppendLine($"    explanation: why={action.WhyPlannedKey} safe={action.WhySafeKey} expected={action.ExpectedChangeKey} preserved={action.PreservedConfigurationKey}");
            // The cast truncates rather than rounds, so a timeout of 2.9 seconds is shown as "2s".
            builder.AppendLine($"    timeout: {(int)action.Timeout.TotalSeconds}s");
        }

        foreach (var skipped in plan.NotPlanned)
            builder.AppendLine($"not-planned {skipped.FindingCode} interface={skipped.AffectedInterface ?? "-"} reason={skipped.Reason}");

        builder.AppendLine();
        builder.AppendLine("== Actions ==");
        // The loop covers results whose action did not run as well as those that did. The Executed
        // flag decides whether timing details are printed or only the reason it did not run.
        foreach (var result in transaction.ActionsExecuted)
        {
            builder.AppendLine($"{result.Action.ActionCode} -> {result.Result} (executed={result.Executed}; repair-outcome={result.RepairOutcome}; disposition={result.Disposition}; call={result.CompletionState})");
            if (result.Executed)
            {
                builder.AppendLine($"    action-started (UTC): {result.StartedUtc:HH:mm:ss}");
                builder.AppendLine($"    action-completed (UTC): {result.CompletedUtc:HH:mm:ss}");
                builder.AppendLine($"    api-result: {result.ExecutorStatus} {result.Detail}");
                builder.AppendLine($"    completion-unknown: {result.CompletionUnknown}   (a timed-out system call cannot be cancelled; it may still complete later)");
                // The elapsed time is computed from the two stored timestamps, and the "0" format
                // rounds to whole milliseconds, so 1234.6 ms prints as "1235 ms".
                builder.AppendLine($"    elapsed: {(result.CompletedUtc - result.StartedUtc).TotalMilliseconds:0} ms");
                if (result.OriginalState != null)
                    builder.AppendLine($"    original-state: {result.OriginalState}");
            }
            else
            {
                builder.AppendLine($"    not-executed: {result.Detail}");
            }

            // The snapshot, rollback and verification blocks are checked on their own, outside the
            // Executed branch, so one result can print several of them or none.
            if (result.DnsRollback is { } dnsBefore)
            {
                // A null DhcpEnabled prints as "-", which keeps "unknown" distinct from false.
                builder.AppendLine($"    dns-snapshot-before-change: interface={dnsBefore.Name} guid={dnsBefore.InterfaceGuid} index={dnsBefore.InterfaceIndex} mode={dnsBefore.Mode} manual-servers=[{string.Join(", ", dnsBefore.ManualServers)}] dhcp-enabled={dnsBefore.DhcpEnabled?.ToString() ?? "-"} captured-utc={dnsBefore.CapturedUtc:HH:mm:ss}");
                if (result.DnsSnapshotPath != null)
                    builder.AppendLine($"    dns-snapshot-file: {result.DnsSnapshotPath}");
            }

            if (result.ProxyRollback is { } proxyBefore)
            {
                builder.AppendLine($"    proxy-snapshot-before-change: kind={proxyBefore.Kind} proxy-enable={proxyBefore.ProxyEnableWas?.ToString() ?? "-"} proxy-server={proxyBefore.ProxyServer ?? "-"} pac={proxyBefore.AutoConfigUrl ?? "-"} winhttp-server={proxyBefore.WinHttpServer ?? "-"} winhttp-bypass={proxyBefore.WinHttpBypass ?? "-"} captured-utc={proxyBefore.CapturedUtc:HH:mm:ss}");
                if (result.ProxySnapshotPath != null)
                    builder.AppendLine($"    proxy-snapshot-file: {result.ProxySnapshotPath}");
            }

            if (result.AdapterRollback is { } adapterBefore)
            {
                // The MAC address is passed through NetworkSanitizer.Mac before printing, and a
                // null result shows "-". The "state=Disabled" text is fixed wording and is not
                // read from the snapshot.
                builder.AppendLine($"    adapter-snapshot-before-change: interface={adapterBefore.Name} guid={adapterBefore.InterfaceGuid} index={adapterBefore.InterfaceIndex} mac={NetworkSanitizer.Mac(adapterBefore.MacAddress) ?? "-"} state=Disabled captured-utc={adapterBefore.CapturedUtc:HH:mm:ss}");
                if (result.AdapterSnapshotPath != null)
                    builder.AppendLine($"    adapter-snapshot-file: {result.AdapterSnapshotPath}");
            }

            if (result.Rollback is { } rollback)
                builder.AppendLine($"    rollback: attempted={rollback.Attempted} restored={rollback.Restored} detail={rollback.Detail}");

            if (result.Verification is { } verification)
            {
                builder.AppendLine($"    verification: repair-outcome={verification.RepairOutcome} connectivity={verification.ConnectivityBefore}->{verification.Connectivity} target-before={verification.TargetFindingBefore} target-after={verification.TargetFindingAfter} notes=[{string.Join(", ", verification.Notes)}]");
                builder.AppendLine($"    health: {verification.HealthBefore} -> {verification.HealthAfter}; internet: {verification.InternetBefore} -> {verification.InternetAfter}");
                builder.AppendLine($"    findings before: {Join(verification.FindingCodesBefore)}");
                builder.AppendLine($"    findings after: {Join(verification.FindingCodesAfter)}");
                // The new-problems line is written only when at least one code is present, so an
                // empty list produces no line at all.
                if (verification.NewProblemCodes.Count > 0)
                    builder.AppendLine($"    new problems: {Join(verification.NewProblemCodes)}");
            }
        }

        builder.AppendLine();
        // This section summarises the run as a whole, separate from the verification recorded for
        // each action above.
        if (transaction.VerificationResult is { } verificationResult)
        {
            builder.AppendLine("== Verification (whole run) ==");
            builder.AppendLine($"repair-outcome={verificationResult.RepairOutcome}; connectivity {verificationResult.ConnectivityBefore} -> {verificationResult.Connectivity}; health {verificationResult.HealthBefore} -> {verificationResult.HealthAfter}");
            builder.AppendLine($"before: {Join(verificationResult.FindingCodesBefore)}");
            builder.AppendLine($"after:  {Join(verificationResult.FindingCodesAfter)}");
            builder.AppendLine();
        }

        // The header and entries appear only when at least one late completion was recorded, so a
        // run without them prints nothing for this section.
        if (transaction.LateCompletionsObserved.Count > 0)
        {
            builder.AppendLine("== Late completions of earlier timed-out calls ==");
            foreach (var late in transaction.LateCompletionsObserved)
            {
                builder.AppendLine($"{late.Operation} key={late.OperationKey} started={late.StartedUtc:HH:mm:ss} finished={late.CompletedUtc:HH:mm:ss} UTC success={late.Success} code={late.Code} detail={late.Detail}");
            }
            builder.AppendLine();
        }

        if (transaction.BeforeReport is { } before)
        {
            // The complete diagnostic report is embedded here, so the exported file is
            // self-contained.
            builder.AppendLine("################ STATE BEFORE (diagnosed right before the first change) ################");
            builder.AppendLine(NetworkReportFormatter.Format(before));
        }

        if (transaction.AfterReport is { } after)
        {
            builder.AppendLine("################ STATE AFTER (re-diagnosed by the same engine) ################");
            builder.AppendLine(NetworkReportFormatter.Format(after));
        }

        // The summary fields are printed even when the optional sections above were skipped.
        builder.AppendLine($"Final result: {transaction.Result}; repair-outcome: {transaction.RepairOutcome}; connectivity after: {transaction.Connectivity}");
        // This closing text is fixed. It is printed for every transaction, whichever actions
        // actually ran.
        builder.AppendLine("Heavy resets (Winsock, TCP/IP, firewall), route, adapter, driver and VPN changes are not part of this repair and were not run. " +
            "A proxy setting is changed only by the proxy actions listed above, and only when its address was proven dead. " +
            "A DNS server is never set by LorvoLio Center: the DNS of one interface is only returned to DHCP, or (rollback) to the servers the user had before.");
        return builder.ToString();
    }

    /// <summary>
    /// Turns an empty list into "none" so that an empty findings line is still readable.
    /// </summary>
    private static string Join(IReadOnlyList<string> codes) => codes.Count == 0 ? "none" : string.Join(", ", codes);
}
