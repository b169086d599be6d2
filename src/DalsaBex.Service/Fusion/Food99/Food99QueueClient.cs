using System.Text.Json;

namespace DalsaBex.Service.Fusion.Food99;

/// <summary>
///     Fila de eventos do 99Food mantida pela nuvem DalsaBex (o webhook do 99Food chega lá).
/// </summary>
public sealed class Food99QueueClient
{
    private readonly HttpClient _http;
    private readonly CloudClientSettingsService _settingsService;
    private readonly string _queueUrl;

    public Food99QueueClient(HttpClient http, CloudClientSettingsService settingsService, IConfiguration configuration)
    {
        _http = http;
        _settingsService = settingsService;
        _queueUrl = configuration["DalsaBex:Food99FilaUrl"] ?? "https://cloud.vallaza.com.br/api/food99_fila.php";
    }

    public async Task<JsonDocument?> GetPendingAsync(string queueKey, CancellationToken ct)
    {
        // Settings are loaded for every request, so a changed API key applies without a restart.
        using var req = await CreateRequestAsync(HttpMethod.Get, _queueUrl + "?chave=" + Uri.EscapeDataString(queueKey));
        using var resp = await _http.SendAsync(req, ct);
        var body = await resp.Content.ReadAsStringAsync(ct);
        // The HTTP status is not checked. A JSON error body is returned for the caller's errno
        // check, while a non-JSON body throws JsonException.
        return string.IsNullOrWhiteSpace(body) ? null : JsonDocument.Parse(body);
    }

    public async Task<bool> AckAsync(string eventId, string queueKey, CancellationToken ct)
    {
        using var req = await CreateRequestAsync(HttpMethod.Post, _queueUrl);
        req.Content = new FormUrlEncodedContent(new Dictionary<string, string> { ["chave"] = queueKey, ["id"] = eventId });
        using var resp = await _http.SendAsync(req, ct);
        // A failed status or a nonzero errno means not acknowledged, so the event stays in the
        // queue.
        if (!resp.IsSuccessStatusCode) return false;
        using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(ct));
        return FusionJson.L(doc.RootElement, "errno") == 0;
    }

    private async Task<HttpRequestMessage> CreateRequestAsync(HttpMethod method, string url)
    {
        var settings = await _settingsService.CarregarAsync();
        var req = new HttpRequestMessage(method, url);
        req.Headers.Add("X-VALLAZA-API-KEY", settings.ApiKey);
        return req;
    }
}
