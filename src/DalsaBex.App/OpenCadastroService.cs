/*
 * Registers an OPEN installation with the cloud API through one form POST whose headers carry the
 * API key, the CNPJ digits, and the installation id and token. The endpoint and key come from
 * cloud.json, and the key is also sought in the service's appsettings.json. The credentials come
 * from a machine-scoped, DPAPI-protected instalacao.dat that must already exist. Failures, from
 * missing files to HTTP errors or malformed JSON, come back as a result with Ok false and a
 * message instead of an exception.
 */
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;

namespace DalsaBex.App;

public sealed class OpenCadastroService
{
    private const string ApiUrlPadrao = "https://cloud.example/api";

    private static readonly string PastaProgramData =
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "VallaZa",
            "DalsaBex");

    private static readonly string ArquivoInstalacao =
        Path.Combine(PastaProgramData, "instalacao.dat");

    private static readonly string ArquivoCloud =
        Path.Combine(PastaProgramData, "cloud.json");

    /// <summary>
    /// One client per service instance. A request lasting over 30 seconds is cancelled and surfaces
    /// as an error result.
    /// </summary>
    private readonly HttpClient _http = new()
    {
        Timeout = TimeSpan.FromSeconds(30)
    };

    public async Task<OpenCadastroResultado> CadastrarAsync(OpenConfig cfg)
    {
        try
        {
            // The key and credential are read first, so a missing or invalid file fails before any
            // network call.
            var apiKey = LerApiKey();
            var (installId, installToken) = LerCredencialInstalacao();

            using var request = new HttpRequestMessage(
                HttpMethod.Post,
               $"{LerApiUrl()}/cadastro_open.php");

            request.Headers.Add("X-VALLAZA-API-KEY", apiKey);
            // Only digits are sent. For example, 12.345.678/0001-90 becomes 12345678000190.
            request.Headers.Add("X-VALLAZA-CNPJ", OpenConfigService.SomenteDigitos(cfg.Cnpj));
            request.Headers.Add("X-VALLAZA-INSTALL-ID", installId);
            request.Headers.Add("X-VALLAZA-INSTALL-TOKEN", installToken);

            request.Content = new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["razao"] = cfg.RazaoSocial,
                ["computador"] = Environment.MachineName,
                ["plano_mb"] = cfg.PlanoMb.ToString(),
                ["origem"] = "OPEN"
            });

            using var response = await _http.SendAsync(request);

            var json = await response.Content.ReadAsStringAsync();

            // A non-success status returns Ok false with the numeric code and the raw response
            // body.
            if (!response.IsSuccessStatusCode)
            {
                return new OpenCadastroResultado
                {
                    Erro = $"HTTP {(int)response.StatusCode}: {json}"
                };
            }

            using var doc = JsonDocument.Parse(json);

            var raiz = doc.RootElement;

            // A missing ok property counts as false. A non-boolean value throws and ends in the
            // catch as an error result.
            var ok = raiz.TryGetProperty("ok", out var okEl) && okEl.GetBoolean();

            var status = raiz.TryGetProperty("status", out var statusEl)
                ? statusEl.GetString() ?? ""
                : "";

            var erro = raiz.TryGetProperty("erro", out var erroEl)
                ? erroEl.GetString() ?? ""
                : "";

            // The limit is 0 when the field is absent or is a number that is not a 64-bit integer,
            // such as 1.5. A non-numeric value throws and becomes an error result.
            var limite = raiz.TryGetProperty("limite_bytes", out var limiteEl) &&
                         limiteEl.TryGetInt64(out var limiteBytes)
                ? limiteBytes
                : 0;

            return new OpenCadastroResultado
            {
                Ok = ok,
                Status = status,
                Erro = erro,
                LimiteBytes = limite
            };
        }
        catch (Exception ex)
        {
            return new OpenCadastroResultado
            {
                Ok = false,
                Erro = ex.Message
            };
        }
    }

    private static string LerApiUrl()
    {
        if (File.Exists(ArquivoCloud))
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(ArquivoCloud));

            // The spellings are checked in this order and the first non-blank one wins. A trailing
            // slash is removed so that appending the endpoint path leaves a single slash.
            foreach (var nome in new[] { "ApiUrl", "apiUrl", "api_url" })
            {
                if (doc.RootElement.TryGetProperty(nome, out var v) &&
                    !string.IsNullOrWhiteSpace(v.GetString()))
                {
                    return v.GetString()!.TrimEnd('/');
                }
            }
        }

        // Used when cloud.json is absent or none of the spellings has a value.
        return ApiUrlPadrao;
    }

    private static string LerApiKey()
    {
        if (File.Exists(ArquivoCloud))
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(ArquivoCloud));

            foreach (var nome in new[] { "ApiKey", "apiKey", "api_key" })
            {
                if (doc.RootElement.TryGetProperty(nome, out var v) &&
                    !string.IsNullOrWhiteSpace(v.GetString()))
                {
                    return v.GetString()!;
                }
            }
        }

        // The fallback source is the service's settings file, where the key sits inside a nested
        // section.
        const string appsettings = @"C:\DalsaBex\DalsaBex.Service\appsettings.json";

        if (File.Exists(appsettings))
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(appsettings));

            if (doc.RootElement.TryGetProperty("DalsaBex", out var sec) &&
                sec.TryGetProperty("ApiKey", out var v) &&
                !string.IsNullOrWhiteSpace(v.GetString()))
            {
                return v.GetString()!;
            }
        }

        throw new InvalidOperationException(
            "ApiKey do DalsaBex não localizada.");
    }

    private static (string installId, string token) LerCredencialInstalacao()
    {
        if (!File.Exists(ArquivoInstalacao))
        {
            throw new FileNotFoundException(
                "A identificação da instalação ainda não foi criada. " +
                "Inicie o DalsaBex.Service e tente novamente.");
        }

        var protegido = File.ReadAllBytes(ArquivoInstalacao);

        // LocalMachine scope means only the machine that protected the file can decrypt it. A copy
        // taken to another machine throws here.
        var json = ProtectedData.Unprotect(
            protegido,
            null,
            DataProtectionScope.LocalMachine);

        using var doc = JsonDocument.Parse(json);

        var installId = Obter(
            doc.RootElement,
            "InstalacaoId",
            "instalacaoId",
            "installId",
            "install_id");

        var token = Obter(
            doc.RootElement,
            "TokenInstalacao",
            "Token",
            "token",
            "installToken",
            "install_token");

        // Both values are required. Missing properties come back from Obter as empty strings and
        // are rejected here.
        if (string.IsNullOrWhiteSpace(installId) ||
            string.IsNullOrWhiteSpace(token))
        {
            throw new InvalidDataException(
                "Identificação da instalação inválida.");
        }

        return (installId, token);
    }

    private static string Obter(JsonElement root, params string[] nomes)
    {
        // Matching is case-insensitive and returns the first property, in document order, that
        // matches any of the names, not the first name in the list. A non-string value throws from
        // GetString.
        foreach (var p in root.EnumerateObject())
        {
            if (nomes.Any(n =>
                n.Equals(p.Name, StringComparison.OrdinalIgnoreCase)))
            {
                return p.Value.GetString() ?? "";
            }
        }

        return "";
    }
}
