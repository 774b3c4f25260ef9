/*
 * Cleans each field of a cleanup event, turns the event into JSON with null properties left out,
 * and appends it as one timestamped line to a fixed-name text file in the given directory. The
 * static Safe helpers and the stage set decide what is kept: a rejected value becomes null (and
 * drops out of the JSON), a fixed placeholder, or the Execute stage. A shared lock covers
 * directory creation and the append.
 */
using System.Text;using System.Linq;using System.Text.Json;using System.Text.Json.Serialization;
namespace QuaveMex.App.Services.OfficeCleanup;
public sealed class OfficeCleanupLogger(string directory):IOfficeCleanupLogger{private readonly object _sync=new();public string LogPath{get;}=Path.Combine(directory,"LorvoLio_Office_Cleanup_Log.txt");
 /// <summary>
 /// Serialization runs outside the lock and only the append is locked, so lines from concurrent
 /// writers do not interleave. The O format writes a round-trip timestamp with the local offset.
 /// </summary>
 public void Write(OfficeLogEvent entry){var safe=entry with{OperationId=SafeId(entry.OperationId),Stage=AllowedStages.Contains(entry.Stage)?entry.Stage:"Execute",InstallationType=SafeEnum(entry.InstallationType),ProductName=SafeProduct(entry.ProductName),Version=SafeVersion(entry.Version),Architecture=SafeEnum(entry.Architecture),Health=SafeEnum(entry.Health),Strategy=SafeEnum(entry.Strategy),ErrorCategory=SafeEnum(entry.ErrorCategory),Result=SafeEnum(entry.Result)};var json=JsonSerializer.Serialize(safe,new JsonSerializerOptions{DefaultIgnoreCondition=JsonIgnoreCondition.WhenWritingNull});lock(_sync){Directory.CreateDirectory(directory);File.AppendAllText(LogPath,$"{DateTimeOffset.Now:O} {json}\n",Encoding.UTF8);}}
   public void Write(string stage,string message)=>Write(new("legacy",AllowedStages.Contains(stage)?stage:"Execute",null,null,null,null,null,null,"LegacyUnstructured",null,null,null,null,null,null,null,null,null,null,null));
   /// <summary>
   /// An empty value or one over 64 characters also fails; for example, "op 1" becomes "invalid"
   /// because of the space.
   /// </summary>
   static string SafeId(string value)=>value.Length is >0 and <=64 && value.All(c=>char.IsLetterOrDigit(c)||c is '-'or'_')?value:"invalid";
   static string? SafeEnum(string? value)=>value is null||value.Length>64||!value.All(c=>char.IsLetterOrDigit(c)||c is '-'or'.'or'_')?null:value;
   /// <summary>
   /// For example, "16.0.1234" is kept, but "16.0 beta" becomes null.
   /// </summary>
   static string? SafeVersion(string? value)=>value is null||value.Length>32||!value.All(c=>char.IsDigit(c)||c is '-'or'.')?null:value;
   static string? SafeProduct(string? value)
   {
       if(string.IsNullOrWhiteSpace(value)) return null;
       if(value.IndexOfAny(new[]{'\\','/',':','@'})>=0 || value.Contains("PRIVATE KEY",StringComparison.OrdinalIgnoreCase) || value.Contains("token",StringComparison.OrdinalIgnoreCase) || value.Contains("password",StringComparison.OrdinalIgnoreCase)) return "RedactedProduct";
       // For example, "Office (x64) #1" becomes "Office (x64) 1". At most 120 characters are kept.
       var safe=new string(value.Where(c=>char.IsLetterOrDigit(c)||char.IsWhiteSpace(c)||c is '(' or ')' or '-' or '.').Take(120).ToArray());
       return safe.Length==0?null:safe;
   }
   /// <summary>
   /// The comparison is ordinal and so case-sensitive: "execute" is not matched and is replaced by
   /// "Execute".
   /// </summary>
   static readonly HashSet<string> AllowedStages=new(StringComparer.Ordinal){"Analyze","Detected","SourceError","AnalyzeFailed","Execute","Strategy","StepResult","Fallback","Final","DiagnosticRecovery","RecoveryConfirmed","RecoveryMsiRetry","RecoveryOrphan","RecoveryScrub","RecoveryFailed","OfficeScrub","OfficeScrubUnavailable","OrphanBackup","OrphanRemoved","OrphanBlocked","Process","Timeout","Exit","ODT","OdtRejected","TempCleanup","ToolPreparation","AuxiliaryDeferred"};}
