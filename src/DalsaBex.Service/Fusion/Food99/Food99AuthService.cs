using System.Text.Json;

namespace DalsaBex.Service.Fusion.Food99;

public sealed class Food99AuthService
{
    private readonly HttpClient _http;
    private readonly FusionRepository _repo;
    private readonly ILogger<Food99AuthService> _logger;
    private readonly string _baseUrl;

    public Food99AuthService(HttpClient http, FusionRepository repo, IConfiguration configuration, ILogger<Food99AuthService> logger)
    {
        _http = http;
        _repo = repo;
        _logger = logger;
        // The trailing slash is removed because every request path starts with "/".
        _baseUrl = (configuration["DalsaBex:Food99ApiUrl"] ?? "https://openapi.99food.com").TrimEnd('/');
    }

    public async Task<string> EnsureTokenAsync(FusionAuthRecord auth, CancellationToken ct)
    {
        // O registro recebido pode ser anterior a uma renovação já gravada (ciclo ou manutenção).
        var current = _repo.GetAuth(auth.Plataforma) ?? auth;
        // A stored token is reused only while more than 10 minutes remain, compared in local time.
        // Otherwise a refresh is tried if a token exists, followed by a fresh get.
        if (current.AccessToken.Length > 0 && current.TokenExpiracao > DateTime.Now.AddMinutes(10))
            return current.AccessToken;

        return await FetchTokenAsync(current, current.AccessToken.Length > 0, ct);
    }

    /// <summary>
    /// Ignores the stored expiry; used after the API has rejected the current token.
    /// </summary>
    public Task<string> ForceRefreshAsync(FusionAuthRecord auth, CancellationToken ct)
        => FetchTokenAsync(auth, true, ct);

    private async Task<string> FetchTokenAsync(FusionAuthRecord auth, bool refreshFirst, CancellationToken ct)
    {
        var (appId, appSecret) = FusionCredentials.Food99(auth.Modo);
        var query = $"?app_id={Uri.EscapeDataString(appId)}&app_secret={Uri.EscapeDataString(appSecret)}&app_shop_id={Uri.EscapeDataString(auth.UserCode)}";
        try
        {
            // The refresh response is never used as the token. The get call below supplies the
            // token that is saved and returned.
            if (refreshFirst)
            {
                // Renovação recusada (errno ou status HTTP): segue para obter um token novo.
                try
                {
                    using var refresh = await GetJsonAsync("/v1/auth/authtoken/refresh" + query, ct);
                    if (FusionJson.L(refresh.RootElement, "errno") != 0)
                        _logger.LogWarning("FUSION 99FOOD - renovação do auth_token recusada. errno={Errno}; errmsg={Errmsg}.", FusionJson.L(refresh.RootElement, "errno"), FusionJson.S(refresh.RootElement, "errmsg"));
                }
                catch (Exception ex) when (ex is HttpRequestException or JsonException)
                {
                    _logger.LogWarning("FUSION 99FOOD - renovação do auth_token recusada: {Erro}", ex.Message);
                }
            }

            using var doc = await GetJsonAsync("/v1/auth/authtoken/get" + query, ct);
            var root = doc.RootElement;
            var token = root.TryGetProperty("data", out var data) && data.ValueKind == JsonValueKind.Object ? FusionJson.S(data, "auth_token") : "";
            if (FusionJson.L(root, "errno") != 0 || token.Length == 0)
            {
                _logger.LogWarning("FUSION 99FOOD - auth_token não obtido. errno={Errno}; errmsg={Errmsg}.", FusionJson.L(root, "errno"), FusionJson.S(root, "errmsg"));
                // An empty string means "no token"; callers check its length rather than catching
                // exceptions.
                return "";
            }

            // When FusionJson.Unix yields no date, the token is assumed to last one hour from now.
            _repo.SaveFood99Token(token, FusionJson.Unix(FusionJson.L(data, "token_expiration_time")) ?? DateTime.Now.AddHours(1));
            _logger.LogInformation("FUSION 99FOOD - auth_token {Acao} e salvo.", refreshFirst ? "renovado" : "obtido");
            return token;
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException || (ex is TaskCanceledException && !ct.IsCancellationRequested))
        {
            _logger.LogWarning("FUSION 99FOOD - falha ao obter auth_token: {Erro}", ex.Message);
            return "";
        }
    }

    private async Task<JsonDocument> GetJsonAsync(string path, CancellationToken ct)
    {
        using var resp = await _http.GetAsync(_baseUrl + path, ct);
        resp.EnsureSuccessStatusCode();
        return JsonDocument.Parse(await resp.Content.ReadAsStringAsync(ct));
    }
}
