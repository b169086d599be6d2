using System.Security.Cryptography;

namespace DalsaBex.App;

// APIs do .NET moderno que o App usa e que o net48 (e o Polyfill) não têm.
internal static class CompatibilidadeNet48
{
    /// <summary>
    /// Runs the synchronous ComputeHash on a pool thread so callers can await it. The stream is
    /// read on that thread, and the call cannot be cancelled.
    /// </summary>
    extension(HashAlgorithm algoritmo)
    {
        public Task<byte[]> ComputeHashAsync(Stream stream) =>
            Task.Run(() => algoritmo.ComputeHash(stream));
    }

    extension(string)
    {
        // Lets string.Concat(span, string) compile on net48. The span is copied into a new string
        // before the concatenation.
        public static string Concat(ReadOnlySpan<char> inicio, string fim) =>
            inicio.ToString() + fim;
    }

    extension(FolderBrowserDialog dialogo)
    {
        // No net48 o diálogo não usa a descrição como título: a descrição aparece dentro dele.
        public bool UseDescriptionForTitle
        {
            set { }
        }
    }
}
