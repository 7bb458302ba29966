# Applies a staged Vae Meter update. UpdateInstaller writes this script and install-plan.json into
# updates\install-<id> and starts it with the plan's SHA-256. The script answers in ready.json
# (the meter waits for it before it exits), waits for the meter to exit, copies the staged files,
# writes updates\last-install-status.json for UpdateCompletionNotice and starts the meter again.
param(
    [Parameter(Mandatory = $true)][string]$PlanPath,
    [Parameter(Mandatory = $true)][string]$ExpectedPlanSha256
)

$ErrorActionPreference = 'Stop'
$utf8 = New-Object System.Text.UTF8Encoding $false
$sha256 = [System.Security.Cryptography.SHA256]::Create()

function Write-JsonFile([string]$Path, [hashtable]$Value) {
    # Written aside then moved, so a reader never sees half a file.
    $temporary = $Path + '.tmp'
    [System.IO.File]::WriteAllText($temporary, (ConvertTo-Json $Value -Compress), $utf8)
    Move-Item -LiteralPath $temporary -Destination $Path -Force
}

function Get-Sha256Hex([byte[]]$Bytes) {
    return [System.BitConverter]::ToString($sha256.ComputeHash($Bytes)).Replace('-', '')
}

$readyPath = Join-Path (Split-Path -Parent $PlanPath) 'ready.json'
try {
    # The plan is read once: the bytes hashed are the bytes parsed.
    $planBytes = [System.IO.File]::ReadAllBytes($PlanPath)
    if ((Get-Sha256Hex $planBytes) -ne $ExpectedPlanSha256) { throw "Le plan de mise à jour a changé ; le compteur reste ouvert." }
    $plan = $utf8.GetString($planBytes) | ConvertFrom-Json
    if ($plan.schemaVersion -ne 1) { throw "Plan de mise à jour inconnu ; le compteur reste ouvert." }
    $statusPath = Join-Path $plan.dataRoot 'updates\last-install-status.json'
    # The same mutex as UpdateInstaller.PreparePlan: one update at a time per install folder.
    $mutexName = 'Local\VaeMeter.Update.' + (Get-Sha256Hex ([System.Text.Encoding]::UTF8.GetBytes($plan.installDirectory.ToUpperInvariant())))
    $mutex = New-Object System.Threading.Mutex -ArgumentList $false, $mutexName
    try { $owned = $mutex.WaitOne(0) } catch [System.Threading.AbandonedMutexException] { $owned = $true }
    if (-not $owned) { throw "Une mise à jour est déjà en cours pour cette installation." }
    # A process that reuses the meter's id but started at another time is not the meter.
    $parent = Get-Process -Id $plan.parentProcessId -ErrorAction SilentlyContinue
    if ($null -ne $parent -and $parent.StartTime.ToUniversalTime().Ticks -ne $plan.parentStartedAtTicks) { $parent = $null }
}
catch {
    Write-JsonFile $readyPath @{ success = $false; message = $_.Exception.Message }
    exit 1
}

Write-JsonFile $readyPath @{ success = $true; message = 'Prêt' }
try {
    if ($null -ne $parent -and -not $parent.WaitForExit(120000)) {
        # The meter is still open: nothing is replaced and no second meter is started.
        Write-JsonFile $statusPath @{ success = $false; version = $plan.version; message = "Le compteur ne s'est pas fermé." }
        exit 1
    }

    $replaced = @()
    try {
        foreach ($file in $plan.files) {
            $relative = $file.path.Replace('/', '\')
            $source = Join-Path $plan.stagingDirectory $relative
            # The staged executable replaces the running one, whatever its name.
            if ($file.path -ceq 'VaeMeter.exe') { $destination = $plan.executablePath } else { $destination = Join-Path $plan.installDirectory $relative }
            New-Item -ItemType Directory -Force -Path (Split-Path -Parent $destination) | Out-Null
            if (Test-Path -LiteralPath $destination) {
                Copy-Item -LiteralPath $destination -Destination ($destination + '.vae-backup') -Force
                $replaced += $destination
            }
            Copy-Item -LiteralPath $source -Destination $destination -Force
        }
    }
    catch {
        # Puts back every file already replaced, so the meter restarts as it was.
        foreach ($destination in $replaced) { Copy-Item -LiteralPath ($destination + '.vae-backup') -Destination $destination -Force }
        throw
    }
    finally {
        foreach ($destination in $replaced) { Remove-Item -LiteralPath ($destination + '.vae-backup') -Force -ErrorAction SilentlyContinue }
    }
    Write-JsonFile $statusPath @{ success = $true; version = $plan.version; message = 'Mise à jour installée.' }
}
catch {
    Write-JsonFile $statusPath @{ success = $false; version = $plan.version; message = $_.Exception.Message }
}
finally {
    $mutex.ReleaseMutex()
}

# Started again with the scope and data folder it had.
Start-Process -FilePath $plan.executablePath -WorkingDirectory $plan.installDirectory -ArgumentList @('--scope', $plan.scope, '--data-dir', ('"' + $plan.dataRoot + '"'))
