/*
 * Picks a usable X509 certificate for a configured CNPJ and runs a caller-supplied operation with
 * it. ExecuteAsync first searches the current account's CurrentUser and LocalMachine personal
 * stores. If nothing qualifies and the process runs as SYSTEM, it impersonates each user session
 * token obtained from DFeUserSessions, repeats the search, and runs the operation under that same
 * impersonation. Find accepts a certificate only if it matches the configured thumbprint (or, when
 * none is set, the CNPJ), is inside its validity window, and proves its RSA private key with a
 * sign/verify round trip. Every rejection reason goes into a shared diagnostics list that becomes
 * the exception text when nothing is found.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Win32.SafeHandles;
using System.Text.RegularExpressions;

namespace DalsaBex.Service.DFe;

public sealed class DFeCertificateService
{
    public async Task<T> ExecuteAsync<T>(DFeConfig cfg, Func<X509Certificate2, Task<T>> operation)
    {
        var diagnostics = new List<string>();
        using var identity = System.Security.Principal.WindowsIdentity.GetCurrent();
        // The found certificate is disposed when this method returns, after the awaited operation,
        // so the operation must not keep it beyond its task.
        using var own = Find(cfg, diagnostics);
        if (own != null) return await operation(own);
        // Other users' stores are searched only when running as SYSTEM; any other account gets an
        // explanatory note in the diagnostics instead.
        if (identity.IsSystem)
        {
            foreach (var sessionId in DFeUserSessions.Enumerate(diagnostics))
            {
                using var token = DFeUserSessions.OpenToken(sessionId, diagnostics);
                if (token is null) continue;
                // Find runs impersonated so that CurrentUser resolves to that session's store. The
                // operation is also impersonated so private key use happens as the same user. The
                // first session that yields a certificate wins, and later sessions are not tried.
                var cert = System.Security.Principal.WindowsIdentity.RunImpersonated(token, () => Find(cfg, diagnostics));
                if (cert != null) using (cert) return await System.Security.Principal.WindowsIdentity.RunImpersonatedAsync(token, () => operation(cert));
            }
        }
        else diagnostics.Add("Busca em outros usuários requer serviço LocalSystem. A conta atual acessa seus próprios certificados e os da máquina.");
        throw new InvalidOperationException($"Nenhum certificado utilizável para CNPJ {OnlyDigits(cfg.Cnpj)}. Conta: {identity.Name}.{Environment.NewLine}{string.Join(Environment.NewLine, diagnostics)}{Environment.NewLine}Para certificado do usuário, mantenha sua sessão Windows conectada. Para operação sem login, importe o PFX com chave privada em Computador Local/Pessoal e conceda leitura da chave à conta do serviço. Arquivos .cer não contêm chave privada.");
    }
    /// <summary>
    /// Returns a fresh copy of the valid match with the latest NotAfter, or null. A CNPJ that does
    /// not reduce to 14 digits throws ArgumentException, which ExecuteAsync does not catch.
    /// </summary>
    private static X509Certificate2? Find(DFeConfig cfg, List<string> diagnostics)
    {
        var cnpj = OnlyDigits(cfg.Cnpj);
        if (cnpj.Length != 14) throw new ArgumentException("CNPJ inválido para seleção do certificado DF-e.");
        var thumbprint = NormalizeThumbprint(cfg.CertThumbprint);
        var matches = new List<X509Certificate2>();
        using var identity = System.Security.Principal.WindowsIdentity.GetCurrent();
        try
        {
            // Matches from both locations are pooled and ranked only by NotAfter, so this order
            // affects just the order of diagnostics.
            foreach (var location in new[] { StoreLocation.CurrentUser, StoreLocation.LocalMachine })
            {
                var origin = $"{identity.Name}/{location}/Pessoal";
                try
                {
                    using var store = new X509Store(StoreName.My, location);
                    store.Open(OpenFlags.OpenExistingOnly);
                    var certs = store.Certificates;
                    diagnostics.Add($"[{origin}] total={certs.Count}");
                    foreach (var cert in certs)
                    {
                        try
                        {
                            // A configured thumbprint takes precedence over CNPJ matching. Both
                            // sides are normalized, so "ab cd" and "ABCD" compare equal.
                            var thumbprintOk = thumbprint.Length > 0 ? NormalizeThumbprint(cert.Thumbprint) == thumbprint : MatchesCnpj(cert, cnpj);
                            if (!thumbprintOk)
                            {
                                diagnostics.Add($"[{origin}] {cert.Thumbprint}: {(thumbprint.Length > 0 ? "thumbprint diferente do configurado" : "CNPJ diferente ou ausente")}");
                                continue;
                            }
                            // Validity and key failures are thrown as CryptographicException so
                            // the catch below records them for this certificate and moves on to
                            // the next.
                            if (DateTime.Now < cert.NotBefore || DateTime.Now > cert.NotAfter) throw new CryptographicException($"fora da validade ({cert.NotBefore:dd/MM/yyyy} a {cert.NotAfter:dd/MM/yyyy})");
                            if (!cert.HasPrivateKey) throw new CryptographicException("sem chave privada associada; importe o PFX completo");
                            using var privateKey = cert.GetRSAPrivateKey();
                            if (privateKey is null) throw new CryptographicException("chave privada RSA indisponível");
                            // Signing a random 32-byte challenge and verifying it with the
                            // certificate's public key proves the private key is usable by this
                            // account and actually belongs to this certificate.
                            var challenge = RandomNumberGenerator.GetBytes(32);
                            var signature = privateKey.SignData(challenge, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                            using var publicKey = cert.GetRSAPublicKey();
                            if (publicKey is null || !publicKey.VerifyData(challenge, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)) throw new CryptographicException("chave privada não corresponde ao certificado");
                            // A copy is kept because the enumerated certificate is disposed in the
                            // finally block.
                            matches.Add(new X509Certificate2(cert));
                        }
                        catch (Exception ex) when (ex is CryptographicException or System.Formats.Asn1.AsnContentException or UnauthorizedAccessException)
                        {
                            diagnostics.Add($"[{origin}] {cert.Thumbprint}: {ex.Message} (0x{ex.HResult:X8}). Verifique permissões da chave e provedor/token.");
                        }
                        finally { cert.Dispose(); }
                    }
                }
                catch (Exception ex) when (ex is CryptographicException or System.Security.SecurityException or UnauthorizedAccessException) { diagnostics.Add($"[{origin}] erro ao ler repositório: {ex.Message}"); }
            }
            // The selected entry is copied because the finally block disposes every element of
            // matches, including the selected one.
            var selected = matches.OrderByDescending(x => x.NotAfter).FirstOrDefault();
            return selected is null ? null : new X509Certificate2(selected);
        }
        finally { foreach (var cert in matches) cert.Dispose(); }
    }
    /// <summary>
    /// Searches Subject Alternative Name extensions for an otherName entry with OID 2.16.76.1.3.3
    /// and compares the digits of its value with cnpj. The first such entry decides the result,
    /// even when it does not match. The Subject is scanned for a standalone 14-digit run only when
    /// no such entry exists.
    /// </summary>
    internal static bool MatchesCnpj(X509Certificate2 cert, string cnpj)
    {
        foreach (var ext in cert.Extensions)
        {
            if (ext.Oid?.Value != "2.5.29.17") continue;
            var reader = new System.Formats.Asn1.AsnReader(ext.RawData, System.Formats.Asn1.AsnEncodingRules.DER);
            var names = reader.ReadSequence();
            while (names.HasData)
            {
                var tagged = new System.Formats.Asn1.Asn1Tag(System.Formats.Asn1.TagClass.ContextSpecific, 0, true);
                // Entries other than otherName ([0], constructed) are consumed whole so the reader
                // advances to the next name.
                if (!names.PeekTag().HasSameClassAndValue(tagged)) { names.ReadEncodedValue(); continue; }
                // An otherName with a different OID has already been read out of names, so
                // continue moves on to the next entry.
                var other = names.ReadSequence(tagged); if (other.ReadObjectIdentifier() != "2.16.76.1.3.3") continue;
                var value = other.ReadSequence(tagged);
                // An octet-string value is decoded as ASCII; any other tag is read as the
                // character string type its tag names.
                var text = value.PeekTag().HasSameClassAndValue(System.Formats.Asn1.Asn1Tag.PrimitiveOctetString)
                    ? System.Text.Encoding.ASCII.GetString(value.ReadOctetString())
                    : value.ReadCharacterString((System.Formats.Asn1.UniversalTagNumber)value.PeekTag().TagValue);
                return OnlyDigits(text) == cnpj;
            }
        }
        // The lookarounds require exactly 14 digits, so a longer digit run cannot match by
        // containing the CNPJ.
        return Regex.Matches(cert.Subject ?? "", @"(?<![0-9])[0-9]{14}(?![0-9])").Any(match => match.Value == cnpj);
    }
    private static string OnlyDigits(string? value) => new((value ?? "").Where(c => c is >= '0' and <= '9').ToArray());
    private static string NormalizeThumbprint(string? value) => new((value ?? "").Where(Uri.IsHexDigit).Select(char.ToUpperInvariant).ToArray());
}
