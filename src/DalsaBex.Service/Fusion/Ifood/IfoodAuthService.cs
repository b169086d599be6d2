using System.Text.Json;

namespace DalsaBex.Service.Fusion.Ifood;

public sealed class IfoodAuthService
{
    private readonly HttpClient _http;
    private readonly FusionRepository _repo;
    private readonly ILogger<IfoodAuthService> _logger;
    private readonly string _baseUrl;

    public IfoodAuthService(HttpClient http, FusionRepository repo, IConfiguration configuration, ILogger<IfoodAuthService> logger)
    {
        _http = http;
        _repo = repo;
        _logger = logger;
        _baseUrl = (configuration["DalsaBex:IfoodApiUrl"] ?? "https://merchant-api.ifood.com.br").TrimEnd('/');
    }

    public async Task<string> EnsureTokenAsync(FusionAuthRecord auth, CancellationToken ct)
    {
        if (auth.AccessToken.Length > 0 && auth.TokenExpiracao > DateTime.Now.AddMinutes(1))
            return auth.AccessToken;

        var (clientId, clientSecret) = FusionCredentials.Ifood(auth.Modo);
        var form = new Dictionary<string, string> { ["clientId"] = clientId, ["clientSecret"] = clientSecret };
        if (auth.RefreshToken.Length > 0)
        {
            form["grantType"] = "refresh_token";
            form["refreshToken"] = auth.RefreshToken;
        }
        else if (auth.AuthorizationCode.Length > 0)
        {
            form["grantType"] = "authorization_code";
            form["authorizationCode"] = auth.AuthorizationCode;
            form["authorizationCodeVerifier"] = auth.QueueKey;
        }
        else
        {
            _logger.LogWarning("FUSION IFOOD - sem refresh token nem código de autorização para obter o token.");
            return "";
        }

        using var resp = await _http.PostAsync(_baseUrl + "/authentication/v1.0/oauth/token", new FormUrlEncodedContent(form), ct);
        var body = await resp.Content.ReadAsStringAsync(ct);
        if (!resp.IsSuccessStatusCode)
        {
            _logger.LogWarning("FUSION IFOOD - token recusado ({GrantType}). HTTP {Status}: {Body}", form["grantType"], (int)resp.StatusCode, body);
            return "";
        }

        using var doc = JsonDocument.Parse(body);
        var accessToken = FusionJson.S(doc.RootElement, "accessToken");
        if (accessToken.Length == 0) return "";
        var refreshToken = FusionJson.S(doc.RootElement, "refreshToken");
        _repo.SaveTokens(auth.Plataforma, accessToken, refreshToken.Length > 0 ? refreshToken : auth.RefreshToken,
            DateTime.Now.AddSeconds(FusionJson.L(doc.RootElement, "expiresIn")));
        _logger.LogInformation("FUSION IFOOD - token renovado ({GrantType}).", form["grantType"]);
        return accessToken;
    }
}
