/*
 * Plain data record for one backup file awaiting upload. CloudUploadService.EnviarAsync reads its
 * path, name, CNPJ and hash, and rejects the item when any of these is missing.
 */
namespace DalsaBex.Service;

public class BackupItem
{
    public long Id { get; set; }

    public string CaminhoArquivo { get; set; } = "";

    public string NomeArquivo { get; set; } = "";

    public string Cnpj { get; set; } = "";

    public string HashSha256 { get; set; } = "";

    public long TamanhoBytes { get; set; }

    public string Status { get; set; } = "PENDENTE";

    public int Tentativas { get; set; }

    public DateTime CriadoEm { get; set; }

    public DateTime? EnviadoEm { get; set; }

    public string UltimoErro { get; set; } = "";
}
