# Stand-in for Windows' Get-AuthenticodeSignature (module Microsoft.PowerShell.Security), which
# PowerShell on Linux lacks. Takes only -LiteralPath. Verification is handed on to
# `osslsigncode verify`: trust anchors come from the file in WINTRUST_CA_FILE (for the signer and
# the timestamp authority alike), else osslsigncode's default, the system bundle. Revocation is NOT
# checked (no CRL or OCSP). Its output maps to Status: exit code 0 is Valid, no signature
# NotSigned, a digest mismatch HashMismatch, a chain to an unknown root NotTrusted, anything else
# UnknownError with osslsigncode's messages. Status is text, not the SignatureStatus enum, and the
# object carries only Status, StatusMessage, SignerCertificate and TimeStamperCertificate; the
# certificates are read from the signature that `osslsigncode extract-signature` gives.
function Get-AuthenticodeSignature {
    [CmdletBinding()]
    param([Parameter(Mandatory)][string]$LiteralPath)

    $trust = if ($env:WINTRUST_CA_FILE) { '-CAfile', $env:WINTRUST_CA_FILE, '-TSA-CAfile', $env:WINTRUST_CA_FILE } else { @() }
    $lines = @(& osslsigncode verify -ignore-crl -in $LiteralPath @trust 2>&1 | ForEach-Object { "$_".Trim() })
    $verified = $LASTEXITCODE -eq 0
    $text = $lines -join "`n"
    if ($verified) { $status = 'Valid'; $message = 'Podpis byl ověřen.' }
    elseif ($text -match 'No signature found|has no signature') { $status = 'NotSigned'; $message = 'Soubor není digitálně podepsán.' }
    elseif ($text -match 'MISMATCH') { $status = 'HashMismatch'; $message = 'Obsah souboru byl po podpisu změněn: hash souboru nesouhlasí s hashem v podpisu.' }
    elseif ($text -match 'Error: (unable to get local issuer certificate|self-signed certificate)') { $status = 'NotTrusted'; $message = 'Řetěz certifikátů končí kořenovým certifikátem, kterému se nedůvěřuje.' }
    else {
        $status = 'UnknownError'
        $message = ($lines | Where-Object { $_ -match 'error|fail|unrecognized|unsupported' -and $_ -notmatch '^[0-9A-F]+:error:' -and $_ -ne 'Failed' } | Select-Object -Unique) -join ' '
    }

    $signer = $null
    $timeStamper = $null
    if ($status -ne 'NotSigned') {
        # osslsigncode does not overwrite, so the name must not exist yet.
        $file = Join-Path ([IO.Path]::GetTempPath()) ([guid]::NewGuid().ToString('N') + '.p7')
        try {
            $null = & osslsigncode extract-signature -in $LiteralPath -out $file 2>&1
            if ($LASTEXITCODE -eq 0) {
                $cms = [Security.Cryptography.Pkcs.SignedCms]::new()
                $cms.Decode([IO.File]::ReadAllBytes($file))
                $info = $cms.SignerInfos[0]
                $signer = $info.Certificate
                # The RFC 3161 token (Microsoft's unsigned attribute) or else a countersignature.
                $token = $info.UnsignedAttributes | Where-Object { $_.Oid.Value -eq '1.3.6.1.4.1.311.3.3.1' } | Select-Object -First 1
                if ($token) {
                    $tsa = [Security.Cryptography.Pkcs.SignedCms]::new()
                    $tsa.Decode($token.Values[0].RawData)
                    $timeStamper = $tsa.SignerInfos[0].Certificate
                }
                elseif ($info.CounterSignerInfos.Count -gt 0) { $timeStamper = $info.CounterSignerInfos[0].Certificate }
            }
        }
        finally { Remove-Item -LiteralPath $file -ErrorAction Ignore }
    }

    [pscustomobject]@{
        Status = $status
        StatusMessage = $message
        SignerCertificate = $signer
        TimeStamperCertificate = $timeStamper
    }
}
