/*
 * Wraps each preparation stage of an Office process tool in timed logging and uniform error
 * handling. RunAsync logs a Started event, awaits the supplied action, then logs Completed with
 * the elapsed time, or a Cancelled or Failed event with a category. Failures other than
 * cancellation through the caller's token are rethrown as OfficeToolPreparationException carrying
 * the stage and category. Every event from one diagnostics instance shares its OperationId.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace QuaveMex.App.Services.OfficeCleanup;

sealed partial class OfficeToolPreparationException : Exception { public OfficeProcessStage Stage { get; } public string Category { get; }
    public OfficeToolPreparationException(OfficeProcessStage stage, string category, Exception inner) : base(inner.Message, inner) { Stage = stage; Category = category; } }

sealed class OfficeToolDiagnostics
{
    private IOfficeCleanupLogger logger;
    private OfficeProcessTool tool;
    /// <summary>
    /// A new 32-hex-digit id per instance ties together all events logged through it.
    /// </summary>
    public OfficeToolDiagnostics(IOfficeCleanupLogger logger, OfficeProcessTool tool){this.logger=logger;this.tool=tool;OperationId=Guid.NewGuid().ToString("N");}
    public string OperationId { get; }
    public async Task<T> RunAsync<T>(OfficeProcessStage stage, Func<Task<T>> action, CancellationToken token)
    {
        var watch=Stopwatch.StartNew(); logger.Write(new OfficeLogEvent(OperationId,"ToolPreparation",Tool:tool,ProcessStage:stage,Result:"Started"));
        try { var value=await action(); logger.Write(new OfficeLogEvent(OperationId,"ToolPreparation",Tool:tool,ProcessStage:stage,Result:"Completed",DurationMs:watch.Elapsed.TotalMilliseconds)); return value; }
        catch (OperationCanceledException) when (token.IsCancellationRequested){TryWrite(stage,"Cancelled","Cancelled",watch.Elapsed.TotalMilliseconds);throw;}
        catch (Exception ex)
        {
            // An existing typed category wins, then timeouts, then the stage decides: for example,
            // a failure in the Identity stage becomes ToolIdentityRejected.
            string category = ex is OfficeToolPreparationException typed ? typed.Category : ex is TimeoutException or OperationCanceledException ? "Timeout" : stage==OfficeProcessStage.Signature?"SignatureRejected":stage==OfficeProcessStage.Identity?"ToolIdentityRejected":stage==OfficeProcessStage.Extract?"ExtractionFailed":OfficeDiagnosticCategories.From(ex);
            TryWrite(stage,"Failed",category,watch.Elapsed.TotalMilliseconds); if(ex is OfficeToolPreparationException)throw;throw new OfficeToolPreparationException(stage,category,ex);
        }
    }
    private void TryWrite(OfficeProcessStage stage,string result,string category,double duration){try{logger.Write(new OfficeLogEvent(OperationId,"ToolPreparation",Tool:tool,ProcessStage:stage,Result:result,ErrorCategory:category,DurationMs:duration,TimedOut:category=="Timeout",Cancelled:category=="Cancelled"));}catch{}}
}
