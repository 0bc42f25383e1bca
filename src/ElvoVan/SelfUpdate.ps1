# ElvoVan's update helper for Windows PowerShell 5.1, started by SelfUpdater.LaunchHelperAsync.
# It waits for the running Companion to exit, checks the new executable, puts it in place of the old one
# and starts it. On any failure the old program stays where it was.
param(
    [Parameter(Mandatory)] [int] $ParentProcessId,
    [Parameter(Mandatory)] [long] $ParentStarted,
    [Parameter(Mandatory)] [string] $SourcePath,
    [Parameter(Mandatory)] [string] $TargetPath,
    [Parameter(Mandatory)] [string] $ExpectedHash,
    [Parameter(Mandatory)] [string] $ReadyPath,
    [switch] $NoErrorDialog
)

$ErrorActionPreference = 'Stop'
$backup = "$TargetPath.old"
try {
    Set-Content -LiteralPath $ReadyPath -Value 'ready'

    $parent = Get-Process -Id $ParentProcessId -ErrorAction SilentlyContinue
    if ($parent -and $parent.StartTime.ToFileTimeUtc() -eq $ParentStarted) {
        $parent.WaitForExit()
    }

    $hash = (Get-FileHash -LiteralPath $SourcePath -Algorithm SHA256).Hash
    if ($hash -ne $ExpectedHash) {
        throw 'The downloaded Companion does not match its verification hash.'
    }

    Move-Item -LiteralPath $TargetPath -Destination $backup -Force
    try {
        Copy-Item -LiteralPath $SourcePath -Destination $TargetPath -Force
    }
    catch {
        Move-Item -LiteralPath $backup -Destination $TargetPath -Force
        throw
    }
    Remove-Item -LiteralPath $backup -Force

    Start-Process -FilePath $TargetPath
}
catch {
    if (-not $NoErrorDialog) {
        Add-Type -AssemblyName System.Windows.Forms
        [System.Windows.Forms.MessageBox]::Show("ElvoVan could not be updated: $($_.Exception.Message)", 'ElvoVan update') | Out-Null
    }
    exit 1
}
