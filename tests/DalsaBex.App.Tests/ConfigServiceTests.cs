using System.Text.Json;
using System.Windows.Forms;
using Xunit;

namespace DalsaBex.App.Tests;

public class ConfigServiceTests : TesteComPastaComum
{
    // Pasta do MySQL do VallaZa na pasta atual (fora do Windows, um nome literal).
    private const string MySqlVallaZa = @"C:\VallaZa\WS_DataBase\MySQL";

    /// <summary>
    /// This is recorded so Dispose deletes the MySQL folder only when a test created it.
    /// </summary>
    private readonly bool _mySqlExistia = Directory.Exists(MySqlVallaZa);

    /// <summary>
    /// This builds data/workshop_db plus empty mysqld.exe and mysqldump.exe files. With them the
    /// first load turns database backup on; without them it stays off.
    /// </summary>
    private static void CriarServidorBancoLocal()
    {
        Directory.CreateDirectory(Path.Combine(MySqlVallaZa, "data", "workshop_db"));
        Directory.CreateDirectory(Path.Combine(MySqlVallaZa, "bin"));
        File.WriteAllText(Path.Combine(MySqlVallaZa, "bin", "mysqld.exe"), "");
        File.WriteAllText(Path.Combine(MySqlVallaZa, "bin", "mysqldump.exe"), "");
    }

    public override void Dispose()
    {
        // The recursive delete runs before base.Dispose, which only cleans Pasta and db_mysql.mdb.
        if (!_mySqlExistia && Directory.Exists(MySqlVallaZa)) Directory.Delete(MySqlVallaZa, true);
        base.Dispose();
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task PrimeiraCargaGravaPadraoComBackupDoBancoSoNoServidor(bool servidorLocal)
    {
        if (servidorLocal) CriarServidorBancoLocal();

        var config = await new ConfigService().CarregarAsync();

        Assert.True(config.AutoConfiguracaoServidorAplicada);
        Assert.Equal(servidorLocal, config.GerarBackupBancoNesteComputador);
        Assert.Equal(servidorLocal, config.BackupBancoAutomatico);
        // Reading the file shows that the first load also saved the defaults to disk.
        var salvo = JsonSerializer.Deserialize<AppConfig>(Ler("config.json"))!;
        Assert.Equal(servidorLocal, salvo.BackupBancoAutomatico);
    }

    [Fact]
    public async Task SalvaECarregaNormalizandoOQueOServicoLe()
    {
        var servico = new ConfigService();
        // The values are out of range or blank. On reload, interval 0 becomes 1, 500 becomes 168,
        // and the blank NFe path becomes the default folder.
        await servico.SalvarAsync(new AppConfig
        {
            PastaBackup = @"D:\Backups",
            CaminhoXmlNfe = " ",
            IntervaloHorasBanco = 0,
            IntervaloHorasXml = 500,
            BackupXmlAutomatico = true,
            AutoConfiguracaoServidorAplicada = true
        });

        var config = await servico.CarregarAsync();

        Assert.Equal(@"D:\Backups", config.PastaBackup);
        Assert.Equal(@"C:\VallaZa\Arquivos NFe", config.CaminhoXmlNfe);
        Assert.Equal(1, config.IntervaloHorasBanco);
        Assert.Equal(168, config.IntervaloHorasXml);
        Assert.True(config.BackupXmlAutomatico);
        Assert.Equal(servico.CaminhoArquivo, Caminho("config.json"));
    }

    [Fact]
    public async Task ConfiguracaoAntigaNoServidorLigaBackupDoBancoUmaVez()
    {
        CriarServidorBancoLocal();
        // "E:\\B" in the JSON text is E:\B. With the flag false, loading turns on database backup,
        // sets the flag, and keeps the other fields.
        Escrever("config.json", """{ "PastaBackup": "E:\\B", "AutoConfiguracaoServidorAplicada": false }""");

        var config = await new ConfigService().CarregarAsync();

        Assert.True(config.GerarBackupBancoNesteComputador && config.BackupBancoAutomatico);
        var salvo = JsonSerializer.Deserialize<AppConfig>(Ler("config.json"))!;
        Assert.True(salvo.AutoConfiguracaoServidorAplicada && salvo.BackupBancoAutomatico);
        Assert.Equal(@"E:\B", salvo.PastaBackup);
    }

    [Fact]
    public async Task ConfiguracaoCorrompidaDevolvePadraoSemApagarOArquivo()
    {
        // The malformed JSON yields defaults, and the file must be left byte for byte as it was.
        Escrever("config.json", "{ corrompido");

        var config = await new ConfigService().CarregarAsync();

        Assert.Equal(@"C:\VallaZa\Backup", config.PastaBackup);
        Assert.Equal("{ corrompido", Ler("config.json"));
    }
}

public class OpenConfigServiceTests : TesteComPastaComum
{
    [Fact]
    public async Task CadastroOpenSalvaNormalizadoComSenhaProtegida()
    {
        var servico = new OpenConfigService();
        await servico.SalvarAsync(new OpenConfig
        {
            RazaoSocial = "Loja Teste",
            Cnpj = "12.345.678/0001-90",
            PlanoMb = 700,
            IntervaloHorasBanco = 0,
            IntervaloHorasXml = 999,
            TipoBanco = "POSTGRESQL"
        }, "s3nh@Forte");

        // The password must never appear in clear text in openconfig.json.
        Assert.DoesNotContain("s3nh@Forte", Ler("openconfig.json"));
        var lido = (await servico.CarregarAsync())!;
        // Punctuation is stripped from the CNPJ, a plan of 700 is saved as 500, and intervals 0
        // and 999 become 1 and 168.
        Assert.Equal("12345678000190", lido.Cnpj);
        Assert.Equal(500, lido.PlanoMb);
        Assert.Equal(1, lido.IntervaloHorasBanco);
        Assert.Equal(168, lido.IntervaloHorasXml);
        Assert.Equal("POSTGRESQL", lido.TipoBanco);
        Assert.Equal("s3nh@Forte", servico.DesprotegerSenha(lido));

        // Salvar de novo sem digitar a senha mantém a anterior; 1024 MB é o outro plano.
        lido.PlanoMb = 1024;
        // An empty password keeps the protected one already stored.
        await servico.SalvarAsync(lido, "");
        var relido = (await servico.CarregarAsync())!;
        Assert.Equal(1024, relido.PlanoMb);
        Assert.Equal("s3nh@Forte", servico.DesprotegerSenha(relido));
    }

    [Theory]
    [InlineData(null)]
    [InlineData("{ corrompido")]
    public async Task SemCadastroValidoCarregaNulo(string? conteudo)
    {
        // A null value means no file exists. Existe reports whether the file is present, even when
        // its content cannot be loaded.
        if (conteudo != null) Escrever("openconfig.json", conteudo);

        var servico = new OpenConfigService();

        Assert.Null(await servico.CarregarAsync());
        Assert.Equal(conteudo != null, servico.Existe);
    }

    [Fact]
    public async Task CadastroOpenReabertoMostraAPortaGravada()
    {
        await new OpenConfigService().SalvarAsync(new OpenConfig { RazaoSocial = "Loja", Cnpj = "12345678000190", TipoBanco = "MARIADB", Porta = 3307 }, "");

        // Ao abrir (Shown), o formulário carrega o cadastro; salvar de novo lê a porta da tela.
        // Sem laço de mensagens no teste: o contexto do Windows Forms não é instalado (o await não voltaria).
        WindowsFormsSynchronizationContext.AutoInstall = false;
        using var form = new CadastroOpenForm();
        var privado = System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance;
        // CarregarAsync is private, so it is invoked by reflection and its Task is awaited.
        await (Task)typeof(CadastroOpenForm).GetMethod("CarregarAsync", privado)!.Invoke(form, null);

        // NumericUpDown.Value is a decimal, hence 3307m.
        Assert.Equal(3307m, ((NumericUpDown)typeof(CadastroOpenForm).GetField("_numPorta", privado)!.GetValue(form)).Value);
    }
}

public class OpenLocalRepositoryTests : TesteComPastaComum
{
    [Fact]
    public async Task CadastroOpenFicaNumaUnicaLinhaDeOpenEmpresa()
    {
        var repositorio = new OpenLocalRepository();
        // Both saves use the same CNPJ, so the second must overwrite the one row. The expected
        // result is count 1, Loja B, 1024, ArmazenaXml stored as 1, and ATIVO.
        await repositorio.SalvarAsync(new OpenConfig { RazaoSocial = "Loja A", Cnpj = "12345678000190" }, "PENDENTE");
        await repositorio.SalvarAsync(new OpenConfig { RazaoSocial = "Loja B", Cnpj = "12345678000190", PlanoMb = 1024, ArmazenaXml = true }, "ATIVO");

        // With Pooling=False the file handle closes with the connection, so Dispose can delete
        // dalsabex.db.
        using var cn = new Microsoft.Data.Sqlite.SqliteConnection($"Data Source={Caminho("dalsabex.db")};Pooling=False");
        cn.Open();
        using var cmd = new Microsoft.Data.Sqlite.SqliteCommand(
            "SELECT COUNT(*) || '|' || MAX(RazaoSocial) || '|' || MAX(PlanoMb) || '|' || MAX(ArmazenaXml) || '|' || MAX(StatusCloud) FROM OpenEmpresa", cn);
        Assert.Equal("1|Loja B|1024|1|ATIVO", cmd.ExecuteScalar());
    }
}
