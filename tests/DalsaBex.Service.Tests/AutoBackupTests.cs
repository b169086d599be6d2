using System.IO.Compression;
using System.Text;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace DalsaBex.Service.Tests;

/// <summary>
/// Tests in this collection share one DalsaBex folder and its state database, so xUnit runs them
/// one after another.
/// </summary>
[Collection("PastaCompartilhada")]
public class AutoBackupTests
{
    /// <summary>
    /// Returns one column of the AutoBackupEstado row for the given type. The tests treat null as
    /// "no row yet" or a NULL column, as when waiting for an attempt or checking that no success
    /// was recorded.
    /// </summary>
    private static string? Estado(string tipo, string coluna) =>
        PastaDalsaBexIsolada.Consultar($"SELECT {coluna} FROM AutoBackupEstado WHERE Tipo = '{tipo}'");

    /// <summary>
    /// Runs the service until it records an attempt for the expected type. StopAsync is in finally
    /// so the background loop never outlives the test, even if the wait fails.
    /// </summary>
    private static async Task RodarCicloAsync(ServiceProvider servicos, string tipoEsperado)
    {
        var servico = servicos.GetRequiredService<AutoBackupService>();
        await servico.StartAsync(default);
        try
        {
            // Waits for the attempt time rather than the success time, because the failure cases
            // never record a success and would hang.
            await PastaDalsaBexIsolada.EsperarAsync(() => Estado(tipoEsperado, "UltimaTentativaEm") != null);
        }
        finally
        {
            await servico.StopAsync(default);
        }
    }

    /// <summary>
    /// The wrong password case must leave no zip and must record an error.
    /// </summary>
    [Theory]
    [InlineData("MARIADB", "dalsabex")]
    [InlineData("POSTGRESQL", "dalsabex")]
    [InlineData("MARIADB", "senha-errada")]
    public async Task Backup_automatico_Open_gera_DB_zip_ou_registra_a_falha_que_o_App_avisa(string tipo, string senha)
    {
        using var pasta = new PastaDalsaBexIsolada();
        var mariaDb = tipo == "MARIADB";
        // Ten hex characters of a GUID, for example dalsabex_nucleo_3f9a0c1b2d, so repeated runs
        // never reuse a database left behind by an earlier run.
        var banco = "dalsabex_nucleo_" + Guid.NewGuid().ToString("N")[..10];
        // The database is created before try, so the DROP in finally runs only for a database that
        // exists.
        PastaDalsaBexIsolada.ExecutarSql(mariaDb, $"CREATE DATABASE {banco}");
        try
        {
            PastaDalsaBexIsolada.ExecutarSql(mariaDb,
                "CREATE TABLE pedido_teste (id int primary key, nome varchar(20)); INSERT INTO pedido_teste VALUES (1, 'Marmita');", banco);
            await pasta.CadastrarOpenAsync(new OpenConfig
            {
                RazaoSocial = "Lanchonete Teste",
                Cnpj = PastaDalsaBexIsolada.Cnpj,
                TipoBanco = tipo,
                Servidor = "127.0.0.1",
                Porta = mariaDb ? 3306 : 5432,
                Banco = banco,
                Usuario = "dalsabex",
                ExecutavelBackup = mariaDb ? "/usr/bin/mysqldump" : "/usr/bin/pg_dump",
                PastaBackup = pasta.Temp
            }, senha);
            pasta.SalvarConfig(new ServiceConfig
            {
                PastaBackup = pasta.Temp,
                GerarBackupBancoNesteComputador = true,
                BackupBancoAutomatico = true
            });

            // Nothing listens on port 1, so cloud calls fail at once. The local backup must not
            // depend on them.
            using var servicos = PastaDalsaBexIsolada.Montar("http://127.0.0.1:1/api");
            await RodarCicloAsync(servicos, "BANCO");

            var zips = Directory.GetFiles(pasta.Temp, "DB_*.zip");
            if (senha == "dalsabex")
            {
                // Expected name layout is DB_yyyy-MM-dd_HH-mm-ss.zip, for example
                // DB_2026-12-10_14-05-09.zip.
                Assert.Matches(@"^DB_\d{4}-\d{2}-\d{2}_\d{2}-\d{2}-\d{2}\.zip$", Path.GetFileName(Assert.Single(zips)));
                using var zip = ZipFile.OpenRead(zips[0]);
                // Latin1 maps every byte to a character, so the dump decodes without error
                // whatever charset it was written in.
                using var leitor = new StreamReader(Assert.Single(zip.Entries).Open(), Encoding.Latin1);
                Assert.Contains("pedido_teste", leitor.ReadToEnd());
                Assert.Null(Estado("BANCO", "UltimoErro"));
                Assert.NotNull(Estado("BANCO", "UltimoSucessoEm"));
            }
            else
            {
                // Regra do Form1: erro e tentativa sem sucesso posterior = falha atual.
                Assert.Empty(zips);
                Assert.NotNull(Estado("BANCO", "UltimoErro"));
                Assert.Null(Estado("BANCO", "UltimoSucessoEm"));
            }
        }
        finally
        {
            PastaDalsaBexIsolada.ExecutarSql(mariaDb, $"DROP DATABASE {banco}");
        }
    }

    [Fact]
    public async Task Backup_automatico_VallaZa_roda_o_mysqldump_do_ERP_com_o_banco_do_db_mysql_mdb()
    {
        using var pasta = new PastaDalsaBexIsolada();
        // AmbienteDFe supplies the MySQL database that plays the ERP database; its name reaches
        // the service through the ERP configuration.
        await using var amb = await AmbienteDFe.CriarAsync();
        await amb.SqlAsync("CREATE TABLE pedido_vallaza (id int primary key); INSERT INTO pedido_vallaza VALUES (1)");
        // O mysqldump.exe embarcado no ERP, aqui um script que chama o mysqldump real.
        const string MySqlVallaZa = @"C:\VallaZa\WS_DataBase\MySQL";
        // Remembered so that cleanup deletes the folder only if this test created it.
        var existia = Directory.Exists(MySqlVallaZa);
        var dump = Path.Combine(Directory.CreateDirectory(Path.Combine(MySqlVallaZa, "bin")).FullName, "mysqldump.exe");
        // A shell script under the .exe name forwards every argument to the real mysqldump.
        File.WriteAllText(dump, "#!/bin/sh\nexec mysqldump \"$@\"\n");
        // WriteAllText gives no execute permission, and without it the service could not start the
        // script.
        File.SetUnixFileMode(dump, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        try
        {
            pasta.SalvarConfig(new ServiceConfig { PastaBackup = pasta.Temp, GerarBackupBancoNesteComputador = true, BackupBancoAutomatico = true });
            using var servicos = PastaDalsaBexIsolada.Montar("http://127.0.0.1:1/api");
            await RodarCicloAsync(servicos, "BANCO");

            Assert.Null(Estado("BANCO", "UltimoErro"));
            using var zip = ZipFile.OpenRead(Assert.Single(Directory.GetFiles(pasta.Temp, "DB_*.zip")));
            var sql = Assert.Single(zip.Entries);
            // The single entry is named after the database: <database>.sql.
            Assert.Equal(amb.Banco + ".sql", sql.FullName);
            Assert.Contains("pedido_vallaza", new StreamReader(sql.Open()).ReadToEnd());
        }
        finally
        {
            if (!existia) Directory.Delete(MySqlVallaZa, true);
        }
    }

    [Fact]
    public async Task Backup_automatico_Open_aguarda_o_cadastro_da_empresa_sem_registrar_tentativa()
    {
        using var pasta = new PastaDalsaBexIsolada();
        // config.json mantido de uma instalação VallaZa anterior, com os dois backups ligados.
        pasta.SalvarConfig(new ServiceConfig
        {
            PastaBackup = pasta.Temp,
            GerarBackupBancoNesteComputador = true,
            BackupBancoAutomatico = true,
            CaminhoXmlNfe = pasta.Temp,
            GerarBackupXmlNesteComputador = true,
            BackupXmlAutomatico = true
        });

        using var servicos = PastaDalsaBexIsolada.Montar("http://127.0.0.1:1/api");
        var servico = servicos.GetRequiredService<AutoBackupService>();
        await servico.StartAsync(default);
        try
        {
            // COUNT(*) returns a value only once the table exists, which shows the service has
            // initialised its state.
            await PastaDalsaBexIsolada.EsperarAsync(() => PastaDalsaBexIsolada.Consultar("SELECT COUNT(*) FROM AutoBackupEstado") != null);
            // There is no event for "no attempt happened", so a fixed delay gives the loop time to
            // record one wrongly.
            await Task.Delay(2000);
        }
        finally
        {
            await servico.StopAsync(default);
        }

        // "0" means no row for either BANCO or XML: without a registered company neither backup
        // counts as attempted.
        Assert.Equal("0", PastaDalsaBexIsolada.Consultar("SELECT COUNT(*) FROM AutoBackupEstado"));
    }

    /// <summary>
    /// These cases place the wait after a failure between 10 and 40 minutes. The 6-hour interval is
    /// counted from the last success.
    /// </summary>
    [Theory]
    [InlineData(-40, null, true)]    // falhou há 40 min: nova tentativa
    [InlineData(-10, null, false)]   // falhou há 10 min: ainda aguarda
    [InlineData(-70, -60, false)]    // sucesso há 1 h, intervalo de 6 h
    [InlineData(-430, -420, true)]   // sucesso há 7 h
    public async Task Backup_do_banco_respeita_o_intervalo_e_a_espera_apos_falha(int tentativaMin, int? sucessoMin, bool executa)
    {
        using var pasta = new PastaDalsaBexIsolada();
        var arquivoBanco = Path.Combine(pasta.Temp, "loja.db");
        // The round-trip "O" format. When no backup runs, the column keeps exactly this text,
        // which the check further down compares against.
        var sucessoAntes = sucessoMin is { } s ? DateTime.Now.AddMinutes(s).ToString("O") : null;
        // Pooling=False closes the file when the connection is disposed. A pooled connection would
        // keep it open while the service copies it.
        using (var loja = new SqliteConnection($"Data Source={arquivoBanco};Pooling=False"))
        {
            loja.Open();
            new SqliteCommand("CREATE TABLE pedido(id INTEGER)", loja).ExecuteNonQuery();
        }
        // Pre-creates the service's state table, with a prior BANCO attempt, before the service
        // starts.
        using (var estado = new SqliteConnection($"Data Source={Path.Combine(PastaDalsaBexIsolada.Pasta, "dalsabex.db")};Pooling=False"))
        {
            estado.Open();
            var comando = new SqliteCommand(@"CREATE TABLE AutoBackupEstado(Tipo TEXT PRIMARY KEY, UltimaTentativaEm TEXT, UltimoSucessoEm TEXT, UltimoErro TEXT);
INSERT INTO AutoBackupEstado VALUES ('BANCO', @t, @s, @e);", estado);
            comando.Parameters.AddWithValue("@t", DateTime.Now.AddMinutes(tentativaMin).ToString("O"));
            comando.Parameters.AddWithValue("@s", (object?)sucessoAntes ?? DBNull.Value);
            // An error is stored only when there is no earlier success, so each row reads either
            // as a past failure or as a past success.
            comando.Parameters.AddWithValue("@e", sucessoMin is null ? "falha anterior" : DBNull.Value);
            comando.ExecuteNonQuery();
        }
        await pasta.CadastrarOpenAsync(new OpenConfig
        {
            RazaoSocial = "Lanchonete Teste",
            Cnpj = PastaDalsaBexIsolada.Cnpj,
            TipoBanco = "SQLITE",
            ArquivoBanco = arquivoBanco,
            PastaBackup = pasta.Temp
        });
        pasta.SalvarConfig(new ServiceConfig
        {
            PastaBackup = pasta.Temp,
            GerarBackupBancoNesteComputador = true,
            BackupBancoAutomatico = true,
            IntervaloHorasBanco = 6,
            CaminhoXmlNfe = pasta.Temp,
            GerarBackupXmlNesteComputador = true,
            BackupXmlAutomatico = true
        });

        // Sem cloud.json o XML falha logo depois do banco no mesmo ciclo: marca o fim do ciclo.
        using var servicos = PastaDalsaBexIsolada.Montar("http://127.0.0.1:1/api");
        // BANCO already has an attempt time from the seeded row, so waiting on BANCO would return
        // at once. XML is attempted last in the cycle.
        await RodarCicloAsync(servicos, "XML");

        Assert.Equal(executa ? 1 : 0, Directory.GetFiles(pasta.Temp, "DB_*.zip").Length);
        // UltimoSucessoEm changes exactly when the backup ran.
        Assert.Equal(executa, Estado("BANCO", "UltimoSucessoEm") != sucessoAntes);
        // A cópia temporária do SQLite não fica aberta (num pool) depois do backup.
        Assert.DoesNotContain(Directory.GetFiles("/proc/self/fd"), fd => new FileInfo(fd).LinkTarget?.Contains("DalsaBexOpen") == true);
    }

    [Theory]
    [InlineData("PROFISSIONAL", true)]
    [InlineData("PROFISSIONAL", false)]
    [InlineData("GRATUITO", true)]
    public async Task Backup_de_XML_so_no_plano_pago_com_as_NFe_das_subpastas_se_o_cadastro_pede(string plano, bool subpastas)
    {
        using var pasta = new PastaDalsaBexIsolada();
        // The fake cloud answers only the status call, reporting the plan under test.
        using var nuvem = new ServidorHttpLocal(r => r.Caminho == "/api/status.php"
            ? (200, $"{{\"ok\":true,\"plano\":\"{plano}\"}}")
            : (404, "{}"));
        // The XML root has one subfolder, 2026-12; Parent yields the root.
        var xml = Directory.CreateDirectory(Path.Combine(pasta.Temp, "xml", "2026-12")).Parent!.FullName;
        var destino = Directory.CreateDirectory(Path.Combine(pasta.Temp, "backup")).FullName;
        // 6 + 14 (CNPJ) + 2 (model) + 22 characters = a 44-digit access key. 55 is NF-e and 65 is
        // NFC-e.
        string Chave(string modelo) => $"352612{PastaDalsaBexIsolada.Cnpj}{modelo}0010000001231000000123";
        File.WriteAllText(Path.Combine(xml, "2026-12", Chave("55") + "-procNFe.xml"), "<nfeProc/>");
        // The model 65 note at the root must be left out because IncluirNFCe is false.
        File.WriteAllText(Path.Combine(xml, Chave("65") + "-procNFe.xml"), "<nfeProc/>");
        // No key in the file name, but mod 55 in the content, so it is included. configuracao.xml
        // is not a note and is excluded.
        File.WriteAllText(Path.Combine(xml, "nota.xml"), "<NFe><infNFe><ide><mod>55</mod></ide></infNFe></NFe>");
        File.WriteAllText(Path.Combine(xml, "configuracao.xml"), "<config/>");
        // Como o CadastroOpenForm grava: a escolha no cadastro, o config.json sem ela.
        await pasta.CadastrarOpenAsync(new OpenConfig
        {
            RazaoSocial = "Lanchonete Teste", Cnpj = PastaDalsaBexIsolada.Cnpj, PastaBackup = destino, ProcurarXmlSubpastas = subpastas
        });
        pasta.SalvarConfig(new ServiceConfig
        {
            PastaBackup = destino,
            CaminhoXmlNfe = xml,
            GerarBackupXmlNesteComputador = true,
            BackupXmlAutomatico = true,
            IncluirNFe = true,
            IncluirNFCe = false
        });

        using var servicos = PastaDalsaBexIsolada.Montar(nuvem.Url + "/api");
        // The cloud client settings must exist before the cycle. Without them the XML backup
        // fails, as the interval test relies on.
        await servicos.GetRequiredService<CloudClientSettingsService>()
            .GarantirAsync(servicos.GetRequiredService<IConfiguration>());
        await RodarCicloAsync(servicos, "XML");

        var zips = Directory.GetFiles(destino, "XML_*.zip");
        // The free plan gets no XML zip and records an error instead.
        if (plano == "GRATUITO")
        {
            Assert.Empty(zips);
            Assert.NotNull(Estado("XML", "UltimoErro"));
            return;
        }

        Assert.Matches(@"^XML_\d{4}-\d{2}-\d{2}_\d{2}-\d{2}-\d{2}\.zip$", Path.GetFileName(Assert.Single(zips)));
        using var zip = ZipFile.OpenRead(zips[0]);
        // Sorted entry names. A note from a subfolder keeps its relative path, for example
        // 2026-12/<key>-procNFe.xml.
        Assert.Equal(
            subpastas ? new[] { "2026-12/" + Chave("55") + "-procNFe.xml", "nota.xml" } : ["nota.xml"],
            zip.Entries.Select(e => e.FullName).Order());
        Assert.Null(Estado("XML", "UltimoErro"));
    }
}
