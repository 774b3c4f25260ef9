<#
    LorvoLio Center, module "light-windows", action "restore" (Windows PowerShell 5.1).
    Stages: guard (the snapshot "basic" saved exists and belongs to this computer and user), then
    registry, services, tasks and startup put back from it. Without a snapshot the values "basic"
    changes return to the Windows defaults where possible. A snapshot that was restored in full is
    set aside, so the next "basic" saves a new one.
    Exits with 0, or 20 when the snapshot is unusable or nothing could be restored.
#>

. (Join-Path $PSScriptRoot 'common.ps1')

Say ('LorvoLio Light Windows: ' + (Text 'восстановление настроек' 'restoring the settings'))
Say '[LORVOLIO_PROGRESS] 2'

# snap: 1 the snapshot is used, 0 there is none, -1 it is unusable.
$totals = [ordered]@{ ok = 0; info = 0; warn = 0; err = 0; snap = -1 }
$startupCode = 'STARTUP_RESTORE_NONE'

function Finish([int]$ExitCode) {
    $summary = [ordered]@{ t = 'summary'; m = 'restore'; upd = 'na' }
    foreach ($name in @($totals.Keys)) { $summary[$name] = $totals[$name] }
    Evt $summary
    $notDone = $totals.warn + $totals.err
    if ($totals.snap -eq 1 -and $notDone -eq 0) {
        try {
            Move-Item -LiteralPath $SnapshotPath -Destination (Join-Path $SnapshotDir ('snapshot-restored-' + (Get-Date -Format 'yyyyMMdd-HHmmss') + '.json')) -ErrorAction Stop
        }
        catch { Say ('[LORVOLIO_WARNING] ' + (Text 'Не удалось переместить использованный снимок.' 'Could not set the used snapshot aside.')) }
    }
    Say "[LORVOLIO_RESULT] $startupCode"
    Say "[LORVOLIO_RESULT] LIGHT_RESTORE:$($totals.ok)-$notDone"
    Say '[LORVOLIO_PROGRESS] 100'
    exit $ExitCode
}

function Restored([string]$What, [hashtable]$Stage) {
    Say ((Text 'Восстановлено: ' 'Restored: ') + $What)
    $Stage.ok++; $totals.ok++
}

function Same([hashtable]$Stage) { $Stage.info++; $totals.info++ }

function NotRestored([string]$Kind, [string]$Name, [string]$Location, [string]$Reason, [hashtable]$Stage) {
    Item $Kind 'failed' $Name $Location $Reason $true
    Say ((Text 'Не восстановлено: ' 'Not restored: ') + "$Name ($Reason)")
    $Stage.warn++; $totals.warn++
}

# Writes the saved value back and reads it again: '' when it holds, else why it did not.
function RestoreValue($Entry) {
    try {
        WriteValue $Entry.hive $Entry.path $Entry.name $Entry
        if (-not (SameValue (ReadValue $Entry.hive $Entry.path $Entry.name) $Entry)) { return 'not-kept' }
        return ''
    }
    catch {
        Say $_.Exception.Message
        if (IsAccessDenied $_) { return 'access-denied' } else { return 'other' }
    }
}

# ---------------------------------------------------------------- guard

StageBegin 'guard' (Text 'Проверка перед восстановлением' 'Check before restoring')
$snapshot = $null
if (Test-Path -LiteralPath $SnapshotPath) {
    $problem = $null
    try {
        $snapshot = ReadSnapshot
        if (-not (SnapshotFits $snapshot)) { $problem = Text 'Снимок настроек сделан на другом компьютере или другим пользователем.' 'The settings snapshot belongs to another computer or user.' }
    }
    catch {
        Say $_.Exception.Message
        $problem = Text 'Снимок настроек не удалось прочитать.' 'The settings snapshot could not be read.'
    }
    if ($problem) {
        Say ('[LORVOLIO_ERROR] ' + $problem + ' ' + (Text 'Ничего не изменено.' 'Nothing was changed.'))
        StageEnd 'guard' @{ err = 1 }
        $totals.err++
        Finish 20
    }
    $totals.snap = 1
    Say ((Text 'Снимок настроек от ' 'Settings snapshot of ') + $snapshot.created + ': ' + $SnapshotPath)
    StageEnd 'guard' @{ ok = 1 }
    $registry = @($snapshot.registry | Where-Object { $_ })
    $services = @($snapshot.services | Where-Object { $_ })
    $tasks = @($snapshot.tasks | Where-Object { $_ })
    $startup = @($snapshot.startup | Where-Object { $_ })
}
else {
    Say (Text 'Снимок настроек не найден: возвращаем значения Windows по умолчанию, где это возможно.' 'No settings snapshot found: returning the Windows defaults where possible.')
    $totals.snap = 0
    StageEnd 'guard' @{ info = 1 }
    $registry = @($BasicPolicies | ForEach-Object { @{ id = $_.Id; hive = $_.Hive; path = $_.Path; name = $_.Name; exists = $false } })
    $services = @($BasicServices | ForEach-Object { @{ id = $_.Id; name = $_.Name; start = $_.Default } })
    $tasks = @($BasicTasks | ForEach-Object { @{ id = $_.Id; path = $_.Path; name = $_.Name; enabled = $true } })
    $startup = @()
}
Say '[LORVOLIO_PROGRESS] 10'

# ---------------------------------------------------------------- registry

StageBegin 'registry' (Text 'Параметры Windows' 'Windows settings')
$stage = @{ ok = 0; info = 0; warn = 0; err = 0 }
foreach ($entry in $registry) {
    if (SameValue (ReadValue $entry.hive $entry.path $entry.name) $entry) { Same $stage; continue }
    $reason = RestoreValue $entry
    if ($reason) { NotRestored 'setting' $entry.id 'registry' $reason $stage } else { Restored $entry.id $stage }
}
StageEnd 'registry' $stage
Say '[LORVOLIO_PROGRESS] 40'

# ---------------------------------------------------------------- services

StageBegin 'services' (Text 'Службы' 'Services')
$stage = @{ ok = 0; info = 0; warn = 0; err = 0 }
foreach ($entry in $services) {
    $start = ReadServiceStart $entry.name
    if ($null -eq $start) { continue }
    if ($start -eq $entry.start) { Same $stage; continue }
    $code = SetServiceStart $entry.name $entry.start
    if ($code -eq 0 -and (ReadServiceStart $entry.name) -eq $entry.start) {
        if ($entry.start -in @('auto', 'delayed-auto')) { Start-Service -Name $entry.name -ErrorAction SilentlyContinue }
        Restored $entry.name $stage
    }
    else {
        $reason = if ($code -eq 5) { 'access-denied' } elseif ($code -eq 0) { 'not-kept' } else { 'other' }
        NotRestored 'setting' $entry.id 'service' $reason $stage
    }
}
StageEnd 'services' $stage
Say '[LORVOLIO_PROGRESS] 60'

# ---------------------------------------------------------------- tasks

StageBegin 'tasks' (Text 'Задания планировщика' 'Scheduled tasks')
$stage = @{ ok = 0; info = 0; warn = 0; err = 0 }
foreach ($entry in $tasks) {
    $task = @{ Path = $entry.path; Name = $entry.name }
    $enabled = ReadTaskEnabled $task
    if ($null -eq $enabled) { continue }
    if ($enabled -eq [bool]$entry.enabled) { Same $stage; continue }
    $reason = ''
    try {
        SetTaskEnabled $task ([bool]$entry.enabled)
        if ((ReadTaskEnabled $task) -ne [bool]$entry.enabled) { $reason = 'not-kept' }
    }
    catch {
        $reason = if (IsAccessDenied $_) { 'access-denied' } else { 'other' }
        Say $_.Exception.Message
    }
    if ($reason) { NotRestored 'setting' $entry.id 'task' $reason $stage } else { Restored ($entry.path + $entry.name) $stage }
}
StageEnd 'tasks' $stage
Say '[LORVOLIO_PROGRESS] 80'

# ---------------------------------------------------------------- startup

StageBegin 'startup' (Text 'Автозагрузка' 'Startup')
$stage = @{ so = 0; sf = 0; ok = 0; info = 0; warn = 0; err = 0 }
foreach ($entry in $startup) {
    if (SameValue (ReadValue $entry.hive $entry.path $entry.name) $entry) { Same $stage; continue }
    $reason = RestoreValue $entry
    if ($reason) { NotRestored $entry.item $entry.name $entry.location $reason $stage; $stage.sf++ } else { Restored $entry.name $stage }
}
StageEnd 'startup' $stage
if ($startup.Count -gt 0) {
    $startupCode = if ($stage.sf -eq 0) { "STARTUP_RESTORED:$($stage.ok)" } else { "STARTUP_RESTORE_PARTIAL:$($stage.ok)-$($stage.ok + $stage.sf)" }
}
Say '[LORVOLIO_PROGRESS] 95'

$notDone = $totals.warn + $totals.err
Say (Text "Восстановлено: $($totals.ok), уже совпадало: $($totals.info), не восстановлено: $notDone." "Restored: $($totals.ok), already matched: $($totals.info), not restored: $notDone.")
if ($totals.ok -eq 0 -and $notDone -gt 0) { Finish 20 }
Finish 0
