<#
    LorvoLio Center, module "light-windows", action "basic" (Windows PowerShell 5.1).
    Stages: snapshot (the current values of everything this action may change), policies (Windows
    ads, tips and extra telemetry: registry values, the telemetry service and tasks) and startup
    (unneeded programs turned off at sign-in). A value Windows refuses to change is reported as
    restricted; a change Windows does not keep is reported as not confirmed.
    Exits with 0, or 20 when the snapshot could not be saved or nothing could be changed.
#>

. (Join-Path $PSScriptRoot 'common.ps1')

Say ('LorvoLio Light Windows: ' + (Text 'базовое облегчение' 'basic lightening'))
Say '[LORVOLIO_PROGRESS] 2'

$totals = [ordered]@{ ok = 0; info = 0; warn = 0; err = 0; pol = 0; polc = 0; svc = 0; svcc = 0; task = 0; taskc = 0;
    appx = 0; appxf = 0; ps = 0; sod = 0; sf = 0; snap = 0; rs = 0 }

function Finish([int]$ExitCode) {
    $summary = [ordered]@{ t = 'summary'; m = 'basic'; upd = 'na' }
    foreach ($name in @($totals.Keys)) { $summary[$name] = $totals[$name] }
    Evt $summary
    $committed = $totals.polc + $totals.svcc + $totals.taskc + $totals.sod
    $notDone = $totals.warn + $totals.err + ($totals.pol - $totals.polc) + ($totals.svc - $totals.svcc) + ($totals.task - $totals.taskc)
    Say "[LORVOLIO_RESULT] LIGHT_BASIC:$committed-$notDone"
    Say '[LORVOLIO_PROGRESS] 100'
    exit $ExitCode
}

function Restricted([string]$Id, [string]$Location, [hashtable]$Stage) {
    Item 'setting' 'restricted' $Id $Location 'access-denied' $true
    Say ((Text 'Защищено системой, оставлено как есть: ' 'Protected by the system, left unchanged: ') + $Id)
    $Stage.rs++; $totals.rs++
}

function Failed([string]$Id, [string]$Location, [string]$Reason, [hashtable]$Stage, [bool]$CountAsWarning) {
    Item 'setting' 'failed' $Id $Location $Reason $true
    Say ((Text 'Не изменено: ' 'Not changed: ') + "$Id ($Reason)")
    if ($CountAsWarning) { $Stage.warn++; $totals.warn++ }
}

# ---------------------------------------------------------------- snapshot

StageBegin 'snapshot' (Text 'Снимок настроек' 'Settings snapshot')
$entries = @(FindStartupEntries)
$snapshot = $null
$kept = $false
try {
    if (Test-Path -LiteralPath $SnapshotPath) {
        $previous = ReadSnapshot
        # A snapshot from an earlier run is kept, so the restore goes back to the state before the
        # first lightening; what it does not hold yet is added below.
        if (SnapshotFits $previous) {
            $kept = $true
            $snapshot = [ordered]@{ version = 1; created = $previous.created; machine = $previous.machine; user = $previous.user;
                registry = @($previous.registry | Where-Object { $_ }); services = @($previous.services | Where-Object { $_ });
                tasks = @($previous.tasks | Where-Object { $_ }); startup = @($previous.startup | Where-Object { $_ }) }
        }
    }
    if ($null -eq $snapshot) {
        $snapshot = [ordered]@{ version = 1; created = (Get-Date).ToString('s'); machine = (MachineGuid); user = (UserSid);
            registry = @(); services = @(); tasks = @(); startup = @() }
    }

    foreach ($policy in $BasicPolicies) {
        if (@($snapshot.registry | Where-Object { $_.hive -eq $policy.Hive -and $_.path -eq $policy.Path -and $_.name -eq $policy.Name }).Count -gt 0) { continue }
        $value = ReadValue $policy.Hive $policy.Path $policy.Name
        $snapshot.registry += @{ id = $policy.Id; hive = $policy.Hive; path = $policy.Path; name = $policy.Name; exists = $value.exists; kind = $value.kind; data = $value.data }
    }
    foreach ($service in $BasicServices) {
        if (@($snapshot.services | Where-Object { $_.name -eq $service.Name }).Count -gt 0) { continue }
        $start = ReadServiceStart $service.Name
        if ($null -ne $start) { $snapshot.services += @{ id = $service.Id; name = $service.Name; start = $start } }
    }
    foreach ($task in $BasicTasks) {
        if (@($snapshot.tasks | Where-Object { $_.path -eq $task.Path -and $_.name -eq $task.Name }).Count -gt 0) { continue }
        $enabled = ReadTaskEnabled $task
        if ($null -ne $enabled) { $snapshot.tasks += @{ id = $task.Id; path = $task.Path; name = $task.Name; enabled = $enabled } }
    }
    foreach ($entry in $entries) {
        $location = $entry.Location
        if (@($snapshot.startup | Where-Object { $_.location -eq $location.Token -and $_.name -eq $entry.Name }).Count -gt 0) { continue }
        $value = ReadValue $location.Hive (ApprovedPath $location) $entry.Name
        $snapshot.startup += @{ name = $entry.Name; location = $location.Token; item = $location.Item; hive = $location.Hive;
            path = (ApprovedPath $location); exists = $value.exists; kind = $value.kind; data = $value.data }
    }

    WriteSnapshot $snapshot
}
catch {
    Say ('[LORVOLIO_ERROR] ' + (Text 'Не удалось сохранить снимок настроек; ничего не изменено.' 'Could not save the settings snapshot; nothing was changed.'))
    Say $_.Exception.Message
    StageEnd 'snapshot' @{ err = 1 }
    $totals.err++
    Finish 20
}

$totals.snap = 1
if ($kept) {
    Say ((Text 'Сохранён снимок от ' 'Kept the snapshot of ') + $snapshot.created + ': ' + $SnapshotPath)
    StageEnd 'snapshot' @{ info = 1 }
}
else {
    Say ((Text 'Снимок настроек сохранён: ' 'Settings snapshot saved: ') + $SnapshotPath)
    StageEnd 'snapshot' @{ ok = 1 }
}
Say '[LORVOLIO_PROGRESS] 15'

# ---------------------------------------------------------------- policies

StageBegin 'policies' (Text 'Настройки и телеметрия' 'Settings and telemetry')
$stage = @{ pc = 0; sc = 0; tc = 0; rs = 0; ok = 0; info = 0; warn = 0; err = 0 }

foreach ($policy in $BasicPolicies) {
    $target = @{ exists = $true; kind = 'DWord'; data = $policy.Value }
    if (SameValue (ReadValue $policy.Hive $policy.Path $policy.Name) $target) { $stage.info++; $totals.info++; continue }
    try { WriteValue $policy.Hive $policy.Path $policy.Name $target }
    catch {
        if (IsAccessDenied $_) { Restricted $policy.Id 'registry' $stage } else { Say $_.Exception.Message; Failed $policy.Id 'registry' 'other' $stage $true }
        continue
    }
    $totals.pol++
    if (SameValue (ReadValue $policy.Hive $policy.Path $policy.Name) $target) {
        $stage.pc++; $stage.ok++; $totals.polc++; $totals.ok++
        Say ((Text 'Изменено: ' 'Changed: ') + $policy.Id)
    }
    else { Failed $policy.Id 'registry' 'not-kept' $stage $false }
}

foreach ($service in $BasicServices) {
    $start = ReadServiceStart $service.Name
    if ($null -eq $start) { continue }
    if ($start -eq $service.Start) { $stage.info++; $totals.info++; continue }
    $code = SetServiceStart $service.Name $service.Start
    if ($code -eq 5) { Restricted $service.Id 'service' $stage; continue }
    if ($code -ne 0) { Failed $service.Id 'service' 'other' $stage $true; continue }
    $totals.svc++
    if ((ReadServiceStart $service.Name) -eq $service.Start) {
        Stop-Service -Name $service.Name -Force -ErrorAction SilentlyContinue
        $stage.sc++; $stage.ok++; $totals.svcc++; $totals.ok++
        Say ((Text 'Служба отключена: ' 'Service disabled: ') + $service.Name)
    }
    else { Failed $service.Id 'service' 'not-kept' $stage $false }
}

foreach ($task in $BasicTasks) {
    $enabled = ReadTaskEnabled $task
    if ($null -eq $enabled) { continue }
    if (-not $enabled) { $stage.info++; $totals.info++; continue }
    try { SetTaskEnabled $task $false }
    catch {
        if (IsAccessDenied $_) { Restricted $task.Id 'task' $stage } else { Say $_.Exception.Message; Failed $task.Id 'task' 'other' $stage $true }
        continue
    }
    $totals.task++
    if ((ReadTaskEnabled $task) -eq $false) {
        $stage.tc++; $stage.ok++; $totals.taskc++; $totals.ok++
        Say ((Text 'Задание отключено: ' 'Task disabled: ') + $task.Path + $task.Name)
    }
    else { Failed $task.Id 'task' 'not-kept' $stage $false }
}

StageEnd 'policies' $stage
Say '[LORVOLIO_PROGRESS] 60'

# ---------------------------------------------------------------- startup

StageBegin 'startup' (Text 'Автозагрузка' 'Startup')
$stage = @{ so = 0; sf = 0; ok = 0; info = 0; warn = 0; err = 0 }

foreach ($entry in $entries) {
    $location = $entry.Location
    $path = ApprovedPath $location
    if (IsDisabledValue (ReadValue $location.Hive $path $entry.Name)) { $stage.info++; $totals.info++; continue }
    $backedUp = @($snapshot.startup | Where-Object { $_.location -eq $location.Token -and $_.name -eq $entry.Name }).Count -gt 0
    $reason = ''
    if (-not $backedUp) { $reason = 'backup-failed' }
    else {
        try {
            WriteValue $location.Hive $path $entry.Name (DisabledValue)
            if (-not (IsDisabledValue (ReadValue $location.Hive $path $entry.Name))) { $reason = 'not-kept' }
        }
        catch {
            $reason = if (IsAccessDenied $_) { 'access-denied' } else { 'other' }
            Say $_.Exception.Message
        }
    }

    if ($reason) {
        Item $location.Item 'failed' $entry.Name $location.Token $reason $backedUp
        Say ((Text 'Не отключено в автозагрузке: ' 'Not turned off at startup: ') + $entry.Name)
        $stage.sf++; $stage.warn++; $totals.sf++; $totals.warn++
    }
    else {
        Item $location.Item 'disabled' $entry.Name $location.Token '' $true
        Say ((Text 'Отключено в автозагрузке: ' 'Turned off at startup: ') + $entry.Name)
        $stage.so++; $stage.ok++; $totals.sod++; $totals.ok++
    }
}

StageEnd 'startup' $stage
Say '[LORVOLIO_PROGRESS] 95'

$committed = $totals.polc + $totals.svcc + $totals.taskc + $totals.sod
$problems = $totals.warn + $totals.err + ($totals.pol - $totals.polc) + ($totals.svc - $totals.svcc) + ($totals.task - $totals.taskc)
Say ((Text "Изменено: $committed, требуют внимания: $problems, защищено системой: $($totals.rs)." "Changed: $committed, needing attention: $problems, protected by the system: $($totals.rs)."))
if ($committed -eq 0 -and $problems -gt 0) { Finish 20 }
Finish 0
