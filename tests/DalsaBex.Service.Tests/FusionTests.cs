using System.Text.Json;
using DalsaBex.Service;
using DalsaBex.Service.Fusion;
using DalsaBex.Service.Fusion.Food99;
using DalsaBex.Service.Fusion.Ifood;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace DalsaBex.Service.Tests;

/// <summary>
/// Shares a collection with the other tests that touch the ProgramData DalsaBex folder, so xUnit
/// runs them one at a time instead of in parallel.
/// </summary>
[Collection("PastaCompartilhada")]
public sealed class FusionTests : IDisposable
{
    /// <summary>
    /// Every test rebuilds this database file from scratch; its original bytes are saved and put
    /// back in Dispose.
    /// </summary>
    private const string Banco = @"C:\VallaZa\WS_DataBase\MySQL\data\workshop_db\1_dbFusion.mdb";
    /// <summary>
    /// A fixed 64-character value stored as the 99Food verifier; the queue request must carry it
    /// back as the chave parameter.
    /// </summary>
    private static readonly string Chave = new('a', 64);
    private readonly string _cloudJson = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "VallaZa", "DalsaBex", "cloud.json");
    private readonly string? _cloudJsonOriginal;
    private readonly FusionRepository _repo = new(NullLogger<FusionRepository>.Instance);
    /// <summary>
    /// Field initializers run before the constructor body, so the original file is read here before
    /// the constructor deletes it.
    /// </summary>
    private readonly byte[]? _bancoOriginal = File.Exists(Banco) ? File.ReadAllBytes(Banco) : null;

    public FusionTests()
    {
        // Each test starts with an empty database holding only the tables below, so the row counts
        // and single-value queries in the asserts see only that test's data.
        File.Delete(Banco);
        Sql(
            "CREATE TABLE tb_ifood_auth (Plataforma, ConectaERP, Modo, usercode, authorizationcode, accesstoken, refreshtoken, tokenexpiracao, authorizationcodeverifier, atualizado_em)",
            "CREATE TABLE tb_ifood_events (id_evento, orderId, status, createdAt, merchantId, json, Plataforma)",
            "CREATE TABLE tb_ifood_orders (orderId, Plataforma, status, statusinterno, nivelstatus, createdAt, jsonCompleto, pedidoifood, orderTiming, tipoEntrega, categoriaPedido, preparationStartDateTime, dispatchingTime, isMarketplace, observacao, merchantId, totalProdutos, ValorEntrega, taxasExtras, Desconto, TotalPedido, deliveryDateTime, pickupCode, deliveryMode, deliveredBy, pago, formaPamamento, telefonecliente, qtdePedidosCliente, eventoLogistico, dataEventoLogistico, dataPronto, driver, dataSaidaEntrega)",
            "CREATE TABLE tb_ifood_order_items (orderId, Plataforma, productId, name, quantity, unitPrice, totalPrice, externalCode, observacao, Category, itemIndex, parentUniqueId)",
            "CREATE TABLE tb_ifood_order_items_options (orderId, Plataforma, itemId, unit, name, quantity, price, id_option, parentOptionId, type_option, groupName, externalCode, index_option)",
            "CREATE TABLE tb_ifood_order_payments (orderId, Plataforma, sequencia, method, paymentType, moeda, valor, prepaid, jsonPagamento, cardBrand, authorizationCode, acquirerDocument, changeFor, troco)",
            "CREATE TABLE tb_ifood_customers (orderId, Plataforma, nome, telefone, cpf, endereco, numero, bairro, cidade, referencia, observacao)");

        // A fila do 99Food autentica na nuvem com a ApiKey do cloud.json; o original volta no Dispose.
        Directory.CreateDirectory(Path.GetDirectoryName(_cloudJson)!);
        if (File.Exists(_cloudJson)) _cloudJsonOriginal = File.ReadAllText(_cloudJson);
        File.WriteAllText(_cloudJson, "{\"ApiUrl\":\"http://127.0.0.1:9\",\"ApiKey\":\"chave-nuvem\"}");
    }

    public void Dispose()
    {
        // Pooled SQLite connections keep the file open, so they are released before the delete and
        // restore.
        SqliteConnection.ClearAllPools();
        File.Delete(Banco);
        if (_bancoOriginal is not null) File.WriteAllBytes(Banco, _bancoOriginal);
        // If there was no cloud.json before the test, the one written here is removed instead of
        // being left behind.
        if (_cloudJsonOriginal is null) File.Delete(_cloudJson);
        else File.WriteAllText(_cloudJson, _cloudJsonOriginal);
    }

    private static void Sql(params string[] comandos)
    {
        using var cn = new SqliteConnection("Data Source=" + Banco);
        cn.Open();
        foreach (var c in comandos)
        {
            using var cmd = cn.CreateCommand();
            cmd.CommandText = c;
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Returns the first column of the first row as text, or null when the query returns no row.
    /// </summary>
    private static string? Valor(string sql)
    {
        using var cn = new SqliteConnection("Data Source=" + Banco);
        cn.Open();
        using var cmd = cn.CreateCommand();
        cmd.CommandText = sql;
        return cmd.ExecuteScalar()?.ToString();
    }

    /// <summary>
    /// Column order follows tb_ifood_auth: ConectaERP is always 1, Modo always 0, and atualizado_em
    /// NULL. The expiry is written as "yyyy-MM-dd HH:mm:ss", for example 2026-12-10 12:00:00.
    /// </summary>
    private static void Auth(string plataforma, string accessToken, DateTime expira, string refreshToken = "", string usercode = "", string codigo = "", string verificador = "")
        => Sql($"INSERT INTO tb_ifood_auth VALUES ('{plataforma}', 1, 0, '{usercode}', '{codigo}', '{accessToken}', '{refreshToken}', '{expira:yyyy-MM-dd HH:mm:ss}', '{verificador}', NULL)");

    /// <summary>
    /// Every base URL points at the same local server, and the 99Food queue sits at a fixed path on
    /// it.
    /// </summary>
    private static IConfiguration Config(string url) => new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
    {
        ["DalsaBex:IfoodApiUrl"] = url,
        ["DalsaBex:Food99ApiUrl"] = url,
        ["DalsaBex:Food99FilaUrl"] = url + "/api/food99_fila.php"
    }).Build();

    private IfoodWorker Ifood(string url) => new(_repo,
        new IfoodAuthService(new HttpClient(), _repo, Config(url), NullLogger<IfoodAuthService>.Instance),
        new IfoodApiClient(new HttpClient(), Config(url)), NullLogger<IfoodWorker>.Instance);

    /// <summary>
    /// The trailing slash on BaseAddress makes HttpClient append relative request paths to it
    /// instead of replacing its last segment.
    /// </summary>
    private Food99Worker Food99(string url) => new(_repo,
        new Food99AuthService(new HttpClient(), _repo, Config(url), NullLogger<Food99AuthService>.Instance),
        new Food99QueueClient(new HttpClient(), new CloudClientSettingsService(), Config(url)),
        new Food99ApiClient(new HttpClient { BaseAddress = new Uri(url + "/") }), NullLogger<Food99Worker>.Instance);

    private const string PedidoIfood = """
        {"id":"ped-1","displayId":"1234","createdAt":"2026-12-10T12:00:00Z","orderType":"DELIVERY","merchant":{"id":"m-1"},
         "total":{"subTotal":50.0,"deliveryFee":5.0,"orderAmount":55.0},
         "items":[{"uniqueId":"it-1","name":"X-Burguer","quantity":2,"unitPrice":25.0,"totalPrice":50.0,
                   "options":[{"id":"op-1","name":"Bacon","groupName":"Extras","quantity":1,"price":3.0}]}],
         "payments":{"prepaid":55.0,"pending":0,"methods":[{"method":"CREDIT","type":"ONLINE","value":55.0,"prepaid":true}]},
         "customer":{"name":"Maria","phone":{"number":"0800 123"}}}
        """;

    /// <summary>
    /// The token handler gets the request body and can change the answer; without it, the token
    /// endpoint returns a new access token plus a refresh token. Any route not listed answers 404.
    /// </summary>
    private static Func<RequisicaoRecebida, (int, string)> IfoodApi(Func<string, (int, string)>? token = null) => r => r.Url switch
    {
        "/authentication/v1.0/oauth/token" => token?.Invoke(r.Texto) ?? (200, """{"accessToken":"tok-novo","refreshToken":"ref-novo","expiresIn":21600}"""),
        "/order/v1.0/events:polling" => (200, """[{"id":"ev-1","orderId":"ped-1","fullCode":"PLACED","createdAt":"2026-12-10T12:00:00Z","merchantId":"m-1"}]"""),
        "/order/v1.0/orders/ped-1" => (200, PedidoIfood),
        "/order/v1.0/events/acknowledgment" => (202, ""),
        _ => (404, "")
    };

    [Fact]
    public async Task CicloIfood_ObtemTokenPeloCodigo_GravaPedidoEConfirmaEventos()
    {
        using var api = new ServidorHttpLocal(IfoodApi());
        // An empty, expired access token together with an authorization code and verifier makes
        // the first cycle exchange the code for a token.
        Auth("IFOOD", "", DateTime.Now.AddDays(-1), codigo: "cod-autorizacao", verificador: "verificador-1");
        var worker = Ifood(api.Url);

        // Auth is read again before each cycle, so the second cycle sees the tokens the first one
        // saved.
        await worker.RunCycleAsync(_repo.TryGetAuth("IFOOD")!, CancellationToken.None);
        await worker.RunCycleAsync(_repo.TryGetAuth("IFOOD")!, CancellationToken.None);

        var token = api.Recebidas.Single(c => c.Url.Contains("oauth/token")).Texto;
        Assert.Contains("grantType=authorization_code", token);
        Assert.Contains("authorizationCode=cod-autorizacao", token);
        Assert.Contains("authorizationCodeVerifier=verificador-1", token);
        Assert.Equal("tok-novo", Valor("SELECT accesstoken FROM tb_ifood_auth"));
        Assert.Equal("ref-novo", Valor("SELECT refreshtoken FROM tb_ifood_auth"));
        Assert.All(api.Recebidas.Where(c => c.Url.StartsWith("/order")), c => Assert.Equal("Bearer tok-novo", c.Cabecalhos["Authorization"]));

        Assert.Equal("NOVO PEDIDO|1|PLACED|1234", Valor("SELECT statusinterno || '|' || nivelstatus || '|' || status || '|' || pedidoifood FROM tb_ifood_orders WHERE orderId='ped-1' AND Plataforma='IFOOD'"));
        Assert.Equal("X-Burguer", Valor("SELECT name FROM tb_ifood_order_items"));
        Assert.Equal("Bacon", Valor("SELECT name FROM tb_ifood_order_items_options"));
        Assert.Equal("Maria", Valor("SELECT nome FROM tb_ifood_customers"));
        Assert.Equal("1", Valor("SELECT COUNT(*) FROM tb_ifood_events WHERE id_evento='ev-1'"));

        // O segundo ciclo só confirma o evento já gravado: sem novo token nem nova consulta do pedido.
        Assert.Equal(1, api.Contar("/orders/ped-1"));
        var acks = api.Recebidas.Where(c => c.Url.EndsWith("acknowledgment")).ToList();
        Assert.Equal(2, acks.Count);
        Assert.All(acks, a => Assert.Equal("ev-1", JsonDocument.Parse(a.Texto).RootElement[0].GetProperty("id").GetString()));
    }

    [Theory]
    [InlineData(200, "tok-novo")]
    [InlineData(401, "")]
    public async Task TokenIfoodVencido_RenovaPeloRefreshToken_OuDevolveVazioSeRecusado(int status, string esperado)
    {
        // The token endpoint answers 200 without a refreshToken, or 401 with invalid_grant,
        // depending on the case.
        using var api = new ServidorHttpLocal(IfoodApi(_ => (status, status == 200 ? """{"accessToken":"tok-novo","expiresIn":21600}""" : """{"error":"invalid_grant"}""")));
        // Expired five minutes ago and holding a refresh token, so the refresh_token grant is used
        // instead of the stored code.
        Auth("IFOOD", "tok-velho", DateTime.Now.AddMinutes(-5), refreshToken: "ref-velho", codigo: "cod-usado", verificador: "v");
        var auth = new IfoodAuthService(new HttpClient(), _repo, Config(api.Url), NullLogger<IfoodAuthService>.Instance);

        Assert.Equal(esperado, await auth.EnsureTokenAsync(_repo.TryGetAuth("IFOOD")!, CancellationToken.None));

        var corpo = api.Recebidas.Single().Texto;
        Assert.Contains("grantType=refresh_token", corpo);
        Assert.Contains("refreshToken=ref-velho", corpo);
        Assert.Contains("clientId=IFOOD_CLIENT_ID_MODO_0", corpo);
        // Sem refreshToken novo na resposta, o anterior continua gravado; recusado, nada muda.
        Assert.Equal(status == 200 ? "tok-novo|ref-velho" : "tok-velho|ref-velho", Valor("SELECT accesstoken || '|' || refreshtoken FROM tb_ifood_auth"));
    }

    [Fact]
    public async Task CicloIfood_SemTokenUtilizavel_NaoConsultaEventos()
    {
        using var api = new ServidorHttpLocal(IfoodApi());
        // No token, no refresh token and no code: the cycle must not send any request at all.
        Auth("IFOOD", "", DateTime.Now.AddDays(-1));

        await Ifood(api.Url).RunCycleAsync(_repo.TryGetAuth("IFOOD")!, CancellationToken.None);

        Assert.Empty(api.Recebidas);
    }

    private const string Detalhe99 = """
        {"order_id":5764607801871631353,"order_info":{"order_id":5764607801871631353,"order_index":7,"status":100,"create_time":1765368000,
         "pay_type":2,"delivery_type":1,"remark":"sem cebola","shop":{"app_shop_id":"loja-1"},
         "price":{"order_price":4000,"delivery_price":500,"items_discount":300,"real_pay_price":4200,"customer_need_paying_money":4200,
                  "others_fees":{"service_price":100,"coupon_discount":100}},
         "receive_address":{"name":"João","calling_code":"+55","phone":"11999990000","poi_address":"Rua A, 10","city":"Goiânia"},
         "order_items":[{"app_item_id":"p-1","name":"Pizza","amount":2,"sku_price":2000,"total_price":4000,
                         "sub_item_list":[{"app_item_id":"b-1","name":"Borda","amount":1,"sku_price":0}]}]}}
        """;

    /// <summary>
    /// A stateful 99Food mock. GET on the queue returns every event still in the list, so an event
    /// that was never confirmed comes back in the next cycle.
    /// </summary>
    private static Func<RequisicaoRecebida, (int, string)> Food99Api(List<string> fila, Func<string, (int, string)>? detalhe = null) => r =>
    {
        var (metodo, url, corpo) = (r.Metodo, r.Url, r.Texto);
        if (url.StartsWith("/v1/auth/authtoken/get")) return (200, """{"errno":0,"errmsg":"ok","data":{"auth_token":"t99-novo","token_expiration_time":4102444800}}""");
        if (url.StartsWith("/v1/auth/authtoken/refresh")) return (200, """{"errno":0,"errmsg":"ok","data":true}""");
        if (url.StartsWith("/v1/order/order/detail")) return detalhe?.Invoke(url) ?? (200, """{"errno":0,"errmsg":"ok","time":1765368100,"data":""" + Detalhe99 + "}");
        if (url.StartsWith("/api/food99_fila.php") && metodo == "GET")
            return (200, $$$"""{"errno":0,"errmsg":"ok","data":{"count":{{{fila.Count}}},"events":[{{{string.Join(",", fila)}}}]}}""");
        if (url.StartsWith("/api/food99_fila.php") && metodo == "POST")
        {
            // The confirmation body is form-encoded and must contain exactly one id=N pair.
            var id = corpo.Split('&').Single(p => p.StartsWith("id=")).Substring(3);
            // Matching on {"id":N, with the trailing comma keeps id 1 from removing id 10. An
            // unknown id still returns HTTP 200, and the failure shows only in errno.
            return fila.RemoveAll(e => e.StartsWith($"{{\"id\":{id},")) > 0 ? (200, """{"errno":0,"errmsg":"ok"}""") : (200, """{"errno":10002,"errmsg":"evento não encontrado"}""");
        }
        return (404, "");
    };

    /// <summary>
    /// Example: Evento(1, "orderNew") yields
    /// {"id":1,"type":"orderNew","order_id":"5764607801871631353","payload":{"data":{"order_id":5764607801871631353}}}.
    /// The text in dados is inserted inside data, before the closing braces.
    /// </summary>
    private static string Evento(int id, string tipo, string dados = "") =>
        $$"""{"id":{{id}},"type":"{{tipo}}","order_id":"5764607801871631353","payload":{"data":{"order_id":5764607801871631353""" + dados + "}}}";

    [Fact]
    public async Task Ciclo99Food_BuscaDetalheGravaPedidoAplicaConfirmacaoEConfirmaNaFila()
    {
        var fila = new List<string> { Evento(1, "orderNew"), Evento(2, "orderConfirm") };
        using var api = new ServidorHttpLocal(Food99Api(fila));
        // usercode is sent as app_shop_id when getting the token.
        Auth("99FOOD", "", DateTime.Now.AddDays(-1), usercode: "loja-1", verificador: Chave);

        // The 10 passed here is an argument of RunCycleAsync; its meaning is defined there.
        await Food99(api.Url).RunCycleAsync(_repo.TryGetAuth("99FOOD")!, 10, CancellationToken.None);

        Assert.Empty(fila);
        var get = api.Recebidas.Single(c => c.Url.StartsWith("/v1/auth/authtoken/get")).Url;
        Assert.Contains("app_shop_id=loja-1", get);
        Assert.Contains("app_id=FOOD99_APP_ID_MODO_0", get);
        Assert.Equal("t99-novo", Valor("SELECT accesstoken FROM tb_ifood_auth WHERE Plataforma='99FOOD'"));
        Assert.Contains("auth_token=t99-novo&order_id=5764607801871631353", api.Recebidas.Single(c => c.Url.StartsWith("/v1/order/order/detail")).Url);
        Assert.All(api.Recebidas.Where(c => c.Url.StartsWith("/api/")), c => Assert.Equal("chave-nuvem", c.Cabecalhos["X-VALLAZA-API-KEY"]));
        Assert.Contains("chave=" + Chave, api.Recebidas.First(c => c.Url.StartsWith("/api/")).Url);

        // orderNew followed by orderConfirm in one cycle must leave the order at level 2, with
        // eventoLogistico set to the last event applied.
        Assert.Equal("200|CONFIRMADO|2|orderConfirm", Valor("SELECT status || '|' || statusinterno || '|' || nivelstatus || '|' || eventoLogistico FROM tb_ifood_orders WHERE orderId='5764607801871631353' AND Plataforma='99FOOD'"));
        Assert.Equal("Pizza", Valor("SELECT name FROM tb_ifood_order_items"));
        Assert.Equal("Borda", Valor("SELECT name FROM tb_ifood_order_items_options"));
    }

    [Fact]
    public async Task Ciclo99Food_TokenRecusado_RenovaERepeteUmaVez()
    {
        var fila = new List<string> { Evento(1, "orderNew") };
        // Only the old token is refused, with errno 10100. The cycle is expected to renew once and
        // retry once, giving two detail calls.
        using var api = new ServidorHttpLocal(Food99Api(fila, url => url.Contains("auth_token=t99-velho")
            ? (200, """{"errno":10100,"errmsg":"auth_token inválido"}""")
            : (200, """{"errno":0,"errmsg":"ok","data":""" + Detalhe99 + "}")));
        Auth("99FOOD", "t99-velho", DateTime.Now.AddDays(1), usercode: "loja-1", verificador: Chave);

        await Food99(api.Url).RunCycleAsync(_repo.TryGetAuth("99FOOD")!, 10, CancellationToken.None);

        Assert.Equal(1, api.Contar("/v1/auth/authtoken/refresh"));
        Assert.Equal(2, api.Contar("/v1/order/order/detail"));
        // The refresh reply carries no token, so t99-novo can only come from authtoken/get.
        Assert.Equal("t99-novo", Valor("SELECT accesstoken FROM tb_ifood_auth WHERE Plataforma='99FOOD'"));
        Assert.Equal("1", Valor("SELECT COUNT(*) FROM tb_ifood_orders WHERE Plataforma='99FOOD'"));
        Assert.Empty(fila);
    }

    [Fact]
    public async Task Ciclo99Food_SemDetalheUsaOrderInfoDoWebhook_EEventoAntesDoPedidoFicaPendente()
    {
        var fila = new List<string>
        {
            Evento(1, "orderReady"),
            Evento(2, "orderNew", ",\"order_info\":" + JsonDocument.Parse(Detalhe99).RootElement.GetProperty("order_info").GetRawText())
        };
        // The detail call always fails with 500, so the order has to be built from the order_info
        // carried in the orderNew payload.
        using var api = new ServidorHttpLocal(Food99Api(fila, _ => (500, "")));
        Auth("99FOOD", "t99", DateTime.Now.AddDays(1), usercode: "loja-1", verificador: Chave);

        await Food99(api.Url).RunCycleAsync(_repo.TryGetAuth("99FOOD")!, 10, CancellationToken.None);

        // orderReady chegou antes do pedido existir: não é confirmado e volta no próximo ciclo.
        Assert.Equal(Evento(1, "orderReady"), Assert.Single(fila));
        Assert.Equal("100|NOVO PEDIDO|1", Valor("SELECT status || '|' || statusinterno || '|' || nivelstatus FROM tb_ifood_orders WHERE Plataforma='99FOOD'"));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void Food99OrderMapper_DetalheDaApiOuOrderInfo_MesmasLinhasEmReais(bool comEnvelope)
    {
        var raiz = JsonDocument.Parse(Detalhe99).RootElement;
        // The second argument is the server time, used only when create_time is missing (see the
        // next test). Both the detail envelope and the bare order_info must map to the same rows.
        var m = Food99OrderMapper.Map(comEnvelope ? raiz : raiz.GetProperty("order_info"), 0);

        Assert.Equal("5764607801871631353", m.Order["orderId"]);
        Assert.Equal(("100", "NOVO PEDIDO", 1), (m.Order["status"], m.Order["statusinterno"], m.Order["nivelstatus"]));
        // Prices arrive in cents: 4000 becomes 40, 500 becomes 5, service_price 100 becomes 1, and
        // real_pay_price 4200 becomes 42. The expected discount of 4 equals items_discount 300
        // plus coupon_discount 100, divided by 100.
        Assert.Equal((40m, 5m, 1m, 4m, 42m), (m.Order["totalProdutos"], m.Order["ValorEntrega"], m.Order["taxasExtras"], m.Order["Desconto"], m.Order["TotalPedido"]));
        Assert.Equal(DateTimeOffset.FromUnixTimeSeconds(1765368000).LocalDateTime, m.Order["createdAt"]);
        Assert.Equal((false, "CASH"), (m.Order["pago"], m.Order["formaPamamento"]));
        var item = Assert.Single(m.Items);
        Assert.Equal((2m, 20m, 40m), (item["quantity"], item["unitPrice"], item["totalPrice"]));
        Assert.Equal("p-1", Assert.Single(m.Toppings)["itemId"]);
        Assert.Equal((42m, false), (Assert.Single(m.Payments)["valor"], m.Payments[0]["prepaid"]));
        // The phone is calling_code followed by phone: "+55" + "11999990000".
        Assert.Equal(("João", "+5511999990000", "Rua A, 10"), (m.Extra!["nome"], m.Extra["telefone"], m.Extra["endereco"]));
        Assert.All(m.Items.Concat(m.Toppings).Concat(m.Payments).Append(m.Extra!), r => Assert.Equal("99FOOD", r["Plataforma"]));
    }

    [Fact]
    public void Food99OrderMapper_SemCreateTime_UsaHoraDoServidor()
        => Assert.Equal(DateTimeOffset.FromUnixTimeSeconds(1765368100).LocalDateTime,
            Food99OrderMapper.Map(JsonDocument.Parse("""{"order_id":1,"order_info":{}}""").RootElement, 1765368100).Order["createdAt"]);

    [Theory]
    [InlineData(true, true)]
    [InlineData(false, false)]
    public async Task FusionWorker_SoSincronizaConectado(bool conectado, bool esperaChamadas)
    {
        using var api = new ServidorHttpLocal(IfoodApi());
        Auth("IFOOD", "tok", DateTime.Now.AddDays(1));
        var estado = new FusionRuntimeState(NullLogger<FusionRuntimeState>.Instance);
        if (!conectado) estado.DisconnectFusion("teste");
        var food99 = Food99(api.Url);
        using var worker = new FusionWorker(_repo, estado, Ifood(api.Url), food99, NullLogger<FusionWorker>.Instance);

        await worker.StartAsync(CancellationToken.None);
        // The connected case waits up to 10 s for three /order/ calls (polling, detail,
        // acknowledgment). The disconnected case expects none and only waits 2 s.
        for (var i = 0; i < (conectado ? 100 : 20) && api.Contar("/order/") < 3; i++) await Task.Delay(100);
        await worker.StopAsync(CancellationToken.None);

        Assert.Equal(esperaChamadas, api.Contar("events:polling") > 0);
        Assert.Equal(esperaChamadas ? "NOVO PEDIDO" : null, Valor("SELECT statusinterno FROM tb_ifood_orders"));
    }

    [Theory]
    [InlineData(200)]
    [InlineData(500)] // renovação recusada: obtém um token novo
    public async Task ManutencaoDoToken99Food_RenovaSemEsperarPedidos(int statusRenovacao)
    {
        var food99 = Food99Api(new List<string>());
        // Wraps the mock so that only the refresh endpoint answers with the chosen status; a 500
        // must lead to a new token from authtoken/get.
        using var api = new ServidorHttpLocal(r => r.Url.StartsWith("/v1/auth/authtoken/refresh") && statusRenovacao != 200 ? (statusRenovacao, "") : food99(r));
        Auth("99FOOD", "t99-vencido", DateTime.Now.AddMinutes(-1), usercode: "loja-1", verificador: Chave);
        using var worker = new Food99TokenMaintenanceWorker(_repo,
            new Food99AuthService(new HttpClient(), _repo, Config(api.Url), NullLogger<Food99AuthService>.Instance),
            NullLogger<Food99TokenMaintenanceWorker>.Instance);

        await worker.StartAsync(CancellationToken.None);
        for (var i = 0; i < 100 && Valor("SELECT accesstoken FROM tb_ifood_auth") != "t99-novo"; i++) await Task.Delay(100);
        await worker.StopAsync(CancellationToken.None);

        Assert.Equal("t99-novo", Valor("SELECT accesstoken FROM tb_ifood_auth"));
        // Token upkeep alone must never touch the order queue.
        Assert.Equal(0, api.Contar("food99_fila"));
    }
}
