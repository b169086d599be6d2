using System.IO.Compression;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml.Linq;
using DalsaBex.Service;
using DalsaBex.Service.DFe;
using DalsaBex.Service.Fusion;
using Microsoft.Extensions.Configuration;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using MySqlConnector;

namespace DalsaBex.Service.Tests;

/// <summary>SEFAZ de teste: o ServidorHttpLocal com os pedidos em XML, respondidos pelo Responder do teste.</summary>
public sealed class SefazLocal : IDisposable
{
    private readonly ServidorHttpLocal _http;
    /// <summary>
    /// The default throws, so a test that forgets to set Responder fails.
    /// </summary>
    public Func<string, XDocument, string> Responder = (_, _) => throw new InvalidOperationException("sem resposta");
    /// <summary>
    /// The list is rebuilt from Recebidas on each read. Slashes are trimmed so paths compare as
    /// "dist" and "evento".
    /// </summary>
    public List<(string Caminho, string ContentType, XDocument Corpo)> Pedidos =>
        _http.Recebidas.Select(r => (r.Caminho.Trim('/'), r.Cabecalhos["Content-Type"] ?? "", XDocument.Parse(r.Texto))).ToList();
    /// <summary>
    /// Montar appends "dist" and "evento" straight after this trailing slash.
    /// </summary>
    public string Url => _http.Url + "/";

    public SefazLocal() => _http = new ServidorHttpLocal(r => (200, Responder(r.Caminho.Trim('/'), XDocument.Parse(r.Texto))));

    public static string V(XContainer x, string nome) => x.Descendants().First(e => e.Name.LocalName == nome).Value;

    public static string Doc(string nsu, string schema, string xml)
    {
        using var saida = new MemoryStream();
        // The GZipStream is disposed before ToArray so the compressed data is complete.
        using (var gz = new GZipStream(saida, CompressionMode.Compress)) gz.Write(Encoding.UTF8.GetBytes(xml));
        return $"<docZip NSU=\"{nsu}\" schema=\"{schema}\">{Convert.ToBase64String(saida.ToArray())}</docZip>";
    }

    /// <summary>
    /// NSUs are passed as strings so callers can keep their zero padding.
    /// </summary>
    public static string RetDist(int cStat, string ult, string max, params string[] docs) =>
        "<soap:Envelope xmlns:soap=\"http://www.w3.org/2003/05/soap-envelope\"><soap:Body><nfeDistDFeInteresseResponse xmlns=\"http://www.portalfiscal.inf.br/nfe/wsdl/NFeDistribuicaoDFe\"><nfeDistDFeInteresseResult>" +
        $"<retDistDFeInt versao=\"1.01\" xmlns=\"http://www.portalfiscal.inf.br/nfe\"><tpAmb>1</tpAmb><verAplic>1.7.6</verAplic><cStat>{cStat}</cStat><xMotivo>Motivo {cStat}</xMotivo><dhResp>2026-12-10T11:00:00-03:00</dhResp><ultNSU>{ult}</ultNSU><maxNSU>{max}</maxNSU>" +
        (docs.Length > 0 ? "<loteDistDFeInt>" + string.Concat(docs) + "</loteDistDFeInt>" : "") +
        "</retDistDFeInt></nfeDistDFeInteresseResult></nfeDistDFeInteresseResponse></soap:Body></soap:Envelope>";

    /// <summary>
    /// nProt is filled only for cStat 135.
    /// </summary>
    public static string RetEvento(int cStat, string chave) =>
        "<soap:Envelope xmlns:soap=\"http://www.w3.org/2003/05/soap-envelope\"><soap:Body><nfeRecepcaoEventoNFResult xmlns=\"http://www.portalfiscal.inf.br/nfe/wsdl/NFeRecepcaoEvento4\">" +
        "<retEnvEvento versao=\"1.00\" xmlns=\"http://www.portalfiscal.inf.br/nfe\"><idLote>1</idLote><tpAmb>1</tpAmb><verAplic>AN_4.0</verAplic><cOrgao>91</cOrgao><cStat>128</cStat><xMotivo>Lote de evento processado</xMotivo>" +
        $"<retEvento versao=\"1.00\"><infEvento><tpAmb>1</tpAmb><verAplic>AN_4.0</verAplic><cOrgao>91</cOrgao><cStat>{cStat}</cStat><xMotivo>Motivo {cStat}</xMotivo><chNFe>{chave}</chNFe><nProt>{(cStat == 135 ? "891260000000001" : "")}</nProt></infEvento></retEvento>" +
        "</retEnvEvento></nfeRecepcaoEventoNFResult></soap:Body></soap:Envelope>";

    public static string ResNFe(string chave) =>
        $"<resNFe xmlns=\"http://www.portalfiscal.inf.br/nfe\" versao=\"1.01\"><chNFe>{chave}</chNFe><CNPJ>99888777000166</CNPJ><xNome>Fornecedor Teste</xNome><dhEmi>2026-12-01T10:00:00-03:00</dhEmi><tpNF>1</tpNF><vNF>150.00</vNF><cSitNFe>1</cSitNFe></resNFe>";

    public static string ProcNFe(string chave) =>
        $"<nfeProc xmlns=\"http://www.portalfiscal.inf.br/nfe\" versao=\"4.00\"><NFe><infNFe Id=\"NFe{chave}\" versao=\"4.00\"><ide><serie>1</serie><nNF>123</nNF><dhEmi>2026-12-01T10:00:00-03:00</dhEmi></ide><emit><CNPJ>99888777000166</CNPJ><xNome>Fornecedor Teste</xNome></emit><total><ICMSTot><vNF>150.00</vNF></ICMSTot></total></infNFe></NFe></nfeProc>";

    public void Dispose() => _http.Dispose();
}

/// <summary>
///     Empresa em modo VallaZa (db_mysql.mdb apontando um banco MariaDB descartável), certificado com o CNPJ no
///     repositório do usuário e os serviços DF-e unidos como no Program.cs, apontados para a SefazLocal.
/// </summary>
public sealed class AmbienteDFe : IAsyncDisposable
{
    /// <summary>
    /// The CNPJ also appears after the colon in the certificate CN. ChavePropria carries it at
    /// characters 7 to 20 (352612 + 33444555000166), while Chave and Chave2 carry the supplier
    /// 99888777000166 used in ResNFe.
    /// </summary>
    public const string Cnpj = "33444555000166";
    public const string Chave = "35261299888777000166550010000001231123456780";
    public const string Chave2 = "35261299888777000166550010000001241123456780";
    public const string ChavePropria = "35261233444555000166550010000001251123456780";
    public const string Retorno = @"C:\VallaZa\dfe_retorno.txt";
    private const string Root = "Server=127.0.0.1;User ID=dalsabex;Password=dalsabex";

    public readonly SefazLocal Sefaz = new();
    public readonly string Banco = "dfe_teste_" + Guid.NewGuid().ToString("N")[..12];
    public X509Certificate2 Certificado { get; }
    public ServiceProvider Servicos { get; }
    private const string Mdb = @"C:\VallaZa\db_mysql.mdb";
    // O que já havia nesses arquivos da pasta atual volta no fim.
    private readonly Dictionary<string, byte[]> _originais = new[] { Mdb, Retorno }.Where(File.Exists).ToDictionary(a => a, File.ReadAllBytes);

    public AmbienteDFe()
    {
        // The certificate is valid from a day earlier, which avoids failing on small clock
        // differences. It is removed from the store again in DisposeAsync.
        using var rsa = RSA.Create(2048);
        var pedido = new CertificateRequest($"CN=EMPRESA TESTE DFE:{Cnpj}", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        Certificado = pedido.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));
        using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadWrite);
        store.Add(Certificado);
        Servicos = Montar(Sefaz.Url);
    }

    public static ServiceProvider Montar(string urlSefaz) => new ServiceCollection()
        .AddLogging()
        .AddSingleton<IConfiguration>(new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["DalsaBex:SefazDistribuicaoUrl"] = urlSefaz + "dist",
            ["DalsaBex:SefazRecepcaoEventoUrl"] = urlSefaz + "evento",
            ["DalsaBex:CaminhoConfiguracaoMySql"] = @"C:\VallaZa\db_mysql.mdb"
        }).Build())
        .AddSingleton<ModoInstalacaoService>().AddSingleton<OpenConfigService>().AddSingleton<EmpresaService>()
        .AddSingleton<FusionRuntimeState>().AddSingleton<DFeCertificateService>().AddSingleton<DFeRepository>()
        .AddSingleton<DFeSefazClient>().AddSingleton<DFeService>().AddSingleton<DFeCommandProcessor>()
        .AddSingleton<CloudCommandWorker>().AddSingleton<DFeSchemaStartupWorker>()
        .BuildServiceProvider();

    public static async Task<AmbienteDFe> CriarAsync()
    {
        var a = new AmbienteDFe();
        // The empty database name connects without a default database, since Banco does not exist
        // yet.
        await a.SqlAsync($"CREATE DATABASE `{a.Banco}`", "");
        // Deleting first makes CREATE TABLE run on a fresh file.
        File.Delete(Mdb);
        // Pooling is off so the file is released and can be deleted in DisposeAsync.
        using (var mdb = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = Mdb, Pooling = false }.ToString()))
        {
            mdb.Open();
            using var cmd = mdb.CreateCommand();
            cmd.CommandText = $"CREATE TABLE tblCaminhoBe(StrPasswd TEXT, StrUser TEXT, StrServer TEXT, StrDB TEXT, StrPort TEXT, VersaoODBC TEXT); INSERT INTO tblCaminhoBe VALUES('dalsabex','dalsabex','127.0.0.1','{a.Banco}','3306','5.1')";
            cmd.ExecuteNonQuery();
        }
        File.Delete(Retorno);
        return a;
    }

    public T Get<T>() where T : notnull => Servicos.GetRequiredService<T>();

    public async Task<object?> SqlAsync(string sql, string? banco = null)
    {
        await using var cn = new MySqlConnection(Root + ";Database=" + (banco ?? Banco));
        await cn.OpenAsync();
        await using var cmd = new MySqlCommand(sql, cn);
        return await cmd.ExecuteScalarAsync();
    }

    public async Task<Dictionary<string, string>> ComandoAsync(string comando)
    {
        await Get<DFeCommandProcessor>().ExecuteAsync(comando, CancellationToken.None);
        return LerRetorno();
    }

    /// <summary>Grava o cloud.txt de uma vez (fora do Windows o serviço poderia mover um arquivo ainda sendo escrito).</summary>
    public static void EscreverCloudTxt(string texto)
    {
        File.WriteAllText("cloud.txt.tmp", texto);
        // File.Move without overwrite throws if cloud.txt is already there.
        File.Move("cloud.txt.tmp", @"C:\VallaZa\cloud.txt");
    }

    public static Dictionary<string, string> LerRetorno() =>
        File.ReadAllLines(Retorno).Select(l => l.Split('=', 2)).ToDictionary(p => p[0], p => p[1]);

    public async ValueTask DisposeAsync()
    {
        // Services are disposed first so no worker is still using the database or the files
        // removed below.
        await Servicos.DisposeAsync();
        Sefaz.Dispose();
        using (var store = new X509Store(StoreName.My, StoreLocation.CurrentUser))
        {
            store.Open(OpenFlags.ReadWrite);
            store.Remove(Certificado);
        }
        File.Delete(Mdb);
        // The empty name connects outside the database being dropped.
        await SqlAsync($"DROP DATABASE IF EXISTS `{Banco}`", "");
        File.Delete(Retorno);
        foreach (var (arquivo, bytes) in _originais) File.WriteAllBytes(arquivo, bytes);
        // The DFe folder is removed entirely, whether or not it existed before the test.
        if (Directory.Exists(@"C:\VallaZa\DFe")) Directory.Delete(@"C:\VallaZa\DFe", true);
    }
}
