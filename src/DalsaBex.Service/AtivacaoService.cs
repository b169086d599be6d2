/*
 * Registers an installation with the remote activation API and then reads back its status, in two
 * calls that share the same settings, installation identity and headers. The first is a form POST
 * to ativar.php and the second a GET to status_ativacao.php. A failing status code or unparsable
 * JSON comes back as an AtivacaoResultado with Ok false and the response text in Erro. Transport
 * errors and cancellation from SendAsync are not caught and reach the caller.
 */
using System.Text.Json;

namespace DalsaBex.Service;

public class AtivacaoService
{
    private readonly HttpClient _httpClient;
    private readonly InstalacaoService _instalacaoService;
    private readonly CloudClientSettingsService _settingsService;
    private readonly ModoInstalacaoService _modoService;

    public AtivacaoService(
        HttpClient httpClient,
        InstalacaoService instalacaoService,
        CloudClientSettingsService settingsService,
        ModoInstalacaoService modoService)
    {
        _httpClient = httpClient;
        _instalacaoService = instalacaoService;
        _settingsService = settingsService;
        _modoService = modoService;
    }

    /// <summary>
    /// Both requests carry these four headers, so the API key, CNPJ, installation id and
    /// installation token identify the caller on each call.
    /// </summary>
    public static void AplicarCabecalhos(
        HttpRequestMessage request,
        CloudClientSettings settings,
        string cnpj,
        InstalacaoInfo instalacao)
    {
        request.Headers.Add("X-VALLAZA-API-KEY", settings.ApiKey);
        request.Headers.Add("X-VALLAZA-CNPJ", cnpj);
        request.Headers.Add("X-VALLAZA-INSTALL-ID", instalacao.InstalacaoId);
        request.Headers.Add("X-VALLAZA-INSTALL-TOKEN", instalacao.TokenInstalacao);
    }

    public async Task<AtivacaoResultado> SolicitarEConsultarAsync(
        string cnpj,
        string razao,
        CancellationToken cancellationToken = default)
    {
        CloudClientSettings settings = await _settingsService.CarregarAsync();
        // Loaded once and reused, so both calls send the same installation id and token.
        InstalacaoInfo instalacao = await _instalacaoService.ObterOuCriarAsync();

        using var solicitar = new HttpRequestMessage(
            HttpMethod.Post,
            settings.ApiUrl + "/ativar.php");
        AplicarCabecalhos(solicitar, settings, cnpj, instalacao);
        var form = new Dictionary<string, string>
        {
            ["razao"] = razao,
            ["computador"] = Environment.MachineName,
            ["origem"] = _modoService.EhVallaZa ? "VALLAZA" : "OPEN"
        };
        solicitar.Content = new FormUrlEncodedContent(form);

        using HttpResponseMessage respostaSolicitacao = await _httpClient.SendAsync(
            solicitar, cancellationToken);
        string textoSolicitacao = await respostaSolicitacao.Content.ReadAsStringAsync(
            cancellationToken);
        // The body is read before the status check so an error response's text can go into Erro,
        // for example "HTTP 403: " followed by the body.
        if (!respostaSolicitacao.IsSuccessStatusCode)
        {
            return new AtivacaoResultado
            {
                Ok = false,
                Erro = $"HTTP {(int)respostaSolicitacao.StatusCode}: {textoSolicitacao}"
            };
        }

        bool contaCriada = false;
        string statusSolicitacao = "";
        try
        {
            using JsonDocument jsonSolicitacao = JsonDocument.Parse(textoSolicitacao);
            // Both fields are optional, and missing ones keep false and "". A field of the wrong
            // JSON type makes GetBoolean or GetString throw, which lands in the catch below.
            if (jsonSolicitacao.RootElement.TryGetProperty("conta_criada", out JsonElement cc))
            {
                contaCriada = cc.GetBoolean();
            }

            if (jsonSolicitacao.RootElement.TryGetProperty("status", out JsonElement st))
            {
                statusSolicitacao = st.GetString() ?? "";
            }
        }
        catch
        {
            return new AtivacaoResultado
            {
                Ok = false,
                Erro = "A API retornou uma resposta de ativação inválida: "
                    + textoSolicitacao
            };
        }

        using var consultar = new HttpRequestMessage(
            HttpMethod.Get,
            settings.ApiUrl + "/status_ativacao.php");
        AplicarCabecalhos(consultar, settings, cnpj, instalacao);

        using HttpResponseMessage respostaStatus = await _httpClient.SendAsync(
            consultar, cancellationToken);
        string textoStatus = await respostaStatus.Content.ReadAsStringAsync(
            cancellationToken);
        if (!respostaStatus.IsSuccessStatusCode)
        {
            // statusSolicitacao is reported only here, when the status query fails. On success the
            // status comes from the second response instead.
            return new AtivacaoResultado
            {
                Ok = false,
                ContaCriada = contaCriada,
                Status = statusSolicitacao,
                Erro = $"HTTP {(int)respostaStatus.StatusCode}: {textoStatus}"
            };
        }

        string statusAtual = "";
        try
        {
            using JsonDocument jsonStatus = JsonDocument.Parse(textoStatus);
            if (jsonStatus.RootElement.TryGetProperty("status", out JsonElement st))
            {
                statusAtual = st.GetString() ?? "";
            }
        }
        catch
        {
            // Status stays empty here, unlike in the HTTP failure above.
            return new AtivacaoResultado
            {
                Ok = false,
                ContaCriada = contaCriada,
                Erro = "A API retornou um status de ativação inválido: "
                    + textoStatus
            };
        }

        return new AtivacaoResultado
        {
            Ok = true,
            ContaCriada = contaCriada,
            Status = statusAtual.Trim().ToUpperInvariant()
        };
    }
}

/// <summary>
/// Ok is true only when both calls succeeded and parsed. Status and Erro start as empty strings
/// rather than null.
/// </summary>
public class AtivacaoResultado
{
    public bool Ok { get; set; }
    public bool ContaCriada { get; set; }
    public string Status { get; set; } = "";
    public string Erro { get; set; } = "";
}
