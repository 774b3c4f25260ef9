<#
    LorvoLio Center, module "measure", actions "before" and "compare" (Windows PowerShell 5.1).
    Reads figures of the system load and changes nothing in the system.
    -Mode before:  takes the "before" snapshot (logs\Measure\LorvoLio_Measure_Before.json beside the
                   app) and its text report (LorvoLio_Measure_Before.txt).
    -Mode compare: reads the saved "before" snapshot, takes the "after" snapshot
                   (LorvoLio_Measure_After.json), compares the two (LorvoLio_Measure_Compare.json)
                   and writes the comparison report (LorvoLio_Measure_Compare.txt).
    Each stage prints [LORVOLIO_EVT] stage events; the run ends with one event of type "measure":
    {"v":1,"t":"measure","m":"snapshot"|"compare","ok":0|1,"na":<groups not measured>,"r":<reason>}.
    Exit code 0 when the files were written, 20 when not (no "before" snapshot, files not saved).
    Texts follow the app's language (LORVOLIO_UI_CULTURE); events and files are the same in every language.
#>
param(
    [ValidateSet('before', 'compare')]
    [string]$Mode = 'before'
)

$ErrorActionPreference = 'Continue'
try { [Console]::OutputEncoding = New-Object System.Text.UTF8Encoding($false) } catch { }

$english = "$env:LORVOLIO_UI_CULTURE" -like 'en*'
$inv = [System.Globalization.CultureInfo]::InvariantCulture
$timeFormat = 'yyyy-MM-dd HH:mm:ss'

function Say([string]$Line) { [Console]::Out.WriteLine($Line) }
function Text([string]$Ru, [string]$En) { if ($english) { $En } else { $Ru } }
function Stage([string]$Id, [string]$State) { Say ('[LORVOLIO_EVT] {"v":1,"t":"stage","id":"' + $Id + '","s":"' + $State + '"}') }
function EndEvent([string]$RunMode, [int]$Ok, [int]$Missing, [string]$Reason) {
    $json = '{"v":1,"t":"measure","m":"' + $RunMode + '","ok":' + $Ok + ',"na":' + $Missing
    if ($Reason) { $json += ',"r":"' + $Reason + '"' }
    Say ('[LORVOLIO_EVT] ' + $json + '}')
}

# The app folder is two levels above this script (Modules\measure); the files go to its logs.
$appDir = Split-Path (Split-Path $PSScriptRoot -Parent) -Parent
$measureDir = Join-Path $appDir 'logs\Measure'
$beforePath = Join-Path $measureDir 'LorvoLio_Measure_Before.json'
$afterPath = Join-Path $measureDir 'LorvoLio_Measure_After.json'
$comparePath = Join-Path $measureDir 'LorvoLio_Measure_Compare.json'
$beforeReportPath = Join-Path $measureDir 'LorvoLio_Measure_Before.txt'
$compareReportPath = Join-Path $measureDir 'LorvoLio_Measure_Compare.txt'

# The figures, with the keys and groups of the app's metric table (Services\MeasureReportService.cs).
$metrics = @(
    @{ Key = 'CpuIdleAveragePercent';        Group = 'cpu';           Ru = 'Загрузка процессора в простое, %';     En = 'Idle CPU load, %' },
    @{ Key = 'RamUsedGB';                    Group = 'ram';           Ru = 'Занятая память, ГБ';                   En = 'Used memory, GB' },
    @{ Key = 'RamUsedPercent';               Group = 'ram';           Ru = 'Занятая память, %';                    En = 'Used memory, %' },
    @{ Key = 'ProcessesTotal';               Group = 'processes';     Ru = 'Процессы';                             En = 'Processes' },
    @{ Key = 'ServicesRunning';              Group = 'services';      Ru = 'Работающие службы';                    En = 'Running services' },
    @{ Key = 'ServicesAutoStart';            Group = 'services-auto'; Ru = 'Службы с автозапуском';                En = 'Automatic services' },
    @{ Key = 'TrackedServicesRunning';       Group = 'services';      Ru = 'Отслеживаемые службы, запущено';       En = 'Tracked services running' },
    @{ Key = 'TrackedScheduledTasksEnabled'; Group = 'tasks';         Ru = 'Включённые задания планировщика';      En = 'Enabled scheduled tasks' },
    @{ Key = 'StartupItems';                 Group = 'startup';       Ru = 'Элементы автозагрузки';                En = 'Startup items' },
    @{ Key = 'TrackedAppxCurrentUser';       Group = 'appx-user';     Ru = 'Отслеживаемые приложения пользователя'; En = 'Tracked user apps' },
    @{ Key = 'TrackedAppxProvisioned';       Group = 'appx-prov';     Ru = 'Отслеживаемые подготовленные приложения'; En = 'Tracked provisioned apps' },
    @{ Key = 'AppxCurrentUserTotal';         Group = 'appx-user';     Ru = 'Приложения пользователя (всего)';      En = 'User apps (total)' },
    @{ Key = 'AppxProvisionedTotal';         Group = 'appx-prov';     Ru = 'Подготовленные приложения (всего)';    En = 'Provisioned apps (total)' }
)

# What a lightening mode typically switches off: background services, scheduled tasks and apps.
$trackedServices = @('DiagTrack', 'dmwappushservice', 'SysMain', 'WSearch', 'MapsBroker', 'lfsvc', 'RetailDemo', 'Fax',
    'WerSvc', 'XblAuthManager', 'XblGameSave', 'XboxNetApiSvc', 'XboxGipSvc')
$trackedTasks = @(
    '\Microsoft\Windows\Application Experience\Microsoft Compatibility Appraiser',
    '\Microsoft\Windows\Application Experience\ProgramDataUpdater',
    '\Microsoft\Windows\Autochk\Proxy',
    '\Microsoft\Windows\Customer Experience Improvement Program\Consolidator',
    '\Microsoft\Windows\Customer Experience Improvement Program\UsbCeip',
    '\Microsoft\Windows\DiskDiagnostic\Microsoft-Windows-DiskDiagnosticDataCollector',
    '\Microsoft\Windows\Feedback\Siuf\DmClient',
    '\Microsoft\Windows\Feedback\Siuf\DmClientOnScenarioDownload',
    '\Microsoft\Windows\Maps\MapsToastTask',
    '\Microsoft\Windows\Maps\MapsUpdateTask',
    '\Microsoft\Windows\Windows Error Reporting\QueueReporting'
)
$trackedApps = @('Microsoft.BingNews', 'Microsoft.BingWeather', 'Microsoft.GetHelp', 'Microsoft.Getstarted',
    'Microsoft.MicrosoftOfficeHub', 'Microsoft.MicrosoftSolitaireCollection', 'Microsoft.People', 'Microsoft.SkypeApp',
    'Microsoft.WindowsFeedbackHub', 'Microsoft.WindowsMaps', 'Microsoft.Xbox.TCUI', 'Microsoft.XboxApp',
    'Microsoft.XboxGameOverlay', 'Microsoft.XboxGamingOverlay', 'Microsoft.XboxSpeechToTextOverlay', 'Microsoft.YourPhone',
    'Microsoft.ZuneMusic', 'Microsoft.ZuneVideo', 'Microsoft.549981C3F5F10', 'Clipchamp.Clipchamp', 'MicrosoftTeams')

$cpuSampleCount = 20
$cpuIntervalSeconds = 3

$utf8 = New-Object System.Text.UTF8Encoding($false)
$utf8Bom = New-Object System.Text.UTF8Encoding($true)

function Num($Object, [string]$Name) {
    # A number from a parsed JSON object, or $null; numbers written as text are read invariantly.
    if ($null -eq $Object) { return $null }
    $property = $Object.PSObject.Properties[$Name]
    if ($null -eq $property -or $null -eq $property.Value -or $property.Value -is [bool]) { return $null }
    if ($property.Value -is [string]) {
        $parsed = 0.0
        if ([double]::TryParse($property.Value, [System.Globalization.NumberStyles]::Float, $inv, [ref]$parsed)) { return $parsed }
        return $null
    }
    if ($property.Value -is [ValueType]) { return [double]$property.Value }
    return $null
}

function StartupDisabled([string]$ApprovedKey, [string]$Name) {
    # Windows marks a startup entry switched off in Task Manager with an odd first byte under StartupApproved.
    $item = Get-ItemProperty -LiteralPath $ApprovedKey -Name $Name -ErrorAction SilentlyContinue
    if ($null -eq $item) { return $false }
    $bytes = $item.$Name
    return ($bytes -is [byte[]]) -and $bytes.Length -gt 0 -and (($bytes[0] -band 1) -eq 1)
}

function TakeSnapshot([string]$SnapshotType) {
    $values = [ordered]@{}
    $info = [ordered]@{ SnapshotType = $SnapshotType }
    $missing = New-Object System.Collections.Generic.List[string]

    Stage 'system' 'begin'
    Say (Text 'Сведения о системе…' 'System information…')
    $now = Get-Date
    $info.DateTime = $now.ToString($timeFormat, $inv)
    $isAdmin = $false
    try {
        $principal = New-Object System.Security.Principal.WindowsPrincipal([System.Security.Principal.WindowsIdentity]::GetCurrent())
        $isAdmin = $principal.IsInRole([System.Security.Principal.WindowsBuiltInRole]::Administrator)
    }
    catch { }
    $info.IsAdmin = [bool]$isAdmin
    try {
        $os = Get-CimInstance -ClassName Win32_OperatingSystem -ErrorAction Stop
        $info.BootTime = $os.LastBootUpTime.ToString($timeFormat, $inv)
        $info.UptimeMinutes = [int][Math]::Floor(($now - $os.LastBootUpTime).TotalMinutes)
        $info.WindowsCaption = [string]$os.Caption
        $build = [string]$os.BuildNumber
        $ubr = (Get-ItemProperty -LiteralPath 'HKLM:\SOFTWARE\Microsoft\Windows NT\CurrentVersion' -Name UBR -ErrorAction SilentlyContinue).UBR
        if ($null -ne $ubr) { $build = "$build.$ubr" }
        $info.WindowsBuild = $build
    }
    catch { Say $_.Exception.Message }
    Stage 'system' 'end'

    Stage 'memory' 'begin'
    Say (Text 'Память…' 'Memory…')
    try {
        $os = Get-CimInstance -ClassName Win32_OperatingSystem -ErrorAction Stop
        $totalKb = [double]$os.TotalVisibleMemorySize
        if ($totalKb -le 0) { throw 'TotalVisibleMemorySize = 0' }
        $usedKb = $totalKb - [double]$os.FreePhysicalMemory
        $values.RamUsedGB = [Math]::Round($usedKb / 1MB, 2)
        $values.RamUsedPercent = [Math]::Round(100 * $usedKb / $totalKb, 1)
    }
    catch { $missing.Add('ram'); Say $_.Exception.Message }
    Stage 'memory' 'end'

    Stage 'processes' 'begin'
    Say (Text 'Процессы…' 'Processes…')
    try { $values.ProcessesTotal = @(Get-Process -ErrorAction Stop).Count }
    catch { $missing.Add('processes'); Say $_.Exception.Message }
    Stage 'processes' 'end'

    Stage 'services' 'begin'
    Say (Text 'Службы…' 'Services…')
    try {
        $all = @(Get-CimInstance -ClassName Win32_Service -ErrorAction Stop)
        $values.ServicesRunning = @($all | Where-Object { $_.State -eq 'Running' }).Count
        $values.ServicesAutoStart = @($all | Where-Object { $_.StartMode -eq 'Auto' }).Count
        $values.TrackedServicesRunning = @($all | Where-Object { $trackedServices -contains $_.Name -and $_.State -eq 'Running' }).Count
    }
    catch { $missing.Add('services'); $missing.Add('services-auto'); Say $_.Exception.Message }
    Stage 'services' 'end'

    Stage 'startup' 'begin'
    Say (Text 'Автозагрузка…' 'Startup…')
    try {
        $approved = 'Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved'
        $sources = @(
            @{ Key = 'HKCU:\Software\Microsoft\Windows\CurrentVersion\Run'; Approved = "HKCU:\$approved\Run" },
            @{ Key = 'HKCU:\Software\Wow6432Node\Microsoft\Windows\CurrentVersion\Run'; Approved = "HKCU:\$approved\Run32" },
            @{ Key = 'HKLM:\SOFTWARE\Microsoft\Windows\CurrentVersion\Run'; Approved = "HKLM:\$approved\Run" },
            @{ Key = 'HKLM:\SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Run'; Approved = "HKLM:\$approved\Run32" },
            @{ Folder = [Environment]::GetFolderPath('Startup'); Approved = "HKCU:\$approved\StartupFolder" },
            @{ Folder = [Environment]::GetFolderPath('CommonStartup'); Approved = "HKLM:\$approved\StartupFolder" }
        )
        $count = 0
        foreach ($source in $sources) {
            $names = @()
            if ($source.Key) {
                $key = Get-Item -LiteralPath $source.Key -ErrorAction SilentlyContinue
                if ($key) { $names = @($key.GetValueNames() | Where-Object { $_ }) }
            }
            elseif ($source.Folder -and (Test-Path -LiteralPath $source.Folder)) {
                $names = @(Get-ChildItem -LiteralPath $source.Folder -File -ErrorAction SilentlyContinue |
                    Where-Object { $_.Name -ne 'desktop.ini' } | ForEach-Object { $_.Name })
            }
            foreach ($name in $names) { if (-not (StartupDisabled $source.Approved $name)) { $count++ } }
        }
        $values.StartupItems = $count
    }
    catch { $missing.Add('startup'); Say $_.Exception.Message }
    Stage 'startup' 'end'

    Stage 'apps' 'begin'
    Say (Text 'Приложения Microsoft Store…' 'Microsoft Store apps…')
    try {
        $apps = @(Get-AppxPackage -ErrorAction Stop | Where-Object { -not $_.IsFramework })
        $values.AppxCurrentUserTotal = $apps.Count
        $values.TrackedAppxCurrentUser = @($apps | Where-Object { $trackedApps -contains $_.Name }).Count
    }
    catch { $missing.Add('appx-user'); Say $_.Exception.Message }
    if ($isAdmin) {
        try {
            $provisioned = @(Get-AppxProvisionedPackage -Online -ErrorAction Stop)
            $values.AppxProvisionedTotal = $provisioned.Count
            $values.TrackedAppxProvisioned = @($provisioned | Where-Object { $trackedApps -contains $_.DisplayName }).Count
        }
        catch { $missing.Add('appx-prov'); Say $_.Exception.Message }
    }
    else {
        # Provisioned apps can only be read with administrator rights.
        $missing.Add('appx-prov')
    }
    Stage 'apps' 'end'

    Stage 'tasks' 'begin'
    Say (Text 'Задания планировщика…' 'Scheduled tasks…')
    try {
        $enabled = 0
        foreach ($task in $trackedTasks) {
            $cut = $task.LastIndexOf('\') + 1
            $found = Get-ScheduledTask -TaskPath $task.Substring(0, $cut) -TaskName $task.Substring($cut) -ErrorAction SilentlyContinue
            if ($found -and $found.State -ne 'Disabled') { $enabled++ }
        }
        $values.TrackedScheduledTasksEnabled = $enabled
    }
    catch { $missing.Add('tasks'); Say $_.Exception.Message }
    Stage 'tasks' 'end'

    Stage 'cpu' 'begin'
    Say (Text 'Замер CPU в простое. Не запускайте программы — подождите.' 'Measuring the idle CPU load. Do not start programs; please wait.')
    $samples = New-Object System.Collections.Generic.List[double]
    $method = 'counter'
    try {
        $counter = New-Object System.Diagnostics.PerformanceCounter('Processor', '% Processor Time', '_Total')
        [void]$counter.NextValue()
        for ($i = 1; $i -le $cpuSampleCount; $i++) {
            Start-Sleep -Seconds $cpuIntervalSeconds
            $samples.Add([double]$counter.NextValue())
            Say ("CPU {0}/{1}: {2} %" -f $i, $cpuSampleCount, [Math]::Round($samples[$samples.Count - 1], 1))
        }
        $counter.Dispose()
    }
    catch {
        # The fallback: the same figure from WMI's formatted counters.
        Say $_.Exception.Message
        $samples.Clear()
        $method = 'cim'
        try {
            for ($i = 1; $i -le $cpuSampleCount; $i++) {
                Start-Sleep -Seconds $cpuIntervalSeconds
                $total = Get-CimInstance -ClassName Win32_PerfFormattedData_PerfOS_Processor -Filter "Name='_Total'" -ErrorAction Stop
                $samples.Add([double]$total.PercentProcessorTime)
                Say ("CPU {0}/{1}: {2} %" -f $i, $cpuSampleCount, $samples[$samples.Count - 1])
            }
        }
        catch { $samples.Clear(); Say $_.Exception.Message }
    }
    if ($samples.Count -gt 0) {
        $stats = $samples | Measure-Object -Average -Minimum -Maximum
        $values.CpuIdleAveragePercent = [Math]::Round($stats.Average, 1)
        $info.CpuSampleSeconds = $samples.Count * $cpuIntervalSeconds
        $info.CpuSamples = $samples.Count
        $info.CpuMethod = $method
        $info.CpuMinPercent = [Math]::Round($stats.Minimum, 1)
        $info.CpuMaxPercent = [Math]::Round($stats.Maximum, 1)
    }
    else { $missing.Add('cpu') }
    Stage 'cpu' 'end'

    $snapshot = [ordered]@{}
    foreach ($name in $info.Keys) { $snapshot[$name] = $info[$name] }
    foreach ($name in $values.Keys) { $snapshot[$name] = $values[$name] }
    $snapshot.Unavailable = [string[]]($missing | Select-Object -Unique)
    if ($null -eq $snapshot.Unavailable) { $snapshot.Unavailable = @() }
    return $snapshot
}

function ValueText($Metric, $Value) {
    if ($null -eq $Value) { return (Text 'нет данных' 'no data') }
    return ([double]$Value).ToString('0.##', $inv)
}

function Save([string]$Path, [string]$Content, $Encoding) {
    try {
        if (-not (Test-Path -LiteralPath $measureDir)) { New-Item -ItemType Directory -Path $measureDir -Force | Out-Null }
        [System.IO.File]::WriteAllText($Path, $Content, $Encoding)
        return $true
    }
    catch {
        Say ('[LORVOLIO_WARNING] ' + (Text 'Не удалось сохранить файл: ' 'Could not save the file: ') + $Path)
        Say $_.Exception.Message
        return $false
    }
}

function ReportHead([string]$Title) {
    $lines = New-Object System.Collections.Generic.List[string]
    $lines.Add($Title)
    $lines.Add((Text 'Дата: ' 'Date: ') + (Get-Date).ToString($timeFormat, $inv))
    $lines.Add((Text 'Компьютер: ' 'Computer: ') + $env:COMPUTERNAME)
    return ,$lines
}

if ($Mode -eq 'before') {
    $snapshot = TakeSnapshot 'before'

    Stage 'save' 'begin'
    $saved = Save $beforePath ($snapshot | ConvertTo-Json -Depth 3) $utf8
    if ($saved) {
        $report = ReportHead (Text 'LorvoLio Center — замер «до»' 'LorvoLio Center — the "before" measurement')
        $report.Add('Windows: ' + $snapshot.WindowsCaption + ' (' + $snapshot.WindowsBuild + ')')
        $report.Add((Text 'Работает с включения, мин: ' 'Minutes since start: ') + $snapshot.UptimeMinutes)
        $report.Add('')
        foreach ($metric in $metrics) {
            $value = if (@($snapshot.Unavailable) -contains $metric.Group) { $null } else { $snapshot[$metric.Key] }
            $report.Add((Text $metric.Ru $metric.En) + ': ' + (ValueText $metric $value))
        }
        [void](Save $beforeReportPath ([string]::Join([Environment]::NewLine, $report.ToArray())) $utf8Bom)
        Say ((Text 'Замер «до» сохранён: ' 'The "before" measurement is saved: ') + $beforePath)
    }
    Stage 'save' 'end'

    if (-not $saved) {
        EndEvent 'snapshot' 0 0 'save-failed'
        exit 20
    }
    $notMeasured = @($snapshot.Unavailable).Count
    EndEvent 'snapshot' 1 $notMeasured ''
    exit 0
}

Stage 'load' 'begin'
Say (Text 'Читаем сохранённый замер «до»…' 'Reading the saved "before" measurement…')
$before = $null
if (Test-Path -LiteralPath $beforePath) {
    try { $before = [System.IO.File]::ReadAllText($beforePath) | ConvertFrom-Json } catch { $before = $null }
}
# A file that is not an object, or holds no figure as a number, is no "before" measurement.
if ($before -isnot [System.Management.Automation.PSCustomObject] -or
    @($metrics | Where-Object { $null -ne (Num $before $_.Key) }).Count -eq 0) {
    Say ('[LORVOLIO_ERROR] ' + (Text 'Нет замера «до»: сначала сделайте замер «до».' 'No "before" measurement: take it first.'))
    EndEvent 'compare' 0 0 'no-before'
    exit 20
}
Stage 'load' 'end'

$after = TakeSnapshot 'after'

Stage 'save' 'begin'
$saved = Save $afterPath ($after | ConvertTo-Json -Depth 3) $utf8
Stage 'save' 'end'
if (-not $saved) {
    EndEvent 'compare' 0 0 'save-failed'
    exit 20
}

Stage 'report' 'begin'
Say (Text 'Сравниваем замеры…' 'Comparing the measurements…')
$beforeMissing = @($before.Unavailable | Where-Object { $_ -is [string] })
$afterMissing = @($after.Unavailable)
$rows = New-Object System.Collections.Generic.List[object]
foreach ($metric in $metrics) {
    $b = Num $before $metric.Key
    $a = if ($after.Contains($metric.Key)) { [double]$after[$metric.Key] } else { $null }
    $comparable = ($null -ne $b) -and ($null -ne $a) -and
        ($beforeMissing -notcontains $metric.Group) -and ($afterMissing -notcontains $metric.Group)
    $rows.Add([ordered]@{
        Key = $metric.Key
        Before = $b
        After = $a
        Delta = $(if ($comparable) { [Math]::Round($a - $b, 2) } else { $null })
        Comparable = $comparable
    })
}

$beforeTime = [datetime]::MinValue
$afterTime = [datetime]::MinValue
$seconds = $null
if ([datetime]::TryParseExact([string]$before.DateTime, $timeFormat, $inv, [System.Globalization.DateTimeStyles]::None, [ref]$beforeTime) -and
    [datetime]::TryParseExact([string]$after.DateTime, $timeFormat, $inv, [System.Globalization.DateTimeStyles]::None, [ref]$afterTime)) {
    $seconds = [int]($afterTime - $beforeTime).TotalSeconds
}
$compare = [ordered]@{
    CompareDateTime = (Get-Date).ToString($timeFormat, $inv)
    BeforeDateTime = [string]$before.DateTime
    AfterDateTime = [string]$after.DateTime
    BeforeBootTime = [string]$before.BootTime
    AfterBootTime = [string]$after.BootTime
    SecondsBetween = $seconds
    Metrics = $rows.ToArray()
    BeforeUnavailable = [string[]]$beforeMissing
    AfterUnavailable = [string[]]$afterMissing
}
if ($null -eq $compare.BeforeUnavailable) { $compare.BeforeUnavailable = @() }
if ($null -eq $compare.AfterUnavailable) { $compare.AfterUnavailable = @() }
$saved = Save $comparePath ($compare | ConvertTo-Json -Depth 4) $utf8

if ($saved) {
    $report = ReportHead (Text 'LorvoLio Center — сравнение замеров «до» и «после»' 'LorvoLio Center — the "before" and "after" measurements compared')
    $report.Add((Text 'Замер «до»: ' '"Before": ') + $compare.BeforeDateTime)
    $report.Add((Text 'Замер «после»: ' '"After": ') + $compare.AfterDateTime)
    $restart = Text 'да' 'yes'
    if (-not $compare.BeforeBootTime -or -not $compare.AfterBootTime) { $restart = Text 'не известно' 'unknown' }
    elseif ($compare.BeforeBootTime -eq $compare.AfterBootTime) { $restart = Text 'нет' 'no' }
    $report.Add((Text 'Перезагрузка между замерами: ' 'Restart between the measurements: ') + $restart)
    $report.Add('')
    foreach ($row in $rows) {
        $metric = $metrics | Where-Object { $_.Key -eq $row.Key }
        $line = (Text $metric.Ru $metric.En) + ': '
        if ($row.Comparable) {
            $sign = if ($row.Delta -gt 0) { '+' } else { '' }
            $line += (ValueText $metric $row.Before) + ' → ' + (ValueText $metric $row.After) + ' (' + $sign + (ValueText $metric $row.Delta) + ')'
        }
        else { $line += (Text 'нет данных для сравнения' 'no data to compare') }
        $report.Add($line)
    }
    [void](Save $compareReportPath ([string]::Join([Environment]::NewLine, $report.ToArray())) $utf8Bom)
    Say ((Text 'Сравнение сохранено: ' 'The comparison is saved: ') + $comparePath)
}
Stage 'report' 'end'

if (-not $saved) {
    EndEvent 'compare' 0 0 'save-failed'
    exit 20
}
$notMeasured = @($beforeMissing + $afterMissing | Select-Object -Unique).Count
EndEvent 'compare' 1 $notMeasured ''
exit 0
