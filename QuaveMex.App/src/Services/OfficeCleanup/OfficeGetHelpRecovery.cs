/*
 * Runs an external Office scrub tool for one supported Office version and turns its console output
 * into an OfficeStepResult. ScrubAsync makes a workspace and has the provider prepare and validate
 * the executable. It then launches the tool through the runner and passes the captured result to
 * Interpret. Every log entry from one call shares a single operation id. A stage variable records
 * how far the call got, so a failure is logged against the step where it happened.
 */
using System.IO;
using System.Text.RegularExpressions;

namespace QuaveMex.App.Services.OfficeCleanup;

public sealed class OfficeGetHelpRecovery : IOfficeRecoveryExecutor
{
    /// <summary>
    /// The set uses ordinal comparison, so matching is case-sensitive: "M365" is accepted and
    /// "m365" is rejected.
    /// </summary>
    public static readonly IReadOnlySet<string> Versions = new HashSet<string>([
        "2007","2010","2013","2016","2019","2021","2024","M365"
    ], StringComparer.Ordinal);
    private IOfficeProcessRunner runner; private IOfficeGetHelpProvider provider; private IOfficeCleanupLogger log; private Func<string> createWorkspace;
    public OfficeGetHelpRecovery(IOfficeProcessRunner runner, IOfficeGetHelpProvider provider, IOfficeCleanupLogger logger, Func<string>?createWorkspace = null){this.runner=runner;this.provider=provider;log=logger;this.createWorkspace=createWorkspace??OfficeWorkspace.Create;}
    public async Task<OfficeStepResult> ScrubAsync(string version, IProgress<OfficeCleanupProgress>? progress, CancellationToken token)
    {
        // An unsupported version returns a failed result at once. No workspace is created and
        // nothing is logged.
        if(!Versions.Contains(version))return new(false,false,QuaveMex.App.Localization.LocalizationService.Get("R12_Office_142"),false,false);
        string? work=null;
        // The "N" format gives 32 hex digits with no dashes. The same id goes into every log entry
        // and into the run request, which ties them together.
        var operation=Guid.NewGuid().ToString("N");
        var stage=OfficeProcessStage.Prepare;
        try{
            work=createWorkspace();
            progress?.Report(new("RecoveryTool",QuaveMex.App.Localization.LocalizationService.Get("R12_Office_143")));
            var executable=await provider.PrepareAsync(work,token);
            // The handle shares only reading, so while it is held other processes cannot open the
            // file for writing between validation and launch.
            using(new FileStream(executable,FileMode.Open,FileAccess.Read,FileShare.Read))
            {
                stage=OfficeProcessStage.Validate;
                await provider.ValidateAsync(executable,token);
                stage=OfficeProcessStage.Remove;
                log.Write(new(operation,"OfficeScrub",null,null,null,null,null,"GetHelpScrub",Result:"LaunchRequested",Tool:OfficeProcessTool.GetHelp,ProcessStage:stage));
                var result=await runner.RunAsync(new(
                    executable,new[]{"-S","OfficeScrubScenario","-AcceptEula","-OfficeVersion",version},
                    TimeSpan.FromMinutes(45),true,"Microsoft Get Help OfficeScrub",Path.GetDirectoryName(executable),operation),token,progress);
                var interpreted=Interpret(result);
                log.Write(new(operation,"OfficeScrub",Result:interpreted.Accepted?"Accepted":"Rejected",RestartRequired:interpreted.RestartRequired,Tool:OfficeProcessTool.GetHelp,ProcessStage:OfficeProcessStage.Interpret,ExitCode:result.ExitCode,TimedOut:result.TimedOut,ErrorCategory:interpreted.ErrorCategory));
                return interpreted;
            }
        }
        catch(OperationCanceledException)when(token.IsCancellationRequested){throw;}
        catch(Exception ex){var category=ex is OperationCanceledException?"Timeout":OfficeDiagnosticCategories.From(ex);log.Write(new(operation,"OfficeScrubUnavailable",null,null,null,null,null,"GetHelpScrub",Tool:OfficeProcessTool.GetHelp,ProcessStage:ex is OfficeToolPreparationException p?p.Stage:stage,ErrorCategory:category,Result:"Unavailable"));return new(false,false,QuaveMex.App.Localization.LocalizationService.Get("R12_Office_144"),false,false,ErrorCategory:category);}
        finally
        {
            // The finally block also runs when cancellation is rethrown. The entry is written only
            // if a workspace was actually created.
            if(work is not null)
            {
                log.Write(new(
                    operation,
                    "OfficeScrub",
                    null,null,null,null,null,
                    "GetHelpScrub",
                    Result:"EvidenceRetained"));
            }
        }
    }
    public static OfficeStepResult Interpret(OfficeProcessResult result)
    {
        // The pattern matches, at the start of any line after optional whitespace, one of the
        // listed two-digit codes followed by a colon. Duplicates are dropped and first-seen order
        // is kept. For example, output lines "00: ..." and "06: ..." give ["00","06"].
        var codes=Regex.Matches(result.StandardOutput,@"(?m)^\s*(00|06|08|09|10|66|67|68):").Select(m=>m.Groups[1].Value).Distinct().ToArray();
        // Success needs exactly the single code "00", exit code 0 and no timeout. Mixed codes such
        // as ["00","06"] fail.
        bool success=codes.SequenceEqual(["00"])&&result.ExitCode==0&&!result.TimedOut;
        // A specific message is chosen only when exactly one code was found. With zero or several
        // codes, the message depends only on whether the run timed out.
        string message=codes.Length==1?codes[0] switch
        {
            "00"=>QuaveMex.App.Localization.LocalizationService.Get("R12_Office_145"),
            "06"=>QuaveMex.App.Localization.LocalizationService.Get("R12_Office_146"),
            "08"=>QuaveMex.App.Localization.LocalizationService.Get("R12_Office_147"),
            "09"=>QuaveMex.App.Localization.LocalizationService.Get("R12_Office_148"),
            "10"=>QuaveMex.App.Localization.LocalizationService.Get("R12_Office_149"),
            "66"=>QuaveMex.App.Localization.LocalizationService.Get("R12_Office_150"),
            "67"=>QuaveMex.App.Localization.LocalizationService.Get("R12_Office_151"),
            "68"=>QuaveMex.App.Localization.LocalizationService.Get("R12_Office_152"),
            _=>QuaveMex.App.Localization.LocalizationService.Get("R12_Office_153")
        }:result.TimedOut?QuaveMex.App.Localization.LocalizationService.Get("R12_Office_154"):QuaveMex.App.Localization.LocalizationService.Get("R12_Office_155");
        // A timeout overrides any code. A lone "00" with a non-zero exit, say exit 3, is
        // categorised "NonZeroExit" and also fails the success check above.
        string category=result.TimedOut?"Timeout":codes.Length==1?codes[0] switch
        {
            "00"=>result.ExitCode==0?"None":"NonZeroExit",
            "06"=>"OfficeAppsRunning",
            "08"=>"MultipleVersions",
            "09"=>"RemovalFailed",
            "10"=>"AccessDenied",
            "66"=>"SpecifiedVersionNotFound",
            "67"=>"UnsupportedVersion",
            "68"=>"OfficeNotFound",
            _=>"UnrecognizedToolResult"
        }:"UnrecognizedToolResult";
        // The exit code is always appended to the message, for example "... (exit 0)". The success
        // flag fills both of the first two positions.
        return new(
            success,
            success,
            message+" (exit "+result.ExitCode+")",
            result.TimedOut,
            false,
            ErrorCategory:category,
            ExitCode:result.ExitCode);
    }
}
