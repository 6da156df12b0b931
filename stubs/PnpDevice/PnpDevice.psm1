# Stand-in for the Windows device inventory (module PnpDevice), which PowerShell lacks off Windows.
# Get-PnpDevice returns one smart card reader per name in CARD_READERS (separated by ';'), none
# when it is unset.
function Get-PnpDevice {
    [CmdletBinding()]
    param([string]$Class, [switch]$PresentOnly)
    if ($Class -ne 'SmartCardReader' -or -not $env:CARD_READERS) { return }
    foreach ($name in $env:CARD_READERS.Split(';')) {
        [pscustomobject]@{ FriendlyName = $name; Class = 'SmartCardReader' }
    }
}
