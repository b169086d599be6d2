// Stand-in, para execuções e testes fora do Windows / sem internet, dos servidores de fora que o DalsaBex chama:
//  - a API de nuvem do DalsaBex (/api/ativar.php ... cadastro_open.php) e sua fila de eventos 99Food (este arquivo)
//  - SEFAZ NFeDistribuicaoDFe e NFeRecepcaoEvento4, SOAP 1.2 (Sefaz.cs)
//  - a API merchant do iFood e a open API do 99Food (Food.cs)
// Escuta só em 127.0.0.1: dotnet run --project stubs/DalsaBex.Stubs.Server -- --Port 5080 --ApiKey KEY
// Nada é concedido sozinho: as instalações começam PENDENTE no plano gratuito (GRATUITO, não pago); só as
// chamadas de administração em /_teste/ (mesma X-VALLAZA-API-KEY) as aprovam, definem planos, criam avisos, NF-e, pedidos, eventos.
using System.Net;
using System.Security.Cryptography;
using DalsaBex.Stubs.Server;

var builder = WebApplication.CreateBuilder(args);
var cfg = builder.Configuration;
var port = cfg.GetValue("Port", 5080);
var apiKey = cfg["ApiKey"] ?? "";
if (apiKey.Length == 0) { Console.Error.WriteLine("Informe a chave: --ApiKey KEY"); return 2; }
builder.WebHost.ConfigureKestrel(k => { k.Listen(IPAddress.Loopback, port); k.Limits.MaxRequestBodySize = null; });
builder.Services.Configure<Microsoft.AspNetCore.Http.Features.FormOptions>(o => o.MultipartBodyLengthLimit = long.MaxValue);
var app = builder.Build();

var st = new Estado(Path.Combine(Path.GetTempPath(), "dalsabex-stub-" + port), cfg.GetValue("LimiteGratuitoMb", 100L) << 20,
    TimeSpan.FromMinutes(cfg.GetValue("SefazEsperaMinutos", 60.0)));
if (Directory.Exists(st.Pasta)) Directory.Delete(st.Pasta, true);
IResult J(object o, int code = 200) => Results.Json(o, statusCode: code);
IResult Erro(int code, string erro, string? status = null) => J(new { ok = false, erro, status }, code);
bool ChaveOk(HttpRequest r) => r.Headers["X-VALLAZA-API-KEY"] == apiKey;
// API key e os cabeçalhos da instalação (CNPJ, id, token).
IResult? Cred(HttpRequest r, out (string Cnpj, string Id, string Tok) c)
{
    c = (Util.Digitos(r.Headers["X-VALLAZA-CNPJ"]), r.Headers["X-VALLAZA-INSTALL-ID"].ToString(), r.Headers["X-VALLAZA-INSTALL-TOKEN"].ToString());
    return !ChaveOk(r) ? Erro(401, "API key inválida.") : c.Cnpj.Length != 14 || c.Id.Length == 0 || c.Tok.Length == 0 ? Erro(401, "CNPJ ou credencial da instalação ausente.") : null;
}
async Task<IFormCollection?> Form(HttpRequest r) => r.HasFormContentType ? await r.ReadFormAsync() : null;

// API key e credenciais da instalação; aprovada: a instalação precisa estar APROVADA. Chamar sob lock(st).
IResult? Autenticar(HttpRequest r, bool aprovada, out Inst inst, out Conta conta)
{
    inst = null!; conta = null!;
    if (Cred(r, out var c) is { } e) return e;
    if (!st.Insts.TryGetValue(c.Id, out var i)) return Erro(403, "Instalação não cadastrada. Solicite a ativação.");
    if (i.Token != c.Tok || i.Cnpj != c.Cnpj) return Erro(403, i.Token != c.Tok ? "Token da instalação inválido." : "Instalação vinculada a outro CNPJ.");
    if (aprovada && i.Status != "APROVADA") return Erro(403, "Instalação aguardando aprovação.", i.Status);
    (inst, conta) = (i, st.Contas[c.Cnpj]);
    return null;
}

// ativar.php / cadastro_open.php: registra a instalação (PENDENTE) e a conta do CNPJ (GRATUITO).
IResult Registrar(HttpRequest r)
{
    if (Cred(r, out var cr) is { } e) return e;
    var (cnpj, id, tok) = cr;
    lock (st)
    {
        if (st.Insts.TryGetValue(id, out var i) && (i.Token != tok || (i.Cnpj != cnpj && i.Status != "PENDENTE")))
            return Erro(403, i.Token != tok ? "Token da instalação inválido." : "Instalação vinculada a outro CNPJ.");
        var criada = !st.Contas.ContainsKey(cnpj);
        // O plano pedido no cadastro_open.php (plano_mb) nunca é concedido aqui.
        var c = criada ? st.Contas[cnpj] = new Conta { Limite = st.LimiteGratuito } : st.Contas[cnpj];
        i ??= st.Insts[id] = new Inst { Id = id, Token = tok };
        i.Cnpj = cnpj;
        return J(new { ok = true, conta_criada = criada, status = i.Status, plano = c.Plano, limite_bytes = c.Limite, erro = "" });
    }
}

var api = app.MapGroup("/api");
api.MapPost("/ativar.php", Registrar);
api.MapPost("/cadastro_open.php", Registrar);
api.MapGet("/status_ativacao.php", (HttpRequest r) => { lock (st) return Autenticar(r, false, out var i, out _) ?? J(new { ok = true, status = i.Status }); });
api.MapGet("/status.php", (HttpRequest r) =>
{
    lock (st) return Autenticar(r, false, out _, out var c) ?? J(new { ok = true, plano = c.Plano });
});
api.MapPost("/upload.php", async (HttpRequest r) =>
{
    lock (st) if (Autenticar(r, true, out _, out _) is { } e) return e;
    var arq = (await Form(r))?.Files["arquivo"];
    var nome = Path.GetFileName(arq?.FileName ?? "");
    if (arq is null || nome.Length == 0) return Erro(400, "Campo arquivo (multipart) ausente.");
    var cnpj = Util.Digitos(r.Headers["X-VALLAZA-CNPJ"]);
    var dir = Directory.CreateDirectory(Path.Combine(st.Pasta, cnpj)).FullName;
    var tmp = Path.Combine(dir, Guid.NewGuid() + ".tmp");
    string hash;
    await using (var o = File.Create(tmp)) { await arq.CopyToAsync(o); o.Position = 0; hash = Convert.ToHexString(await SHA256.HashDataAsync(o)); }
    lock (st)
    {
        var c = st.Contas[cnpj];
        var erro = !hash.Equals(r.Headers["X-VALLAZA-SHA256"].ToString().Trim(), StringComparison.OrdinalIgnoreCase) ? "SHA-256 não confere com o arquivo recebido."
            : c.Usado - (c.Arquivos.TryGetValue(nome, out var a) ? a.Tamanho : 0) + arq.Length > c.Limite ? "Espaço do plano esgotado." : null;
        if (erro != null) { File.Delete(tmp); return Erro(erro.StartsWith("SHA") ? 422 : 413, erro); }
        File.Move(tmp, Path.Combine(dir, nome), true);
        c.Arquivos[nome] = new Arq(nome, arq.Length, DateTime.Now, hash, Path.Combine(dir, nome));
        return J(new { ok = true, arquivo = nome, tamanho = arq.Length, sha256 = hash });
    }
});
api.MapGet("/listar.php", (HttpRequest r) =>
{
    lock (st)
    {
        if (Autenticar(r, true, out _, out var c) is { } e) return e;
        return J(new
        {
            ok = true, plano = c.Plano, limite_bytes = c.Limite, usado_bytes = c.Usado, disponivel_bytes = Math.Max(0, c.Limite - c.Usado),
            percentual_uso = c.Limite > 0 ? Math.Round(c.Usado * 100.0 / c.Limite, 4) : 0,
            arquivos = c.Arquivos.Values.OrderByDescending(a => a.Data).Select(a => new { nome = a.Nome, tamanho = a.Tamanho, data = a.Data.ToString("yyyy-MM-dd HH:mm:ss"), sha256 = a.Sha256 })
        });
    }
});
api.MapGet("/download.php", (HttpRequest r, string? arquivo) =>
{
    lock (st)
        return Autenticar(r, true, out _, out var c) ?? (c.Arquivos.TryGetValue(Path.GetFileName(arquivo ?? ""), out var a)
            ? Results.File(a.Caminho, "application/octet-stream", a.Nome) : Erro(404, "Arquivo não encontrado."));
});
api.MapGet("/notificacoes.php", (HttpRequest r) =>
{
    lock (st)
        return Autenticar(r, true, out _, out var c) ?? J(new { ok = true, notificacoes = c.Notificacoes.Where(n => !n.Lida).Select(n => new { id = n.Id, titulo = n.Titulo, mensagem = n.Mensagem, nivel = n.Nivel }) });
});
api.MapPost("/notificacao_lida.php", async (HttpRequest r) =>
{
    var id = (await Form(r))?["notificacao_id"].ToString();
    lock (st)
    {
        if (Autenticar(r, true, out _, out var c) is { } e) return e;
        if (c.Notificacoes.FirstOrDefault(x => x.Id.ToString() == id) is not { } n) return Erro(404, "Notificação não encontrada.");
        n.Lida = true;
        return J(new { ok = true });
    }
});
// Fila de eventos 99Food mantida pela nuvem: GET ?chave= lista a fila da loja (chave de 64 caracteres), POST chave+id confirma (acknowledge).
api.MapMethods("/food99_fila.php", ["GET", "POST"], async (HttpRequest r) =>
{
    if (!ChaveOk(r)) return J(new { errno = 401, errmsg = "API key inválida." }, 401);
    var f = await Form(r);
    string chave = f?["chave"].ToString() ?? r.Query["chave"].ToString(), id = f?["id"].ToString() ?? "";
    if (chave.Length != 64) return J(new { errno = 10001, errmsg = "chave da fila inválida" });
    lock (st)
    {
        if (HttpMethods.IsPost(r.Method))
        {
            var n = st.Food99Fila.RemoveAll(e => e.Chave == chave && e.Id.ToString() == id);
            return J(new { errno = n > 0 ? 0 : 10002, errmsg = n > 0 ? "ok" : "evento não encontrado" });
        }
        var evs = st.Food99Fila.Where(e => e.Chave == chave).Select(e => e.Json()).ToList();
        return J(new { errno = 0, errmsg = "ok", data = new { count = evs.Count, events = evs } });
    }
});

// Chamadas de administração para os testes (mesma API key).
var teste = app.MapGroup("/_teste").AddEndpointFilter(async (ctx, next) => ChaveOk(ctx.HttpContext.Request) ? await next(ctx) : Erro(401, "API key inválida."));
teste.MapPost("/aprovar", (string cnpj, string? status) =>
{
    lock (st)
    {
        var l = st.Insts.Values.Where(i => i.Cnpj == Util.Digitos(cnpj)).ToList();
        l.ForEach(i => i.Status = status?.ToUpperInvariant() ?? "APROVADA");
        return l.Count == 0 ? Erro(404, "Nenhuma instalação para o CNPJ.") : J(new { ok = true, instalacoes = l.Select(i => new { i.Id, i.Status }) });
    }
});
teste.MapPost("/plano", (string cnpj, string plano, long? limite_mb, long? limite_bytes) =>
{
    lock (st)
    {
        if (!st.Contas.TryGetValue(Util.Digitos(cnpj), out var c)) return Erro(404, "Conta não encontrada.");
        c.Plano = plano.ToUpperInvariant();
        c.Limite = limite_bytes ?? (limite_mb << 20) ?? c.Limite;
        return J(new { ok = true, plano = c.Plano, limite_bytes = c.Limite });
    }
});
teste.MapPost("/notificacao", (string cnpj, string titulo, string mensagem, string? nivel) =>
{
    lock (st)
    {
        if (!st.Contas.TryGetValue(Util.Digitos(cnpj), out var c)) return Erro(404, "Conta não encontrada.");
        c.Notificacoes.Add(new Notif { Id = ++st.Seq, Titulo = titulo, Mensagem = mensagem, Nivel = nivel ?? "INFO" });
        return J(new { ok = true, id = st.Seq });
    }
});
Sefaz.Map(app, teste, st);
Food.Map(app, teste, st);
app.Run();
return 0;
