using System.Collections.Specialized;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Microsoft.Data.Sqlite;
using Xunit;

// Os testes usam a pasta fixa CommonApplicationData/VallaZa/DalsaBex e C:\VallaZa (pasta atual): um de cada vez.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DalsaBex.App.Tests;

// Cada teste começa com a pasta comum vazia (fica só a chave da DPAPI) e, ao terminar,
// apaga o que criou e devolve o que já havia ali.
public abstract class TesteComPastaComum : IDisposable
{
    protected static readonly string Pasta = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "VallaZa", "DalsaBex");

    protected const string ArquivoVallaZa = @"C:\VallaZa\db_mysql.mdb";

    /// <summary>
    /// Fields initialise before the constructor body runs, so these record the state before any
    /// file is touched. Dispose then removes only folders that the test itself created.
    /// </summary>
    private readonly bool _pastaExistia = Directory.Exists(Pasta);
    private readonly bool _vallaZaExistia = Directory.Exists(Path.GetDirectoryName(Pasta)!);
    private readonly Dictionary<string, byte[]> _antes = new();

    protected TesteComPastaComum()
    {
        // db_mysql.mdb lives outside Pasta, so it has to be listed on its own to be saved and
        // restored.
        var guardar = new List<string> { ArquivoVallaZa };
        if (_pastaExistia) guardar.AddRange(Directory.GetFiles(Pasta));
        foreach (var arquivo in guardar.Where(File.Exists))
        {
            _antes[arquivo] = File.ReadAllBytes(arquivo);
            // Every saved file except .key files is deleted so the test starts from an empty
            // folder. The bytes are written back in Dispose.
            if (!arquivo.EndsWith(".key")) File.Delete(arquivo);
        }
    }

    protected static string Caminho(string nome) => Path.Combine(Pasta, nome);

    protected static void Escrever(string nome, string texto)
    {
        Directory.CreateDirectory(Pasta);
        File.WriteAllText(Caminho(nome), texto);
    }

    protected static string Ler(string nome) => File.ReadAllText(Caminho(nome));

    protected static bool Existe(string nome) => File.Exists(Caminho(nome));

    public virtual void Dispose()
    {
        if (File.Exists(ArquivoVallaZa)) File.Delete(ArquivoVallaZa);
        // Files found in _antes are skipped here because the loop below rewrites them with their
        // saved bytes.
        if (Directory.Exists(Pasta))
            foreach (var arquivo in Directory.GetFiles(Pasta).Where(a => !_antes.ContainsKey(a)))
                File.Delete(arquivo);
        foreach (var item in _antes)
        {
            // Outside Windows, GetDirectoryName of a backslash path such as
            // C:\VallaZa\db_mysql.mdb returns "", so the file is recreated under ".".
            Directory.CreateDirectory(Path.GetDirectoryName(item.Key) is { Length: > 0 } d ? d : ".");
            File.WriteAllBytes(item.Key, item.Value);
        }
        // The folder is removed only if it did not exist before and is now empty.
        if (!_pastaExistia && Directory.Exists(Pasta) && !Directory.EnumerateFileSystemEntries(Pasta).Any())
            Directory.Delete(Pasta);
        var pai = Path.GetDirectoryName(Pasta)!;
        if (!_vallaZaExistia && Directory.Exists(pai) && !Directory.EnumerateFileSystemEntries(pai).Any())
            Directory.Delete(pai);
        // Pooled SQLite connections can keep dalsabex.db open into the next test.
        SqliteConnection.ClearAllPools();
    }
}

// Servidor HTTP local (127.0.0.1, porta livre) que responde por rota e guarda os pedidos recebidos.
public sealed class ServidorLocal : IDisposable
{
    private readonly HttpListener _listener = new();

    public string Url { get; }
    public List<(string Caminho, string Metodo, NameValueCollection Cabecalhos, string Corpo)> Pedidos { get; } = new();

    public ServidorLocal(Func<string, (int Status, byte[] Corpo)> responder)
    {
        // Binding to port 0 lets the OS pick a free port. The listener is stopped so HttpListener
        // can take the port, though another process could claim it in between.
        var tcp = new TcpListener(IPAddress.Loopback, 0);
        tcp.Start();
        var porta = ((IPEndPoint)tcp.LocalEndpoint).Port;
        tcp.Stop();

        Url = $"http://127.0.0.1:{porta}/";
        _listener.Prefixes.Add(Url);
        _listener.Start();

        _ = Task.Run(async () =>
        {
            while (true)
            {
                HttpListenerContext ctx;
                // GetContextAsync throws once Dispose closes the listener, and that ends the loop.
                try { ctx = await _listener.GetContextAsync(); }
                catch { return; }

                var corpo = new StreamReader(ctx.Request.InputStream).ReadToEnd();
                var cabecalhos = new NameValueCollection(ctx.Request.Headers);
                // Requests are added from a pool thread while the test may be reading the list.
                lock (Pedidos) Pedidos.Add((ctx.Request.RawUrl, ctx.Request.HttpMethod, cabecalhos, corpo));

                // RawUrl includes the query string, so routes receive both path and query.
                var (status, dados) = responder(ctx.Request.RawUrl);
                ctx.Response.StatusCode = status;
                ctx.Response.ContentLength64 = dados.Length;
                ctx.Response.OutputStream.Write(dados, 0, dados.Length);
                ctx.Response.Close();
            }
        });
    }

    public static (int, byte[]) Json(string json, int status = 200) => (status, Encoding.UTF8.GetBytes(json));

    public void Dispose() => _listener.Close();
}
