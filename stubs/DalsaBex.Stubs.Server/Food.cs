// Stand-in da API merchant do iFood (token OAuth por código de autorização ou refresh token, polling de eventos,
// acknowledgment, detalhe do pedido) e da open API do 99Food (auth token get / refresh, detalhe do pedido), conforme a
// documentação pública delas. Autorizações, pedidos e eventos só existem quando um teste os entrega (/_teste/ifood/...,
// /_teste/food99/...); eventos já confirmados (acknowledgment) não são devolvidos de novo.
using System.Text.Json.Nodes;

namespace DalsaBex.Stubs.Server;

public static class Food
{
    static IResult IfoodErro(int status, string msg) => Results.Json(new { error = new { code = status == 401 ? "Unauthorized" : "NotFound", message = msg } }, statusCode: status);
    static IResult Food99(long errno, string errmsg, object? data = null) => Results.Json(new { errno, errmsg, data = data ?? new { } });

    public static void Map(WebApplication app, RouteGroupBuilder teste, Estado st)
    {
        // ---------- iFood ----------
        bool Bearer(HttpRequest r) => r.Headers.Authorization.ToString() is var h && h.StartsWith("Bearer ") && st.IfoodTokens.TryGetValue(h[7..], out var exp) && exp > DateTime.Now;

        app.MapPost("/authentication/v1.0/oauth/token", async (HttpRequest r) =>
        {
            var f = r.HasFormContentType ? await r.ReadFormAsync() : null;
            string G(string k) => f?[k].ToString() ?? "";
            lock (st)
            {
                // Any non-empty clientId and clientSecret are accepted here, while the real iFood
                // token endpoint rejects client credentials it did not issue.
                var ok = G("clientId").Length > 0 && G("clientSecret").Length > 0 && G("grantType") switch
                {
                    "authorization_code" => st.IfoodCodigos.GetValueOrDefault(G("authorizationCode")) == G("authorizationCodeVerifier") && st.IfoodCodigos.Remove(G("authorizationCode")),
                    "refresh_token" => st.IfoodRefresh.Remove(G("refreshToken")),
                    _ => false
                };
                if (!ok) return IfoodErro(401, "cliente, grantType, código de autorização ou refresh token inválido");
                string access = Util.Token(), refresh = Util.Token();
                st.IfoodTokens[access] = DateTime.Now.AddHours(6);
                st.IfoodRefresh.Add(refresh);
                return Results.Json(new { accessToken = access, refreshToken = refresh, type = "bearer", expiresIn = 21600 });
            }
        });
        app.MapGet("/order/v1.0/events:polling", (HttpRequest r) =>
        {
            lock (st) return !Bearer(r) ? IfoodErro(401, "token inválido ou expirado") : st.IfoodEventos.Count == 0 ? Results.NoContent() : Results.Json(st.IfoodEventos.Take(100).ToList());
        });
        app.MapPost("/order/v1.0/events/acknowledgment", async (HttpRequest r) =>
        {
            var ids = (await JsonNode.ParseAsync(r.Body) as JsonArray)?.Select(x => x?["id"]?.ToString()).ToHashSet() ?? [];
            lock (st)
            {
                if (!Bearer(r)) return IfoodErro(401, "token inválido ou expirado");
                st.IfoodEventos.RemoveAll(e => ids.Contains(e["id"]!.ToString()));
                return Results.Accepted();
            }
        });
        app.MapGet("/order/v1.0/orders/{id}", (HttpRequest r, string id) =>
        {
            lock (st) return !Bearer(r) ? IfoodErro(401, "token inválido ou expirado") : st.IfoodPedidos.TryGetValue(id, out var p) ? Results.Json(p) : IfoodErro(404, "pedido não encontrado");
        });

        // O lojista autoriza o app no portal do parceiro: um código de autorização com seu verifier (uso único).
        teste.MapPost("/ifood/autorizar", () =>
        {
            lock (st)
            {
                string code = Util.Token()[..12].ToUpperInvariant(), verifier = Util.Token() + Util.Token(), userCode = code[..4] + "-" + code[4..8];
                st.IfoodCodigos[code] = verifier;
                return Results.Json(new { userCode, authorizationCode = code, authorizationCodeVerifier = verifier });
            }
        });
        IResult EventoIfood(string pedido, string codigo)
        {
            var id = Guid.NewGuid().ToString();
            st.IfoodEventos.Add(new JsonObject
            {
                ["id"] = id, ["fullCode"] = codigo, ["orderId"] = pedido,
                ["merchantId"] = st.IfoodPedidos[pedido]["merchant"]?["id"]?.ToString() ?? "", ["createdAt"] = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ")
            });
            return Results.Json(new { ok = true, pedido, evento = id });
        }
        teste.MapPost("/ifood/pedido", async (HttpRequest r, string? codigo) =>
        {
            var p = await JsonNode.ParseAsync(r.Body);
            if (p?["id"]?.ToString() is not { Length: > 0 } id) return Results.BadRequest("pedido sem id");
            lock (st) { st.IfoodPedidos[id] = p; return EventoIfood(id, codigo ?? "PLACED"); }
        });
        teste.MapPost("/ifood/evento", (string pedido, string codigo) =>
        {
            lock (st) return st.IfoodPedidos.ContainsKey(pedido) ? EventoIfood(pedido, codigo.ToUpperInvariant()) : Results.NotFound("pedido desconhecido");
        });

        // ---------- 99Food ----------
        IResult Token(string? app_id, string? app_secret, string? app_shop_id, bool novo)
        {
            // Any non-empty app_id and app_secret pass here, while the real 99Food open API checks
            // them against the registered app.
            if (string.IsNullOrEmpty(app_id) || string.IsNullOrEmpty(app_secret)) return Food99(10001, "app_id/app_secret inválidos");
            lock (st)
            {
                if (!st.Food99Lojas.Contains(app_shop_id ?? "")) return Food99(10003, "loja não autorizada para o app");
                var atual = st.Food99Tokens.FirstOrDefault(t => t.Value.Loja == app_shop_id && t.Value.Expira > DateTime.Now);
                if (novo || atual.Key is null)
                {
                    foreach (var k in st.Food99Tokens.Where(t => t.Value.Loja == app_shop_id).Select(t => t.Key).ToList()) st.Food99Tokens.Remove(k);
                    atual = new(Util.Token(), (app_shop_id!, DateTime.Now.AddDays(1)));
                    st.Food99Tokens.Add(atual.Key, atual.Value);
                }
                return Food99(0, "ok", new { auth_token = atual.Key, token_expiration_time = new DateTimeOffset(atual.Value.Expira).ToUnixTimeSeconds() });
            }
        }
        app.MapGet("/v1/auth/authtoken/get", (string? app_id, string? app_secret, string? app_shop_id) => Token(app_id, app_secret, app_shop_id, false));
        app.MapGet("/v1/auth/authtoken/refresh", (string? app_id, string? app_secret, string? app_shop_id) => Token(app_id, app_secret, app_shop_id, true));
        app.MapGet("/v1/order/order/detail", (string? auth_token, string? order_id) =>
        {
            lock (st)
                return !st.Food99Tokens.TryGetValue(auth_token ?? "", out var t) || t.Expira <= DateTime.Now ? Food99(10100, "auth_token inválido ou expirado")
                    : !st.Food99Pedidos.TryGetValue(order_id ?? "", out var p) ? Food99(10201, "pedido não encontrado")
                    : Results.Json(new { errno = 0, errmsg = "ok", data = p, time = DateTimeOffset.Now.ToUnixTimeSeconds() });
        });

        teste.MapPost("/food99/loja", (string app_shop_id) => { lock (st) st.Food99Lojas.Add(app_shop_id); return Results.Json(new { ok = true }); });
        IResult Evento99(string chave, string pedido, string tipo, JsonNode? payload)
        {
            if (chave.Length != 64) return Results.BadRequest("chave da fila deve ter 64 caracteres");
            var ts = DateTimeOffset.Now.ToUnixTimeSeconds();
            lock (st)
            {
                st.Food99Fila.Add(new Food99Evento(++st.Seq, chave, tipo, pedido, payload ?? new JsonObject { ["data"] = new JsonObject { ["order_id"] = pedido }, ["timestamp"] = ts }, ts));
                return Results.Json(new { ok = true, id = st.Seq.ToString() });
            }
        }
        teste.MapPost("/food99/pedido", async (HttpRequest r, string chave) =>
        {
            var p = await JsonNode.ParseAsync(r.Body);
            if (p?["order_id"]?.ToString() is not { Length: > 0 } id) return Results.BadRequest("pedido sem order_id");
            lock (st) st.Food99Pedidos[id] = p;
            return Evento99(chave, id, "orderNew", null);
        });
        teste.MapPost("/food99/evento", async (HttpRequest r, string chave, string pedido, string tipo) =>
            Evento99(chave, pedido, tipo, r.ContentLength > 0 ? await JsonNode.ParseAsync(r.Body) : null));
    }
}
