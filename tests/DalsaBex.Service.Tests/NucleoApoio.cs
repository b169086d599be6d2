using System.Collections.Concurrent;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace DalsaBex.Service.Tests;

/// <summary>
/// Guarda o conteúdo de CommonApplicationData/VallaZa/DalsaBex durante o teste (pasta vazia) e o devolve no fim.
/// </summary>
internal sealed class PastaDalsaBexIsolada : IDisposable
{
    /// <summary>
    /// The same folder that FusionTests writes cloud.json into, which is why both classes share a
    /// collection.
    /// </summary>
    public static readonly string Pasta = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "VallaZa", "DalsaBex");

    public const string Cnpj = "12345678000195";

    private readonly string _guardada = Pasta + ".guardada-" + Guid.NewGuid().ToString("N");

    public string Temp { get; } = Directory.CreateTempSubdirectory("dalsabex-nucleo-").FullName;

    public PastaDalsaBexIsolada()
    {
        // Pooled connections would hold files open inside the folder and make the move fail.
        SqliteConnection.ClearAllPools();
        // Ensures the folder exists, so the move works even on a machine that has never had it.
        Directory.CreateDirectory(Pasta);
        Directory.Move(Pasta, _guardada);
        Directory.CreateDirectory(Pasta);
    }

    public void SalvarConfig(ServiceConfig config) =>
        File.WriteAllText(Path.Combine(Pasta, "config.json"), JsonSerializer.Serialize(config));

    public Task CadastrarOpenAsync(OpenConfig? config = null, string senha = "") =>
        new OpenConfigService().SalvarAsync(
            config ?? new OpenConfig { RazaoSocial = "Lanchonete Teste", Cnpj = Cnpj, PastaBackup = Temp }, senha);

    public static string? Consultar(string sql)
    {
        try
        {
            // Read-only and without pooling, so no handle stays open to block the folder moves in
            // Dispose.
            using var conexao = new SqliteConnection(
                $"Data Source={Path.Combine(Pasta, "dalsabex.db")};Mode=ReadOnly;Pooling=False");
            conexao.Open();
            using var comando = new SqliteCommand(sql, conexao);
            return comando.ExecuteScalar() is { } valor and not DBNull ? Convert.ToString(valor) : null;
        }
        catch (SqliteException)
        {
            // Returns null when the database or the table does not exist yet, letting callers poll
            // with EsperarAsync.
            return null;
        }
    }

    public static async Task EsperarAsync(Func<bool> condicao, int segundos = 90)
    {
        var limite = DateTime.UtcNow.AddSeconds(segundos);
        // The condition is checked before the deadline, so one that already holds returns without
        // waiting. Otherwise it polls every 200 ms and throws after the given number of seconds
        // (90 by default).
        while (!condicao())
        {
            if (DateTime.UtcNow > limite)
                throw new TimeoutException("Condição não atendida a tempo.");
            await Task.Delay(200);
        }
    }

    /// <summary>Os serviços do núcleo ligados como no Program.cs.</summary>
    public static ServiceProvider Montar(string apiUrl)
    {
        var s = new ServiceCollection();
        s.AddLogging();
        s.AddSingleton<IConfiguration>(new ConfigurationBuilder()
            .AddInMemoryCollection(new Dictionary<string, string?>
            {
                ["DalsaBex:ApiUrl"] = apiUrl,
                ["DalsaBex:ApiKey"] = "chave-teste",
                ["DalsaBex:CaminhoConfiguracaoMySql"] = @"C:\VallaZa\db_mysql.mdb"
            })
            .Build());
        s.AddSingleton<HashService>();
        s.AddSingleton<ModoInstalacaoService>();
        s.AddSingleton<OpenConfigService>();
        s.AddSingleton<OpenDatabaseBackupService>();
        s.AddSingleton<EmpresaService>();
        s.AddSingleton<FilaService>();
        s.AddSingleton<ConfigService>();
        s.AddSingleton<InstalacaoService>();
        s.AddSingleton<CloudClientSettingsService>();
        s.AddHttpClient<AtivacaoService>();
        s.AddHttpClient<CloudUploadService>();
        s.AddHttpClient<PlanoService>();
        s.AddSingleton<Worker>();
        s.AddSingleton<AutoBackupService>();
        return s.BuildServiceProvider();
    }

    public static void ExecutarSql(bool mariaDb, string sql, string? banco = null)
    {
        var psi = new ProcessStartInfo(mariaDb ? "mysql" : "psql")
        {
            RedirectStandardError = true,
            RedirectStandardOutput = true
        };
        if (mariaDb)
        {
            // The password goes through an environment variable instead of the command line.
            psi.Environment["MYSQL_PWD"] = "dalsabex";
            foreach (var a in new[] { "-h127.0.0.1", "-udalsabex", "-e", sql })
                psi.ArgumentList.Add(a);
            if (banco != null)
                psi.ArgumentList.Add(banco);
        }
        else
        {
            psi.Environment["PGPASSWORD"] = "dalsabex";
            // ON_ERROR_STOP=1 makes psql exit nonzero on a failed statement, which the exit-code
            // check below turns into an exception. The default database is postgres.
            foreach (var a in new[] { "-h", "127.0.0.1", "-U", "dalsabex", "-v", "ON_ERROR_STOP=1", "-d", banco ?? "postgres", "-c", sql })
                psi.ArgumentList.Add(a);
        }

        using var p = Process.Start(psi)!;
        var erro = p.StandardError.ReadToEnd();
        p.WaitForExit();
        if (p.ExitCode != 0)
            throw new InvalidOperationException(erro);
    }

    public void Dispose()
    {
        SqliteConnection.ClearAllPools();
        // Renomear antes de apagar: o original volta mesmo que algo ainda escreva na pasta do teste.
        var doTeste = Pasta + ".teste-" + Guid.NewGuid().ToString("N");
        Directory.Move(Pasta, doTeste);
        Directory.Move(_guardada, Pasta);
        Directory.Delete(doTeste, true);
        try { Directory.Delete(Temp, true); } catch { }
    }
}

/// <summary>
/// Caminho holds only the path; Url holds the path plus the query string and is what the tests
/// match against.
/// </summary>
internal sealed record RequisicaoRecebida(string Metodo, string Caminho, string Url, NameValueCollection Cabecalhos, byte[] Corpo)
{
    public string Texto => Encoding.UTF8.GetString(Corpo);
}

/// <summary>Servidor HTTP em 127.0.0.1 (nuvem, SEFAZ, iFood, 99Food) que guarda as requisições e responde pelo Responder do teste.</summary>
internal sealed class ServidorHttpLocal : IDisposable
{
    private readonly HttpListener _listener = new();

    public Func<RequisicaoRecebida, (int Status, string Corpo)> Responder { get; set; }

    public ConcurrentQueue<RequisicaoRecebida> Recebidas { get; } = new();

    /// <summary>http://127.0.0.1:porta, sem barra no fim.</summary>
    public string Url { get; }

    public ServidorHttpLocal(Func<RequisicaoRecebida, (int Status, string Corpo)> responder)
    {
        Responder = responder;
        var livre = new TcpListener(IPAddress.Loopback, 0);
        livre.Start();
        var porta = ((IPEndPoint)livre.LocalEndpoint).Port;
        livre.Stop();
        Url = $"http://127.0.0.1:{porta}";
        _listener.Prefixes.Add(Url + "/");
        _listener.Start();
        _ = Task.Run(AtenderAsync);
    }

    private async Task AtenderAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            // GetContextAsync throws once the listener is closed in Dispose, and that ends the
            // loop.
            try { ctx = await _listener.GetContextAsync(); }
            catch { return; }

            using var corpo = new MemoryStream();
            await ctx.Request.InputStream.CopyToAsync(corpo);
            var requisicao = new RequisicaoRecebida(
                ctx.Request.HttpMethod, ctx.Request.Url!.AbsolutePath, ctx.Request.Url.PathAndQuery, ctx.Request.Headers, corpo.ToArray());
            (int Status, string Corpo) resposta;
            // Recording the request and calling Responder under one lock keeps mocks that change
            // shared lists (such as the 99Food queue) consistent, and keeps Recebidas in the same
            // order as the answers.
            lock (Recebidas)
            {
                Recebidas.Enqueue(requisicao);
                resposta = Responder(requisicao);
            }
            var bytes = Encoding.UTF8.GetBytes(resposta.Corpo);
            ctx.Response.StatusCode = resposta.Status;
            await ctx.Response.OutputStream.WriteAsync(bytes);
            ctx.Response.Close();
        }
    }

    /// <summary>
    /// A substring match on path plus query.
    /// </summary>
    public int Contar(string trecho) => Recebidas.Count(r => r.Url.Contains(trecho));

    public void Dispose() => _listener.Close();
}
