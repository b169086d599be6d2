/*
 * Loads and saves the OPEN settings file under the common application data folder. Values are
 * normalized on save, and the database password is encrypted with machine-scoped DPAPI. Saves go
 * through a temporary file and a move, so the file is replaced whole.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace DalsaBex.App;

public sealed class OpenConfigService
{
    private readonly string _pastaBase;
    private readonly string _arquivo;

    public OpenConfigService()
    {
        _pastaBase = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "VallaZa",
            "DalsaBex");

        Directory.CreateDirectory(_pastaBase);

        _arquivo = Path.Combine(_pastaBase, "openconfig.json");
    }

    public bool Existe => File.Exists(_arquivo);

    public string CaminhoArquivo => _arquivo;

    public async Task<OpenConfig?> CarregarAsync()
    {
        if (!File.Exists(_arquivo))
            return null;

        try
        {
            var json = await File.ReadAllTextAsync(_arquivo);

            // Case-insensitive matching lets files with camelCase names load into these PascalCase
            // properties.
            return JsonSerializer.Deserialize<OpenConfig>(
                json,
                new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true
                });
        }
        catch
        {
            // Unreadable or malformed JSON is treated the same as a missing file.
            return null;
        }
    }

    public async Task SalvarAsync(OpenConfig config, string senhaEmTexto)
    {
        Directory.CreateDirectory(_pastaBase);

        config.Cnpj = SomenteDigitos(config.Cnpj);
        // Example: 0 hours becomes 1 and 200 becomes 168, so each interval ranges from one hour to
        // one week.
        config.IntervaloHorasBanco = Math.Clamp(config.IntervaloHorasBanco, 1, 168);
        config.IntervaloHorasXml = Math.Clamp(config.IntervaloHorasXml, 1, 168);
        // Any plan other than exactly 1024, such as 750 or 0, is forced to 500.
        config.PlanoMb = config.PlanoMb == 1024 ? 1024 : 500;

        // An empty password leaves the previously protected value untouched, so saving without a
        // new password keeps the old one.
        if (!string.IsNullOrEmpty(senhaEmTexto))
            config.SenhaProtegida = Proteger(senhaEmTexto);

        var json = JsonSerializer.Serialize(
            config,
            new JsonSerializerOptions { WriteIndented = true });

        var tmp = _arquivo + ".tmp";

        await File.WriteAllTextAsync(tmp, json);

        File.Move(tmp, _arquivo, overwrite: true);
    }

    public string DesprotegerSenha(OpenConfig config)
    {
        if (string.IsNullOrWhiteSpace(config.SenhaProtegida))
            return "";

        // Throws if the text is not valid Base64 or was protected on another machine.
        var bytes = ProtectedData.Unprotect(
            Convert.FromBase64String(config.SenhaProtegida),
            null,
            DataProtectionScope.LocalMachine);

        return Encoding.UTF8.GetString(bytes);
    }

    private static string Proteger(string senha)
    {
        var bytes = ProtectedData.Protect(
            Encoding.UTF8.GetBytes(senha),
            null,
            DataProtectionScope.LocalMachine);

        return Convert.ToBase64String(bytes);
    }

    public static string SomenteDigitos(string texto)
    {
        // char.IsDigit accepts any Unicode decimal digit, not only ASCII 0 to 9.
        return new string(texto.Where(char.IsDigit).ToArray());
    }
}
