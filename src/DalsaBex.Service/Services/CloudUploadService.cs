/*
 * Sends backup files and connection checks to the cloud API over one shared HttpClient. Both
 * public methods load cloud.json on every call, append an endpoint path to its URL and pass the
 * request through AplicarAutenticacaoInstalacaoAsync, which adds headers built by AtivacaoService.
 * Every failure, including a thrown exception, is logged and returned as false instead of
 * propagating, so callers only learn success or not.
 */
using System.Net.Http.Headers;

namespace DalsaBex.Service;

public class CloudUploadService
{
    private readonly ILogger<CloudUploadService> _logger;
    private readonly CloudClientSettingsService _settingsService;
    private readonly InstalacaoService _instalacaoService;
    private readonly HttpClient _httpClient;

    public CloudUploadService(
        ILogger<CloudUploadService> logger,
        CloudClientSettingsService settingsService,
        InstalacaoService instalacaoService,
        HttpClient httpClient)
    {
        _logger = logger;
        _settingsService = settingsService;
        _instalacaoService = instalacaoService;
        _httpClient = httpClient;
    }

    /// <summary>
    /// Builds the authentication headers from the stored settings, the given CNPJ and this
    /// machine's installation record, which ObterOuCriarAsync returns or creates. The settings are
    /// reloaded here, separately from the caller's own load.
    /// </summary>
    private async Task AplicarAutenticacaoInstalacaoAsync(
        HttpRequestMessage request,
        string cnpj)
    {
        var settings = await _settingsService.CarregarAsync();
        var instalacao = await _instalacaoService.ObterOuCriarAsync();

        AtivacaoService.AplicarCabecalhos(
            request,
            settings,
            cnpj,
            instalacao);
    }

    /// <summary>
    /// Returns true only when GET status.php answers with a 2xx status; a blank CNPJ returns false
    /// before any network access.
    /// </summary>
    public async Task<bool> TestarConexaoAsync(string cnpj)
    {
        if (string.IsNullOrWhiteSpace(cnpj))
        {
            _logger.LogError(
                "CNPJ não informado para testar a conexão com o DalsaBex.");
            return false;
        }

        try
        {
            var settings = await _settingsService.CarregarAsync();

            if (string.IsNullOrWhiteSpace(settings.ApiUrl))
            {
                _logger.LogError(
                    "URL da API do DalsaBex não configurada.");
                return false;
            }

            var url = settings.ApiUrl.TrimEnd('/') + "/status.php";

            using var requisicao =
                new HttpRequestMessage(HttpMethod.Get, url);

            await AplicarAutenticacaoInstalacaoAsync(
                requisicao,
                cnpj);

            _logger.LogInformation(
                "Testando conexão autenticada por instalação com a API.");

            using var resposta = await _httpClient.SendAsync(requisicao);

            // The body is read before the status check so that a refused response can be logged
            // with the server's text.
            var conteudo = await resposta.Content.ReadAsStringAsync();

            _logger.LogInformation(
                "Resposta da API: HTTP {StatusCode}",
                (int)resposta.StatusCode);

            if (!resposta.IsSuccessStatusCode)
            {
                _logger.LogWarning(
                    "Teste de conexão recusado. HTTP {StatusCode}. Resposta: {Resposta}",
                    (int)resposta.StatusCode,
                    conteudo);

                return false;
            }

            return true;
        }
        catch (Exception ex)
        {
            // Covers an unreadable cloud.json, header-building errors and network errors; only the
            // message is logged, not the stack trace.
            _logger.LogWarning(
                "Não foi possível acessar a API do DalsaBex: {Erro}",
                ex.Message);

            return false;
        }
    }

    /// <summary>
    /// Uploads one backup as multipart form data to upload.php. It returns false without network
    /// access when the file is absent or the CNPJ or hash is blank, and returns true only on a 2xx
    /// response.
    /// </summary>
    public async Task<bool> EnviarAsync(BackupItem backup)
    {
        if (!File.Exists(backup.CaminhoArquivo))
        {
            _logger.LogError(
                "Arquivo de backup não encontrado: {Arquivo}",
                backup.CaminhoArquivo);

            return false;
        }

        if (string.IsNullOrWhiteSpace(backup.Cnpj))
        {
            _logger.LogError(
                "CNPJ não informado para o backup {Arquivo}.",
                backup.NomeArquivo);

            return false;
        }

        if (string.IsNullOrWhiteSpace(backup.HashSha256))
        {
            _logger.LogError(
                "SHA-256 não informado para o backup {Arquivo}.",
                backup.NomeArquivo);

            return false;
        }

        try
        {
            var settings = await _settingsService.CarregarAsync();

            if (string.IsNullOrWhiteSpace(settings.ApiUrl))
            {
                _logger.LogError(
                    "URL da API do DalsaBex não configurada.");

                return false;
            }

            var url = settings.ApiUrl.TrimEnd('/') + "/upload.php";

            // FileShare.Read lets other readers in, but a process writing to the file makes this
            // open fail, and that failure lands in the catch. The using declarations keep the
            // stream open until the method returns.
            await using var arquivoStream = new FileStream(
                backup.CaminhoArquivo,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read);

            using var arquivoContent = new StreamContent(arquivoStream);

            arquivoContent.Headers.ContentType =
                new MediaTypeHeaderValue("application/octet-stream");

            using var formulario = new MultipartFormDataContent();

            // The server gets the file under the form field arquivo, with NomeArquivo as the file
            // name rather than a name taken from CaminhoArquivo.
            formulario.Add(
                arquivoContent,
                "arquivo",
                backup.NomeArquivo);

            using var requisicao =
                new HttpRequestMessage(HttpMethod.Post, url);

            await AplicarAutenticacaoInstalacaoAsync(
                requisicao,
                backup.Cnpj);

            // The hash comes from the stored BackupItem and is not recomputed from the bytes being
            // sent.
            requisicao.Headers.Add(
                "X-VALLAZA-SHA256",
                backup.HashSha256);

            requisicao.Content = formulario;

            _logger.LogInformation(
                "Iniciando upload autenticado pela instalação: {Arquivo}",
                backup.NomeArquivo);

            using var resposta = await _httpClient.SendAsync(requisicao);

            var conteudo = await resposta.Content.ReadAsStringAsync();

            // A non-2xx answer is logged with the server's body and returns false, like the other
            // failure paths.
            if (!resposta.IsSuccessStatusCode)
            {
                _logger.LogWarning(
                    "Upload recusado. HTTP {StatusCode}. Resposta: {Resposta}",
                    (int)resposta.StatusCode,
                    conteudo);

                return false;
            }

            _logger.LogInformation(
                "Upload concluído com sucesso: {Arquivo}",
                backup.NomeArquivo);

            return true;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(
                "Falha no upload do arquivo {Arquivo}: {Erro}",
                backup.NomeArquivo,
                ex.Message);

            return false;
        }
    }
}
