/*
 * Decides whether a path names a compressed backup, first by the lower-cased ending of its file
 * name and then, in AssinaturaCompativel, by comparing the file's first bytes with the signature
 * tied to that ending. Both checks rely on ExtensoesPermitidas, and FiltroExibicao repeats the
 * same endings as display text.
 */
namespace DalsaBex.Service;

/// <summary>
/// Política única para seleção e validação de arquivos compactados de backup.
/// </summary>
public static class ArchiveFilePolicy
{
    /// <summary>
    /// Endings are matched against the whole lower-cased file name, so ".tar.gz" names also match
    /// ".gz". An ending added here without a branch in AssinaturaCompativel passes the name check
    /// but always fails the signature check.
    /// </summary>
    private static readonly string[] ExtensoesPermitidas =
    {
        ".zip", ".7z", ".rar", ".tar", ".tgz", ".tar.gz", ".gz", ".bz2", ".xz", ".zst"
    };

    public static bool EhArquivoBackupCompactado(string caminho)
    {
        string nome = System.IO.Path.GetFileName(caminho).ToLowerInvariant();
        return System.Linq.Enumerable.Any(ExtensoesPermitidas, nome.EndsWith);
    }

    public static bool AssinaturaCompativel(string caminho)
    {
        if (!EhArquivoBackupCompactado(caminho) || !System.IO.File.Exists(caminho))
        {
            return false;
        }

        string nome = System.IO.Path.GetFileName(caminho).ToLowerInvariant();
        // Only the first 512 bytes are read, and the deepest check, for ".tar", needs 262 of them.
        byte[] dados = new byte[512];
        int lidos;
        try
        {
            using (System.IO.FileStream fs = new System.IO.FileStream(
                caminho,
                System.IO.FileMode.Open,
                System.IO.FileAccess.Read,
                System.IO.FileShare.Read))
            {
                lidos = fs.Read(dados, 0, dados.Length);
            }
        }
        catch
        {
            // Any error opening or reading the file returns false instead of throwing. This
            // includes a file another process holds open for writing, which FileShare.Read cannot
            // share.
            return false;
        }

        // Compares byte i of the buffer with byte i of the signature, starting at offset 0. A
        // 3-byte file named "a.zip" has lidos 3, below the 4 signature bytes, so the check fails.
        bool Sig(params byte[] assinatura)
        {
            return lidos >= assinatura.Length && System.Linq.Enumerable.All(
                System.Linq.Enumerable.Select(assinatura, (b, i) => dados[i] == b),
                x => x);
        }

        if (nome.EndsWith(".zip"))
        {
            return Sig(0x50, 0x4B, 0x03, 0x04) || Sig(0x50, 0x4B, 0x05, 0x06) || Sig(0x50, 0x4B, 0x07, 0x08);
        }

        if (nome.EndsWith(".7z"))
        {
            return Sig(0x37, 0x7A, 0xBC, 0xAF, 0x27, 0x1C);
        }

        if (nome.EndsWith(".rar"))
        {
            return Sig(0x52, 0x61, 0x72, 0x21, 0x1A, 0x07);
        }

        if (nome.EndsWith(".tgz") || nome.EndsWith(".tar.gz") || nome.EndsWith(".gz"))
        {
            return Sig(0x1F, 0x8B);
        }

        if (nome.EndsWith(".bz2"))
        {
            return Sig(0x42, 0x5A, 0x68);
        }

        if (nome.EndsWith(".xz"))
        {
            return Sig(0xFD, 0x37, 0x7A, 0x58, 0x5A, 0x00);
        }

        if (nome.EndsWith(".zst"))
        {
            return Sig(0x28, 0xB5, 0x2F, 0xFD);
        }

        if (nome.EndsWith(".tar"))
        {
            // This signature starts at offset 257 rather than 0, so any file shorter than 262
            // bytes fails.
            return lidos >= 262
                && dados[257] == 0x75
                && dados[258] == 0x73
                && dados[259] == 0x74
                && dados[260] == 0x61
                && dados[261] == 0x72;
        }

        return false;
    }

    public static string FiltroExibicao =>
        "Backups compactados (*.zip;*.7z;*.rar;*.tar;*.tgz;*.tar.gz;*.gz;*.bz2;*.xz;*.zst)";
}
