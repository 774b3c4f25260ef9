<#
    LorvoLio Center, module "light-windows": what the "basic" and "restore" actions share
    (Windows PowerShell 5.1; dot-sourced by basic.ps1 and restore.ps1).
    The scripts print human lines in the app's language (LORVOLIO_UI_CULTURE), the
    [LORVOLIO_STAGE] / [LORVOLIO_STEP_DONE] markers, [LORVOLIO_EVT] events (stage begin and end
    with counters, processed items, one summary) and [LORVOLIO_RESULT] codes.
    Before "basic" changes anything it saves the previous values in a snapshot, which "restore"
    puts back.
#>

$ErrorActionPreference = 'Continue'
try { [Console]::OutputEncoding = New-Object System.Text.UTF8Encoding($false) } catch { }

$english = "$env:LORVOLIO_UI_CULTURE" -like 'en*'

function Say([string]$Line) { [Console]::Out.WriteLine($Line) }
function Text([string]$Ru, [string]$En) { if ($english) { $En } else { $Ru } }

# The snapshot is kept beside the app: <app>\backups\light-windows\snapshot.json.
$SnapshotDir = Join-Path (Split-Path (Split-Path $PSScriptRoot -Parent) -Parent) 'backups\light-windows'
$SnapshotPath = Join-Path $SnapshotDir 'snapshot.json'

# What "basic" changes. Without a snapshot, "restore" returns these to the Windows defaults:
# the values deleted, the services to their default start, the tasks enabled.
$CdmPath = 'Software\Microsoft\Windows\CurrentVersion\ContentDeliveryManager'
$BasicPolicies = @(
    @{ Id = 'telemetry-level';      Hive = 'HKLM'; Path = 'SOFTWARE\Policies\Microsoft\Windows\DataCollection'; Name = 'AllowTelemetry'; Value = 1 },
    @{ Id = 'consumer-features';    Hive = 'HKLM'; Path = 'SOFTWARE\Policies\Microsoft\Windows\CloudContent'; Name = 'DisableWindowsConsumerFeatures'; Value = 1 },
    @{ Id = 'advertising-id';       Hive = 'HKCU'; Path = 'Software\Microsoft\Windows\CurrentVersion\AdvertisingInfo'; Name = 'Enabled'; Value = 0 },
    @{ Id = 'tailored-experiences'; Hive = 'HKCU'; Path = 'Software\Microsoft\Windows\CurrentVersion\Privacy'; Name = 'TailoredExperiencesWithDiagnosticDataEnabled'; Value = 0 },
    @{ Id = 'silent-app-installs';  Hive = 'HKCU'; Path = $CdmPath; Name = 'SilentInstalledAppsEnabled'; Value = 0 },
    @{ Id = 'start-suggestions';    Hive = 'HKCU'; Path = $CdmPath; Name = 'SystemPaneSuggestionsEnabled'; Value = 0 },
    @{ Id = 'windows-tips';         Hive = 'HKCU'; Path = $CdmPath; Name = 'SubscribedContent-338389Enabled'; Value = 0 },
    @{ Id = 'settings-suggestions'; Hive = 'HKCU'; Path = $CdmPath; Name = 'SubscribedContent-338393Enabled'; Value = 0 },
    @{ Id = 'welcome-experience';   Hive = 'HKCU'; Path = $CdmPath; Name = 'SubscribedContent-310093Enabled'; Value = 0 },
    @{ Id = 'lock-screen-tips';     Hive = 'HKCU'; Path = $CdmPath; Name = 'RotatingLockScreenOverlayEnabled'; Value = 0 },
    @{ Id = 'explorer-ads';         Hive = 'HKCU'; Path = 'Software\Microsoft\Windows\CurrentVersion\Explorer\Advanced'; Name = 'ShowSyncProviderNotifications'; Value = 0 },
    @{ Id = 'feedback-requests';    Hive = 'HKCU'; Path = 'Software\Microsoft\Siuf\Rules'; Name = 'NumberOfSIUFInPeriod'; Value = 0 }
)
$BasicServices = @(
    @{ Id = 'telemetry-service'; Name = 'DiagTrack'; Start = 'disabled'; Default = 'auto' }
)
$BasicTasks = @(
    @{ Id = 'compat-appraiser-task';     Path = '\Microsoft\Windows\Application Experience\'; Name = 'Microsoft Compatibility Appraiser' },
    @{ Id = 'program-data-updater-task'; Path = '\Microsoft\Windows\Application Experience\'; Name = 'ProgramDataUpdater' },
    @{ Id = 'ceip-consolidator-task';    Path = '\Microsoft\Windows\Customer Experience Improvement Program\'; Name = 'Consolidator' },
    @{ Id = 'ceip-usb-task';             Path = '\Microsoft\Windows\Customer Experience Improvement Program\'; Name = 'UsbCeip' }
)

# Startup entries "basic" turns off: launchers, updaters and helpers that nothing needs at sign-in.
# Security software, drivers and sync clients are never on this list.
$StartupPatterns = @(
    'MicrosoftEdgeAutoLaunch_*', 'Spotify', 'SpotifyWebHelper', 'Steam', 'EpicGamesLauncher', 'GalaxyClient',
    'EADM', 'Origin', 'iTunesHelper', 'AdobeAAMUpdater*', 'AdobeGCInvoker*', 'Adobe Acrobat Synchronizer',
    'CCleaner*', 'Opera Browser Assistant', 'uTorrent', 'BitTorrent', 'Skype*', 'Discord', 'com.squirrel.Teams.Teams'
)
# Turning an entry off is what Task Manager does: a "disabled" value in Explorer's StartupApproved
# key of its location, so the program and its startup entry stay in place.
$ApprovedRoot = 'Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved'
$StartupLocations = @(
    @{ Token = 'hkcu-run';       Item = 'run';      Hive = 'HKCU'; Path = 'Software\Microsoft\Windows\CurrentVersion\Run'; Approved = 'Run' },
    @{ Token = 'hkcu-wow-run';   Item = 'run';      Hive = 'HKCU'; Path = 'Software\Wow6432Node\Microsoft\Windows\CurrentVersion\Run'; Approved = 'Run32' },
    @{ Token = 'hklm-run';       Item = 'run';      Hive = 'HKLM'; Path = 'SOFTWARE\Microsoft\Windows\CurrentVersion\Run'; Approved = 'Run' },
    @{ Token = 'hklm-wow-run';   Item = 'run';      Hive = 'HKLM'; Path = 'SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Run'; Approved = 'Run32' },
    @{ Token = 'startup-user';   Item = 'shortcut'; Hive = 'HKCU'; Folder = [Environment]::GetFolderPath('Startup'); Approved = 'StartupFolder' },
    @{ Token = 'startup-common'; Item = 'shortcut'; Hive = 'HKLM'; Folder = [Environment]::GetFolderPath('CommonStartup'); Approved = 'StartupFolder' }
)

# ---------------------------------------------------------------- events

function Evt([System.Collections.IDictionary]$Fields) {
    $Fields['v'] = 1
    Say ('[LORVOLIO_EVT] ' + (ConvertTo-Json -InputObject $Fields -Compress))
}

function StageBegin([string]$Id, [string]$Title) {
    Say "[LORVOLIO_STAGE] $Id|$Title"
    Evt @{ t = 'stage'; id = $Id; s = 'begin' }
}

function StageEnd([string]$Id, [System.Collections.IDictionary]$Numbers) {
    $fields = @{ t = 'stage'; id = $Id; s = 'end' }
    foreach ($name in @($Numbers.Keys)) { $fields[$name] = [int]$Numbers[$name] }
    Evt $fields
    Say "[LORVOLIO_STEP_DONE] $Id"
}

# Kind: run | shortcut | setting; State: disabled (run, shortcut), restricted (setting) or failed.
function Item([string]$Kind, [string]$State, [string]$Name, [string]$Location, [string]$Reason, [bool]$BackedUp) {
    Evt @{ t = 'item'; k = $Kind; s = $State; n = $Name; l = $Location; r = $Reason; b = $BackedUp }
}

function IsAccessDenied($ErrorRecord) {
    $exception = $ErrorRecord.Exception
    while ($null -ne $exception) {
        if ($exception -is [System.UnauthorizedAccessException] -or $exception -is [System.Security.SecurityException] -or
            $exception.HResult -eq -2147024891) { return $true }
        $exception = $exception.InnerException
    }
    return ("$($ErrorRecord.FullyQualifiedErrorId)" -match '0x80070005')
}

# ---------------------------------------------------------------- registry

# Mode: read (null when missing), write (null when missing) or create.
function OpenKey([string]$Hive, [string]$Path, [string]$Mode) {
    $root = if ($Hive -eq 'HKLM') { [Microsoft.Win32.RegistryHive]::LocalMachine } else { [Microsoft.Win32.RegistryHive]::CurrentUser }
    $base = [Microsoft.Win32.RegistryKey]::OpenBaseKey($root, [Microsoft.Win32.RegistryView]::Registry64)
    if ($Mode -eq 'create') { return $base.CreateSubKey($Path) }
    return $base.OpenSubKey($Path, ($Mode -eq 'write'))
}

# A registry value as the snapshot keeps it: exists, kind and data (binary data in base64).
function ReadValue([string]$Hive, [string]$Path, [string]$Name) {
    $key = OpenKey $Hive $Path 'read'
    if ($null -eq $key) { return @{ exists = $false } }
    try {
        if (@($key.GetValueNames()) -notcontains $Name) { return @{ exists = $false } }
        $kind = $key.GetValueKind($Name)
        $data = $key.GetValue($Name, $null, [Microsoft.Win32.RegistryValueOptions]::DoNotExpandEnvironmentNames)
        if ($kind -eq [Microsoft.Win32.RegistryValueKind]::Binary) { $data = [Convert]::ToBase64String([byte[]]$data) }
        return @{ exists = $true; kind = $kind.ToString(); data = $data }
    }
    finally { $key.Close() }
}

# Writes a value in the form ReadValue returns; one that did not exist is deleted.
function WriteValue([string]$Hive, [string]$Path, [string]$Name, $Value) {
    if (-not $Value.exists) {
        $key = OpenKey $Hive $Path 'write'
        if ($null -ne $key) { try { $key.DeleteValue($Name, $false) } finally { $key.Close() } }
        return
    }
    $kind = [Microsoft.Win32.RegistryValueKind]"$($Value.kind)"
    if ($kind -eq [Microsoft.Win32.RegistryValueKind]::Binary) { $data = [Convert]::FromBase64String([string]$Value.data) }
    elseif ($kind -eq [Microsoft.Win32.RegistryValueKind]::DWord) { $data = [int]$Value.data }
    elseif ($kind -eq [Microsoft.Win32.RegistryValueKind]::QWord) { $data = [long]$Value.data }
    elseif ($kind -eq [Microsoft.Win32.RegistryValueKind]::MultiString) { $data = [string[]]@($Value.data) }
    else { $data = [string]$Value.data }
    $key = OpenKey $Hive $Path 'create'
    try { $key.SetValue($Name, $data, $kind) } finally { $key.Close() }
}

function SameValue($A, $B) {
    if ([bool]$A.exists -ne [bool]$B.exists) { return $false }
    if (-not $A.exists) { return $true }
    return ("$($A.kind)" -eq "$($B.kind)") -and ((@($A.data) -join "`n") -ceq (@($B.data) -join "`n"))
}

# ---------------------------------------------------------------- services and tasks

# The start type as sc.exe names it, or null when the service does not exist.
function ReadServiceStart([string]$Name) {
    $key = OpenKey 'HKLM' "SYSTEM\CurrentControlSet\Services\$Name" 'read'
    if ($null -eq $key) { return $null }
    try {
        $start = $key.GetValue('Start', $null)
        if ($null -eq $start) { return $null }
        if ([int]$start -eq 2 -and [int]$key.GetValue('DelayedAutostart', 0) -eq 1) { return 'delayed-auto' }
        return @('boot', 'system', 'auto', 'demand', 'disabled')[[int]$start]
    }
    finally { $key.Close() }
}

# Returns sc.exe's exit code: 0 done, 5 access denied.
function SetServiceStart([string]$Name, [string]$Start) {
    $output = & (Join-Path $env:SystemRoot 'System32\sc.exe') config $Name 'start=' $Start 2>&1
    if ($LASTEXITCODE -ne 0) { Say "sc.exe config ${Name}: $($output -join ' ')" }
    return $LASTEXITCODE
}

# True or false, or null when the task does not exist.
function ReadTaskEnabled($Task) {
    $found = Get-ScheduledTask -TaskPath $Task.Path -TaskName $Task.Name -ErrorAction SilentlyContinue
    if ($null -eq $found) { return $null }
    return ("$($found.State)" -ne 'Disabled')
}

function SetTaskEnabled($Task, [bool]$Enabled) {
    if ($Enabled) { Enable-ScheduledTask -TaskPath $Task.Path -TaskName $Task.Name -ErrorAction Stop | Out-Null }
    else { Disable-ScheduledTask -TaskPath $Task.Path -TaskName $Task.Name -ErrorAction Stop | Out-Null }
}

# ---------------------------------------------------------------- startup entries

function ApprovedPath($Location) { return "$ApprovedRoot\$($Location.Approved)" }

# Explorer marks a disabled entry by an odd first byte (03 00 00 00, then the time it was turned off).
function IsDisabledValue($Value) {
    if (-not $Value.exists -or "$($Value.kind)" -ne 'Binary') { return $false }
    $bytes = [Convert]::FromBase64String([string]$Value.data)
    return ($bytes.Length -gt 0 -and ($bytes[0] -band 1) -eq 1)
}

function DisabledValue {
    $bytes = New-Object byte[] 12
    $bytes[0] = 3
    [BitConverter]::GetBytes([DateTime]::UtcNow.ToFileTimeUtc()).CopyTo($bytes, 4)
    return @{ exists = $true; kind = 'Binary'; data = [Convert]::ToBase64String($bytes) }
}

# The entries on the StartupPatterns list in every location: @{ Name; Location }.
function FindStartupEntries {
    $found = @()
    foreach ($location in $StartupLocations) {
        $names = @()
        if ($location.Item -eq 'run') {
            $key = OpenKey $location.Hive $location.Path 'read'
            if ($null -ne $key) { try { $names = @($key.GetValueNames() | Where-Object { $_ }) } finally { $key.Close() } }
        }
        elseif ($location.Folder -and (Test-Path -LiteralPath $location.Folder)) {
            $names = @(Get-ChildItem -LiteralPath $location.Folder -Filter '*.lnk' -ErrorAction SilentlyContinue | ForEach-Object { $_.Name })
        }
        foreach ($name in $names) {
            $plain = $name -replace '\.lnk$', ''
            if (@($StartupPatterns | Where-Object { $plain -like $_ }).Count -gt 0) { $found += @{ Name = $name; Location = $location } }
        }
    }
    return $found
}

# ---------------------------------------------------------------- snapshot

function MachineGuid {
    $value = ReadValue 'HKLM' 'SOFTWARE\Microsoft\Cryptography' 'MachineGuid'
    return "$($value.data)"
}

function UserSid { return [System.Security.Principal.WindowsIdentity]::GetCurrent().User.Value }

function ReadSnapshot { return (Get-Content -LiteralPath $SnapshotPath -Raw -Encoding UTF8 | ConvertFrom-Json) }

# Written to a temporary file first, so a failed write never leaves half a snapshot.
function WriteSnapshot($Snapshot) {
    New-Item -ItemType Directory -Path $SnapshotDir -Force -ErrorAction Stop | Out-Null
    $temporary = "$SnapshotPath.tmp"
    [System.IO.File]::WriteAllText($temporary, (ConvertTo-Json -InputObject $Snapshot -Depth 6), (New-Object System.Text.UTF8Encoding($false)))
    Move-Item -LiteralPath $temporary -Destination $SnapshotPath -Force -ErrorAction Stop
}

function SnapshotFits($Snapshot) {
    return ("$($Snapshot.machine)" -eq (MachineGuid)) -and ("$($Snapshot.user)" -eq (UserSid))
}
