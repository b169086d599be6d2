// Stand-in do DPAPI do Windows (System.Security.Cryptography.ProtectedData), compilado no
// DalsaBex.App e no DalsaBex.Service só quando não são compilados no Windows.
// Os dados são protegidos com AES-CBC e HMAC-SHA256 sob uma chave aleatória guardada em arquivo:
// LocalMachine: CommonApplicationData/VallaZa/DalsaBex/.dpapi-maquina.key
// CurrentUser:  ApplicationData/DalsaBex/.dpapi-usuario.key do usuário
// para que cada programa leia o que o outro protegeu na mesma máquina.
namespace System.Security.Cryptography;

/// <summary>
/// Protect returns a 16-byte IV, then the AES-CBC ciphertext, then an HMAC-SHA256 over both. Both
/// keys are derived from a per-scope master key file mixed with optionalEntropy, and Unprotect
/// checks the MAC before decrypting.
/// </summary>
public enum DataProtectionScope
{
    CurrentUser = 0,
    LocalMachine = 1
}

public static class ProtectedData
{
    private static readonly object Trava = new();

    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        if (userData is null)
            throw new ArgumentNullException(nameof(userData));

        var (chaveCifra, chaveMac) = ObterChaves(scope, optionalEntropy);

        using var aes = Aes.Create();
        aes.Key = chaveCifra;
        aes.GenerateIV();

        byte[] cifrado;
        using (var enc = aes.CreateEncryptor())
            cifrado = enc.TransformFinalBlock(userData, 0, userData.Length);

        var corpo = new byte[aes.IV.Length + cifrado.Length];
        Buffer.BlockCopy(aes.IV, 0, corpo, 0, aes.IV.Length);
        Buffer.BlockCopy(cifrado, 0, corpo, aes.IV.Length, cifrado.Length);

        using var hmac = new HMACSHA256(chaveMac);
        var mac = hmac.ComputeHash(corpo);

        var resultado = new byte[corpo.Length + mac.Length];
        Buffer.BlockCopy(corpo, 0, resultado, 0, corpo.Length);
        Buffer.BlockCopy(mac, 0, resultado, corpo.Length, mac.Length);
        return resultado;
    }

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        if (encryptedData is null)
            throw new ArgumentNullException(nameof(encryptedData));

        if (encryptedData.Length < 16 + 16 + 32)
            throw new CryptographicException("Dados protegidos inválidos.");

        var (chaveCifra, chaveMac) = ObterChaves(scope, optionalEntropy);

        var tamanhoCorpo = encryptedData.Length - 32;
        using var hmac = new HMACSHA256(chaveMac);
        var esperado = hmac.ComputeHash(encryptedData, 0, tamanhoCorpo);

        var diferenca = 0;
        for (var i = 0; i < 32; i++)
            diferenca |= esperado[i] ^ encryptedData[tamanhoCorpo + i];

        if (diferenca != 0)
            throw new CryptographicException("Os dados não foram protegidos por esta máquina ou foram alterados.");

        using var aes = Aes.Create();
        aes.Key = chaveCifra;
        var iv = new byte[16];
        Buffer.BlockCopy(encryptedData, 0, iv, 0, 16);
        aes.IV = iv;

        using var dec = aes.CreateDecryptor();
        return dec.TransformFinalBlock(encryptedData, 16, tamanhoCorpo - 16);
    }

    private static (byte[] Cifra, byte[] Mac) ObterChaves(DataProtectionScope scope, byte[]? entropia)
    {
        var mestra = LerOuCriarChave(scope);

        using var hmac = new HMACSHA256(mestra);
        var extra = entropia ?? Array.Empty<byte>();

        var cifra = hmac.ComputeHash(Concatenar(new byte[] { 1 }, extra));
        var mac = hmac.ComputeHash(Concatenar(new byte[] { 2 }, extra));
        return (cifra, mac);
    }

    private static byte[] Concatenar(byte[] a, byte[] b)
    {
        var r = new byte[a.Length + b.Length];
        Buffer.BlockCopy(a, 0, r, 0, a.Length);
        Buffer.BlockCopy(b, 0, r, a.Length, b.Length);
        return r;
    }

    /// <summary>
    /// Unlike Windows DPAPI, whose keys come from the system and the user's credentials, the key
    /// here is 32 random bytes kept in a file. A file of any other length is replaced.
    /// </summary>
    private static byte[] LerOuCriarChave(DataProtectionScope scope)
    {
        var caminho = scope == DataProtectionScope.LocalMachine
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "VallaZa", "DalsaBex", ".dpapi-maquina.key")
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DalsaBex", ".dpapi-usuario.key");

        lock (Trava)
        {
            if (File.Exists(caminho))
            {
                var existente = File.ReadAllBytes(caminho);
                if (existente.Length == 32)
                    return existente;
            }

            Directory.CreateDirectory(Path.GetDirectoryName(caminho)!);

            var nova = new byte[32];
            using (var rng = RandomNumberGenerator.Create())
                rng.GetBytes(nova);

            var temporario = caminho + "." + Guid.NewGuid().ToString("N") + ".tmp";
            File.WriteAllBytes(temporario, nova);

            try
            {
                // Outro processo pode ter criado a chave no mesmo instante: fica a primeira.
                File.Move(temporario, caminho);
            }
            catch (IOException)
            {
                File.Delete(temporario);
                return File.ReadAllBytes(caminho);
            }

            return nova;
        }
    }
}
