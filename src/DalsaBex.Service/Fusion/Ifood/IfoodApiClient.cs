using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace DalsaBex.Service.Fusion.Ifood;

public sealed class IfoodApiClient
{
    private readonly HttpClient _http;
    private readonly string _baseUrl;

    public IfoodApiClient(HttpClient http, IConfiguration configuration)
    {
        _http = http;
        // The trailing '/' is trimmed because every path below starts with '/'.
        _baseUrl = (configuration["DalsaBex:IfoodApiUrl"] ?? "https://merchant-api.ifood.com.br").TrimEnd('/');
    }

    public async Task<JsonDocument?> PollAsync(string token, CancellationToken ct)
    {
        using var resp = await SendAsync(HttpMethod.Get, "/order/v1.0/events:polling", token, null, ct);
        // A failed poll throws. An empty body, meaning no events, returns null. The caller owns
        // and disposes the returned document.
        resp.EnsureSuccessStatusCode();
        var body = await resp.Content.ReadAsStringAsync(ct);
        return string.IsNullOrWhiteSpace(body) ? null : JsonDocument.Parse(body);
    }

    public async Task<bool> AckAsync(IEnumerable<string> ids, string token, CancellationToken ct)
    {
        using var resp = await SendAsync(HttpMethod.Post, "/order/v1.0/events/acknowledgment", token,
            JsonContent.Create(ids.Select(id => new { id })), ct);
        // A failed acknowledgment returns false instead of throwing.
        return resp.IsSuccessStatusCode;
    }

    public async Task<JsonDocument?> GetOrderAsync(string orderId, string token, CancellationToken ct)
    {
        // The id is escaped so it stays a single path segment.
        using var resp = await SendAsync(HttpMethod.Get, "/order/v1.0/orders/" + Uri.EscapeDataString(orderId), token, null, ct);
        // A non-success response yields null. A success body that is not JSON throws.
        if (!resp.IsSuccessStatusCode) return null;
        return JsonDocument.Parse(await resp.Content.ReadAsStringAsync(ct));
    }

    private Task<HttpResponseMessage> SendAsync(HttpMethod method, string path, string token, HttpContent? content, CancellationToken ct)
    {
        var req = new HttpRequestMessage(method, _baseUrl + path) { Content = content };
        // The token is set per request, so one shared HttpClient can carry different tokens.
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return _http.SendAsync(req, ct);
    }
}
