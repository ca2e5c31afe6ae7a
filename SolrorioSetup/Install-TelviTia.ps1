# Install script that the setup program runs from its unpacked package: copies the program's
# files that lie beside this script into the install folder.
param(
    [string]$InstallDir = $(if ($env:TELVITIA_INSTALL_DIR) { $env:TELVITIA_INSTALL_DIR }
        elseif ($env:LOCALAPPDATA) { Join-Path $env:LOCALAPPDATA 'Programs\TelviTia' }
        else { Join-Path $HOME '.local/share/TelviTia' })
)
$ErrorActionPreference = 'Stop'
try {
    $source = Join-Path $PSScriptRoot 'app'
    if (-not (Test-Path (Join-Path $source 'telvitia.exe'))) { throw "The package holds no telvitia.exe." }
    New-Item -ItemType Directory -Force -Path $InstallDir | Out-Null
    Copy-Item -Path (Join-Path $source '*') -Destination $InstallDir -Recurse -Force
    Write-Host "TelviTia installed in $InstallDir"
    exit 0
}
catch {
    Write-Error "Install failed: $($_.Exception.Message)" -ErrorAction Continue
    exit 1
}
