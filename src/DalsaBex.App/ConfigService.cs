/*
 * Loads and saves AppConfig as JSON in the machine-wide data folder. On the first load, or when a
 * stored file lacks the auto-configuration mark, it checks whether the database server files exist
 * on this machine and, if they do, turns on local automatic database backups. The mark then stops
 * the check from repeating. Saving normalizes the config first and writes through a temporary
 * file.
 */
namespace DalsaBex.App;

using System.Text.Json;

public class ConfigService
{
    private readonly string _pastaBase = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "VallaZa",
        "DalsaBex");

    private string ArquivoConfig => Path.Combine(_pastaBase, "config.json");

    public string CaminhoArquivo => ArquivoConfig;

    public async Task<AppConfig> CarregarAsync()
    {
        Directory.CreateDirectory(_pastaBase);

        var padrao = AppConfig.CriarPadrao();
        // On first run the defaults, with the detection result applied, are written at once so
        // later loads read the file.
        if (!File.Exists(ArquivoConfig))
        {
            var servidorLocal = DetectarServidorBancoLocal();
            padrao.AutoConfiguracaoServidorAplicada = true;
            padrao.GerarBackupBancoNesteComputador = servidorLocal;
            padrao.BackupBancoAutomatico = servidorLocal;
            await SalvarAsync(padrao);
            return padrao;
        }

        try
        {
            var json = await File.ReadAllTextAsync(ArquivoConfig);

            var config = JsonSerializer.Deserialize<AppConfig>(json, new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            });

            if (config == null)
            {
                throw new InvalidDataException("Configuração inválida.");
            }

            // Normalizing before detection keeps blank paths and out-of-range intervals from a
            // hand-edited file out of the returned object.
            config.Normalizar();
            if (!config.AutoConfiguracaoServidorAplicada)
            {
                var servidorLocal = DetectarServidorBancoLocal();
                config.AutoConfiguracaoServidorAplicada = true;
                // Detection only ever turns the flags on; on a machine without the server files,
                // the values from the file are kept.
                if (servidorLocal)
                {
                    config.GerarBackupBancoNesteComputador = true;
                    config.BackupBancoAutomatico = true;
                }

                // Se não gravar, vale a configuração lida (e não a padrão); a detecção se repete na próxima carga.
                try
                {
                    await SalvarAsync(config);
                }
                catch (IOException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }
            }

            return config;
        }
        catch
        {
            return padrao;
        }
    }

    public async Task SalvarAsync(AppConfig config)
    {
        Directory.CreateDirectory(_pastaBase);

        config.Normalizar();

        var json = JsonSerializer.Serialize(config, new JsonSerializerOptions
        {
            WriteIndented = true
        });

        // Writing to a side file and then moving it over the target means an interrupted write
        // leaves the previous config intact.
        var tmp = ArquivoConfig + ".tmp";

        await File.WriteAllTextAsync(tmp, json);

        File.Move(tmp, ArquivoConfig, true);
    }

    /// <summary>
    /// True only when the data directory and both server executables are present; any exception
    /// during the check counts as false.
    /// </summary>
    private static bool DetectarServidorBancoLocal()
    {
        try
        {
            const string pastaMySql = @"C:\VallaZa\WS_DataBase\MySQL";
            var diretorioDados = Path.Combine(pastaMySql, "data", "workshop_db");
            var mysqld = Path.Combine(pastaMySql, "bin", "mysqld.exe");
            var mysqldump = Path.Combine(pastaMySql, "bin", "mysqldump.exe");

            return Directory.Exists(diretorioDados) &&
                   File.Exists(mysqld) &&
                   File.Exists(mysqldump);
        }
        catch
        {
            return false;
        }
    }
}
