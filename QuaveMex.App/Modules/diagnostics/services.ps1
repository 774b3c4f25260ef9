<#
    LorvoLio Center, module "diagnostics", action "services" (Windows PowerShell 5.1).
    Reads the state of the key Windows services and changes nothing. Prints the [LORVOLIO_*]
    markers that the app shows as stages, writes a text report to -ReportPath and exits with
    0 (all in order), 10 (some services need attention) or 20 (the services could not be read).
    Texts follow the app's language (LORVOLIO_UI_CULTURE); markers are the same in every language.
#>
param(
    [string]$ReportPath = ''
)

$ErrorActionPreference = 'Continue'
try { [Console]::OutputEncoding = New-Object System.Text.UTF8Encoding($false) } catch { }

$english = "$env:LORVOLIO_UI_CULTURE" -like 'en*'

function Say([string]$Line) { [Console]::Out.WriteLine($Line) }
function Text([string]$Ru, [string]$En) { if ($english) { $En } else { $Ru } }

# MustRun: Windows needs the service running. The others start on demand and only must not be disabled.
$checks = @(
    @{ Name = 'RpcSs';            MustRun = $true  },
    @{ Name = 'EventLog';         MustRun = $true  },
    @{ Name = 'Winmgmt';          MustRun = $true  },
    @{ Name = 'Schedule';         MustRun = $true  },
    @{ Name = 'CryptSvc';         MustRun = $true  },
    @{ Name = 'Dhcp';             MustRun = $true  },
    @{ Name = 'Dnscache';         MustRun = $true  },
    @{ Name = 'NlaSvc';           MustRun = $true  },
    @{ Name = 'mpssvc';           MustRun = $true  },
    @{ Name = 'Audiosrv';         MustRun = $true  },
    @{ Name = 'wuauserv';         MustRun = $false },
    @{ Name = 'BITS';             MustRun = $false },
    @{ Name = 'TrustedInstaller'; MustRun = $false }
)

function StateText([string]$State) {
    switch ($State) {
        'Running' { return (Text 'работает' 'running') }
        'Stopped' { return (Text 'остановлена' 'stopped') }
        default   { return $State }
    }
}

function StartText([string]$Mode) {
    switch ($Mode) {
        'Auto'     { return (Text 'автоматически' 'automatic') }
        'Manual'   { return (Text 'вручную' 'manual') }
        'Disabled' { return (Text 'отключён' 'disabled') }
        default    { return $Mode }
    }
}

Say '[LORVOLIO_STAGE] prep'
Say '[LORVOLIO_PROGRESS] 5'

$services = @{}
$readError = $null
try {
    Get-CimInstance -ClassName Win32_Service -ErrorAction Stop | ForEach-Object { $services[$_.Name] = $_ }
}
catch {
    $readError = $_.Exception.Message
}

if ($readError) {
    Say ('[LORVOLIO_ERROR] ' + (Text 'Не удалось прочитать список служб Windows.' 'Could not read the list of Windows services.'))
    Say $readError
}

Say '[LORVOLIO_STEP_DONE] prep'
Say '[LORVOLIO_STAGE] services'

$rows = New-Object System.Collections.Generic.List[string]
$advice = New-Object System.Collections.Generic.List[string]
$issues = 0

if (-not $readError) {
    $index = 0
    foreach ($check in $checks) {
        $index++
        $name = $check.Name
        $service = $services[$name]
        if ($null -eq $service) {
            $issues++
            $line = (Text "${name}: не найдена" "${name}: not found")
            $advice.Add((Text "Служба $name не найдена. Так бывает после сторонних «оптимизаторов»; проверьте системные файлы (sfc /scannow)." "The $name service was not found. This happens after third-party ""optimizers""; check the system files (sfc /scannow)."))
            Say ('[WARN] ' + $line)
        }
        else {
            $label = "$($service.DisplayName) ($name)"
            $line = "${label}: $(StateText $service.State), " + (Text 'запуск: ' 'start: ') + (StartText $service.StartMode)
            if ($service.StartMode -eq 'Disabled') {
                $issues++
                $advice.Add((Text "Служба «$label» отключена. Откройте «Службы» (services.msc) и верните тип запуска «Автоматически» или «Вручную»." "The service ""$label"" is disabled. Open Services (services.msc) and set its startup type back to Automatic or Manual."))
                Say ('[WARN] ' + $line)
            }
            elseif ($check.MustRun -and $service.State -ne 'Running') {
                $issues++
                $advice.Add((Text "Служба «$label» не запущена. Запустите её в «Службах» (services.msc) или перезагрузите компьютер." "The service ""$label"" is not running. Start it in Services (services.msc) or restart the computer."))
                Say ('[WARN] ' + $line)
            }
            else {
                Say $line
            }
        }

        $rows.Add($line)
        Say ('[LORVOLIO_PROGRESS] ' + [int](10 + 75 * $index / $checks.Count))
    }

    Say '[LORVOLIO_STEP_DONE] services'
}
else {
    Say '[LORVOLIO_STEP_SKIPPED] services|служба недоступна'
}

Say '[LORVOLIO_STAGE] summary'
Say '[LORVOLIO_PROGRESS] 90'

$summary = if ($readError) {
    (Text 'Службы Windows не удалось прочитать: ' 'Windows services could not be read: ') + $readError
}
else {
    (Text "Проверено служб: $($checks.Count), требуют внимания: $issues." "Services checked: $($checks.Count), needing attention: $issues.")
}

if ($ReportPath) {
    $report = New-Object System.Collections.Generic.List[string]
    $report.Add((Text 'LorvoLio Center — проверка служб Windows' 'LorvoLio Center — Windows services check'))
    $report.Add((Text 'Дата: ' 'Date: ') + (Get-Date -Format 'yyyy-MM-dd HH:mm:ss'))
    $report.Add((Text 'Компьютер: ' 'Computer: ') + $env:COMPUTERNAME)
    $report.Add('')
    $report.Add((Text '==== Службы Windows ====' '==== Windows services ===='))
    foreach ($row in $rows) { $report.Add($row) }
    $report.Add('')
    $report.Add((Text '==== Рекомендации ====' '==== Recommendations ===='))
    if ($advice.Count -eq 0 -and -not $readError) {
        $report.Add((Text 'Замечаний нет: ключевые службы Windows в порядке.' 'No remarks: the key Windows services are in order.'))
    }
    foreach ($item in $advice) { $report.Add('• ' + $item) }
    $report.Add('')
    $report.Add((Text '==== Итог ====' '==== Summary ===='))
    $report.Add($summary)
    try {
        [System.IO.File]::WriteAllLines($ReportPath, $report.ToArray(), (New-Object System.Text.UTF8Encoding($true)))
        Say ((Text 'Отчёт сохранён: ' 'Report saved: ') + $ReportPath)
    }
    catch {
        Say ('[LORVOLIO_WARNING] ' + (Text 'Не удалось сохранить отчёт.' 'Could not save the report.'))
        Say $_.Exception.Message
    }
}

Say $summary
Say '[LORVOLIO_STEP_DONE] summary'
Say '[LORVOLIO_PROGRESS] 100'

if ($readError) {
    Say '[LORVOLIO_RESULT] SERVICES_UNREADABLE'
    exit 20
}

Say "[LORVOLIO_RESULT] SERVICES:$($checks.Count)-$issues"
if ($issues -gt 0) { exit 10 }
exit 0
