/*
 * Client for the remote backup API: it lists stored backups with quota figures, streams a backup
 * file to disk with progress, fetches notifications and marks them read. Every request goes
 * through CriarRequisicaoAutenticada, which reads the API key and this machine's installation
 * credential from disk on each call and sends them as headers along with the caller's CNPJ. The
 * base URL is also reread from cloud.json on every access, so edits there apply without a restart.
 * Non-success HTTP codes become exceptions carrying the status and body, and so do JSON replies
 * without a true ok flag.
 */
using System.Net.Http;
using System.Text.Json;

namespace DalsaBex.App;

public class CloudApiService
{
    /// <summary>
    /// Machine-wide data folder shared by all users, holding the installation credential file and
    /// the optional cloud.json override.
    /// </summary>
    private static readonly string PastaProgramData = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "VallaZa",
        "DalsaBex");

    private static readonly string ArquivoInstalacao = Path.Combine(PastaProgramData, "instalacao.dat");
    private static readonly string ArquivoCloud = Path.Combine(PastaProgramData, "cloud.json");

    /// <summary>
    /// The 30-minute timeout applies to every request made by this instance, whole-file downloads
    /// included.
    /// </summary>
    private readonly HttpClient _httpClient;
    private const string ApiUrlPadrao = "https://cloud.servico-nuvem.example/api";
    /// <summary>
    /// Evaluated on each use, so every request re-reads cloud.json; no value is cached.
    /// </summary>
    private static string ApiUrl => LerApiUrl();

    public CloudApiService()
    {
        _httpClient = new HttpClient
        {
            Timeout = TimeSpan.FromMinutes(30)
        };
    }

    /// <summary>
    /// Throws before any network traffic if the API key or the installation credential cannot be
    /// found or is invalid.
    /// </summary>
    private HttpRequestMessage CriarRequisicaoAutenticada(HttpMethod metodo, string url, string cnpj)
    {
        var apiKey = LerApiKey();
        var credencial = LerCredencialInstalacao();
        return new HttpRequestMessage(metodo, url)
        {
            Headers =
            {
                { "X-VALLAZA-API-KEY", apiKey },
                { "X-VALLAZA-CNPJ", cnpj },
                { "X-VALLAZA-INSTALL-ID", credencial.InstalacaoId },
                { "X-VALLAZA-INSTALL-TOKEN", credencial.TokenInstalacao }
            }
        };
    }

    public async Task<CloudStorageInfo> ListarBackupsAsync(string cnpj, bool somenteResumo = false)
    {
        // The resumo=1 query is appended only when somenteResumo is true, giving
        // listar.php?resumo=1; otherwise the bare listar.php is called.
        var url = $"{ApiUrl}/listar.php{(somenteResumo ? "?resumo=1" : string.Empty)}";
        using var request = CriarRequisicaoAutenticada(HttpMethod.Get, url, cnpj);

        using var resposta = await _httpClient.SendAsync(request);
        var conteudo = await resposta.Content.ReadAsStringAsync();

        // The body is read before the status check so the server's error text ends up in the
        // exception message.
        if (!resposta.IsSuccessStatusCode)
        {
            throw new Exception($"Erro ao listar backups. HTTP {(int)resposta.StatusCode}: {conteudo}");
        }

        using var doc = JsonDocument.Parse(conteudo);

        var raiz = doc.RootElement;

        // A missing ok property counts the same as ok:false, and a non-boolean ok makes GetBoolean
        // throw.
        if (!raiz.TryGetProperty("ok", out var okElement) || !okElement.GetBoolean())
        {
            throw new Exception("A API não retornou uma resposta válida.");
        }

        var info = new CloudStorageInfo();

        // The quota fields are optional, and any that are absent keep their zero or empty
        // defaults.
        if (raiz.TryGetProperty("plano", out var planoElement))
        {
            info.Plano = planoElement.GetString() ?? "";
        }

        if (raiz.TryGetProperty("limite_bytes", out var limiteElement))
        {
            info.LimiteBytes = limiteElement.GetInt64();
        }

        if (raiz.TryGetProperty("usado_bytes", out var usadoElement))
        {
            info.UsadoBytes = usadoElement.GetInt64();
        }

        if (raiz.TryGetProperty("disponivel_bytes", out var disponivelElement))
        {
            info.DisponivelBytes = disponivelElement.GetInt64();
        }

        if (raiz.TryGetProperty("percentual_uso", out var percentualElement))
        {
            info.PercentualUso = percentualElement.GetDouble();
        }

        if (raiz.TryGetProperty("arquivos", out var arquivosElement))
        {
            foreach (var item in arquivosElement.EnumerateArray())
            {
                // nome, tamanho and data are required in each entry, and GetProperty throws if one
                // is missing; sha256 is optional and defaults to empty.
                var nome = item.GetProperty("nome").GetString() ?? "";
                var tamanho = item.GetProperty("tamanho").GetInt64();
                var dataTexto = item.GetProperty("data").GetString() ?? "";

                // An empty or unparseable date leaves data at DateTime.MinValue instead of failing
                // the whole listing; parsing follows the current culture.
                DateTime.TryParse(dataTexto, out var data);

                var sha256 = "";

                if (item.TryGetProperty("sha256", out var hashElement))
                {
                    sha256 = hashElement.GetString() ?? "";
                }

                info.Backups.Add(new CloudBackupView
                {
                    Nome = nome,
                    Tamanho = tamanho,
                    Data = data,
                    Sha256 = sha256
                });
            }
        }

        return info;
    }

    public async Task BaixarBackupAsync(
        string cnpj,
        string nomeArquivo,
        string caminhoDestino,
        IProgress<int>? progresso = null)
    {
        // The file name is percent-encoded so spaces or ampersands stay inside a single query
        // value.
        var url = $"{ApiUrl}/download.php?arquivo={Uri.EscapeDataString(nomeArquivo)}";
        using (var request = CriarRequisicaoAutenticada(HttpMethod.Get, url, cnpj))
        {
            // ResponseHeadersRead returns as soon as the headers arrive, so the body is streamed
            // rather than buffered whole in memory.
            using (var resposta = await _httpClient.SendAsync(
                       request,
                       HttpCompletionOption.ResponseHeadersRead))
            {
                if (!resposta.IsSuccessStatusCode)
                {
                    var erro = await resposta.Content.ReadAsStringAsync();
                    throw new Exception($"Erro ao baixar backup. HTTP {(int)resposta.StatusCode}: {erro}");
                }

                // Null when the server sends no Content-Length, in which case no intermediate
                // progress is reported.
                var tamanhoTotal = resposta.Content.Headers.ContentLength;

                using var origem = await resposta.Content.ReadAsStreamAsync();

                // FileMode.Create overwrites an existing destination, and FileShare.None keeps
                // other processes from opening it during the copy.
                using var destino = new FileStream(
                    caminhoDestino,
                    FileMode.Create,
                    FileAccess.Write,
                    FileShare.None);

                var buffer = new byte[81920];
                long totalLido = 0;
                int lidos;

                while ((lidos = await origem.ReadAsync(buffer)) > 0)
                {
                    await destino.WriteAsync(buffer.AsMemory(0, lidos));

                    totalLido += lidos;

                    if (tamanhoTotal.HasValue && tamanhoTotal.Value > 0)
                    {
                        // Integer percentage of the bytes written so far, for example 40,960 of
                        // 163,840 bytes gives 25.
                        var percentual = (int)(totalLido * 100 / tamanhoTotal.Value);
                        progresso?.Report(percentual);
                    }
                }

                // Sent after the loop ends, even when the length was unknown or the stream was
                // empty.
                progresso?.Report(100);
            }
        }
    }

    public async Task<List<CloudNotification>> ListarNotificacoesAsync(string cnpj)
    {
        var url = $"{ApiUrl}/notificacoes.php";
        using var request = CriarRequisicaoAutenticada(HttpMethod.Get, url, cnpj);
        using var resposta = await _httpClient.SendAsync(request);
        var conteudo = await resposta.Content.ReadAsStringAsync();

        if (!resposta.IsSuccessStatusCode)
        {
            throw new Exception(
                $"Erro ao consultar notificações. HTTP {(int)resposta.StatusCode}: {conteudo}"
            );
        }

        using var doc = JsonDocument.Parse(conteudo);
        var raiz = doc.RootElement;

        if (!raiz.TryGetProperty("ok", out var okElement) || !okElement.GetBoolean())
        {
            throw new Exception("A API de notificações não retornou uma resposta válida.");
        }

        var lista = new List<CloudNotification>();

        // A missing or non-array notificacoes property yields an empty list rather than an error.
        if (!raiz.TryGetProperty("notificacoes", out var notificacoesElement) ||
            notificacoesElement.ValueKind != JsonValueKind.Array)
        {
            return lista;
        }

        foreach (var item in notificacoesElement.EnumerateArray())
        {
            // id, titulo, mensagem and nivel must all be present; a null title, message or level
            // falls back to a fixed default, empty text or INFO.
            lista.Add(new CloudNotification
            {
                Id = item.GetProperty("id").GetInt64(),
                Titulo = item.GetProperty("titulo").GetString() ?? "DalsaBex",
                Mensagem = item.GetProperty("mensagem").GetString() ?? "",
                Nivel = item.GetProperty("nivel").GetString() ?? "INFO"
            });
        }

        return lista;
    }

    public async Task MarcarNotificacaoLidaAsync(string cnpj, long notificacaoId)
    {
        var url = $"{ApiUrl}/notificacao_lida.php";
        using var request = CriarRequisicaoAutenticada(HttpMethod.Post, url, cnpj);

        // The notification id travels as a form field in the POST body, not in the URL.
        request.Content = new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["notificacao_id"] = notificacaoId.ToString()
        });

        using var resposta = await _httpClient.SendAsync(request);
        var conteudo = await resposta.Content.ReadAsStringAsync();

        // Only the status code is checked here, and the response body is not parsed for an ok
        // flag.
        if (!resposta.IsSuccessStatusCode)
        {
            throw new Exception(
                $"Erro ao confirmar notificação. HTTP {(int)resposta.StatusCode}: {conteudo}"
            );
        }
    }

    /// <summary>
    /// A blank or absent value in cloud.json falls back to the built-in default, and trailing
    /// slashes are trimmed so paths such as /listar.php join with exactly one slash.
    /// </summary>
    private static string LerApiUrl()
    {
        if (File.Exists(ArquivoCloud))
        {
            var apiUrl = LerPropriedadeJson(ArquivoCloud, "ApiUrl", "apiUrl", "api_url");
            if (!string.IsNullOrWhiteSpace(apiUrl)) return apiUrl!.TrimEnd('/');
        }

        return ApiUrlPadrao;
    }

    /// <summary>
    /// Lookup order is cloud.json first, then ApiKey inside the DalsaBex section of a service
    /// appsettings.json at a fixed path. If neither gives a non-blank value, it throws.
    /// </summary>
    private static string LerApiKey()
    {
        if (File.Exists(ArquivoCloud))
        {
            var apiKeyCloud = LerPropriedadeJson(ArquivoCloud, "ApiKey", "apiKey", "api_key");
            if (!string.IsNullOrWhiteSpace(apiKeyCloud)) return apiKeyCloud;
        }

        var configPath =
            @"C:\DalsaBex\DalsaBex.Service\appsettings.json";

        if (File.Exists(configPath))
        {
            var json = File.ReadAllText(configPath);

            using var doc = JsonDocument.Parse(json);

            if (doc.RootElement.TryGetProperty("DalsaBex", out var cloud) &&
                cloud.TryGetProperty("ApiKey", out var apiKey))
            {
                var valor = apiKey.GetString();

                if (!string.IsNullOrWhiteSpace(valor))
                {
                    return valor;
                }
            }
        }

        throw new Exception("ApiKey do DalsaBex não localizada.");
    }


    /// <summary>
    /// The file is decrypted with Windows DPAPI in LocalMachine scope, so it can be read on this
    /// machine but a copy cannot be decrypted on another one; both fields must be non-blank.
    /// </summary>
    private static (string InstalacaoId, string TokenInstalacao) LerCredencialInstalacao()
    {
        if (!File.Exists(ArquivoInstalacao))
        {
            throw new FileNotFoundException(
                "Identificação da instalação do DalsaBex não encontrada.",
                ArquivoInstalacao);
        }

        var protegido = File.ReadAllBytes(ArquivoInstalacao);
        var bruto = System.Security.Cryptography.ProtectedData.Unprotect(
            protegido,
            null,
            System.Security.Cryptography.DataProtectionScope.LocalMachine);
        var info = JsonSerializer.Deserialize<InstalacaoAppInfo>(
            bruto,
            new JsonSerializerOptions { PropertyNameCaseInsensitive = true });

        if (info == null || string.IsNullOrWhiteSpace(info.InstalacaoId) ||
            string.IsNullOrWhiteSpace(info.TokenInstalacao))
        {
            throw new InvalidDataException("Credencial da instalação do DalsaBex inválida.");
        }

        return (info.InstalacaoId, info.TokenInstalacao);
    }

    /// <summary>
    /// Names are tried in the order given, each compared case-insensitively against the top-level
    /// properties, so the first name that matches wins; nested objects are not searched.
    /// </summary>
    private static string? LerPropriedadeJson(string arquivo, params string[] nomes)
    {
        using var doc = JsonDocument.Parse(File.ReadAllText(arquivo));
        var raiz = doc.RootElement;

        foreach (var nome in nomes)
        {
            foreach (var prop in raiz.EnumerateObject())
            {
                if (string.Equals(prop.Name, nome, StringComparison.OrdinalIgnoreCase))
                {
                    return prop.Value.GetString();
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Streams the file through SHA-256 and returns the digest as 64 uppercase hex characters;
    /// FileShare.Read lets other readers keep the file open meanwhile.
    /// </summary>
    public static async Task<string> CalcularSha256Async(string caminhoArquivo)
    {
        using var stream = new FileStream(
            caminhoArquivo,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read
        );

        using var sha256 = System.Security.Cryptography.SHA256.Create();

        var hash = await sha256.ComputeHashAsync(stream);

        return Convert.ToHexString(hash);
    }
}
