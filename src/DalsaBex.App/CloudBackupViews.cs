/*
 * Data holders for the backup listing returned by the API, with byte counts also exposed as
 * megabytes.
 */
namespace DalsaBex.App;

public class CloudBackupView
{
    public string Nome { get; set; } = "";
    public long Tamanho { get; set; }
    public DateTime Data { get; set; }
    public string Sha256 { get; set; } = "";

    /// <summary>
    /// Binary megabytes: 1,048,576 bytes gives 1.0 and 5,242,880 gives 5.0.
    /// </summary>
    public double TamanhoMb => Tamanho / 1024d / 1024d;
}

public class CloudStorageInfo
{
    public string Plano { get; set; } = "";
    public long LimiteBytes { get; set; }
    public long UsadoBytes { get; set; }
    public long DisponivelBytes { get; set; }
    public double PercentualUso { get; set; }
    public List<CloudBackupView> Backups { get; set; } = new();

    /// <summary>
    /// Derived on each read from LimiteBytes, so it always matches the stored byte count.
    /// </summary>
    public double LimiteMb => LimiteBytes / 1024d / 1024d;

    public double UsadoMb => UsadoBytes / 1024d / 1024d;

    public double DisponivelMb => DisponivelBytes / 1024d / 1024d;
}
