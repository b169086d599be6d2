namespace DalsaBex.Service;

public class InstalacaoInfo
{
    public string InstalacaoId { get; set; } = "";

    public string TokenInstalacao { get; set; } = "";

    public DateTime CriadoEm { get; set; }
}
