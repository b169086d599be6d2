using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace DalsaBex.App.Tests;

public class CloudApiServiceTests : TesteComPastaComum
{
    private const string Cnpj = "12345678000190";
    /// <summary>
    /// Each test instance gets a new file name. Dispose removes the file, and File.Delete does
    /// nothing when it was never written.
    /// </summary>
    private readonly string _destino = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".zip");

    // Como o serviço deixa: cloud.json {ApiUrl, ApiKey} e instalacao.dat protegido (LocalMachine).
    internal static void PrepararNuvem(string apiUrl, bool comCloud = true, bool comInstalacao = true)
    {
        Directory.CreateDirectory(Pasta);
        if (comCloud)
            Escrever("cloud.json", $$"""{ "ApiUrl": "{{apiUrl}}", "ApiKey": "chave-teste" }""");
        // ProtectedData with LocalMachine scope is DPAPI, which exists only on Windows. Elsewhere
        // Protect throws PlatformNotSupportedException.
        if (comInstalacao)
            File.WriteAllBytes(Caminho("instalacao.dat"), ProtectedData.Protect(
                Encoding.UTF8.GetBytes("""{"InstalacaoId":"inst-1","TokenInstalacao":"tok-1","CriadoEm":"2026-01-01T00:00:00Z"}"""),
                null, DataProtectionScope.LocalMachine));
    }

    public override void Dispose()
    {
        File.Delete(_destino);
        base.Dispose();
    }

    [Fact]
    public async Task VerBackupsListaBaixaEConfereSha256()
    {
        // Seed 1 gives the same 300000 bytes on every run. The size must match "tamanho":300000 in
        // the listing.
        var arquivo = new byte[300_000];
        new Random(1).NextBytes(arquivo);
        string sha;
        // The hash is lowercase hex here, and the final check compares ignoring case.
        using (var h = SHA256.Create()) sha = BitConverter.ToString(h.ComputeHash(arquivo)).Replace("-", "").ToLowerInvariant();
        using var servidor = new ServidorLocal(rota => rota.StartsWith("/api/download.php?arquivo=DB_2026-01-02_03-04-05.zip")
            ? (200, arquivo)
            : ServidorLocal.Json($$"""
                {"ok":true,"plano":"PROFISSIONAL","limite_bytes":1073741824,"usado_bytes":268435456,"disponivel_bytes":805306368,
                 "percentual_uso":25.0,"arquivos":[{"nome":"DB_2026-01-02_03-04-05.zip","tamanho":300000,"data":"2026-01-02 03:04:05","sha256":"{{sha}}"}]}
                """));
        PrepararNuvem(servidor.Url + "api");
        var api = new CloudApiService();

        var info = await api.ListarBackupsAsync(Cnpj);
        var backup = Assert.Single(info.Backups);
        var progresso = new List<int>();
        await api.BaixarBackupAsync(Cnpj, backup.Nome, _destino, new ProgressoImediato(progresso.Add));

        // 1073741824, 268435456 and 805306368 bytes divided by 1048576 give 1024, 256 and 768 MB.
        Assert.Equal(("PROFISSIONAL", 1024d, 256d, 768d, 25d), (info.Plano, info.LimiteMb, info.UsadoMb, info.DisponivelMb, info.PercentualUso));
        Assert.Equal((300000L, new DateTime(2026, 1, 2, 3, 4, 5)), (backup.Tamanho, backup.Data));
        Assert.Equal(arquivo, File.ReadAllBytes(_destino));
        Assert.Equal(100, progresso.Last());
        Assert.Equal(backup.Sha256, await CloudApiService.CalcularSha256Async(_destino), ignoreCase: true);

        // The listing is the first request. It must carry the four X-VALLAZA headers, taken from
        // cloud.json and instalacao.dat.
        var pedido = servidor.Pedidos[0];
        Assert.Equal("/api/listar.php", pedido.Caminho);
        Assert.Equal(new[] { "chave-teste", Cnpj, "inst-1", "tok-1" },
            new[] { "API-KEY", "CNPJ", "INSTALL-ID", "INSTALL-TOKEN" }.Select(c => pedido.Cabecalhos["X-VALLAZA-" + c]));
    }

    [Fact]
    public async Task NotificacoesDaNuvemSaoListadasEMarcadasComoLidas()
    {
        using var servidor = new ServidorLocal(rota => ServidorLocal.Json(rota.StartsWith("/api/notificacoes.php")
            ? """{"ok":true,"notificacoes":[{"id":7,"titulo":"Plano","mensagem":"Espaço quase cheio","nivel":"CRITICO"}]}"""
            : """{"ok":true}"""));
        PrepararNuvem(servidor.Url + "api");
        var api = new CloudApiService();

        var notificacao = Assert.Single(await api.ListarNotificacoesAsync(Cnpj));
        await api.MarcarNotificacaoLidaAsync(Cnpj, notificacao.Id);

        Assert.Equal((7L, "Plano", "Espaço quase cheio", "CRITICO"),
            (notificacao.Id, notificacao.Titulo, notificacao.Mensagem, notificacao.Nivel));
        // Marking a notification read is a form POST that carries the id from the listing.
        Assert.Equal(("/api/notificacao_lida.php", "POST", "notificacao_id=7"),
            (servidor.Pedidos[1].Caminho, servidor.Pedidos[1].Metodo, servidor.Pedidos[1].Corpo));
    }

    [Theory]
    [InlineData("listar", 500, "falha interna", "HTTP 500: falha interna")]
    [InlineData("listar", 200, """{"ok":false}""", "não retornou uma resposta válida")]
    [InlineData("notificacoes", 403, "negado", "HTTP 403: negado")]
    [InlineData("notificacoes", 200, """{"ok":true}""", null)]
    [InlineData("baixar", 404, "não existe", "HTTP 404: não existe")]
    public async Task RespostasDeErroDaNuvemViramExcecaoComOMotivo(string operacao, int status, string corpo, string? trecho)
    {
        // Every route answers with the same body and status, so each case exercises only the one
        // call being tested.
        using var servidor = new ServidorLocal(_ => ServidorLocal.Json(corpo, status));
        PrepararNuvem(servidor.Url + "api");
        var api = new CloudApiService();

        Func<Task> chamada = operacao switch
        {
            "listar" => () => api.ListarBackupsAsync(Cnpj, true),
            "notificacoes" => async () => Assert.Empty(await api.ListarNotificacoesAsync(Cnpj)),
            _ => () => api.BaixarBackupAsync(Cnpj, "DB_1.zip", _destino)
        };

        // A 200 with ok:true but no notificacoes list gives an empty list, not an exception.
        if (trecho == null)
        {
            await chamada();
            return;
        }
        var erro = await Assert.ThrowsAnyAsync<Exception>(chamada);
        Assert.Contains(trecho, erro.Message);
        // Every failing call, the listing as well as the download, must leave no file at _destino.
        Assert.False(File.Exists(_destino));
    }

    [Theory]
    [InlineData(false, true, "ApiKey")]
    [InlineData(true, false, "instalação")]
    public async Task SemCredenciaisDoServicoNaoChamaANuvem(bool comCloud, bool comInstalacao, string trecho)
    {
        using var servidor = new ServidorLocal(_ => ServidorLocal.Json("""{"ok":true}"""));
        PrepararNuvem(servidor.Url + "api", comCloud, comInstalacao);

        var erro = await Assert.ThrowsAnyAsync<Exception>(() => new CloudApiService().ListarBackupsAsync(Cnpj));

        // The call must fail before any request is sent. Without cloud.json there is no ApiKey,
        // and without instalacao.dat there is no installation.
        Assert.Contains(trecho, erro.Message);
        Assert.Empty(servidor.Pedidos);
    }

    /// <summary>
    /// Progress&lt;T&gt; would post reports through the captured context and could deliver them
    /// after the await. This class calls back at once, so progresso.Last() is final.
    /// </summary>
    private sealed class ProgressoImediato(Action<int> acao) : IProgress<int>
    {
        public void Report(int value) => acao(value);
    }
}

public class OpenCadastroServiceTests : TesteComPastaComum
{
    [Theory]
    [InlineData(200, """{"ok":true,"status":"PENDENTE","limite_bytes":524288000}""", true, "")]
    [InlineData(409, "CNPJ já cadastrado", false, "HTTP 409: CNPJ já cadastrado")]
    public async Task CadastroOpenEnviaEmpresaEPlanoANuvem(int status, string resposta, bool ok, string erro)
    {
        using var servidor = new ServidorLocal(_ => ServidorLocal.Json(resposta, status));
        CloudApiServiceTests.PrepararNuvem(servidor.Url + "api");

        var resultado = await new OpenCadastroService().CadastrarAsync(
            new OpenConfig { RazaoSocial = "Loja Teste", Cnpj = "12.345.678/0001-90", PlanoMb = 500 });

        Assert.Equal((ok, erro), (resultado.Ok, resultado.Erro));
        // 524288000 bytes is PlanoMb 500 × 1048576. On HTTP 409, LimiteBytes stays 0.
        Assert.Equal(ok ? 524288000 : 0, resultado.LimiteBytes);
        var pedido = Assert.Single(servidor.Pedidos);
        // The formatted CNPJ goes out as 14 digits. The body is form-encoded, so the space in the
        // name becomes +.
        Assert.Equal(("/api/cadastro_open.php", "12345678000190", "tok-1"),
            (pedido.Caminho, pedido.Cabecalhos["X-VALLAZA-CNPJ"], pedido.Cabecalhos["X-VALLAZA-INSTALL-TOKEN"]));
        Assert.Contains("razao=Loja+Teste", pedido.Corpo);
        Assert.Contains("plano_mb=500", pedido.Corpo);
    }
}
