/*
 * Holds the backup settings for the database folder and the invoice XML folder, each with its own
 * interval, on/off flags and last-run time. Defaults come from the property initializers, and
 * Normalizar repairs values read from disk.
 */
namespace DalsaBex.App;

public class AppConfig
{
    public string PastaBackup { get; set; } =
        @"C:\VallaZa\Backup";

    public string CaminhoBancoDados { get; set; } =
    @"C:\VallaZa\WS_DataBase\MySQL\data\workshop_db";

    public int IntervaloHorasBanco { get; set; } = 6;
    public bool GerarBackupBancoNesteComputador { get; set; }
    public bool BackupBancoAutomatico { get; set; }
    public DateTime? UltimoBackupBancoEm { get; set; }
    public bool AutoConfiguracaoServidorAplicada { get; set; }

    public string CaminhoXmlNfe { get; set; } =
        @"C:\VallaZa\Arquivos NFe";

    public int IntervaloHorasXml { get; set; } = 6;

    public bool GerarBackupXmlNesteComputador { get; set; }

    public bool BackupXmlAutomatico { get; set; }

    public DateTime? UltimoBackupXmlEm { get; set; }

    public bool IncluirNFe { get; set; } = true;

    public bool IncluirNFCe { get; set; } = true;

    /// <summary>
    /// Returns an instance with only the initializer defaults, so both automatic flags start false.
    /// </summary>
    public static AppConfig CriarPadrao()
    {
        return new AppConfig();
    }

    /// <summary>
    /// Restores each blank path to its initializer default and clamps both intervals to 1–168
    /// hours, so 0 becomes 1 and 200 becomes 168.
    /// </summary>
    public void Normalizar()
    {
        if (string.IsNullOrWhiteSpace(PastaBackup))
        {
            PastaBackup = @"C:\VallaZa\Backup";
        }

        if (string.IsNullOrWhiteSpace(CaminhoBancoDados))
        {
            CaminhoBancoDados =
            @"C:\VallaZa\WS_DataBase\MySQL\data\workshop_db";
        }

        if (string.IsNullOrWhiteSpace(CaminhoXmlNfe))
        {
            CaminhoXmlNfe = @"C:\VallaZa\Arquivos NFe";
        }

        IntervaloHorasBanco = Math.Clamp(IntervaloHorasBanco, 1, 168);
        IntervaloHorasXml = Math.Clamp(IntervaloHorasXml, 1, 168);
    }
}
