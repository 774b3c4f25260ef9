/*
 * Backs up one uninstall registry key to disk and deletes that key only while it still matches the
 * backup. Read captures the key's allowed String and DWord values in ordinal name order and checks
 * them against the entry it was given. Save turns that image into .reg text in a single fixed
 * directory, hashes the file, writes a JSON manifest beside it and re-checks both through Validate
 * before returning the manifest path. DeleteIfUnchanged reads the key again and deletes it only
 * when the new image serializes identically to the saved one. EnsureDirectory runs at the start of
 * every Save and Validate.
 */
using System.Text; using System.IO; using System.Text.Json; using System.Security.Cryptography; using System.Security.Principal; using System.Security.AccessControl; using Microsoft.Win32;
namespace QuaveMex.App.Services.OfficeCleanup;
public sealed record OfficeRegistryImage(OfficeRegistryEntry Registration,IReadOnlyList<OfficeRegistryValue> Values);
/// <summary>
/// The three optional hooks replace directory protection, user-context lookup and the required
/// root; each one left null falls back to a built-in default.
/// </summary>
public sealed class OfficeRecoveryBackup:IOfficeRecoveryBackup{string directory;Action<string>? protectDirectory;Func<string>? currentUserContext;string? requiredRoot;
public OfficeRecoveryBackup(string directory,Action<string>? protectDirectory=null,Func<string>? currentUserContext=null,string? requiredRoot=null){this.directory=directory;this.protectDirectory=protectDirectory;this.currentUserContext=currentUserContext;this.requiredRoot=requiredRoot;}
/// <summary>
/// A GUID in "N" format names each backup pair, so the CreateNew writes do not collide with earlier
/// backups. The hash is taken from the bytes read back from disk, so it covers the UTF-16 text
/// together with the preamble StreamWriter writes. ProductCode is the last key segment: a key
/// ending in "Uninstall\{X}" gives "{X}".
/// </summary>
public string Save(OfficeRegistryImage image){EnsureDirectory();var p=Path.Combine(directory,"OfficeUninstall-"+Guid.NewGuid().ToString("N"));var reg=p+".reg";WriteNew(reg,Export(image),Encoding.Unicode);var hash=Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(reg)));var e=image.Registration;var manifest=new Manifest(DateTimeOffset.UtcNow,image,e.Key.Split('\\').Last(),e.Hive,e.View,UserContext(e),Path.GetFileName(reg),hash,"Manual recovery only: verify SHA256 and product identity; ensure this leaf is absent and no replacement Office was installed. Import the accompanying .reg in the recorded registry view and original user context. This restores only the uninstall entry, NOT MSI registration or Office files. Never import into a different user's HKCU. Native uninstall/Get Help operations have no automatic rollback.");
WriteNew(p+".json",JsonSerializer.Serialize(manifest,new JsonSerializerOptions{WriteIndented=true}),new UTF8Encoding(false));
// The full round trip is checked before the manifest path is returned; on failure the exception
// leaves both written files in place.
if(!Validate(p+".json",image))throw new IOException("Backup verification failed");return p+".json";}
/// <summary>
/// The root gets a trailing separator, so a sibling such as "Recovery2" does not pass the prefix
/// test. Original is compared as serialized JSON, which makes value order significant. ExportFile
/// must be a bare file name. The .reg must match both the recorded hash and a fresh Export of the
/// expected image. Any exception, including one from EnsureDirectory, yields false.
/// </summary>
public bool Validate(string manifestPath,OfficeRegistryImage expected){try{EnsureDirectory();var full=Path.GetFullPath(manifestPath);var root=Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar;if(!full.StartsWith(root,StringComparison.OrdinalIgnoreCase)||!File.Exists(full)||IsReparse(full))return false;var m=JsonSerializer.Deserialize<Manifest>(File.ReadAllText(full));if(m is null||JsonSerializer.Serialize(m.Original)!=JsonSerializer.Serialize(expected)||m.ExportFile!=Path.GetFileName(m.ExportFile)||m.ProductCode!=expected.Registration.Key.Split('\\').Last()||m.Hive!=expected.Registration.Hive||m.View!=expected.Registration.View||m.UserContext!=UserContext(expected.Registration)||m.RecoveryScope!="UninstallEntryOnly"||!m.RestoreMethod.Contains("NOT MSI registration or Office files",StringComparison.Ordinal))return false;var reg=Path.Combine(Path.GetDirectoryName(manifestPath)!,m.ExportFile);if(!Path.GetFullPath(reg).StartsWith(root,StringComparison.OrdinalIgnoreCase)||IsReparse(reg))return false;return File.Exists(reg)&&Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(reg)))==m.Sha256&&File.ReadAllText(reg,Encoding.Unicode)==Export(expected)&&m.RestoreMethod.Length>0;}catch{return false;}}
/// <summary>
/// The directory must equal the required root exactly, by default ProgramData\LorvoLio
/// Center\OfficeCleanup\Recovery. It is protected before use, then rejected if missing or if any
/// ancestor is a reparse point.
/// </summary>
void EnsureDirectory(){var full=Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar);var required=Path.GetFullPath(requiredRoot??Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),"LorvoLio Center","OfficeCleanup","Recovery")).TrimEnd(Path.DirectorySeparatorChar);if(!full.Equals(required,StringComparison.OrdinalIgnoreCase))throw new UnauthorizedAccessException("Recovery backup must use the protected ProgramData directory.");(protectDirectory??ProtectDirectory)(full);if(!Directory.Exists(full)||HasReparseAncestor(full))throw new IOException("Unsafe recovery directory");}
/// <summary>
/// SetAccessRuleProtection(true,false) drops inherited rules, leaving full control for
/// Administrators and SYSTEM only, inherited by children. SetAccessControl follows Create so that
/// an already existing directory also gets this ACL.
/// </summary>
static void ProtectDirectory(string path){var sec=new DirectorySecurity();sec.SetAccessRuleProtection(true,false);sec.SetOwner(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid,null));foreach(var sid in new[]{WellKnownSidType.BuiltinAdministratorsSid,WellKnownSidType.LocalSystemSid})sec.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(sid,null),FileSystemRights.FullControl,InheritanceFlags.ContainerInherit|InheritanceFlags.ObjectInherit,PropagationFlags.None,AccessControlType.Allow));new DirectoryInfo(path).Create(sec);new DirectoryInfo(path).SetAccessControl(sec);}
/// <summary>
/// HKLM entries record "Machine"; HKCU entries record the current user's SID, the user context the
/// manifest says the import needs.
/// </summary>
string UserContext(OfficeRegistryEntry r)=>r.Hive=="HKLM"?"Machine":(currentUserContext is not null?currentUserContext():(WindowsIdentity.GetCurrent().User?.Value??throw new InvalidOperationException("Missing user SID")));
/// <summary>
/// Checks the path itself and every existing ancestor up to the volume root.
/// </summary>
static bool HasReparseAncestor(string path){for(var d=new DirectoryInfo(path);d is not null;d=d.Parent)if(d.Exists&&(d.Attributes&FileAttributes.ReparsePoint)!=0)return true;return false;}
/// <summary>
/// A path that does not exist counts as not a reparse point.
/// </summary>
static bool IsReparse(string path)=>(File.Exists(path)||Directory.Exists(path))&&(File.GetAttributes(path)&FileAttributes.ReparsePoint)!=0;
/// <summary>
/// CreateNew throws if the file already exists. WriteThrough and Flush(true) push the content to
/// disk before Save reads it back to hash it.
/// </summary>
static void WriteNew(string path,string content,Encoding encoding){using var fs=new FileStream(path,FileMode.CreateNew,FileAccess.Write,FileShare.None,4096,FileOptions.WriteThrough);using var sw=new StreamWriter(fs,encoding);sw.Write(content);sw.Flush();fs.Flush(true);}
/// <summary>
/// DWord text is parsed as uint and written as eight lowercase hex digits, so "255" becomes
/// "dword:000000ff". Any other kind, or a key that fails the exact-key check, throws.
/// </summary>
public static string Export(OfficeRegistryImage image){var e=image.Registration;if(!OfficeCleanupSafety.IsExactUninstallKey(e))throw new InvalidDataException("Unsafe export scope");var sb=new StringBuilder("Windows Registry Editor Version 5.00\r\n\r\n[").Append(e.Hive=="HKLM"?"HKEY_LOCAL_MACHINE\\":"HKEY_CURRENT_USER\\").Append(e.Key).Append("]\r\n");foreach(var v in image.Values){string val=v.Kind switch{"String"=>"\""+Escape(v.Value)+"\"","DWord"=>"dword:"+uint.Parse(v.Value,System.Globalization.CultureInfo.InvariantCulture).ToString("x8"),_=>throw new InvalidDataException("Unsupported value kind")};sb.Append('"').Append(Escape(v.Name)).Append("\"=").Append(val).Append("\r\n");}return sb.ToString();}
/// <summary>
/// Backslashes are doubled first, so the backslash added for a quote is not doubled again: a"b\c
/// becomes a\"b\\c.
/// </summary>
static string Escape(string text)=>text.Replace("\\","\\\\").Replace("\"","\\\"");
public sealed record Manifest(DateTimeOffset Created,OfficeRegistryImage Original,string ProductCode,string Hive,string View,string UserContext,string ExportFile,string Sha256,string RestoreMethod,string RecoveryScope="UninstallEntryOnly");}
public sealed class OfficeRegistrationAccess:IOfficeRegistrationAccess{
/// <summary>
/// Any value name outside this set makes Read throw rather than back up a partial key.
/// </summary>
static readonly HashSet<string> Allowed=new(StringComparer.OrdinalIgnoreCase){"DisplayName","DisplayVersion","Publisher","UninstallString","QuietUninstallString","InstallLocation","WindowsInstaller","DisplayIcon","InstallDate","NoModify","NoRepair","NoRemove","EstimatedSize","SystemComponent","Language","Version","VersionMajor","VersionMinor","URLInfoAbout","HelpLink","URLUpdateInfo","InstallSource"};
/// <summary>
/// Any View other than "Registry32" opens the 64-bit view.
/// </summary>
static RegistryKey Root(OfficeRegistryEntry r)=>RegistryKey.OpenBaseKey(r.Hive=="HKLM"?RegistryHive.LocalMachine:RegistryHive.CurrentUser,r.View=="Registry32"?RegistryView.Registry32:RegistryView.Registry64);
/// <summary>
/// A missing key returns null; subkeys or unlisted value names throw.
/// </summary>
public OfficeRegistryImage? Read(OfficeRegistryEntry r){if(!OfficeCleanupSafety.IsExactUninstallKey(r)|| !OfficeCleanupSafety.IsOfficeName(r.DisplayName,r.Publisher))throw new InvalidDataException("Unsafe registration scope");using var root=Root(r);using var key=root.OpenSubKey(r.Key);if(key is null)return null;if(key.SubKeyCount!=0||key.GetValueNames().Any(n=>!Allowed.Contains(n)))throw new InvalidDataException("Unexpected registration data");var values=new List<OfficeRegistryValue>();
// Ordinal ordering makes two reads of an unchanged key give identical images.
// DoNotExpandEnvironmentNames keeps %VAR% text literal. DWords are read as int and cast to uint,
// so -1 becomes 4294967295, which Export can parse again. Line breaks, the listed words or five
// dash-separated groups of five characters throw.
foreach(var name in key.GetValueNames().Order(StringComparer.Ordinal)){var kind=key.GetValueKind(name);var raw=key.GetValue(name,null,RegistryValueOptions.DoNotExpandEnvironmentNames);string text=kind switch{RegistryValueKind.String=>(string)raw!,RegistryValueKind.DWord=>((uint)(int)raw!).ToString(System.Globalization.CultureInfo.InvariantCulture),_=>throw new InvalidDataException("Unsupported registration value")};if(text.Contains('\n')||text.Contains('\r')||System.Text.RegularExpressions.Regex.IsMatch(text,"(?i)password|token|pidkey|[A-Z0-9]{5}(?:-[A-Z0-9]{5}){4}"))throw new InvalidDataException("Sensitive or unexpected registration data");values.Add(new(name,kind.ToString(),text));}
// The live key must still show the display name, uninstall string, publisher, version and install
// location recorded on the entry.
if(OfficeRegistryReader.Text(key,"DisplayName")!=r.DisplayName||OfficeRegistryReader.Text(key,"UninstallString")!=r.UninstallString||OfficeRegistryReader.Text(key,"Publisher")!=r.Publisher||OfficeRegistryReader.Text(key,"DisplayVersion")!=r.Version||OfficeRegistryReader.Text(key,"InstallLocation")!=r.InstallLocation)throw new InvalidDataException("Registration identity changed");return new OfficeRegistryImage(r,values);}
/// <summary>
/// A key that is gone reads as null, serializes differently from the image and returns false;
/// exceptions from Read propagate. The false argument stops DeleteSubKey from throwing if the key
/// disappears between the check and the delete.
/// </summary>
public bool DeleteIfUnchanged(OfficeRegistryImage image){if(JsonSerializer.Serialize(Read(image.Registration))!=JsonSerializer.Serialize(image))return false;using var root=Root(image.Registration);root.DeleteSubKey(image.Registration.Key,false);return true;}}
