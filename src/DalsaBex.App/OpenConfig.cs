/*
 * Settings for OPEN mode, serialized as JSON by OpenConfigService: company data, the database to
 * back up and its schedule, and the XML backup options. On save the CNPJ is reduced to digits,
 * PlanoMb becomes 500 unless it is 1024, and both intervals are clamped to 1 to 168 hours.
 * SenhaProtegida holds a Base64 DPAPI blob, not the plain password.
 */
namespace DalsaBex.App;

public sealed class OpenConfig
{
    public string Origem { get; set; } = "OPEN";

    public string RazaoSocial { get; set; } = "";
    public string Cnpj { get; set; } = "";
    public int PlanoMb { get; set; } = 500;

    public string TipoBanco { get; set; } = "MYSQL";
    public string Servidor { get; set; } = "localhost";
    public int Porta { get; set; } = 3306;
    public string Banco { get; set; } = "";
    public string Usuario { get; set; } = "";
    public string SenhaProtegida { get; set; } = "";
    public string ArquivoBanco { get; set; } = "";
    public string ExecutavelBackup { get; set; } = "";
    public bool BackupBancoAutomatico { get; set; } = true;
    public int IntervaloHorasBanco { get; set; } = 6;
    public string PastaBackup { get; set; } = @"C:\DalsaBex\Backup";

    public bool ArmazenaXml { get; set; }
    public string PastaXml { get; set; } = "";
    public bool ProcurarXmlSubpastas { get; set; } = true;
    public bool IncluirNFe { get; set; } = true;
    public bool IncluirNFCe { get; set; } = true;
    public bool BackupXmlAutomatico { get; set; }
    public int IntervaloHorasXml { get; set; } = 12;
    public bool CadastroEnviadoCloud { get; set; }
    public DateTime? CadastroEnviadoEm { get; set; }
}
