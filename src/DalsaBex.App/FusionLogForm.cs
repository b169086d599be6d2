namespace DalsaBex.App;

/// <summary>
/// Log do VallaZa Fusion (iFood / 99Food) em tempo real: os arquivos fusion-*.log da pasta Logs.
/// </summary>
public sealed class FusionLogForm : LogForm
{
    public FusionLogForm()
        : base("Log Fusion - iFood / 99Food - DalsaBex")
    {
    }

    protected override bool ArquivoDoLog(string nomeArquivo)
    {
        return nomeArquivo.StartsWith("fusion-", StringComparison.OrdinalIgnoreCase);
    }
}
