/*
 * Builds the list of Office installations from one environment snapshot. It reads Click-to-Run
 * products first, then MSI products, then Store packages. It then walks the Office-named uninstall
 * rows: each row is either attached to an MSI or Click-to-Run entry already in the map, or added
 * as a standalone entry. All entries share one dictionary keyed case-insensitively, so a later
 * write with the same key replaces an earlier one, and that is why this order matters. If nothing
 * is found, marker evidence may produce a fallback entry. Snapshot errors and detected conflicts
 * become warnings, and the entries are sorted and handed to the cleanup planner.
 */
using System.Text.RegularExpressions;

namespace QuaveMex.App.Services.OfficeCleanup;
public sealed class OfficeInstallationDetector
{
    /// <summary>
    /// Accepts a 2–3 letter language plus up to three subtags of 2–8 letters or digits, in any
    /// case. For example, "en-US" and "sr-Latn-RS" match, while "english" does not.
    /// </summary>
    private static readonly Regex CultureName = new("^[a-z]{2,3}(-[a-z0-9]{2,8}){0,3}$",RegexOptions.CultureInvariant|RegexOptions.IgnoreCase);
    private IOfficeEnvironment environment;
    public OfficeInstallationDetector(IOfficeEnvironment environment) => this.environment = environment;
    public async Task<OfficeAnalysis> AnalyzeAsync(CancellationToken token)
    {
        // Warnings start as a copy of the snapshot's capture errors, so detection problems and
        // capture problems are reported together.
        var snapshot=await environment.CaptureAsync(token);var map=new Dictionary<string,OfficeInstallation>(StringComparer.OrdinalIgnoreCase);var warnings=snapshot.Errors.ToList();
        foreach(var c2r in snapshot.ClickToRun)
        {
            // "A, B;" splits into ["A","B"], with entries trimmed and empty ones dropped. An empty
            // product list still yields one placeholder entry.
            var products=c2r.Products.Split([',',';'],StringSplitOptions.RemoveEmptyEntries|StringSplitOptions.TrimEntries);if(products.Length==0)products=["UnknownClickToRun"];
            foreach(var id in products)
            {
                var key="C2R:"+id;
                // The same product id from another Click-to-Run record is flagged only when
                // version, architecture or location differ. The entries written below then replace
                // the earlier one.
                if(map.TryGetValue(key,out var conflict))
                {
                    if(conflict.Version!=c2r.Version||conflict.Architecture!=c2r.Architecture||conflict.InstallLocation!=c2r.InstallLocation)
                        warnings.Add(QuaveMex.App.Localization.LocalizationService.Get("R12_Office_156")+id+QuaveMex.App.Localization.LocalizationService.Get("R12_Office_157"));
                }
                // Health is Registered only when there is no diagnostic and the install location
                // is either empty or exists on disk.
                OfficeHealth health=c2r.Diagnostic.Length==0&&(string.IsNullOrEmpty(c2r.InstallLocation)||environment.PathExists(c2r.InstallLocation))?OfficeHealth.Registered:OfficeHealth.Broken;
                // Collects the Office-named uninstall rows whose key ends in "<id> - <culture>"
                // with a valid culture. The rows are grouped by culture, ignoring case.
                var pairs=snapshot.Uninstall.Where(r=>OfficeCleanupSafety.IsOfficeName(r.DisplayName,r.Publisher)).Select(r=>(Row:r,Culture:C2rCulture(r,id))).Where(x=>x.Culture.Length>0).GroupBy(x=>x.Culture,StringComparer.OrdinalIgnoreCase).ToArray();
                if(pairs.Length!=0)
                {
                    // Each culture gets its own entry keyed "C2R:<id>:<culture lowercased>", for
                    // example "C2R:X:en-us". The first row of the group supplies the display name
                    // and uninstall string. Registered is downgraded to Broken when that row's
                    // uninstall target is missing. "UninstallTargetMissing" is used as the
                    // diagnostic only if none was already present.
                    foreach(var pair in pairs){var row=pair.First().Row;var culture=pair.Key.ToLowerInvariant();var scopedKey=key+":"+culture;var targetMissing=UninstallTargetMissing(row);map[scopedKey]=new(scopedKey,row.DisplayName.Contains(culture,StringComparison.OrdinalIgnoreCase)?row.DisplayName:row.DisplayName+" — "+culture,c2r.Version,OfficeInstallationType.ClickToRun,c2r.Architecture,id,c2r.Source+"; "+string.Join("; ",pair.Select(x=>x.Row.Hive+"/"+x.Row.View+"/"+x.Row.Key)),c2r.InstallLocation,row.UninstallString,OfficeCleanupSafety.Kind(id),health is OfficeHealth.Registered&&targetMissing?OfficeHealth.Broken:health,OfficeCleanupSafety.OdtProducts.Contains(id),row,null,targetMissing&&c2r.Diagnostic.Length==0?"UninstallTargetMissing":c2r.Diagnostic,OfficeCleanupSafety.IsSupportComponentProductId(id),culture);}
                }
                else map[key]=new(key,"Microsoft Office — "+id,c2r.Version,OfficeInstallationType.ClickToRun,c2r.Architecture,id,c2r.Source,c2r.InstallLocation,"",OfficeCleanupSafety.Kind(id),health,OfficeCleanupSafety.OdtProducts.Contains(id),Diagnostic:c2r.Diagnostic,IsSupportComponent:OfficeCleanupSafety.IsSupportComponentProductId(id));
            }
        }
        foreach(var m in snapshot.Msi.Where(m=>OfficeCleanupSafety.IsOfficeName(m.Name,m.Publisher)))
        {
            // Including the context in the key gives the same product code separate entries for
            // machine and user installs.
            var key="MSI:"+m.ProductCode+":"+m.Context;
            map[key]=new(
                key,
                m.Name,
                m.Version,
                OfficeInstallationType.MSI,
                QuaveMex.App.Localization.LocalizationService.Get("R12_Office_114"),
                m.ProductCode,
                "Windows Installer / "+m.Context,
                m.InstallLocation,
                "",
                OfficeCleanupSafety.Kind(m.Name),
                m.CacheMissing||m.Diagnostic.Length>0?OfficeHealth.Broken:OfficeHealth.Registered,
                m.CurrentContext && m.Diagnostic.Length == 0 && OfficeCleanupSafety.OfficeMsiCode(m.ProductCode) && snapshot.Msi.Count(other => other.ProductCode.Equals(m.ProductCode, StringComparison.OrdinalIgnoreCase)) == 1,
                Msi:m,
                IsSupportComponent:OfficeCleanupSafety.IsSupportComponentName(m.Name));
        }
        foreach(var app in snapshot.Store)
        {
            var key="APPX:"+app.PackageFullName;
            // Store packages are always marked Registered. The final flag simply mirrors whether
            // the package belongs to the current user.
            map[key]=new(key,"Microsoft Office Desktop (Store)",app.Version,OfficeInstallationType.MicrosoftStore,app.Architecture,app.PackageFullName,app.CurrentUser?QuaveMex.App.Localization.LocalizationService.Get("R12_Office_158"):QuaveMex.App.Localization.LocalizationService.Get("R12_Office_159"),"","","Office",OfficeHealth.Registered,app.CurrentUser);
        }
        foreach(var r in snapshot.Uninstall.Where(r=>OfficeCleanupSafety.IsOfficeName(r.DisplayName,r.Publisher)))
        {
            // Match a registration to an MSI only when its hive belongs to that MSI context. The same x64 GUID can be machine- or
            // user-scoped; attaching a user row to the HKLM child can remove the runtime while the requested cleanup enumerates the wrong hive.
            var keyName=r.Key[(r.Key.LastIndexOf('\\')+1)..];
            var matches = map.Values.Where(p => p.InstallationType == OfficeInstallationType.MSI && p.ProductId.Equals(keyName, StringComparison.OrdinalIgnoreCase) && (r.Hive == "HKLM" ? (p.Msi?.Context.StartsWith("Machine", StringComparison.Ordinal) ?? false) : (p.Msi?.Context.StartsWith("CurrentUser", StringComparison.Ordinal) ?? false))).ToArray();
            // Only a single unambiguous match is used. Zero or several matches fall through to the
            // Click-to-Run and standalone handling.
            var match = matches.Length == 1 ? matches[0] : null;
            // Warns when a different row was already attached, then replaces it, so the last
            // matching row wins. Architecture follows the registry view: the 32-bit view gives
            // x86.
            if(match is not null){if(match.Registration is not null&&match.Registration!=r)warnings.Add(QuaveMex.App.Localization.LocalizationService.Get("R12_Office_160")+keyName+QuaveMex.App.Localization.LocalizationService.Get("R12_Office_161"));map[match.Id]=match with{Registration=r,UninstallString=r.UninstallString,Architecture=r.View=="Registry32"?"x86":"x64",Source=match.Source+"; "+r.Hive+"/"+r.View+"/"+r.Key};}
            else
            {
                // A row relates to a Click-to-Run product if its key equals the id or starts with
                // "<id> - ".
                var related=map.Values.Where(p=>p.InstallationType==OfficeInstallationType.ClickToRun&&(keyName.Equals(p.ProductId,StringComparison.OrdinalIgnoreCase)||keyName.StartsWith(p.ProductId+" - ",StringComparison.OrdinalIgnoreCase))).ToArray();
                if(related.Length>0)
                {
                    // Preference order: first a culture-scoped entry already built from this exact
                    // row, then an unscoped entry when the row carries no valid culture, then a
                    // scoped entry whose language equals the row's culture.
                    var exact=related.FirstOrDefault(p=>p.Language.Length>0&&p.Registration?.Key==r.Key&&p.Registration.Hive==r.Hive&&p.Registration.View==r.View)??related.FirstOrDefault(p=>p.Language.Length==0&&C2rCulture(r,p.ProductId).Length==0)??related.FirstOrDefault(p=>p.Language.Length>0&&p.Language.Equals(C2rCulture(r,p.ProductId),StringComparison.OrdinalIgnoreCase));
                    // Only unscoped entries take the row's display name and source. Scoped ones
                    // are left as built. Either way the row is consumed and not added as a
                    // separate entry.
                    if(exact is not null){if(exact.Language.Length==0)map[exact.Id]=exact with{DisplayName=r.DisplayName,Source=exact.Source+"; "+r.Hive+"/"+r.View+"/"+r.Key};continue;}
                }
                // The uninstall target counts as missing only if it lies on an approved Office
                // path and does not exist.
                bool orphan=OfficeCleanupSafety.CanCleanOrphan(r,snapshot,environment);var path=OfficeCleanupSafety.Executable(r.UninstallString);bool missing=environment.IsApprovedOfficePath(path)&&!environment.PathExists(path);var key=r.Hive+"/"+r.View+"/"+r.Key;
                // The entry is keyed by hive/view/key so rows with the same key name stay
                // distinct. Orphaned takes precedence over Broken, and Broken over Uncertain.
                map[key]=new(key,r.DisplayName,r.Version,OfficeInstallationType.Unknown,r.View=="Registry32"?"x86":"x64",keyName,key,r.InstallLocation,r.UninstallString,OfficeCleanupSafety.Kind(r.DisplayName),orphan?OfficeHealth.Orphaned:missing?OfficeHealth.Broken:OfficeHealth.Uncertain,orphan,r,IsSupportComponent:OfficeCleanupSafety.IsSupportComponentName(r.DisplayName));
            }
        }
        // A fallback entry built from markers is created only when nothing else was found and
        // there are at least two markers. A single marker only adds a warning below.
        if(map.Count==0&&snapshot.Markers.Count>=2)map["Markers"]=new("Markers",QuaveMex.App.Localization.LocalizationService.Get("R12_Office_162"),"",OfficeInstallationType.Unknown,QuaveMex.App.Localization.LocalizationService.Get("R12_Office_114"),"",string.Join("; ",snapshot.Markers),"","","Office",OfficeHealth.Uncertain,false);
        if(snapshot.Markers.Count==1&&map.Count==0)warnings.Add(QuaveMex.App.Localization.LocalizationService.Get("R12_Office_163"));
        // Ordinal ordering by id gives a stable result order regardless of insertion order.
        var installations=map.Values.OrderBy(p=>p.Id,StringComparer.Ordinal).ToArray();
        // Warns when any non-support entry cannot be removed and is either of unknown type or a
        // Click-to-Run product outside the ODT product list.
        if(installations.Any(p=>!p.IsSupportComponent&&!p.CanRemove&&(p.InstallationType==OfficeInstallationType.Unknown||(p.InstallationType==OfficeInstallationType.ClickToRun&&!OfficeCleanupSafety.OdtProducts.Contains(p.ProductId)))))warnings.Add(QuaveMex.App.Localization.LocalizationService.Get("R12_Office_164"));
        // The fourth value is true only when no warnings of any kind were collected.
        return new(installations,warnings,snapshot.RunningApps,warnings.Count==0,OfficeCleanupPlanner.Build(installations));
    }
    internal static string C2rCulture(OfficeRegistryEntry row,string productId)
    {
        // With product id "X" and a key ending "...\X - en-US", the prefix "X - " matches
        // case-insensitively and "en-US" is returned with its case kept. Callers lowercase it. A
        // wrong prefix or an invalid culture returns "".
        var suffix=row.Key[(row.Key.LastIndexOf('\\')+1)..];var prefix=productId+" - ";if(!suffix.StartsWith(prefix,StringComparison.OrdinalIgnoreCase))return "";
        var culture=suffix[prefix.Length..].Trim();return CultureName.IsMatch(culture)?culture:"";
    }
    private bool UninstallTargetMissing(OfficeRegistryEntry row)
    {
        // True only when an executable path can be extracted, lies on an approved Office path and
        // does not exist. An empty extraction returns false.
        var target=OfficeCleanupSafety.Executable(row.UninstallString);return target.Length>0&&environment.IsApprovedOfficePath(target)&&!environment.PathExists(target);
    }
}
