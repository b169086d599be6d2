/*
 * Keeps the cloud API settings in cloud.json under the machine-wide application data folder.
 * GarantirAsync must run before CarregarAsync: it writes the file once from configuration.
 * CarregarAsync then reads the file and throws when it is missing or incomplete.
 */
using Microsoft.Extensions.Configuration;
using System.Text.Json;

namespace DalsaBex.Service;

public class CloudClientSettingsService
{
    private readonly string _arquivo;

    public CloudClientSettingsService()
    {
        var pasta = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "VallaZa",
            "DalsaBex");

        Directory.CreateDirectory(pasta);

        _arquivo = Path.Combine(pasta, "cloud.json");
    }

    public async Task GarantirAsync(IConfiguration configuration)
    {
        // An existing file is never overwritten, so values changed in configuration later have no
        // effect once cloud.json exists.
        if (File.Exists(_arquivo))
            return;

        var padrao = new CloudClientSettings
        {
            ApiUrl = configuration["DalsaBex:ApiUrl"] ?? "https://cloud.vallaza.com.br/api",
            ApiKey = configuration["DalsaBex:ApiKey"] ?? ""
        };

        if (string.IsNullOrWhiteSpace(padrao.ApiKey))
        {
            throw new InvalidOperationException("ApiKey do DalsaBex não configurada.");
        }

        var json = JsonSerializer.Serialize(padrao, new JsonSerializerOptions
        {
            WriteIndented = true
        });

        // Writing to a .tmp file and then moving it over the target keeps a reader from seeing a
        // half-written cloud.json.
        var tmp = _arquivo + ".tmp";

        await File.WriteAllTextAsync(tmp, json);

        File.Move(tmp, _arquivo, true);
    }

    public async Task<CloudClientSettings> CarregarAsync()
    {
        var json = await File.ReadAllTextAsync(_arquivo);

        var dados = JsonSerializer.Deserialize<CloudClientSettings>(json);

        if (dados == null ||
            string.IsNullOrWhiteSpace(dados.ApiUrl) ||
            string.IsNullOrWhiteSpace(dados.ApiKey))
        {
            throw new InvalidDataException("cloud.json inválido.");
        }

        dados.ApiUrl = dados.ApiUrl.TrimEnd('/');

        return dados;
    }
}
