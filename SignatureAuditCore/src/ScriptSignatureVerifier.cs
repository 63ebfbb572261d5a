/*
 * Checks a script's Authenticode signature by running Windows PowerShell's
 * Get-AuthenticodeSignature in a child process and parsing its compact JSON output into a
 * SignatureResult. Verify blocks on the async work and turns any exception into an Unverifiable
 * result that carries the exception message. The timestamp time is always left null, and the
 * returned message says so.
 */
using System.Diagnostics; using System.Text; using System.Text.Json;
namespace SignatureAudit.Core;
/// <summary>
/// Holds no state; each call starts its own PowerShell process. A missing PowerShell, a nonzero
/// exit code, a timeout or malformed JSON all end as an Unverifiable result with empty signer
/// fields.
/// </summary>
public static class ScriptSignatureVerifier
{ public static SignatureResult Verify(string path){try{return VerifyAsync(path,CancellationToken.None).GetAwaiter().GetResult();}catch(Exception x){return new SignatureResult(SignatureState.Unverifiable,"", "",null,"",null,null,x.Message);}}
 /// <summary>
 /// The path travels as Base64 UTF-8 inside the script, and the script travels as Base64 UTF-16LE
 /// for -EncodedCommand, so characters in the path need no escaping. The System folder's
 /// powershell.exe is preferred; otherwise the bare name is looked up on PATH. Both output streams
 /// are read at the same time so a full pipe cannot stall the child. After 30 seconds the process
 /// tree is killed and the cancellation is rethrown. Valid maps to Valid, NotSigned to Unsigned,
 /// HashMismatch or NotTrusted to Invalid, and anything else to Unverifiable. An empty Expires
 /// fails TryParse and leaves expires null.
 /// </summary>
 private static async Task<SignatureResult>VerifyAsync(string path,CancellationToken ct){var encoded=Convert.ToBase64String(Encoding.UTF8.GetBytes(path));var command="[Console]::OutputEncoding=[Text.UTF8Encoding]::new($false);$p=[Text.Encoding]::UTF8.GetString([Convert]::FromBase64String('"+encoded+"'));$s=Get-AuthenticodeSignature -LiteralPath $p -ErrorAction Stop;[pscustomobject]@{State=[string]$s.Status;Signer=[string]$s.SignerCertificate.Subject;Issuer=[string]$s.SignerCertificate.Issuer;TSA=[string]$s.TimeStamperCertificate.Subject;Expires=$(if($s.SignerCertificate){$s.SignerCertificate.NotAfter.ToUniversalTime().ToString('o')}else{''});Message=[string]$s.StatusMessage}|ConvertTo-Json -Compress";var encodedCommand=Convert.ToBase64String(Encoding.Unicode.GetBytes(command));var powershell=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System),"WindowsPowerShell","v1.0","powershell.exe");if(!File.Exists(powershell))powershell="powershell.exe";using var process=Process.Start(new ProcessStartInfo(powershell){ArgumentList={"-NoProfile","-NonInteractive","-EncodedCommand",encodedCommand},CreateNoWindow=true,UseShellExecute=false,RedirectStandardOutput=true,RedirectStandardError=true,StandardOutputEncoding=Encoding.UTF8,StandardErrorEncoding=Encoding.UTF8})??throw new InvalidOperationException("Nelze spustit PowerShell.");var stdout=process.StandardOutput.ReadToEndAsync(ct);var stderr=process.StandardError.ReadToEndAsync(ct);using var timeout=CancellationTokenSource.CreateLinkedTokenSource(ct);timeout.CancelAfter(TimeSpan.FromSeconds(30));try{await process.WaitForExitAsync(timeout.Token);}catch(OperationCanceledException){if(!process.HasExited)process.Kill(true);throw;}if(process.ExitCode!=0)throw new InvalidOperationException("PowerShell: "+(await stderr).Trim());using var document=JsonDocument.Parse(await stdout);var root=document.RootElement;var state=root.GetProperty("State").GetString()??"UnknownError";var signatureState=state switch{"Valid"=>SignatureState.Valid,"NotSigned"=>SignatureState.Unsigned,"HashMismatch" or "NotTrusted"=>SignatureState.Invalid,_=>SignatureState.Unverifiable};DateTimeOffset? expires=null;if(DateTimeOffset.TryParse(root.GetProperty("Expires").GetString(),out var parsed))expires=parsed;return new SignatureResult(signatureState,root.GetProperty("Signer").GetString()??"",root.GetProperty("Issuer").GetString()??"",null,root.GetProperty("TSA").GetString()??"",null,expires,root.GetProperty("Message").GetString()+" Čas TSA nelze tímto API spolehlivě vyčíst; nevykazujeme odhad.");}
}
