<#
.SYNOPSIS
Inspects a clan database that Clan Wars has latched for economic recovery, and releases it.

.DESCRIPTION
The clan database (BepInEx/ClanWars/<world>.clans.json) is sealed at every save by <database>.economy-seal:
its schema, world, ledger generation and the SHA-256 (Base64) of the file's bytes. When the server finds the
database and its seal disagree, the file recovered from its .bak, or the primary missing beside its .bak, it
writes the reason into <database>.economy-recovery and refuses clan changes until an operator releases it.

Inspect (the default) prints the sentinel's reason, the seal, the database's schema, world, generation and
SHA-256, and which of them disagree. -Release puts the .bak back when the primary is missing (or can't be read
as a clan database), seals the database as it now stands and removes the sentinel. Run it with the server stopped.

.EXAMPLE
dotnet pwsh tools/economy_release.ps1 host-data/BepInEx/ClanWars/Midgard.clans.json
dotnet pwsh tools/economy_release.ps1 host-data/BepInEx/ClanWars/Midgard.clans.json -Release
#>
param(
    [Parameter(Mandatory = $true, Position = 0)][string]$Database,
    [switch]$Release
)
$ErrorActionPreference = 'Stop'
$Database = [IO.Path]::GetFullPath($Database)
$sealPath = "$Database.economy-seal"
$recoveryPath = "$Database.economy-recovery"
$backupPath = "$Database.bak"

# The database's clan store, or $null when the file is missing or isn't a clan database.
function Read-Store([string]$path) {
    if (-not (Test-Path -LiteralPath $path)) { return $null }
    try { $store = [IO.File]::ReadAllText($path) | ConvertFrom-Json } catch { return $null }
    if ($null -eq $store -or $null -eq $store.clans) { return $null }
    return $store
}

function Get-Sha256([string]$path) {
    [Convert]::ToBase64String([Security.Cryptography.SHA256]::HashData([IO.File]::ReadAllBytes($path)))
}

if ($Release) {
    if ($null -eq (Read-Store $Database)) {
        if ($null -eq (Read-Store $backupPath)) { throw "Neither $Database nor its .bak can be read as a clan database; nothing to release." }
        Copy-Item -LiteralPath $backupPath -Destination $Database -Force
        Write-Output "Put the backup back: $backupPath -> $Database"
    }
    $store = Read-Store $Database
    # The seal in the form EconomySeal.Build writes it.
    $seal = [ordered]@{ schema = [int]$store.version; world = [long]$store.ledgerWorld; generation = [string]$store.ledgerGeneration; sha256 = (Get-Sha256 $Database) }
    [IO.File]::WriteAllText($sealPath, ($seal | ConvertTo-Json -Compress))
    Write-Output "Sealed: $($seal | ConvertTo-Json -Compress)"
    if (Test-Path -LiteralPath $recoveryPath) { Remove-Item -LiteralPath $recoveryPath; Write-Output "Removed the recovery sentinel." }
    Write-Output "Released. Start the server to load the database."
    exit 0
}

Write-Output "Database: $Database"
if (Test-Path -LiteralPath $recoveryPath) { Write-Output "Recovery sentinel: $([IO.File]::ReadAllText($recoveryPath).Trim())" }
else { Write-Output "Recovery sentinel: none" }

$seal = $null
if (Test-Path -LiteralPath $sealPath) {
    Write-Output "Seal: $([IO.File]::ReadAllText($sealPath).Trim())"
    try { $seal = [IO.File]::ReadAllText($sealPath) | ConvertFrom-Json } catch { Write-Output "  (the seal can't be read)" }
} else { Write-Output "Seal: missing" }

$store = Read-Store $Database
if (-not (Test-Path -LiteralPath $Database)) { Write-Output "Database: missing$(if (Test-Path -LiteralPath $backupPath) { '; its .bak is there (-Release puts it back)' })"; exit 0 }
if ($null -eq $store) { Write-Output "Database: can't be read as a clan database$(if ($null -ne (Read-Store $backupPath)) { '; its .bak can (-Release puts it back)' })"; exit 0 }
$hash = Get-Sha256 $Database
Write-Output "Database: schema $($store.version), world $($store.ledgerWorld), generation $($store.ledgerGeneration), sha256 $hash"
if ($null -eq $seal) { exit 0 }

# An interrupted save leaves an intent: the file may be the state it names next.
$next = $seal.nextSha256 -and $seal.nextSha256 -eq $hash
$sealedSchema = if ($next) { $seal.nextSchema } else { $seal.schema }
$disagree = @()
if ([int]$sealedSchema -ne [int]$store.version) { $disagree += "schema (seal $sealedSchema, database $($store.version))" }
if ([long]$seal.world -ne [long]$store.ledgerWorld) { $disagree += "world (seal $($seal.world), database $($store.ledgerWorld))" }
if ([string]$seal.generation -ne [string]$store.ledgerGeneration) { $disagree += "generation (seal $($seal.generation), database $($store.ledgerGeneration))" }
if (-not $next -and $seal.sha256 -ne $hash) { $disagree += "sha256 (seal $($seal.sha256), database $hash)" }
if ($disagree.Count -eq 0) { Write-Output "The database agrees with its seal." }
else { Write-Output "Disagree: $($disagree -join '; ')" }
