<#
    LorvoLio Center, module "clean-system", action "safe" (Windows PowerShell 5.1).
    The safe cleanup: temporary files of the user and of Windows older than 7 days, the Recycle
    Bin, the thumbnail cache and crash dumps; nothing else is touched. Files in use stay where
    they are. Every category ends with one [LORVOLIO_EVT] "clean" event (files and bytes before
    and after; for the temp folders what was deleted, kept as newer and left locked), the stages
    with "stage" events and the run with a "clean-summary" event (see CleanupEventParser.cs).
    Exits with 0 when the pass ran to its end (how each category ended is in its event) and 20
    when the pass broke off. Texts follow LORVOLIO_UI_CULTURE; the events are the same in every language.
#>

$ErrorActionPreference = 'Continue'
try { [Console]::OutputEncoding = New-Object System.Text.UTF8Encoding($false) } catch { }

$english = "$env:LORVOLIO_UI_CULTURE" -like 'en*'

function Say([string]$Line) { [Console]::Out.WriteLine($Line) }
function Text([string]$Ru, [string]$En) { if ($english) { $En } else { $Ru } }

function Evt($Fields) {
    $data = [ordered]@{ v = 1 }
    foreach ($key in $Fields.Keys) { $data[$key] = $Fields[$key] }
    Say ('[LORVOLIO_EVT] ' + (ConvertTo-Json -InputObject $data -Compress))
}

function Stage([string]$Id, [string]$State) { Evt ([ordered]@{ t = 'stage'; id = $Id; s = $State }) }

# The files under a folder; folders that are links (junctions, symbolic links) are not entered.
# Complete is false when some folder could not be read.
function Get-Files([string]$Path, [bool]$Recurse, [string]$Filter = '*') {
    $files = New-Object System.Collections.Generic.List[System.IO.FileInfo]
    $complete = $true
    $pending = New-Object System.Collections.Generic.Stack[System.IO.DirectoryInfo]
    $pending.Push((New-Object System.IO.DirectoryInfo($Path)))
    while ($pending.Count -gt 0) {
        $dir = $pending.Pop()
        try { $entries = $dir.GetFileSystemInfos() } catch { $complete = $false; continue }
        foreach ($entry in $entries) {
            if ($entry -is [System.IO.DirectoryInfo]) {
                if ($Recurse -and -not ($entry.Attributes -band [System.IO.FileAttributes]::ReparsePoint)) { $pending.Push($entry) }
            }
            elseif ($entry.Name -like $Filter) {
                $files.Add($entry)
            }
        }
    }
    return @{ Files = $files; Complete = $complete }
}

function Get-Bytes($Files) {
    [long]$sum = 0
    foreach ($file in $Files) { $sum += $file.Length }
    return $sum
}

function Remove-File([System.IO.FileInfo]$File) {
    try {
        if ($File.IsReadOnly) { $File.IsReadOnly = $false }
        $File.Delete()
        return $true
    }
    catch { return $false }
}

# Several places measured as one: the category's folders (or files) that exist.
function Measure-Places($Places) {
    $files = New-Object System.Collections.Generic.List[System.IO.FileInfo]
    $complete = $true
    foreach ($place in $Places) {
        $found = Get-Files $place.Dir $place.Recurse $place.Filter
        if (-not $found.Complete) { $complete = $false }
        foreach ($file in $found.Files) { if (-not $place.Skip -or $file.FullName -ne $place.Skip) { $files.Add($file) } }
    }
    return @{ Files = $files; Complete = $complete }
}

# The Recycle Bin of this user on every fixed drive, without the desktop.ini it always keeps.
function Get-RecyclePlaces {
    $sid = [System.Security.Principal.WindowsIdentity]::GetCurrent().User.Value
    foreach ($drive in [System.IO.DriveInfo]::GetDrives()) {
        if ($drive.DriveType -ne [System.IO.DriveType]::Fixed -or -not $drive.IsReady) { continue }
        $bin = Join-Path $drive.RootDirectory.FullName ('$Recycle.Bin\' + $sid)
        if ([System.IO.Directory]::Exists($bin)) {
            @{ Dir = $bin; Recurse = $true; Filter = '*'; Skip = (Join-Path $bin 'desktop.ini') }
        }
    }
}

# A Windows Installer setup holds this mutex while it runs; its files may sit in the temp folders.
function Test-InstallerBusy {
    $mutex = $null
    try {
        if ([System.Threading.Mutex]::TryOpenExisting('Global\_MSIExecute', [ref]$mutex)) { $mutex.Dispose(); return $true }
    }
    catch [System.UnauthorizedAccessException] { return $true }
    catch { }
    return $false
}

function New-CleanEvent($Category, [string]$Kind) {
    [ordered]@{ t = 'clean'; c = $Category.Id; k = $Kind; ex = 0; fb = 0; ab = 0; fc = 0; ac = 0; m = 0; rc = '' }
}

function Set-Before($Record, $Measured) {
    $Record.fc = $Measured.Files.Count
    $Record.fb = Get-Bytes $Measured.Files
    $Record.ac = $Record.fc
    $Record.ab = $Record.fb
}

# Temp folders: only files older than AgeDays go; newer ones are kept, locked ones stay.
function Clear-Aged($Category, [bool]$InstallerBusy) {
    $record = New-CleanEvent $Category 'aged'
    $record.rc = 'not-found'
    if (-not [System.IO.Directory]::Exists($Category.Path)) { return $record }
    $record.ex = 1
    if ((New-Object System.IO.DirectoryInfo($Category.Path)).Attributes -band [System.IO.FileAttributes]::ReparsePoint) {
        $record.rc = 'skipped-reparse-root'
        return $record
    }
    $before = Get-Files $Category.Path $true
    Set-Before $record $before
    if ($InstallerBusy) {
        $record.rc = 'skipped-installer-busy'
        return $record
    }
    $cutoff = (Get-Date).AddDays(-$Category.AgeDays)
    $deleted = 0; $kept = 0; $failed = 0; [long]$deletedBytes = 0
    foreach ($file in $before.Files) {
        if ($file.LastWriteTime -ge $cutoff) { $kept++; continue }
        $size = $file.Length
        if (Remove-File $file) { $deleted++; $deletedBytes += $size } else { $failed++ }
    }
    $after = Get-Files $Category.Path $true
    $record.ac = $after.Files.Count
    $record.ab = Get-Bytes $after.Files
    $record.m = [int]($before.Complete -and $after.Complete)
    $record.d = $deleted; $record.kp = $kept; $record.fl = $failed; $record.db = $deletedBytes
    $record.rc = 'cleaned'
    return $record
}

# Caches: every file of the category goes, except those in use.
function Clear-Files($Category) {
    $record = New-CleanEvent $Category 'files'
    $places = @($Category.Places | Where-Object { [System.IO.Directory]::Exists($_.Dir) })
    if ($places.Count -eq 0) { return $record }
    $record.ex = 1
    $before = Measure-Places $places
    Set-Before $record $before
    foreach ($file in $before.Files) { [void](Remove-File $file) }
    $after = Measure-Places $places
    $record.ac = $after.Files.Count
    $record.ab = Get-Bytes $after.Files
    $record.m = [int]($before.Complete -and $after.Complete)
    $record.rc = 'cleaned'
    return $record
}

function Clear-Recycle($Category) {
    $record = New-CleanEvent $Category 'recycle'
    $record.ex = 1
    $places = @(Get-RecyclePlaces)
    $before = Measure-Places $places
    Set-Before $record $before
    if ($before.Complete -and $before.Files.Count -eq 0) {
        $record.m = 1
        $record.rc = 'already-empty'
        return $record
    }
    try {
        Clear-RecycleBin -Force -ErrorAction Stop
        $record.rc = 'emptied'
    }
    catch {
        # Windows may report an error for a drive whose bin was empty; the measurement decides.
        Say $_.Exception.Message
        $record.rc = 'failed'
    }
    $after = Measure-Places $places
    $record.ac = $after.Files.Count
    $record.ab = Get-Bytes $after.Files
    $record.m = [int]($before.Complete -and $after.Complete)
    return $record
}

function Report($Category, $Record) {
    $line = (Text '{0}: было файлов {1} ({2} байт), осталось {3} ({4} байт)' '{0}: files before {1} ({2} bytes), left {3} ({4} bytes)') -f $Category.Id, $Record.fc, $Record.fb, $Record.ac, $Record.ab
    if ($Record.Contains('d')) {
        $line += (Text '; удалено {0}, новее {1} дн.: {2}, заняты: {3}' '; deleted {0}, newer than {1} days: {2}, in use: {3}') -f $Record.d, $Category.AgeDays, $Record.kp, $Record.fl
    }
    if ($Record.rc -and $Record.rc -ne 'cleaned') { $line += " [$($Record.rc)]" }
    Say $line
    Evt $Record
}

$systemRoot = $env:SystemRoot
$localAppData = [Environment]::GetFolderPath('LocalApplicationData')

# The categories of CleanupSpecs.SafeCategories, stage by stage.
$categories = @(
    @{ Id = 'user-temp';  Stage = 'temp_files';    Kind = 'aged'; AgeDays = 7; Path = [System.IO.Path]::GetTempPath().TrimEnd('\') },
    @{ Id = 'win-temp';   Stage = 'temp_files';    Kind = 'aged'; AgeDays = 7; Path = (Join-Path $systemRoot 'Temp') },
    @{ Id = 'recycle';    Stage = 'recycle_cache'; Kind = 'recycle' },
    @{ Id = 'thumbs';     Stage = 'recycle_cache'; Kind = 'files'; Places = @(
        @{ Dir = (Join-Path $localAppData 'Microsoft\Windows\Explorer'); Recurse = $false; Filter = 'thumbcache_*.db' }) },
    @{ Id = 'crashdumps'; Stage = 'recycle_cache'; Kind = 'files'; Places = @(
        @{ Dir = (Join-Path $localAppData 'CrashDumps'); Recurse = $false; Filter = '*.dmp' },
        @{ Dir = (Join-Path $systemRoot 'Minidump'); Recurse = $false; Filter = '*.dmp' },
        @{ Dir = $systemRoot; Recurse = $false; Filter = 'MEMORY.DMP' }) }
)

try {
    Stage 'prep' 'begin'
    $installerBusy = Test-InstallerBusy
    if ($installerBusy) { Say (Text 'Идёт установка программы: временные папки будут пропущены.' 'A program is being installed: the temp folders are skipped.') }
    foreach ($category in $categories) {
        if ($category.Path) { Say "$($category.Id): $($category.Path)" }
    }
    Stage 'prep' 'end'

    [long]$freed = 0
    foreach ($stage in @('temp_files', 'recycle_cache')) {
        Stage $stage 'begin'
        foreach ($category in @($categories | Where-Object { $_.Stage -eq $stage })) {
            $record = switch ($category.Kind) {
                'aged'    { Clear-Aged $category $installerBusy }
                'recycle' { Clear-Recycle $category }
                default   { Clear-Files $category }
            }
            if ($record.Contains('db')) { $freed += $record.db } elseif ($record.fb -gt $record.ab) { $freed += $record.fb - $record.ab }
            Report $category $record
        }
        Stage $stage 'end'
    }

    Stage 'summary' 'begin'
    Say ((Text 'Освобождено байт: {0}' 'Bytes freed: {0}') -f $freed)
    Evt ([ordered]@{ t = 'clean-summary'; m = 'safe'; cats = $categories.Count })
    Stage 'summary' 'end'
}
catch {
    Say ((Text 'Очистка прервана: {0}' 'The cleanup broke off: {0}') -f $_.Exception.Message)
    exit 20
}

exit 0
