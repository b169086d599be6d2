/*
 * Loads the service settings from config.json in the machine-wide application data folder and
 * creates the file with defaults when it is absent. A read failure does not throw: the last
 * settings loaded successfully are returned, or fresh defaults if none have loaded yet.
 */
using System.Text.Json;

namespace DalsaBex.Service;

public class ConfigService
{
    private readonly ILogger<ConfigService> _logger;

    private readonly string _pastaBase;
    private readonly string _arquivoConfig;

    /// <summary>
    /// Cached so a failed read can fall back to it; set only after a successful load or after
    /// defaults are created.
    /// </summary>
    private ServiceConfig? _ultimaConfiguracaoValida;

    public ConfigService(ILogger<ConfigService> logger)
    {
        _logger = logger;

        _pastaBase = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "VallaZa",
            "DalsaBex");

        _arquivoConfig = Path.Combine(_pastaBase, "config.json");
    }

    public async Task<ServiceConfig> CarregarAsync()
    {
        Directory.CreateDirectory(_pastaBase);

        if (!System.IO.File.Exists(_arquivoConfig))
        {
            var padrao = ServiceConfig.CriarPadrao();

            // A write failure here is outside the try and propagates to the caller.
            await SalvarPadraoAsync(padrao);

            _ultimaConfiguracaoValida = padrao;

            return padrao;
        }

        try
        {
            var json = await System.IO.File.ReadAllTextAsync(_arquivoConfig);

            var config = JsonSerializer.Deserialize<ServiceConfig>(
                json,
                new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true
                });

            if (config == null)
            {
                throw new InvalidDataException("config.json inválido.");
            }

            // Normalization happens before caching, so the fallback copy is always normalized too.
            config.Normalizar();

            _ultimaConfiguracaoValida = config;

            return config;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(
                "Não foi possível ler config.json neste momento: {Erro}",
                ex.Message);

            if (_ultimaConfiguracaoValida != null)
            {
                return _ultimaConfiguracaoValida;
            }

            return ServiceConfig.CriarPadrao();
        }
    }

    private async Task SalvarPadraoAsync(ServiceConfig config)
    {
        var json = JsonSerializer.Serialize(
            config,
            new JsonSerializerOptions
            {
                WriteIndented = true
            });

        // Writing to .tmp and then moving it with overwrite avoids leaving a partial config.json.
        var temporario = _arquivoConfig + ".tmp";

        await System.IO.File.WriteAllTextAsync(temporario, json);

        System.IO.File.Move(
            temporario,
            _arquivoConfig,
            true);
    }
}
