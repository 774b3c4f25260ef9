/*
 * Runs an approved network repair plan one action at a time: it diagnoses first, re-checks each
 * action against a fresh plan, saves the state the change will replace, executes the action,
 * diagnoses again, verifies the result and rolls back when that result calls for it. ExecuteAsync
 * lets one run through at a time, RunAsync walks the actions and builds one result per action,
 * Finish folds them into a transaction, and WriteLog saves a text log when a logs directory is
 * set. Each decision uses the report taken after the last executed action. A shared
 * pending-operations tracker supplies targets still in flight and late completions, and any stop
 * skips all later actions.
 */
using QuaveMex.App.Services.Network;
using System.IO;
using System.Text;
using System.Text.Json;

namespace QuaveMex.App.Services.NetworkRepair;

/// <summary>
/// Holds no per-run state in fields, since every run keeps its state in locals of RunAsync; the
/// collaborators and the logs directory are fixed at construction.
/// </summary>
public sealed class NetworkRepairOrchestrator : INetworkRepairOrchestrator{
    // Only one repair at a time.
    private static readonly SemaphoreSlim Gate=new(1,1);
    /// <summary>
    /// Produces the before, after and post-rollback reports; the same engine is called several
    /// times per action.
    /// </summary>
    private readonly INetworkDiagnosticEngine _engine;
    /// <summary>
    /// Used only to re-plan from a fresh report, so that each action is checked against what would
    /// be planned now.
    /// </summary>
    private readonly INetworkRepairPlanner _planner;
    /// <summary>
    /// Performs the changes and the rollbacks, and reports whether the configuration changed and
    /// whether completion is known.
    /// </summary>
    private readonly INetworkRepairExecutor _executor;
    /// <summary>
    /// Null or blank turns off every file write: snapshot saves return true with no path, and
    /// WriteLog returns the transaction unchanged.
    /// </summary>
    private readonly string? _logsDirectory;
    /// <summary>
    /// Injectable clock for every timestamp and every file name, so tests can fix the time.
    /// </summary>
    private readonly Func<DateTime> _utcNow;
    /// <summary>
    /// Shared by default with other instances, so a target left pending by one orchestrator also
    /// blocks the others.
    /// </summary>
    private readonly NetworkRepairPendingOperations _pending;
    private readonly IBootClock _bootClock;

    /// <summary>
    /// Defaults fill in the real UTC clock, the shared pending tracker and a Windows boot clock
    /// when the caller passes null.
    /// </summary>
    public NetworkRepairOrchestrator(INetworkDiagnosticEngine engine,INetworkRepairPlanner planner,INetworkRepairExecutor executor,string? logsDirectory=null,Func<DateTime>? utcNow=null,NetworkRepairPendingOperations? pending=null,IBootClock? bootClock=null){_engine=engine;_planner=planner;_executor=executor;_logsDirectory=logsDirectory;_utcNow=utcNow??(()=>DateTime.UtcNow);_pending=pending??NetworkRepairPendingOperations.Shared;_bootClock=bootClock??new WindowsBootClock();
        // Only attaches the tracker to the log folder when a non-blank directory is given, the
        // same condition the file writers check.
        if(!string.IsNullOrWhiteSpace(logsDirectory))_pending.AttachLog(logsDirectory);}

    /// <summary>
    /// The boot clock is not passed here, so the constructor's default applies.
    /// </summary>
    public static NetworkRepairOrchestrator CreateDefault(INetworkDiagnosticEngine? engine=null,string? logsDirectory=null)
        =>new(engine??NetworkDiagnosticEngine.CreateDefault(),new NetworkRepairPlanner(),NetworkRepairExecutor.CreateDefault(),logsDirectory,null,NetworkRepairPendingOperations.Shared);

    /// <summary>
    /// Returns the transaction after logging; when a log was written, LogPath is set on the copy
    /// that is returned.
    /// </summary>
    public async Task<NetworkRepairTransaction> ExecuteAsync(
        NetworkRepairPlan plan,
        NetworkRepairApproval approval,
        IProgress<NetworkRepairProgress>? progress=null,
        CancellationToken cancellationToken=default){
        // Two repair requests must not happen at the same time. The request waits for the
        // running one; the decision that came from a stale picture is then re-checked.
        await Gate.WaitAsync(cancellationToken);
        // The try starts only after the wait succeeds, so a wait cancelled by the token never
        // reaches the finally and never releases a slot it did not take.
        try{
            var transaction=await RunAsync(plan,approval,progress,cancellationToken);
            // WriteLog runs inside the gate, so two runs cannot race on the same log folder.
            return WriteLog(transaction);
        }finally{Gate.Release();}
    }

    private async Task<NetworkRepairTransaction> RunAsync(
        NetworkRepairPlan plan,
        NetworkRepairApproval approval,
        IProgress<NetworkRepairProgress>? progress,
        CancellationToken ct){
        // The run's start time; the transaction and its log file name are based on it.
        var started=_utcNow();
        var results=new List<NetworkRepairExecutionResult>();
        // Stays null if cancellation happens during the first diagnosis, and then Finish skips the
        // overall comparison.
        NetworkDiagnosticReport? before=null;
        // The picture that each decision uses. It begins as the before report and is replaced
        // after each executed action, or by the post-rollback report when a rollback ran.
        NetworkDiagnosticReport? memory=null;
        // Set only by executed actions. If none ran, it stays null and the overall verification is
        // skipped.
        NetworkDiagnosticReport? lastAfter=null;
        // Once true, every remaining action is recorded as skipped after an earlier stop, with no
        // further checks.
        var stopped=false;
        // Late completions already queued before the run starts are taken now; Finish adds any
        // that arrive while the run is going on.
        var late=new List<NetworkRepairLateCompletion>(_pending.TakeLateCompletions());

        try{
            // An empty action code marks this as the run-wide "diagnose-before" phase rather than
            // a step of one action.
            progress?.Report(new NetworkRepairProgress(string.Empty,"diagnose-before",null));
            before=await _engine.DiagnoseAsync(ct);
            memory=before;
            // Stays true until an action is executed and verified. Skips such as not-approved do
            // not clear it, so the first executed action is still checked against the before
            // report.
            var first=true;

            // Actions run in plan order. Each loop turn adds exactly one result for its action.
            foreach(var action in plan.Actions){
                // Skipped entries use this one moment as both start and completion time.
                var decidedAt=_utcNow();
                if(stopped){
                    // Recorded as NoChange, so these entries never make the overall result worse
                    // on their own.
                    results.Add(Skipped(action,NetworkRepairResultKind.NoChange,"skipped:previous-action-did-not-succeed",decidedAt,NetworkRepairActionDisposition.SkippedAfterEarlierStop));
                    continue;
                }
                // Checked only for actions that are still going to be considered. The resulting
                // exception is handled by the catch below, which marks the rest as cancelled.
                ct.ThrowIfCancellationRequested();

                // An action that is not approved is skipped but does not set stopped, so later
                // approved actions can still run.
                if(!approval.IsApproved(action)){
                    results.Add(Skipped(action,NetworkRepairResultKind.RequiresUserAction,"skipped:not-approved",decidedAt,NetworkRepairActionDisposition.SkippedNotApproved));
                    continue;
                }

                // Check again, right before running. The caller's findings may be minutes old,
                // and the second action is decided on a picture taken after the first one ran.
                if(!first&&!memory.Has(action.ReasonFindingCode)){
                    // A stopped service that is no longer listed is not "already seen good":
                    // the stop still has to be repaired.
                    if(action.ActionCode!="REPAIR_SERVICE_START"||!ServiceStillStopped(memory,action)){
                        // A finding that has disappeared is not a stop, so later actions still
                        // run. Example: when a DNS change also cleared a proxy finding, the proxy
                        // action is skipped and the next action continues.
                        results.Add(Skipped(action,NetworkRepairResultKind.NoChange,"skipped:no-longer-needed",decidedAt,NetworkRepairActionDisposition.SkippedNoLongerNeeded));
                        continue;}}

                // Unlike the check above, which only runs after an action has executed, this runs
                // for every action that gets this far, including the first.
                var changed=CheckPreconditions(action,memory,first);
                if(changed!=null){
                    // An Unsafe precondition gets the SkippedUnsafe disposition; every other kind
                    // is recorded as a changed precondition.
                    results.Add(Skipped(action,changed.Value.Result,changed.Value.Detail,decidedAt,changed.Value.Result==NetworkRepairResultKind.Unsafe?NetworkRepairActionDisposition.SkippedUnsafe:NetworkRepairActionDisposition.SkippedPreconditionChanged));
                    // A changed or unsafe target stops the run, because later actions were planned
                    // around this one.
                    stopped=true;
                    continue;}

                // An earlier operation on the same target may still be pending. Starting again now
                // would be a second change against a target in an unknown state.
                if(_pending.IsPending(action.TargetKey)){
                    // CompletionUnknown is set on the skip as well, because the state of this
                    // target is not known.
                    results.Add(Skipped(action,NetworkRepairResultKind.PreviousOperationPending,"skipped:previous-operation-pending",decidedAt,NetworkRepairActionDisposition.SkippedPreviousOperationPending)
                        with{ExecutorStatus=NetworkRepairExecutorStatus.PreviousOperationPending,CompletionUnknown=true});
                    stopped=true;
                    continue;}

                // DNS: the manual servers are captured so they can be put back by value.
                // No captured state, no DNS change: it cannot be put back.
                DnsRollbackState? dnsSnapshot=null;
                // Shared by the three snapshot kinds; the result copies it to whichever rollback
                // field is non-null.
                string? snapshotPath=null;
                // The DNS-to-DHCP action is blocked as Unsafe both when no manual DNS state can be
                // captured and when the capture cannot be saved.
                if(action.ActionCode=="REPAIR_DNS_USE_DHCP"){
                    dnsSnapshot=CaptureDnsState(action,memory);
                    // With no logs directory, the save returns true and leaves the path null, so
                    // the action runs with an in-memory capture only.
                    if(dnsSnapshot==null||!TrySaveDnsState(plan,action,dnsSnapshot,out snapshotPath)){
                        results.Add(Skipped(action,NetworkRepairResultKind.Unsafe,dnsSnapshot==null?"unsafe:dns-state-not-readable":"unsafe:dns-snapshot-not-saved",decidedAt,NetworkRepairActionDisposition.SkippedUnsafe));
                        stopped=true;
                        continue;}}

                ProxyRollbackState? proxySnapshot=null;
                // The proxy actions follow the same rule: without a readable capture that is
                // saved, the action does not run.
                if(NetworkRepairActionCodes.IsProxyAction(action.ActionCode)){
                    proxySnapshot=CaptureProxyState(action,memory);
                    if(proxySnapshot==null||!TrySaveProxyState(plan,action,proxySnapshot,out snapshotPath)){
                        results.Add(Skipped(action,NetworkRepairResultKind.Unsafe,proxySnapshot==null?"unsafe:proxy-state-not-readable":"unsafe:proxy-snapshot-not-saved",decidedAt,NetworkRepairActionDisposition.SkippedUnsafe));
                        stopped=true;
                        continue;}}

                AdapterRollbackState? adapterSnapshot=null;
                // The restart action needs the same adapter capture as enabling, so that the
                // adapter can be switched on again if the restart does not help.
                if(action.ActionCode=="REPAIR_ADAPTER_ENABLE"||action.ActionCode=="DEEP_ADAPTER_RESTART"){
                    adapterSnapshot=CaptureAdapterState(action,memory);
                    // The report is passed as well, so that the restart save can also record the
                    // adapter's addresses, DNS, gateways and default routes.
                    if(adapterSnapshot==null||!TrySaveAdapterState(plan,action,adapterSnapshot,memory,out snapshotPath)){
                        results.Add(Skipped(action,NetworkRepairResultKind.Unsafe,adapterSnapshot==null?"unsafe:adapter-state-not-readable":"unsafe:adapter-snapshot-not-saved",decidedAt,NetworkRepairActionDisposition.SkippedUnsafe));
                        stopped=true;
                        continue;}}

                // The interface is shown when there is one; for service actions the service name
                // is shown instead.
                progress?.Report(new NetworkRepairProgress(action.ActionCode,"execute",action.AffectedInterface??action.TargetServiceName));
                // Taken before the executor call, so StartedUtc covers the whole execution.
                var executedAt=_utcNow();
                // Called with the caller's token. A cancel here is expected to come back as a
                // Cancelled status rather than an exception; if an exception is thrown, the catch
                // below handles it.
                var outcome=await _executor.ExecuteAsync(action,ct);
                // The executor's own capture beats the one taken here.
                var dnsState=outcome.DnsRollback??dnsSnapshot;
                var proxyState=outcome.ProxyRollback??proxySnapshot;
                var adapterState=outcome.AdapterRollback??adapterSnapshot;
                // Passed through to rollback and to the results beside the other captures.
                HostsRollbackState? hostsSnapshot=null;

                // A status of Cancelled is recorded as executed, because a change may already have
                // been made.
                if(outcome.Status==NetworkRepairExecutorStatus.Cancelled){
                    NetworkRepairRollbackResult? cancelRollback=null;
                    // Rolls back only when the executor says it changed something, completion is
                    // known, and there is a capture to restore. An unknown completion is left
                    // alone rather than overwritten.
                    if(outcome.ConfigurationChanged&&!outcome.CompletionUnknown&&(dnsState!=null||proxyState!=null||adapterState!=null||hostsSnapshot!=null)){
                        progress?.Report(new NetworkRepairProgress(action.ActionCode,"rollback",action.AffectedInterface));
                        // Unlike a normal completion, no diagnosis follows this rollback, and
                        // memory keeps the earlier report.
                        cancelRollback=await RollBackAsync(action,dnsState,proxyState,adapterState,hostsSnapshot);}
                    results.Add(new NetworkRepairExecutionResult{
                        Action=action,Result=NetworkRepairResultKind.Cancelled,Disposition=NetworkRepairActionDisposition.Cancelled,Executed=true,
                        ExecutorStatus=outcome.Status,CompletionUnknown=outcome.CompletionUnknown,Detail=outcome.Detail,OriginalState=outcome.OriginalState,
                        StartedUtc=executedAt,CompletedUtc=_utcNow(),DnsRollback=dnsState,Rollback=cancelRollback,
                        DnsSnapshotPath=dnsState==null?null:snapshotPath,ProxyRollback=proxyState,ProxySnapshotPath=proxyState==null?null:snapshotPath,
                        AdapterRollback=adapterState,AdapterSnapshotPath=adapterState==null?null:snapshotPath,HostsRollback=hostsSnapshot,HostsSnapshotPath=hostsSnapshot==null?null:snapshotPath});
                    // Any Cancelled entry makes the overall result Cancelled, even though later
                    // actions are recorded only as skipped after an earlier stop.
                    stopped=true;
                    continue;}

                // The outcome was not reached. The action is not counted as executed and no
                // rollback is run while its own fate is still unknown.
                if(outcome.Status is NetworkRepairExecutorStatus.TimedOut or NetworkRepairExecutorStatus.ApiFailed or NetworkRepairExecutorStatus.CompletionUnknown or NetworkRepairExecutorStatus.NotSupported){
                    // Passing StillPresent makes Resolve fall through to the status mapping:
                    // TimedOut and ApiFailed become Failed, CompletionUnknown stays
                    // CompletionUnknown, and NotSupported becomes Unsafe.
                    var resultKind=Resolve(outcome.Status,NetworkRepairOutcome.StillPresent);
                    // Failed and CompletionUnknown both get the precondition-changed disposition
                    // here; only Unsafe has its own disposition.
                    results.Add(new NetworkRepairExecutionResult{Action=action,Result=resultKind,Executed=false,ExecutorStatus=outcome.Status,
                        Disposition=resultKind==NetworkRepairResultKind.Unsafe?NetworkRepairActionDisposition.SkippedUnsafe:resultKind==NetworkRepairResultKind.PreviousOperationPending?NetworkRepairActionDisposition.SkippedPreviousOperationPending:NetworkRepairActionDisposition.SkippedPreconditionChanged,
                        CompletionUnknown=outcome.CompletionUnknown,Detail=outcome.Detail,StartedUtc=executedAt,CompletedUtc=_utcNow()});
                    // These statuses also stop the run; memory and first are left as they were,
                    // because no after report is taken.
                    stopped=true;
                    continue;}

                // Shown under the action's interface or service name, like the execute phase.
                progress?.Report(new NetworkRepairProgress(action.ActionCode,"diagnose-after",action.AffectedInterface??action.TargetServiceName));
                // The configuration may already be changed, so the check runs to the end and the
                // action is verified, recorded and rolled back if needed; a cancel stops the next one.
                var after=await _engine.DiagnoseAsync(CancellationToken.None);

                // Verification sees evidence collected before and after this action.
                var verification=NetworkRepairVerifier.Verify(action,memory,after);
                // With status Completed: Resolved gives Success, Improved gives Improved,
                // StillPresent gives NoChange, and any other outcome not handled in the first
                // switch gives Failed.
                var result=Resolve(outcome.Status,verification.RepairOutcome);

                var rollback=default(NetworkRepairRollbackResult);
                // DEEP_ADAPTER_RESTART rolls back on anything but Success or Improved. Adapter
                // enable rolls back only on Failed or Worse. Every other action also rolls back on
                // NoChange. Example: a DNS change with NoChange is undone, but an enable with
                // NoChange is kept.
                var needsRollback=action.ActionCode=="DEEP_ADAPTER_RESTART"
                    ?result is not (NetworkRepairResultKind.Success or NetworkRepairResultKind.Improved)
                    :adapterState!=null
                        ?result is NetworkRepairResultKind.Failed or NetworkRepairResultKind.Worse
                        :result is NetworkRepairResultKind.NoChange or NetworkRepairResultKind.Failed or NetworkRepairResultKind.Worse;
                // The same guards as the cancel path apply: a real change, a known completion and
                // a capture, plus the rule above.
                if(outcome.ConfigurationChanged&&(dnsState!=null||proxyState!=null||adapterState!=null||hostsSnapshot!=null)&&!outcome.CompletionUnknown&&needsRollback){
                    progress?.Report(new NetworkRepairProgress(action.ActionCode,"rollback",action.AffectedInterface));
                    // Uses no cancellation token, so a cancel cannot leave a rollback half done.
                    rollback=await RollBackAsync(action,dnsState,proxyState,adapterState,hostsSnapshot);
                    // The post-rollback report replaces memory.
                    after=await _engine.DiagnoseAsync(CancellationToken.None);}

                // The reported result is the one computed before any rollback; the rollback
                // outcome is kept separately in Rollback.
                results.Add(new NetworkRepairExecutionResult{
                    RebootRequired=outcome.RebootRequired,PendingRebootPath=null,
                    PreStatePath=action.ActionCode=="DEEP_WINSOCK_RESET"?snapshotPath:null,
                    Action=action,Result=result,Disposition=NetworkRepairActionDisposition.Executed,Executed=true,
                    ExecutorStatus=outcome.Status,Detail=outcome.Detail,CompletionUnknown=outcome.CompletionUnknown,OriginalState=outcome.OriginalState,
                    Verification=verification,StartedUtc=executedAt,CompletedUtc=_utcNow(),DnsRollback=dnsState,Rollback=rollback,
                    DnsSnapshotPath=dnsState==null?null:snapshotPath,ProxyRollback=proxyState,ProxySnapshotPath=proxyState==null?null:snapshotPath,
                    AdapterRollback=adapterState,AdapterSnapshotPath=adapterState==null?null:snapshotPath,
                    HostsRollback=hostsSnapshot,HostsSnapshotPath=hostsSnapshot==null?null:snapshotPath});
                // The next action's check and verification are based on this report, which is the
                // post-rollback report if a rollback ran.
                memory=after;
                // After the loop, the last value becomes the transaction's after report.
                lastAfter=after;
                first=false;
                // PendingReboot, NoChange and the other results all stop the run; only Success and
                // Improved let the next action go.
                if(result is not (NetworkRepairResultKind.Success or NetworkRepairResultKind.Improved)) stopped=true;
            }
        }catch(OperationCanceledException) when(ct.IsCancellationRequested){
            // Action IDs that already have a result are collected so that each action appears only
            // once, even when cancel strikes partway through the plan.
            var already=results.Select(r=>r.Action.ActionId).ToHashSet();
            foreach(var action in plan.Actions.Where(a=>!already.Contains(a.ActionId)))
                results.Add(Skipped(action,NetworkRepairResultKind.Cancelled,"cancelled",_utcNow(),NetworkRepairActionDisposition.Cancelled));
            // The after report is passed as null, so no overall comparison is made for a cancelled
            // run.
            return Finish(plan,started,before,null,results,late);
        }

        return Finish(plan,started,before,lastAfter,results,late);
    }

    /// <summary>
    /// Builds the transaction from results that are already complete; it makes no changes itself.
    /// </summary>
    private NetworkRepairTransaction Finish(NetworkRepairPlan plan,DateTime started,NetworkDiagnosticReport? before,NetworkDiagnosticReport? after,
        List<NetworkRepairExecutionResult> results,List<NetworkRepairLateCompletion> late){
        // Adds completions that were reported while the run was going on to those taken at the
        // start.
        late.AddRange(_pending.TakeLateCompletions());

        var overall=OverallResult(results);
        // Compares the before and after reports only over actions that actually executed; skipped
        // actions are not counted.
        var verification=before!=null&&after!=null
            ? NetworkRepairVerifier.Compare(before,after,results.Where(r=>r.Executed).Select(r=>r.Action))
            : null;
        return new NetworkRepairTransaction{Plan=plan,StartedUtc=started,CompletedUtc=_utcNow(),BeforeReport=before,ActionsExecuted=results,AfterReport=after,VerificationResult=verification,Result=overall,LateCompletionsObserved=late};
    }

    /// <summary>
    /// Plans again from a fresh report and checks that the action's target still holds;
    /// null when the action may run.
    /// </summary>
    /// <remarks>
    /// The adapter may have been renamed, got another IfIndex, or disappeared: the repair must not be
    /// applied to a different device.
    /// </remarks>
    private System.Nullable<(NetworkRepairResultKind Result,string Detail)> CheckPreconditions(NetworkRepairAction action,NetworkDiagnosticReport fresh,bool first){
        // A fresh plan from the current report; actions are matched by TargetKey, not by action
        // ID.
        var freshPlan=_planner.Plan(fresh);
        var match=freshPlan.Actions.FirstOrDefault(a=>a.TargetKey==action.TargetKey);
        // A match means the target is still planned for.
        if(match!=null){
            // A second action is decided on a picture taken after the first one ran.
            if(!first) return null;
            // A changed identity gives a changed precondition; a change only in safety fields
            // gives Unsafe. Identity is checked first, so it wins when both differ.
            if(action.TargetFingerprint.IdentityChanged(match.TargetFingerprint))
                return (NetworkRepairResultKind.PreconditionChanged,"precondition-changed:identity-differs");
            if(action.TargetFingerprint.SafetyChanged(match.TargetFingerprint))
                return (NetworkRepairResultKind.Unsafe,"unsafe:safety-fields-differ");
            return null;
        }

        // The match is made on the interface or on the service name, using three reasons: manual
        // configuration, ambiguous target and third-party provider.
        var unsafeReason=freshPlan.NotPlanned.FirstOrDefault(n=>n.Reason is NetworkRepairNotPlannedReason.ManualConfiguration or NetworkRepairNotPlannedReason.AmbiguousTarget or NetworkRepairNotPlannedReason.ThirdPartyNetworkProvider
            &&(n.AffectedInterface==action.AffectedInterface||n.AffectedInterface==action.TargetServiceName));
        // Example: if the fresh plan no longer has the action because its adapter is now manually
        // configured, the result is "unsafe:ManualConfiguration"; with no such reason, it is a
        // plain changed precondition.
        return unsafeReason!=null
            ? (NetworkRepairResultKind.Unsafe,"unsafe:"+unsafeReason.Reason)
            : (NetworkRepairResultKind.PreconditionChanged,"precondition-changed:no-longer-planned");
    }

    /// <summary>Whether a repair that was supposed to bring this service up still has it stopped.</summary>
    private static bool ServiceStillStopped(NetworkDiagnosticReport report,NetworkRepairAction action){
        // A null service name becomes an empty string for the lookup.
        var service=report.Snapshot.FindService(action.TargetServiceName??string.Empty);
        // A service that is missing, or not in the Stopped state, counts as not stopped, and then
        // the action is skipped as no longer needed.
        return service!=null&&service.Exists&&service.Status==ServiceRunState.Stopped;
    }

    /// <summary>
    /// The pure interpretation of one executor outcome, separated from the orchestrator so the
    /// mapping can be tested without starting anything.
    /// </summary>
    internal static NetworkRepairResultKind Resolve(NetworkRepairExecutorStatus status,NetworkRepairOutcome outcome){
        // Executor statuses that still let the verified outcome decide. Completed is the normal
        // case; the caller above passes StillPresent for the other three, so they fall through.
        if(status is NetworkRepairExecutorStatus.Completed or NetworkRepairExecutorStatus.TimedOut or NetworkRepairExecutorStatus.ApiFailed or NetworkRepairExecutorStatus.CompletionUnknown)
            switch(outcome){
                case NetworkRepairOutcome.Resolved: return NetworkRepairResultKind.Success;
                case NetworkRepairOutcome.Improved: return NetworkRepairResultKind.Improved;
                case NetworkRepairOutcome.Worse: return NetworkRepairResultKind.Worse;
                case NetworkRepairOutcome.PendingReboot: return NetworkRepairResultKind.PendingReboot;
            }
        // Reached when the status or the outcome is not handled above; unlisted statuses such as
        // Completed end in the default arm.
        return status switch{
            NetworkRepairExecutorStatus.AccessDenied=>NetworkRepairResultKind.RequiresUserAction,
            NetworkRepairExecutorStatus.NotSupported=>NetworkRepairResultKind.Unsafe,
            NetworkRepairExecutorStatus.IdentityMismatch=>NetworkRepairResultKind.PreconditionChanged,
            NetworkRepairExecutorStatus.IdentityAmbiguous=>NetworkRepairResultKind.Unsafe,
            NetworkRepairExecutorStatus.SafetyChanged=>NetworkRepairResultKind.Unsafe,
            NetworkRepairExecutorStatus.PreviousOperationPending=>NetworkRepairResultKind.PreviousOperationPending,
            NetworkRepairExecutorStatus.CompletionUnknown=>NetworkRepairResultKind.CompletionUnknown,
            NetworkRepairExecutorStatus.TimedOut or NetworkRepairExecutorStatus.ApiFailed=>NetworkRepairResultKind.Failed,
            NetworkRepairExecutorStatus.Cancelled=>NetworkRepairResultKind.Cancelled,
            _=>outcome==NetworkRepairOutcome.StillPresent?NetworkRepairResultKind.NoChange:NetworkRepairResultKind.Failed
        };
    }

    /// <summary>
    /// The one result of the whole transaction.
    /// </summary>
    /// <remarks>
    /// A cancel decides the whole transaction. Otherwise the result is the LAST executed action's,
    /// not the best of the set.
    /// </remarks>
    internal static NetworkRepairResultKind OverallResult(IReadOnlyList<NetworkRepairExecutionResult> results){
        // A cancel anywhere in the results, whether executed or skipped, decides the whole
        // transaction.
        if(results.Any(r=>r.Result==NetworkRepairResultKind.Cancelled))
            return NetworkRepairResultKind.Cancelled;
        var executed=results.Where(r=>r.Executed).ToList();
        // Example: with Success and then Failed executed, the overall result is Failed.
        if(executed.Count>0) return executed[^1].Result;
        // Nothing ran: the first stop/unsafe/undecided skip is the answer, in order of how much the
        // caller has to read before acting again.
        foreach(var kind in new[]{NetworkRepairResultKind.PreviousOperationPending,NetworkRepairResultKind.CompletionUnknown,
            NetworkRepairResultKind.PreconditionChanged,NetworkRepairResultKind.Unsafe,NetworkRepairResultKind.RequiresUserAction})
            if(results.Any(r=>r.Result==kind)) return kind;
        // Only NoChange skips, or an empty plan, give NoChange.
        return NetworkRepairResultKind.NoChange;
    }

    /// <summary>
    /// Every skip is recorded with Executed false and the same start and completion time.
    /// </summary>
    private static NetworkRepairExecutionResult Skipped(NetworkRepairAction action,NetworkRepairResultKind kind,string detail,DateTime now,NetworkRepairActionDisposition disposition)
        =>new(){Action=action,Result=kind,Disposition=disposition,Executed=false,Detail=detail,StartedUtc=now,CompletedUtc=now};

    /// <summary>Captures the state a DNS write will replace.</summary>
    private static DnsRollbackState? CaptureDnsState(NetworkRepairAction action,NetworkDiagnosticReport report){
        // GUIDs are compared in normalized form so that differences in case or format do not hide
        // the adapter.
        var adapter=report.Snapshot.Adapters.FirstOrDefault(a=>NetworkRepairIdentity.NormalizeGuid(a.InterfaceGuid)==NetworkRepairIdentity.NormalizeGuid(action.TargetInterfaceGuid));
        // Only manually set DNS with at least one server can be captured. Automatic DNS or a
        // missing adapter gives null, and the DNS change is then blocked.
        if(adapter==null||adapter.Dns.Origin!=DnsOrigin.Manual||adapter.Dns.ManualServers.Count==0) return null;
        // Identity fields are kept with the servers so that a rollback can be tied to the same
        // adapter.
        return new DnsRollbackState(adapter.InterfaceGuid,adapter.InterfaceIndex,adapter.Name,adapter.Description,adapter.MacAddress,
            DnsOrigin.Manual,adapter.Dns.ManualServers.ToArray(),adapter.DhcpV4.Enabled,report.Snapshot.CapturedUtc);
    }

    /// <summary>Writes the pre-state beside the action record. A write that fails blocks the action.</summary>
    private bool TrySaveDnsState(NetworkRepairPlan plan,NetworkRepairAction action,DnsRollbackState state,out string? path){
        path=null;
        // No folder means nothing to write; this counts as success, with a null path.
        if(string.IsNullOrWhiteSpace(_logsDirectory)) return true;
        try{
            Directory.CreateDirectory(_logsDirectory);
            // The name has a resolution of one second in local time and always has the same prefix
            // for DNS.
            path=Path.Combine(_logsDirectory,$"network_repair_dns_before_{_utcNow().ToLocalTime():yyyy-MM-dd_HH-mm-ss}.json");
            var writing=new{plan.PlanId,ActionId=action.ActionId,action.ActionCode,CapturedUtc=state.CapturedUtc,state.InterfaceGuid,state.InterfaceIndex,state.Name,state.Description,state.MacAddress,Mode=state.Mode.ToString(),state.ManualServers,state.DhcpEnabled,Note="DNS servers of this interface before LorvoLio Center changed them to automatic (DHCP). They are put back if the change does not help."};
            // Written as UTF-8 without a byte order mark.
            File.WriteAllText(path,JsonSerializer.Serialize(writing,new JsonSerializerOptions{WriteIndented=true}),new UTF8Encoding(false));
            return true;
        }catch(Exception ex) when(ex is IOException or UnauthorizedAccessException){
            // Only IO and access errors are caught. The path is cleared so that no result points
            // at a file that was not written.
            path=null;return false;}
    }

    /// <summary>Captures what a broken proxy was set to, for the only action that may change it.</summary>
    private static ProxyRollbackState? CaptureProxyState(NetworkRepairAction action,NetworkDiagnosticReport report){
        var proxy=report.Snapshot.Proxy;
        // Each proxy code captures only its own setting and only when there is something to
        // restore: an active WinInet proxy, a non-blank PAC URL, or a WinHTTP proxy with a server.
        // Any other code gives null, and the action is blocked.
        return action.ActionCode switch{
            "REPAIR_PROXY_DISABLE_BROKEN_WININET"=>proxy.WinInet.ProxyActive
                ?new ProxyRollbackState(ProxyRepairKind.WinInetProxy,true,proxy.WinInet.ProxyServer,null,null,null,report.Snapshot.CapturedUtc):null,
            "REPAIR_PAC_DISABLE_BROKEN"=>string.IsNullOrWhiteSpace(proxy.WinInet.AutoConfigUrl)
                ?null:new ProxyRollbackState(ProxyRepairKind.WinInetPac,null,null,proxy.WinInet.AutoConfigUrl,null,null,report.Snapshot.CapturedUtc),
            "REPAIR_WINHTTP_RESET_BROKEN_PROXY"=>proxy.WinHttp.Mode==WinHttpProxyMode.Proxy&&!string.IsNullOrWhiteSpace(proxy.WinHttp.Server)
                ?new ProxyRollbackState(ProxyRepairKind.WinHttpProxy,null,null,null,proxy.WinHttp.Server,proxy.WinHttp.Bypass,report.Snapshot.CapturedUtc):null,
            _=>null};
    }

    /// <summary>Writes the proxy pre-state beside the action record. A failed write blocks the action.</summary>
    private bool TrySaveProxyState(NetworkRepairPlan plan,NetworkRepairAction action,ProxyRollbackState state,out string? path){
        path=null;
        // The same rule as the DNS save: no folder means success with no file.
        if(string.IsNullOrWhiteSpace(_logsDirectory)) return true;
        try{
            Directory.CreateDirectory(_logsDirectory);
            // The name uses the same time format, with a proxy prefix.
            path=Path.Combine(_logsDirectory,$"network_repair_proxy_before_{_utcNow().ToLocalTime():yyyy-MM-dd_HH-mm-ss}.json");
            // Stores the proxy kind and whichever fields that kind captured; the others are stored
            // as null.
            var serialized=new{plan.PlanId,ActionId=action.ActionId,action.ActionCode,CapturedUtc=state.CapturedUtc,Kind=state.Kind.ToString(),ProxyEnableWas=state.ProxyEnableWas,state.ProxyServer,state.AutoConfigUrl,state.WinHttpServer,state.WinHttpBypass,Note="The proxy setting before LorvoLio Center changed it because its address did not answer. Credentials and query strings are not kept. It is put back if the change does not help."};
            File.WriteAllText(path,JsonSerializer.Serialize(serialized,new JsonSerializerOptions{WriteIndented=true}),new UTF8Encoding(false));
            return true;
        }catch(Exception ex) when(ex is IOException or UnauthorizedAccessException){
            // A failed write clears the path and returns false, which blocks the proxy action.
            path=null;return false;}
    }

    /// <summary>Runs the type of rollback that matches the captured snapshot.</summary>
    /// <remarks>
    /// A captured adapter state is rolled back first, then a captured proxy state; otherwise the
    /// DNS state is put back.
    /// </remarks>
    private Task<NetworkRepairRollbackResult> RollBackAsync(NetworkRepairAction action,DnsRollbackState? dns,ProxyRollbackState? proxy,AdapterRollbackState? adapter,HostsRollbackState? hosts=null){
        // Only one rollback runs, even when more than one capture exists. A DNS capture can be
        // null on the last branch when only a hosts capture was given.
        return adapter!=null
            ?_executor.RollbackAdapterAsync(action,adapter,CancellationToken.None)
            :proxy!=null?_executor.RollbackProxyAsync(action,proxy,CancellationToken.None)
            :_executor.RollbackAsync(action,dns,CancellationToken.None);}

    /// <summary>Captures the adapter's administrative state for an enable rollback.</summary>
    private static AdapterRollbackState? CaptureAdapterState(NetworkRepairAction action,NetworkDiagnosticReport report){
        var adapter=report.Snapshot.Adapters.FirstOrDefault(a=>NetworkRepairIdentity.NormalizeGuid(a.InterfaceGuid)==NetworkRepairIdentity.NormalizeGuid(action.TargetInterfaceGuid));
        // Identity only: no admin state is read here, and the saved file gives the state from the
        // action code.
        return adapter==null?null:new AdapterRollbackState(adapter.InterfaceGuid,adapter.InterfaceIndex,adapter.Name,adapter.Description,adapter.MacAddress,report.Snapshot.CapturedUtc);
    }

    /// <summary>Writes the adapter pre-state beside the action record. A failed write blocks the action.</summary>
    private bool TrySaveAdapterState(NetworkRepairPlan plan,NetworkRepairAction action,AdapterRollbackState state,NetworkDiagnosticReport report,out string? path){
        path=null;
        // No folder means success with no file, as for the other saves.
        if(string.IsNullOrWhiteSpace(_logsDirectory)) return true;
        try{
            Directory.CreateDirectory(_logsDirectory);
            path=Path.Combine(_logsDirectory,$"network_repair_adapter_before_{_utcNow().ToLocalTime():yyyy-MM-dd_HH-mm-ss}.json");
            var adapter=report.Snapshot.Adapters.FirstOrDefault(a=>NetworkRepairIdentity.NormalizeGuid(a.InterfaceGuid)==NetworkRepairIdentity.NormalizeGuid(state.InterfaceGuid));
            // Only for a restart is the adapter's network picture saved: its DHCP flag, its
            // addresses with their origin, DNS, gateways and default routes on its interface
            // index. Enable saves none.
            var netlog=action.ActionCode=="DEEP_ADAPTER_RESTART"&&adapter!=null
                ?new{Dhcp=adapter.DhcpV4.Enabled,Addresses=adapter.IPv4Addresses.Select(a=>$"{a.Address}/{a.PrefixLength} ({a.Origin})").ToArray(),Dns=adapter.Dns.Origin.ToString(),DnsServers=adapter.Dns.Servers,Gateways=adapter.Gateways,DefaultRoutes=report.Snapshot.Routes.Where(r=>r.IsDefault&&r.InterfaceIndex==adapter.InterfaceIndex).Select(r=>$"{r.DestinationPrefix}/{r.PrefixLength} via {r.NextHop} metric {r.RouteMetric}").ToArray()}
                :null;
            // WasAdminState comes from the action code, not from the report: "Enabled" for a
            // restart and "Disabled" for an enable. The MAC is passed through
            // NetworkSanitizer.Mac.
            var writing=new{NetLog=(object?)netlog,PlanId=plan.PlanId,ActionId=action.ActionId,action.ActionCode,CapturedUtc=state.CapturedUtc,state.InterfaceGuid,state.InterfaceIndex,state.Name,state.Description,MacAddress=NetworkSanitizer.Mac(state.MacAddress),WasAdminState=action.ActionCode=="DEEP_ADAPTER_RESTART"?"Enabled":"Disabled",Note=action.ActionCode=="DEEP_ADAPTER_RESTART"?"The adapter was switched on before LorvoLio Center restarted it (off and on again). If anything fails it is switched on again; it is never left switched off.":"The adapter was switched off (administratively disabled) before LorvoLio Center switched it on. If switching it on makes things worse it is switched off again."};
            File.WriteAllText(path,JsonSerializer.Serialize(writing,new JsonSerializerOptions{WriteIndented=true}),new UTF8Encoding(false));
            return true;
        }catch(Exception ex) when(ex is IOException or UnauthorizedAccessException){
            // A failed write returns false, and the adapter action is then skipped as unsafe.
            path=null;return false;}
    }

    private NetworkRepairTransaction WriteLog(NetworkRepairTransaction transaction){
        // No folder means the transaction is returned unchanged, with no LogPath.
        if(string.IsNullOrWhiteSpace(_logsDirectory)) return transaction;
        try{
            Directory.CreateDirectory(_logsDirectory);
            // Named from the run's start time to the second in local time.
            var path=Path.Combine(_logsDirectory,$"network_repair_{transaction.StartedUtc.ToLocalTime():yyyy-MM-dd_HH-mm-ss}.log");
            // Unlike the snapshot files, the log is written with a UTF-8 byte order mark.
            File.WriteAllText(path,NetworkRepairLogFormatter.Format(transaction),new UTF8Encoding(true));
            // A copy with LogPath set is returned, and the input transaction is left unchanged.
            return transaction with{LogPath=path};
        }catch(Exception ex) when(ex is IOException or UnauthorizedAccessException){
            // A failure to write the log does not invalidate the repair itself.
            return transaction;
        }
    }
}
