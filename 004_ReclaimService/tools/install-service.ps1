# Installs the Reclaim service to run reclaim-service.exe --service from the folder above this
# script, starting with Windows, and starts it; with -Remove, stops the service and removes it.
# Windows only, from an elevated PowerShell.
param([switch]$Remove)
$ErrorActionPreference = 'Stop'

if ($Remove) {
    Stop-Service -Name Reclaim
    sc.exe delete Reclaim
    exit $LASTEXITCODE
}

$exe = Join-Path (Split-Path $PSScriptRoot -Parent) 'reclaim-service.exe'
New-Service -Name Reclaim -DisplayName 'Reclaim' -BinaryPathName "`"$exe`" --service" -StartupType Automatic
Start-Service -Name Reclaim
