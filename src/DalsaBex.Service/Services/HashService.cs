using System.Security.Cryptography;

namespace DalsaBex.Service;

public class HashService
{
    public async Task<string> CalcularSha256Async(
        string caminhoArquivo,
        CancellationToken cancellationToken = default)
    {
        await using var stream = new FileStream(
            caminhoArquivo,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read);

        var hash = await SHA256.HashDataAsync(stream, cancellationToken);

        return Convert.ToHexString(hash);
    }
}
