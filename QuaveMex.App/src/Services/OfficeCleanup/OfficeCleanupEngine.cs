/*
 * Runs detection, removal and recovery for installed Office products, and checks every
 * caller-supplied plan against a freshly read inventory before acting on it. AnalyzeAsync gets an
 * analysis from the detector and logs each finding. VerifyAsync reuses it without progress
 * reporting, and the other methods call it before and after nearly every privileged action.
 * ExecuteAsync, DiagnoseRecoveryAsync and RecoverAsync share one non-blocking gate, so while one
 * of them runs, a concurrent call to any of them returns a busy result at once. A partial cleanup
 * can leave a recovery plan in _issuedRecovery, and RecoverAsync accepts that plan only by
 * reference and only once.
 */
using QuaveMex.App.Localization;
using System;
using System.Linq;
using System.Threading;

namespace QuaveMex.App.Services.OfficeCleanup;

public sealed class OfficeCleanupEngine : IOfficeCleanupEngine
{
    private OfficeInstallationDetector _detector;
    private IOfficeRemovalExecutor _executor;
    private IOfficeCleanupLogger _logger;
    /// <summary>
    /// May be null. RecoverCoreAsync checks for null and then skips the deep scrub stage entirely,
    /// while guided MSI recovery and orphan cleanup still run.
    /// </summary>
    private IOfficeRecoveryExecutor _recoveryExecutor;
    /// <summary>
    /// A one-slot semaphore shared by the three mutating entry points. AnalyzeAsync and VerifyAsync
    /// never take it, so inventory reads stay possible while a run holds the gate.
    /// </summary>
    private readonly System.Threading.SemaphoreSlim _gate;
    /// <summary>
    /// Holds the recovery plan from the last clean Partial cleanup. It stays until a later Partial
    /// run replaces it or RecoverCoreAsync consumes it by setting it to null. Because the check is
    /// by reference, a plan rebuilt elsewhere with equal contents is rejected.
    /// </summary>
    private OfficeRecoveryPlan _issuedRecovery;
    /// <summary>
    /// Only recoveryExecutor has a default. The other collaborators are stored as given and used
    /// without a null check.
    /// </summary>
    public OfficeCleanupEngine(OfficeInstallationDetector detector, IOfficeRemovalExecutor executor, IOfficeCleanupLogger logger, IOfficeRecoveryExecutor recoveryExecutor = null)
    {
        _detector = detector;
        _executor = executor;
        _logger = logger;
        _recoveryExecutor = recoveryExecutor;
        // Initial count 1 and maximum 1 allow one holder at a time. Every successful WaitAsync in
        // this class is paired with a Release in a finally block.
        _gate = new System.Threading.SemaphoreSlim(1, 1);
    }

    public string LogPath
    {
        get
        {
            return _logger.LogPath;
        }

    }

    /// <summary>
    /// Any exception from the logger is swallowed and turned into false, so logging can never abort
    /// a removal. Most callers ignore the result. Only the start of an analysis and the recovery
    /// confirmation treat a failed write as a reason to stop.
    /// </summary>
    private bool Log(string stage, string message)
    {
        try
        {
            _logger.Write(stage, message);
            return true;
        }
        catch
        {
            return false;
        }

    }

    /// <summary>
    /// Same swallowing rule as the string overload, for structured events. The returned flag tells
    /// callers whether the entry reached the logger.
    /// </summary>
    private bool Log(OfficeLogEvent entry)
    {
        try
        {
            _logger.Write(entry);
            return true;
        }
        catch
        {
            return false;
        }

    }

    /// <summary>
    /// Produces the inventory that every other method in the class decides on. Progress is reported
    /// before any work. One operation id groups the Started, Detected and SourceError events of
    /// this call. Detector failures are turned into a fallback analysis instead of being thrown,
    /// but cancellation requested through the caller's token still propagates.
    /// </summary>
    public async System.Threading.Tasks.Task<OfficeAnalysis> AnalyzeAsync(System.IProgress<OfficeCleanupProgress> progress = null, System.Threading.CancellationToken cancellationToken = default)
    {
        progress?.Report(new OfficeCleanupProgress("Analyze", LocalizationService.Get("R12_Office_030"), null, null, null));
        // A new 32-character hex id per call, so repeated verifications within one cleanup appear
        // in the log as separate operations.
        var operation = System.Guid.NewGuid().ToString("N");
        // If even the Started event cannot be written, the detector is never called. The caller
        // gets an empty analysis with one localized problem, the flag argument false and a plan
        // built from no installations.
        if (!Log(new OfficeLogEvent(operation, "Analyze", null, null, null, null, null, null, null, "Started", null, null, null, null, null, null, null, null, null, null)))
            return new OfficeAnalysis(System.Array.Empty<OfficeInstallation>(), [LocalizationService.Get("R12_Man_005")], System.Array.Empty<string>(), false, OfficeCleanupPlanner.Build(System.Array.Empty<OfficeInstallation>()));
        try
        {
            var analysis = await _detector.AnalyzeAsync(cancellationToken);
            // Each installation is logged as Identified or DiagnosticOnly depending on CanRemove,
            // so the log records which findings the plan may act on.
            foreach (var installation in analysis.Installations)
                Log(new OfficeLogEvent(operation, "Detected", installation.InstallationType.ToString(), installation.DisplayName, installation.Version, installation.Architecture, installation.Health.ToString(), null, null, installation.CanRemove ? "Identified" : "DiagnosticOnly", null, null, null, null, null, null, null, null, null, null));
            // Problems are logged only as a diagnostic category derived from the problem, not as
            // the problem value itself, and each is marked Incomplete.
            foreach (var problem in analysis.Problems)
                Log(new OfficeLogEvent(operation, "SourceError", null, null, null, null, null, null, OfficeDiagnosticCategories.From(problem), "Incomplete", null, null, null, null, null, null, null, null, null, null));
            return analysis;
        }
        catch (System.OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            throw;
        }
        catch (System.Exception ex)
        {
            // Only a category derived from the exception is logged, not the exception itself.
            Log(new OfficeLogEvent(operation, "AnalyzeFailed", null, null, null, null, null, null, OfficeDiagnosticCategories.From(ex), "Failed", null, null, null, null, null, null, null, null, null, null));
            return new OfficeAnalysis(System.Array.Empty<OfficeInstallation>(), [LocalizationService.Get("R12_Office_101")], System.Array.Empty<string>(), false, OfficeCleanupPlanner.Build(System.Array.Empty<OfficeInstallation>()));
        }

    }

    /// <summary>
    /// Same analysis without progress reporting. Each call still logs a full Analyze operation, so
    /// one cleanup writes many Detected batches.
    /// </summary>
    public System.Threading.Tasks.Task<OfficeAnalysis> VerifyAsync(System.Threading.CancellationToken cancellationToken = default)
    {
        return AnalyzeAsync(null, cancellationToken);
    }

    /// <summary>
    /// Entry point for a cleanup run. It takes the gate without waiting and turns any escaped
    /// exception into a Failed result that carries the log path.
    /// </summary>
    public async System.Threading.Tasks.Task<OfficeCleanupResult> ExecuteAsync(OfficeCleanupPlan plan, System.IProgress<OfficeCleanupProgress> progress = null, System.Threading.CancellationToken cancellationToken = default)
    {
        // A zero timeout makes this a try-acquire: if another run holds the gate, this returns
        // false immediately, and the busy result is returned without queueing.
        if (!await _gate.WaitAsync(0, System.Threading.CancellationToken.None))
            return new OfficeCleanupResult(OfficeFinishKind.Failed, LocalizationService.Get("R12_Office_102"), null, LogPath, false, null, null, false, null, null);
        try
        {
            return await ExecuteCoreAsync(plan, progress, cancellationToken);
        }
        catch (System.Exception ex)
        {
            // Only the exception type name is recorded, which keeps exception messages out of the
            // log.
            Log("Unhandled", ex.GetType().Name);
            return new OfficeCleanupResult(OfficeFinishKind.Failed, LocalizationService.Get("R12_Man_006"), null, LogPath, false, null, null, false, null, null);
        }
        finally
        {
            // Runs on both the normal and the exception path, so a failed run never leaves the
            // gate held.
            _gate.Release();
        }
    }

    /// <summary>
    /// Re-reads the inventory, validates the caller's plan against it and then walks the planned
    /// steps. Each privileged step is bracketed by verifications, and complete removal may get up
    /// to two further passes. Whatever happens, the method ends with a final verification, and the
    /// result comes from that verification rather than from executor outcomes. restart, cancelled
    /// and uncertain only accumulate and are never reset.
    /// </summary>
    private async System.Threading.Tasks.Task<OfficeCleanupResult> ExecuteCoreAsync(OfficeCleanupPlan plan, System.IProgress<OfficeCleanupProgress> progress, System.Threading.CancellationToken cancellationToken)
    {
        bool restart = false, cancelled = false, uncertain = false;
        var limitations = new System.Collections.Generic.List<string>();
        // Holds the last executor outcome per product Id. A later step for the same Id overwrites
        // an earlier entry.
        System.Collections.Generic.Dictionary<string, OfficeStepResult> outcomes = new();
        // Starts empty so that an early return or exception still leaves a valid, empty selection
        // for the final evaluation.
        System.Collections.Generic.IReadOnlyList<OfficeInstallation> selected = System.Array.Empty<OfficeInstallation>();
        try
        {
            var fresh = await AnalyzeAsync(progress, cancellationToken);
            // The plan fingerprint must match one rebuilt from the current inventory. Any change
            // in installed products between planning and execution returns Partial with the fresh
            // analysis, before anything is removed.
            if (!fresh.IsComplete || fresh.Plan.Fingerprint != plan.Fingerprint)
                return new OfficeCleanupResult(OfficeFinishKind.Partial, LocalizationService.Get("R12_Office_103"), fresh, LogPath, false, null, null, false, null, null);
            // Running Office apps block the run, and their names are appended to the localized
            // message, joined by a comma and a space.
            if (fresh.RunningApps.Count > 0)
                return new OfficeCleanupResult(OfficeFinishKind.Failed, LocalizationService.Get("R12_Office_003") + string.Join(", ", fresh.RunningApps), fresh, LogPath, false, null, null, false, null, null);
            // A null SelectedIds means every detected installation. An empty list, or any Id
            // missing from the fresh inventory, fails. For example, selecting {A, Z} when only A
            // and B are installed is rejected because Z is unknown.
            if (plan.SelectedIds is not null && (plan.SelectedIds.Count == 0 || plan.SelectedIds.Any(id => !fresh.Installations.Any(p => p.Id == id))))
                return new OfficeCleanupResult(OfficeFinishKind.Failed, LocalizationService.Get("R12_Office_104"), fresh, LogPath, false, null, null, false, null, null);
            selected = fresh.Installations.Where(p => plan.SelectedIds is null || plan.SelectedIds.Contains(p.Id)).ToArray();
            if (plan.Options?.CompleteRemoval == true)
            {
                // For complete removal the selection must equal exactly the set of Ids that
                // Options.InScope accepts, compared ordinally. Selecting fewer or more products
                // than the scope covers fails before any step runs.
                var scopedIds = fresh.Installations.Where(plan.Options.InScope).Select(p => p.Id).ToHashSet(System.StringComparer.Ordinal);
                if (!selected.Select(p => p.Id).ToHashSet(System.StringComparer.Ordinal).SetEquals(scopedIds))
                    return new OfficeCleanupResult(OfficeFinishKind.Failed, LocalizationService.Get("R12_Office_105"), fresh, LogPath, false, null, null, false, null, null);
            }
            // Complete removal is a bounded convergence loop. Passes rebuild
            // the plan so shared/auxiliary identities cannot go stale.
            var passPlan = plan;
            // Baseline for the progress check. A later pass runs only if strictly fewer in-scope
            // products remain than at the previous check.
            int previousRemaining = selected.Count;
            // At most three passes. Pass 0 uses the caller's plan, and passes 1 and 2 exist only
            // for complete removal.
            for (int pass = 0; pass < 3; pass++)
            {
                if (pass > 0)
                {
                    // A product-only run stops after its single pass.
                    if (plan.Options?.CompleteRemoval != true)
                        break;
                    // Another pass needs a complete scan, no running apps, at least one remaining
                    // product, fewer remaining than before, and only products that were originally
                    // selected. For example, 5 selected and 3 left after pass 0 gives pass 1 over
                    // those 3; if 3 are still left after pass 1, the loop stops.
                    var next = await VerifyAsync(cancellationToken);
                    var remaining = next.Installations.Where(plan.Options.InScope).ToArray();
                    if (!next.IsComplete || next.RunningApps.Count > 0 || remaining.Length == 0 ||
                        remaining.Length >= previousRemaining ||
                        remaining.Any(p => !selected.Any(s => s.Id == p.Id)))
                        break;
                    previousRemaining = remaining.Length; fresh = next;
                    // The plan comes from the new analysis, narrowed to the remaining Ids and
                    // keeping the caller's options. This way the steps of later passes reflect
                    // identities as they are now.
                    passPlan = next.Plan with { SelectedIds = remaining.Select(p => p.Id).ToArray(), Options = plan.Options };
                    Log("Pass", $"Повторный проход удаления: осталось {remaining.Length}");
                }
                // Executes the plan's ordered steps. Every exit from this loop is a break or
                // continue, and the outer loop then decides whether another pass follows.
                foreach (var plannedStep in OfficeCleanupPlanner.ExecutionSteps(fresh, passPlan))
                {
                    var step = plannedStep;
                    // Checked before every step, so cancellation takes effect only between steps
                    // and never in the middle of one.
                    cancellationToken.ThrowIfCancellationRequested();
                    if (step.Strategy == OfficeRemovalStrategy.C2rManagedComponent)
                    {
                        // A ClickToRun-managed component is not a standalone
                        // removal authority. ClickToRun owns it.
                        var deferredOperation = Guid.NewGuid().ToString("N");
                        // Logged under its own operation id. Nothing is executed for this step.
                        Log(new OfficeLogEvent(deferredOperation, "AuxiliaryDeferred", "MSI", step.Product.DisplayName, null, null, null, step.Strategy.ToString(), null, "ManagedByClickToRun"));
                        continue;
                    }
                    // Nothing is executed for this step. The product name and a localized suffix
                    // go into limitations, which are added to the result's problems only if the
                    // run ends Partial or Failed.
                    if (step.Strategy == OfficeRemovalStrategy.Unsupported)
                    {
                        Log("Unsupported", step.Product.DisplayName);
                        limitations.Add(step.Product.DisplayName + LocalizationService.Get("R12_Office_106"));
                        continue;
                    }
                    // Re-read identity immediately before a privileged
                    // vendor-engine action. Discovery output is not authority.
                    var beforeStep = await VerifyAsync(cancellationToken);
                    // An unreadable inventory or a newly started app makes the state uncertain.
                    // The break ends this pass, and the check after the loop ends all passes.
                    if (!beforeStep.IsComplete || beforeStep.RunningApps.Count > 0)
                    {
                        uncertain = true; break;
                    }

                    var current = beforeStep.Installations.FirstOrDefault(p => p.Id == step.Product.Id);
                    if (current is null)
                        continue; // a sibling step already removed this product
                    // The all-product ODT strategies act on every ClickToRun product at once, so
                    // they get an extra scope check before running.
                    if (step.Strategy is OfficeRemovalStrategy.OdtAll or OfficeRemovalStrategy.OdtAllRefresh)
                    {
                        var currentC2r = beforeStep.Installations.Where(p => p.InstallationType == OfficeInstallationType.ClickToRun).ToArray();
                        // The step's ScopeIds must equal exactly the Ids of ClickToRun products
                        // present now, and each of those products must be removable and listed in
                        // OdtProducts. If any of this fails, the run stops as uncertain.
                        if (step.ScopeIds is null ||
                            !step.ScopeIds.ToHashSet(System.StringComparer.Ordinal)
                                .SetEquals(currentC2r.Select(p => p.Id)) ||
                            currentC2r.Any(p => !p.CanRemove || !OfficeCleanupSafety.OdtProducts.Contains(p.ProductId)))
                        {
                            uncertain = true; break;
                        }
                    }

                    // The product must still match the planned step in Version, ProductId,
                    // InstallLocation and UninstallString, and must still be removable. Any
                    // difference stops the run as uncertain instead of acting on a changed
                    // registration.
                    if (!current.CanRemove ||
                        current.Version != step.Product.Version ||
                        current.ProductId != step.Product.ProductId ||
                        current.InstallLocation != step.Product.InstallLocation ||
                        current.UninstallString != step.Product.UninstallString)
                    {
                        uncertain = true; break;
                    }

                    // A ClickToRun product that shares its product id with
                    // another language is removed for its own language only.
                    // This applies only outside complete removal. If another ClickToRun entry
                    // shares the product id, an unscoped ODT run would also remove the other
                    // language, so the step is limited to this product's language.
                    if (plan.Options?.CompleteRemoval != true &&
                        step.Strategy is OfficeRemovalStrategy.Odt or OfficeRemovalStrategy.OdtRefresh &&
                        current.InstallationType == OfficeInstallationType.ClickToRun && current.Language.Length > 0 &&
                        beforeStep.Installations.Count(p => p.InstallationType == OfficeInstallationType.ClickToRun &&
                            p.ProductId.Equals(current.ProductId, StringComparison.OrdinalIgnoreCase) && p.Id != current.Id) > 0)
                    {
                        // The with expression makes a modified copy of the step, so only the local
                        // step variable changes and the planned sequence stays as it was.
                        step = step with { LanguageScoped = true };
                    }

                    var stepOperation = Guid.NewGuid().ToString("N");
                    // The outcome text carries the language only for language-scoped steps, which
                    // makes the narrowed removal visible in the log.
                    Log(new OfficeLogEvent(stepOperation, "Strategy", null, step.Product.DisplayName, null, null, null, step.Strategy.ToString(), null, step.LanguageScoped ? "RequestedLanguage:" + step.Product.Language : "Requested"));
                    // For the four ODT strategies, this method reports no Remove progress and
                    // passes the progress sink to the executor unchanged.
                    if (step.Strategy is not (OfficeRemovalStrategy.Odt or OfficeRemovalStrategy.OdtAll or OfficeRemovalStrategy.OdtRefresh or OfficeRemovalStrategy.OdtAllRefresh)) progress?.Report(new OfficeCleanupProgress("Remove", plan.Options?.CompleteRemoval == true ? LocalizationService.Get("R12_Office_107") : LocalizationService.Get("R12_Office_108") + step.Product.DisplayName, step.Product.DisplayName, null, null));
                    var outcome = await _executor.ExecuteAsync(step, progress, cancellationToken);
                    // Kept per Id so that BuildEntityResults can later tell a rejected step
                    // (Failed) from a product that was never attempted.
                    outcomes[step.Product.Id] = outcome;
                    restart |= outcome.RestartRequired;
                    // A timed-out step leaves unknown state. It marks the run uncertain and,
                    // through the check at the end of this step, stops it.
                    uncertain |= outcome.TimedOut;
                    // The error category is chosen in this order: the executor's own category,
                    // then Timeout, then None if accepted, otherwise RemovalNotConfirmed.
                    Log(new OfficeLogEvent(stepOperation, "StepResult", null, null, null, null, null, step.Strategy.ToString(), outcome.ErrorCategory ?? (outcome.TimedOut ? "Timeout" : outcome.Accepted ? "None" : "RemovalNotConfirmed"), outcome.Accepted ? "Accepted" : "Rejected", outcome.RestartRequired, null, null, null, null, null, outcome.ExitCode, outcome.TimedOut, null, null));
                    // A rejected step does not stop the run by itself. Only its detail is kept for
                    // the final problem list.
                    if (!outcome.Accepted)
                        limitations.Add($"{step.Product.DisplayName}: {outcome.Detail}");

                    // Uses CancellationToken.None so the state after the action is read even if
                    // cancellation was requested during the step.
                    var after = await VerifyAsync(CancellationToken.None);
                    // For "all" strategies this is any ClickToRun product in scope; otherwise the
                    // exact same identity.
                    var targetStillPresent = step.Strategy is OfficeRemovalStrategy.OdtAll or OfficeRemovalStrategy.OdtAllRefresh
                        ? after.Installations.Any(p => p.InstallationType == OfficeInstallationType.ClickToRun && step.ScopeIds is not null && step.ScopeIds.Contains(p.Id))
                        : after.Installations.Any(p => p.Id == step.Product.Id && p.Version == step.Product.Version && p.ProductId == step.Product.ProductId && p.InstallLocation == step.Product.InstallLocation);
                    // The retry with a newer ODT runs only when the executor allows a refresh, no
                    // restart is pending, the step did not time out, the inventory is complete
                    // with no apps running, and the target is still present.
                    if (outcome.CanRefreshOdt && !restart && !outcome.TimedOut && after.IsComplete && after.RunningApps.Count == 0 && targetStillPresent)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        Log("Fallback", "Проверенный более новый ODT из Microsoft Download Center");
                        progress?.Report(new OfficeCleanupProgress("Fallback", LocalizationService.Get("R12_Office_109"), null, null, null));
                        // OdtAll maps to OdtAllRefresh. Every other strategy that reaches this
                        // point maps to OdtRefresh.
                        var fallbackStrategy = step.Strategy == OfficeRemovalStrategy.OdtAll ? OfficeRemovalStrategy.OdtAllRefresh : OfficeRemovalStrategy.OdtRefresh;
                        // The retry reuses the product, the scope Ids and the language scoping of
                        // the original step, and it passes on the tool version reported by the
                        // first outcome.
                        var fallback = await _executor.ExecuteAsync(new OfficeRemovalStep(step.Product, fallbackStrategy, "New official ODT", outcome.ToolVersion, step.ScopeIds, step.LanguageScoped), progress, cancellationToken);
                        restart |= fallback.RestartRequired;
                        uncertain |= fallback.TimedOut;
                        if (!fallback.Accepted)
                            limitations.Add(fallback.Detail);
                        // The inventory is re-read so that the orphan check below sees the state
                        // after the retry.
                        after = await VerifyAsync(CancellationToken.None);
                        // A timed-out retry ends the pass at once. uncertain is already set, so no
                        // further pass follows.
                        if (fallback.TimedOut)
                            break;
                    }
                    // After a clean step, removes orphan registrations that the new plan matches
                    // to a selected product. It is skipped when the step was itself an orphan
                    // removal.
                    if (after.IsComplete && !restart && !outcome.TimedOut)
                        foreach (var orphan in after.Plan.Steps.Where(s => s.Strategy == OfficeRemovalStrategy.OrphanRegistration))
                            if (step.Strategy != OfficeRemovalStrategy.OrphanRegistration && selected.Any(p => OfficeBrokenRegistrationRecovery.Matches(orphan.Product, p)))
                            {
                                // The executor outcome of an orphan removal is not kept. Only the
                                // inventory check that follows it decides whether the run
                                // continues.
                                cancellationToken.ThrowIfCancellationRequested();
                                Log("Fallback", "Точная orphan registration: " + orphan.Product.DisplayName);
                                await _executor.ExecuteAsync(orphan, progress, cancellationToken);
                                // This break leaves only the orphan loop. uncertain is then
                                // checked at the end of the step, which ends the pass.
                                if (!(await VerifyAsync(CancellationToken.None)).IsComplete) { uncertain = true; break; }
                            }
                    if (!after.IsComplete) uncertain = true;
                    if (restart || uncertain || outcome.TimedOut)
                        break;
                }

                // Cancellation that arrives after the last step of a pass still prevents the next
                // pass from starting.
                if (restart || uncertain || cancellationToken.IsCancellationRequested) break;
            }
        }
        catch (System.OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Cancellation is recorded rather than rethrown, so a final verification and a
            // Cancelled result are still produced.
            cancelled = true;
        }
        catch (System.Exception ex)
        {
            // Any other failure makes the outcome uncertain. As elsewhere, only the exception type
            // name is logged.
            uncertain = true; Log("ExecuteFailed", ex.GetType().Name);
        }

        progress?.Report(new OfficeCleanupProgress("Verify", LocalizationService.Get("R12_Office_110"), null, null, null));
        // The final inventory ignores cancellation, because the result must describe the machine
        // as it is after the run.
        var verification = await VerifyAsync(CancellationToken.None);
        var result = EvaluateSelected(verification, selected, restart, cancelled, uncertain, plan.Options);
        // Entities and RemainingOffice are built from the same final verification, so the message,
        // the per-product outcomes and the leftovers agree.
        result = result with { Entities = BuildEntityResults(verification, selected, outcomes, uncertain), RemainingOffice = RemainingOffice(verification, selected, plan.Options) };
        result = ApplyRemainingMessage(result, selected, plan.Options);
        // A recovery plan is built and recorded only for a clean Partial outcome: no restart, no
        // cancellation, no uncertainty and a complete inventory. Only this run's plan can then be
        // passed to RecoverAsync.
        if (!restart && !cancelled && !uncertain && verification.IsComplete && result.Kind == OfficeFinishKind.Partial)
        {
            var recovery = OfficeBrokenRegistrationRecovery.Build(verification, selected, outcomes, plan.Options);
            _issuedRecovery = recovery; result = result with { Recovery = recovery };
        }
        // Step limitations are appended to the verification's problems only when the run did not
        // succeed. A successful run keeps the detector's own problem list.
        if (result.Kind is OfficeFinishKind.Partial or OfficeFinishKind.Failed && limitations.Count > 0)
            result = result with { Verification = verification with { Problems = verification.Problems.Concat(limitations).ToArray() } };
        Log(new OfficeLogEvent(Guid.NewGuid().ToString("N"), "Final", null, null, null, null, null, null, null, result.Kind.ToString(), result.RestartRequired));
        return result;
    }

    /// <summary>
    /// Builds the diagnostic plan from the caller's analysis without re-reading the inventory.
    /// DiagnoseRecoveryAsync rebuilds the plan itself and compares fingerprints.
    /// </summary>
    public OfficeDiagnosticRecoveryPlan CreateDiagnosticRecoveryPlan(OfficeAnalysis analysis)
    {
        return OfficeBrokenRegistrationRecovery.BuildDiagnostic(analysis);
    }

    /// <summary>
    /// Guides the user through diagnostic recovery steps and performs no removal itself. It uses
    /// the same gate and re-reads the inventory after each step.
    /// </summary>
    public async System.Threading.Tasks.Task<OfficeDiagnosticRecoveryResult> DiagnoseRecoveryAsync(OfficeDiagnosticRecoveryPlan plan, IOfficeDiagnosticRecoveryInteraction interaction, System.IProgress<OfficeCleanupProgress> progress = null, System.Threading.CancellationToken cancellationToken = default)
    {
        // When busy, the current inventory is still read and returned, without holding the gate,
        // together with the busy message.
        if (!await _gate.WaitAsync(0, System.Threading.CancellationToken.None))
            return new(await VerifyAsync(System.Threading.CancellationToken.None), false, LocalizationService.Get("R12_Office_102"));
        string operation = Guid.NewGuid().ToString("N");
        try
        {
            var current = await VerifyAsync(cancellationToken);
            // The plan that gets executed is always rebuilt from the current inventory. The
            // caller's plan contributes only its fingerprint, and a mismatch returns without
            // guidance.
            var trusted = OfficeBrokenRegistrationRecovery.BuildDiagnostic(current);
            if (trusted.Fingerprint != plan.Fingerprint)
                return new OfficeDiagnosticRecoveryResult(current, false, LocalizationService.Get("R12_Office_111"));
            // A declined confirmation returns the current inventory with completed false, and
            // nothing is logged.
            if (!await interaction.ConfirmAsync(trusted, cancellationToken))
                return new OfficeDiagnosticRecoveryResult(current, false, LocalizationService.Get("R12_Office_112"));
            Log(new OfficeLogEvent(operation, "DiagnosticRecovery", null, null, null, null, null, null, current.IsComplete ? "AdditionalReview" : "IncompleteInventory", "Confirmed"));
            bool completed = false;
            foreach (var step in trusted.GuidedSteps)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // completed becomes true if any single guided step reports completion.
                completed |= await interaction.GuideAsync(step, OfficeBrokenRegistrationRecovery.Instructions(step.Product), cancellationToken);
                current = await VerifyAsync(CancellationToken.None);
                // Guidance stops as soon as the inventory reads as complete, because the remaining
                // steps would no longer be needed.
                if (current.IsComplete) break;
            }
            // Without guided steps, the user still receives one diagnostic-only step. It uses the
            // first uncertain component, or a placeholder installation of unknown type when there
            // is none.
            if (trusted.GuidedSteps.Count == 0)
                completed |= await interaction.GuideAsync(new OfficeRecoveryStep(OfficeRecoveryMethod.DiagnosticOnly, trusted.UncertainComponents.FirstOrDefault() ?? new OfficeInstallation("Unknown", LocalizationService.Get("R12_Office_113"), "", OfficeInstallationType.Unknown, LocalizationService.Get("R12_Office_114"), "", LocalizationService.Get("Ui_Diagnostics"), "", "", "Office", OfficeHealth.Uncertain, false, null, null, "", false, ""), LocalizationService.Get("R12_Office_115"), ""), LocalizationService.Get("R12_Office_116"), cancellationToken);
            current = await VerifyAsync(CancellationToken.None);
            Log(new OfficeLogEvent(operation, "DiagnosticRecovery", null, null, null, null, null, null, current.IsComplete ? null : "IncompleteInventory", current.IsComplete ? "Completed" : "StillIncomplete"));
            // The message depends only on whether the final inventory is complete, not on what the
            // user reported.
            return new OfficeDiagnosticRecoveryResult(current, completed, current.IsComplete ? LocalizationService.Get("R12_Office_117") : LocalizationService.Get("R12_Office_118"));
        }
        catch (System.OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Cancellation still returns a freshly read inventory, read without the cancelled
            // token.
            return new OfficeDiagnosticRecoveryResult(await VerifyAsync(CancellationToken.None), false, LocalizationService.Get("R12_Office_119"));
        }
        catch (System.Exception ex)
        {
            Log(new OfficeLogEvent(operation, "DiagnosticRecovery", null, null, null, null, null, null, OfficeDiagnosticCategories.From(ex), "Failed"));
            return new OfficeDiagnosticRecoveryResult(await VerifyAsync(CancellationToken.None), false, LocalizationService.Get("R12_Office_120"));
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Turns a verification into a finish kind, a readiness result and a message. It is shared by
    /// cleanup and recovery, so both classify leftovers the same way.
    /// </summary>
    private OfficeCleanupResult EvaluateSelected(OfficeAnalysis verification, System.Collections.Generic.IReadOnlyList<OfficeInstallation> selected, bool restart, bool cancelled, bool uncertain, OfficeCleanupOptions options)
    {
        // Removed does not mean success; requested absence must be verified.
        // A complete-removal scan has no intentional remainder: every
        // discovered Office component in scope is residue. A product-only
        // run counts only matches of the selected products and
        // unidentified components.
        bool remaining = options?.CompleteRemoval == true
            ? verification.Installations.Any(options.InScope)
            : verification.Installations.Any(p => selected.Any(s => OfficeBrokenRegistrationRecovery.Matches(p, s)) || p.InstallationType == OfficeInstallationType.Unknown);
        // The flag passed into the result is true only for a complete scan with nothing remaining
        // and no uncertainty. A pending restart does not clear it.
        bool officeRemoved = verification.IsComplete && !remaining && !uncertain;
        // The kinds take precedence in this order: Cancelled, then Partial, then
        // SuccessRestartRequired, then Success. For example, a run that needs a restart but leaves
        // one selected product behind is Partial, and a cancelled run is Cancelled even if nothing
        // remains.
        var kind = cancelled ? OfficeFinishKind.Cancelled : (!verification.IsComplete || remaining || uncertain) ? OfficeFinishKind.Partial : restart ? OfficeFinishKind.SuccessRestartRequired : OfficeFinishKind.Success;
        var readiness = InstallationReadinessResult.Evaluate(verification, restart, options);
        // Uncertainty overrides whatever readiness reports, forcing Incomplete and adding a
        // localized limitation.
        if (uncertain)
            readiness = readiness with { Status = InstallationReadinessStatus.Incomplete, Limitations = readiness.Limitations.Append(LocalizationService.Get("R12_Office_121")).ToArray() };
        string message = kind switch
        {
            OfficeFinishKind.Success => options?.CompleteRemoval == true ? LocalizationService.Get("R12_Office_122") : LocalizationService.Get("R12_Office_123"),
            OfficeFinishKind.SuccessRestartRequired => LocalizationService.Get("R12_Office_124"),
            OfficeFinishKind.Cancelled => LocalizationService.Get("R12_Office_125"),
            _ => LocalizationService.Get("R12_Office_126")
        };
        return new OfficeCleanupResult(kind, message, verification, LogPath, restart, null, readiness, officeRemoved);
    }

    private static System.Collections.Generic.IReadOnlyList<OfficeEntityResult> BuildEntityResults(
        OfficeAnalysis verification,
        System.Collections.Generic.IReadOnlyList<OfficeInstallation> selected,
        System.Collections.Generic.IReadOnlyDictionary<string, OfficeStepResult> outcomes,
        bool uncertain)
    {
        // Produces one entry per selected product, in selection order, matched against the
        // verification by Id only.
        return selected.Select(before =>
        {
            var after = verification.Installations.FirstOrDefault(p => p.Id == before.Id);
            // Checked in order: an incomplete scan gives Unknown; absence gives Removed; a
            // rejected step gives Failed; a product that was Registered and is now Broken (files
            // gone, registration left) gives PartiallyRemoved; a product never attempted in an
            // uncertain run gives Unknown; anything else gives StillPresent.
            OfficeEntityOutcome outcome =
                !verification.IsComplete ? OfficeEntityOutcome.Unknown :
                after is null ? OfficeEntityOutcome.Removed :
                outcomes.TryGetValue(before.Id, out var step) && !step.Accepted ? OfficeEntityOutcome.Failed :
                before.Health == OfficeHealth.Registered && after.Health is OfficeHealth.Broken ? OfficeEntityOutcome.PartiallyRemoved :
                !outcomes.ContainsKey(before.Id) && uncertain ? OfficeEntityOutcome.Unknown :
                OfficeEntityOutcome.StillPresent;
            return new OfficeEntityResult(before.Id, before.DisplayName, before.Language, outcome);
        }).ToArray();
    }

    /// <summary>
    /// Lists what the message should name as left over. For complete removal this is every product
    /// still in scope. Otherwise it is the unselected products, without support components or
    /// ClickToRun auxiliaries.
    /// </summary>
    private static System.Collections.Generic.IReadOnlyList<OfficeInstallation> RemainingOffice(
        OfficeAnalysis verification, System.Collections.Generic.IReadOnlyList<OfficeInstallation> selected, OfficeCleanupOptions options)
    {
        // An ordinal set, so Ids that differ only in case count as different products.
        var selectedIds = selected.Select(p => p.Id).ToHashSet(StringComparer.Ordinal);
        bool completeScope = options?.CompleteRemoval == true;
        return verification.Installations.Where(p => completeScope
            ? options.InScope(p)
            : !selectedIds.Contains(p.Id) && !p.IsSupportComponent && !OfficeCleanupSafety.IsC2rAuxiliary(p)).ToArray();
    }

    /// <summary>
    /// Rewrites the result message to name products. It never changes the finish kind, the entities
    /// or the remaining list.
    /// </summary>
    private OfficeCleanupResult ApplyRemainingMessage(OfficeCleanupResult result, System.Collections.Generic.IReadOnlyList<OfficeInstallation> selected, OfficeCleanupOptions options)
    {
        // Joins names with a semicolon and a space after removing duplicates case-insensitively.
        // For example, "Word" and "WORD" appear once.
        string Names(System.Collections.Generic.IEnumerable<string> names) =>
            string.Join("; ", names.Distinct(StringComparer.OrdinalIgnoreCase));
        var remaining = result.RemainingOffice ?? System.Array.Empty<OfficeInstallation>();
        // Partial means the post-run inventory still shows Office residue or
        // an OS/vendor remnant actually tied to a selected component.
        // A complete-removal scopes that to the whole discovered inventory,
        // so every residue-ish item is the scope residue. A product-only run
        // protects auxiliaries, which their intended unaffected components
        // still own inside a kept language.
        if (result.Kind == OfficeFinishKind.Partial)
        {
            // Complete removal names every in-scope leftover. A product-only run names the
            // selected products whose outcome is anything but Removed.
            var names = options?.CompleteRemoval == true
                ? remaining.Select(p => p.DisplayName)
                : result.Entities?.Where(e => e.Outcome != OfficeEntityOutcome.Removed).Select(e => e.DisplayName) ?? System.Linq.Enumerable.Empty<string>();
            // With nothing to name, the generic message from EvaluateSelected is kept.
            if (!names.Any()) return result;
            return result with { Message = (result.Overall == OfficeOverallOutcome.Failed && !result.RestartRequired && result.Entities?.Count > 0 ? LocalizationService.Get("R12_Office_209") : LocalizationService.Get("R12_Office_220")) + Names(names) };
        }
        // Clean success under product-only scope: the message names the
        // Office components that were kept.
        if (result.Kind is OfficeFinishKind.Success or OfficeFinishKind.SuccessRestartRequired &&
            options?.CompleteRemoval != true && remaining.Count > 0)
            return result with { Message = LocalizationService.Get("R12_Office_208") + Names(remaining.Select(p => p.DisplayName)) };
        return result;
    }

    /// <summary>
    /// Runs a recovery plan under the shared gate. It has no catch of its own, because
    /// RecoverCoreAsync records failures as flags.
    /// </summary>
    public async System.Threading.Tasks.Task<OfficeCleanupResult> RecoverAsync(OfficeRecoveryPlan plan, IOfficeRecoveryInteraction interaction, System.IProgress<OfficeCleanupProgress> progress = null, System.Threading.CancellationToken cancellationToken = default)
    {
        // Uses the same try-acquire as ExecuteAsync, so a busy engine returns Failed immediately.
        if (!await _gate.WaitAsync(0, System.Threading.CancellationToken.None))
            return new(OfficeFinishKind.Failed, LocalizationService.Get("R12_Office_127"), null, LogPath, false, null, null, false, null, null);
        try { return await RecoverCoreAsync(plan, interaction, progress, cancellationToken); }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Guided MSI recovery, followed by an MSI retry, orphan cleanup and an optional scrub per
    /// version. Each stage runs only while nothing is uncertain, cancelled or waiting for a
    /// restart. Every exit goes through FinishRecoveryAsync except the early plan rejection.
    /// </summary>
    private async System.Threading.Tasks.Task<OfficeCleanupResult> RecoverCoreAsync(OfficeRecoveryPlan plan, IOfficeRecoveryInteraction interaction, System.IProgress<OfficeCleanupProgress> progress, System.Threading.CancellationToken cancellationToken)
    {
        bool restart = false, cancelled = false, uncertain = false;
        try
        {
            // Only the exact object recorded by the last Partial cleanup is accepted, which
            // prevents a plan from being built or altered outside this engine.
            if (!ReferenceEquals(plan, _issuedRecovery))
                return new OfficeCleanupResult(OfficeFinishKind.Failed, LocalizationService.Get("R12_Office_128"), null, LogPath, false, null, null, false, null, null);
            // The plan is consumed before any further checks, so even a fingerprint mismatch below
            // means a new cleanup run is needed to get another plan.
            _issuedRecovery = null;
            var initial = await VerifyAsync(cancellationToken);
            // A changed, unreadable or busy system is reported as an uncertain, and therefore
            // Partial, evaluation instead of a Failed result.
            if (!initial.IsComplete || initial.RunningApps.Count != 0 || initial.Plan.Fingerprint != plan.Fingerprint)
                return EvaluateSelected(initial, plan.SelectedProducts, false, false, true, plan.Options);
            // Declining is evaluated as cancelled, which gives a Cancelled result over a fresh
            // inventory.
            if (!await interaction.ConfirmAsync(plan, cancellationToken))
                return EvaluateSelected(await VerifyAsync(CancellationToken.None), plan.SelectedProducts, false, true, false, plan.Options);
            var operation = Guid.NewGuid().ToString("N");
            // Recovery does not continue if its confirmation cannot be logged.
            if (!Log(new OfficeLogEvent(operation, "RecoveryConfirmed", null, null, null, null, null, null, null, "Accepted")))
                return EvaluateSelected(initial, plan.SelectedProducts, false, false, true, plan.Options);
            // Records the whole inventory and marks each product Selected or Preserved, so the log
            // shows what recovery was allowed to touch.
            foreach (var product in initial.Installations) Log(new OfficeLogEvent(operation, "Detected", product.InstallationType.ToString(), product.DisplayName, product.Version, product.Architecture, product.Health.ToString(), null, null, plan.SelectedProducts.Any(p => p.Id == product.Id) ? "Selected" : "Preserved"));
            foreach (var step in plan.Steps.Where(s => s.Method == OfficeRecoveryMethod.GuidedMsiRecovery))
            {
                cancellationToken.ThrowIfCancellationRequested();
                var before = await VerifyAsync(cancellationToken);
                // Every guided step requires a complete inventory and no running apps, both read
                // again before the step.
                if (!before.IsComplete || before.RunningApps.Count != 0)
                { uncertain = true; break; }
                var current = before.Installations.FirstOrDefault(p => p.Id == step.Product.Id);
                // A product that is already gone needs no guidance.
                if (current is null) continue;
                if (OfficeCleanupSafety.IsC2rAuxiliary(current))
                {
                    // A ClickToRun auxiliary is not an independent
                    // removal authority. ClickToRun owns it.
                    uncertain = true;
                    break;
                }

                // The product must keep its ProductId, Version and InstallLocation and must still
                // be removable, otherwise recovery stops as uncertain.
                if (current.ProductId != step.Product.ProductId || current.Version != step.Product.Version ||
                    current.InstallLocation != step.Product.InstallLocation || !current.CanRemove)
                {
                    uncertain = true; break;
                }
                progress?.Report(new OfficeCleanupProgress("GuidedRecovery", LocalizationService.Get("R12_Office_129"), current.DisplayName, null, null));
                bool completed = await interaction.GuideMsiAsync(current, OfficeBrokenRegistrationRecovery.Instructions(current), cancellationToken);
                var after = await VerifyAsync(CancellationToken.None);
                // Restart is read from the interaction after guidance, not from an executor
                // outcome.
                restart |= interaction.RestartRequired;
                if (!after.IsComplete) { uncertain = true; break; }
                // A guided step the user did not complete counts as cancellation and ends the
                // guided loop.
                if (!completed) { cancelled = true; break; }
                if (restart) break;
                current = after.Installations.FirstOrDefault(p => p.Id == step.Product.Id);
                // The MSI removal is retried only if the product is still present at the same
                // location and version, its MSI cache is known not to be missing (a null Msi does
                // not qualify), it is removable, and no app is running.
                if (current is not null && current.InstallLocation == step.Product.InstallLocation && current.Version == step.Product.Version && current.Msi?.CacheMissing == false && current.CanRemove && after.RunningApps.Count == 0)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // An empty tool version and no scope Ids are passed, because plain MSI removal
                    // of a single product needs neither.
                    var result = await _executor.ExecuteAsync(new OfficeRemovalStep(current, OfficeRemovalStrategy.Msi, "Retry after guided recovery", "", null, false), progress, cancellationToken);
                    Log(new OfficeLogEvent(operation, "RecoveryMsiRetry", current.InstallationType.ToString(), current.DisplayName, current.Version, current.Architecture, current.Health.ToString(), OfficeRemovalStrategy.Msi.ToString(), result.ErrorCategory ?? (result.TimedOut ? "Timeout" : result.Accepted ? "None" : "RemovalNotConfirmed"), result.Accepted ? "Accepted" : "Rejected", result.RestartRequired, null, null, null, null, null, result.ExitCode, result.TimedOut));
                    restart |= result.RestartRequired; uncertain |= result.TimedOut;
                    if (!(await VerifyAsync(CancellationToken.None)).IsComplete) uncertain = true;
                    if (restart || uncertain) break;
                }
            }
            // Read without the token so that orphan and scrub decisions are based on the state
            // after guidance.
            var afterMsi = await VerifyAsync(CancellationToken.None);
            if (!afterMsi.IsComplete) uncertain = true;
            if (!restart && !cancelled && !uncertain)
            {
                // Only orphan registrations that the new plan matches to a selected product are
                // removed. A rejected removal is logged but does not stop the loop.
                foreach (var orphan in afterMsi.Plan.Steps.Where(s => s.Strategy == OfficeRemovalStrategy.OrphanRegistration && plan.SelectedProducts.Any(p => OfficeBrokenRegistrationRecovery.Matches(s.Product, p))))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    progress?.Report(new OfficeCleanupProgress("OrphanCleanup", LocalizationService.Get("R12_Office_130"), orphan.Product.DisplayName, null, null));
                    var result = await _executor.ExecuteAsync(orphan, progress, cancellationToken);
                    Log(new OfficeLogEvent(operation, "RecoveryOrphan", orphan.Product.InstallationType.ToString(), orphan.Product.DisplayName, orphan.Product.Version, orphan.Product.Architecture, orphan.Product.Health.ToString(), OfficeRemovalStrategy.OrphanRegistration.ToString(), result.ErrorCategory ?? (result.Accepted ? "None" : "RemovalNotConfirmed"), result.Accepted ? "Accepted" : "Rejected", result.RestartRequired));
                    afterMsi = await VerifyAsync(CancellationToken.None);
                    if (!afterMsi.IsComplete) { uncertain = true; break; }
                }
                // One scrub per distinct non-empty version named by GetHelpScrub steps. For
                // example, steps for versions "X", "X" and "" give a single scrub for "X".
                foreach (var version in plan.Steps.Where(s => s.Method == OfficeRecoveryMethod.GetHelpScrub).Select(s => s.Version).Where(v => v.Length > 0).Distinct(System.StringComparer.Ordinal))
                {
                    // Checked first on each iteration. After a blocked scope sets uncertain and
                    // continues, the next version exits here.
                    if (uncertain || restart || cancelled || _recoveryExecutor is null) break;
                    var scrubState = await VerifyAsync(CancellationToken.None);
                    if (!scrubState.IsComplete)
                    { Log(new OfficeLogEvent(operation, "RecoveryScrub", null, null, null, null, null, "GetHelpScrub", "IncompleteInventory", "Blocked")); uncertain = true; break; }
                    // A version is scrubbed only while some selected product of that generation
                    // remains. Otherwise its step is skipped silently.
                    if (scrubState.Installations.Any(p => OfficeBrokenRegistrationRecovery.Generation(p) == version && plan.SelectedProducts.Any(s => OfficeBrokenRegistrationRecovery.Matches(p, s))))
                    {
                        var scope = OfficeBrokenRegistrationRecovery.BuildScrubScope(scrubState, plan.SelectedProducts, version);
                        bool confirmed = await interaction.ConfirmScrubAsync(scope, cancellationToken);
                        // A scrub needs both a scope that allows automatic running and the user's
                        // confirmation. Confirmation is requested even when the scope cannot run
                        // automatically.
                        if (!scope.CanRunAutomatically || !confirmed)
                        {
                            Log(new OfficeLogEvent(operation, "RecoveryScrub", null, null, null, null, null, "GetHelpScrub", "ScopeNotConfirmed", "Blocked"));
                            uncertain = true; continue;
                        }
                        cancellationToken.ThrowIfCancellationRequested();
                        progress?.Report(new OfficeCleanupProgress("DeepRemoval", LocalizationService.Get("R12_Office_131"), version, null, null));
                        var scrub = await _recoveryExecutor.ScrubAsync(version, progress, cancellationToken);
                        Log(new OfficeLogEvent(operation, "RecoveryScrub", null, null, null, null, null, "GetHelpScrub", scrub.ErrorCategory ?? (scrub.TimedOut ? "Timeout" : scrub.Accepted ? "None" : "RemovalNotConfirmed"), scrub.Accepted ? "Accepted" : "Rejected", scrub.RestartRequired, null, null, null, null, null, scrub.ExitCode, scrub.TimedOut));
                        // A rejected scrub marks the run uncertain, unlike rejected MSI or orphan
                        // removals.
                        restart |= scrub.RestartRequired; uncertain |= scrub.TimedOut || !scrub.Accepted;
                        if (!(await VerifyAsync(CancellationToken.None)).IsComplete) uncertain = true;
                    }
                }
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { cancelled = true; }
        catch (Exception ex) { uncertain = true; Log(new OfficeLogEvent("recovery", "RecoveryFailed", null, null, null, null, null, null, OfficeDiagnosticCategories.From(ex), "Failed")); }
        // Cancellation, failure and every normal path all end in the same final verification and
        // evaluation.
        return await FinishRecoveryAsync(plan, restart, cancelled, uncertain, progress);
    }

    /// <summary>
    /// Reports the verify stage and evaluates the recorded flags against a final inventory read
    /// without the token, so a cancelled recovery still reports the real state.
    /// </summary>
    private async System.Threading.Tasks.Task<OfficeCleanupResult> FinishRecoveryAsync(OfficeRecoveryPlan plan, bool restart, bool cancelled, bool uncertain, System.IProgress<OfficeCleanupProgress> progress)
    {
        progress?.Report(new OfficeCleanupProgress("Verify", LocalizationService.Get("R12_Office_132"), null, null, null));
        var final = await VerifyAsync(CancellationToken.None);
        return EvaluateSelected(final, plan.SelectedProducts, restart, cancelled, uncertain, plan.Options);
    }

}
