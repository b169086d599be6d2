/*
 * Fetches one order's detail through the injected HttpClient, with the token and order id escaped
 * into the query of a relative URL. Every outcome becomes a Food99OrderResult: -1 for a
 * non-success status or a blank body, -2 for JSON that cannot be parsed, and otherwise the API's
 * own errno and errmsg.
 */
using System.Text.Json;

namespace DalsaBex.Service.Fusion.Food99;

public sealed record Food99OrderResult(JsonDocument? Document, long Errno, string Errmsg)
{
    public bool Success => Document is not null && Errno == 0;
    /// <summary>
    /// TokenRejected is true for errno 10100 or 10102 only.
    /// </summary>
    public bool TokenRejected => Errno == 10100 || Errno == 10102;
}

public sealed class Food99ApiClient
{
    private readonly HttpClient _http;

    public Food99ApiClient(HttpClient http) => _http = http;

    public async Task<Food99OrderResult> GetOrderAsync(string orderId, string token, CancellationToken ct)
    {
        var url = $"v1/order/order/detail?auth_token={Uri.EscapeDataString(token)}&order_id={Uri.EscapeDataString(orderId)}";

        using var resp = await _http.GetAsync(url, ct);
        var body = await resp.Content.ReadAsStringAsync(ct);

        if (!resp.IsSuccessStatusCode || string.IsNullOrWhiteSpace(body))
            return new Food99OrderResult(null, -1, $"HTTP {(int)resp.StatusCode}");

        JsonDocument doc;
        try { doc = JsonDocument.Parse(body); }
        catch (JsonException) { return new Food99OrderResult(null, -2, "JSON inválido"); }

        var errno = FusionJson.L(doc.RootElement, "errno");
        var errmsg = FusionJson.S(doc.RootElement, "errmsg");
        if (errno != 0)
        {
            // On a non-zero errno the parsed document is dropped here, so only a successful result
            // carries a JsonDocument, and the caller then owns it and must dispose it.
            doc.Dispose();
            return new Food99OrderResult(null, errno, errmsg);
        }

        return new Food99OrderResult(doc, 0, "");
    }
}
