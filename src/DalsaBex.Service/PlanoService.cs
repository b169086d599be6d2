/*
 * Asks the cloud service which plan applies to a CNPJ and derives from it whether XML backup is
 * allowed. ObterPlanoAsync loads the client settings and the installation record, sends a GET to
 * status.php with headers from AtivacaoService.AplicarCabecalhos, and reads the "plano" property
 * of the JSON reply. Any failure along the way yields null instead of an exception.
 */
using System.Net.Http;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace DalsaBex.Service;

public sealed class PlanoService
{
    private readonly HttpClient _httpClient;
    private readonly CloudClientSettingsService _settingsService;
    private readonly InstalacaoService _instalacaoService;
    private readonly ILogger<PlanoService> _logger;

    public PlanoService(
        HttpClient httpClient,
        CloudClientSettingsService settingsService,
        InstalacaoService instalacaoService,
        ILogger<PlanoService> logger)
    {
        _httpClient = httpClient;
        _settingsService = settingsService;
        _instalacaoService = instalacaoService;
        _logger = logger;
    }

    public async Task<string?> ObterPlanoAsync(string cnpj, CancellationToken ct = default)
    {
        try
        {
            var settings = await _settingsService.CarregarAsync();
            var inst = await _instalacaoService.ObterOuCriarAsync();
            // A trailing slash on ApiUrl is dropped so the URL has exactly one separator before
            // status.php.
            using var req = new HttpRequestMessage(HttpMethod.Get, $"{settings.ApiUrl.TrimEnd('/')}/status.php");
            AtivacaoService.AplicarCabecalhos(req, settings, cnpj, inst);
            using var resp = await _httpClient.SendAsync(req, ct);
            var body = await resp.Content.ReadAsStringAsync(ct);
            // A non-success status returns null without inspecting the body.
            if (!resp.IsSuccessStatusCode) return null;
            using var doc = JsonDocument.Parse(body);
            // A non-string "plano" makes GetString throw, which the catch below turns into null.
            return doc.RootElement.TryGetProperty("plano", out var plan) ? plan.GetString() : null;
        }
        catch (Exception ex)
        {
            // Any failure, including cancellation through ct, logs only the message and returns
            // null.
            _logger.LogWarning("Não foi possível consultar o plano para o backup automático: {Erro}", ex.Message);
            return null;
        }
    }

    public async Task<bool> PlanoPermiteXmlAsync(string cnpj, CancellationToken ct = default)
    {
        var plano = await ObterPlanoAsync(cnpj, ct);
        // A null, blank or "GRATUITO" plan denies XML backup, so an unreachable service also
        // denies it.
        return !string.IsNullOrWhiteSpace(plano) && !string.Equals(plano.Trim(), "GRATUITO", StringComparison.OrdinalIgnoreCase);
    }
}
