using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.DependencyInjection;

namespace DalsaBex.Service.Tests;

[Collection("PastaCompartilhada")]
public class FilaWorkerTests
{
    /// <summary>
    /// Builds a real zip with a single dados.sql entry.
    /// </summary>
    private static string CriarZip(string pasta, string nome, string conteudo)
    {
        var caminho = Path.Combine(pasta, nome);
        using (var zip = ZipFile.Open(caminho, ZipArchiveMode.Create))
        using (var escrita = new StreamWriter(zip.CreateEntry("dados.sql").Open()))
            escrita.Write(conteudo);
        return caminho;
    }

    /// <summary>
    /// 200 gives ENVIADO with 0 attempts. 507, or no server at all, leaves the item PENDENTE with 1
    /// attempt.
    /// </summary>
    [Theory]
    [InlineData(200, "ENVIADO", "0")]
    [InlineData(507, "PENDENTE", "1")]
    [InlineData(0, "PENDENTE", "1")] // nuvem fora do ar: a ativação falha e o ciclo segue
    public async Task Worker_enfileira_backup_concluido_da_pasta_e_envia_para_a_nuvem(
        int respostaUpload, string statusEsperado, string tentativasEsperadas)
    {
        using var pasta = new PastaDalsaBexIsolada();
        using var nuvem = new ServidorHttpLocal(r => r.Caminho switch
        {
            "/api/ativar.php" => (200, "{\"ok\":true,\"status\":\"PENDENTE\",\"conta_criada\":true}"),
            "/api/status_ativacao.php" => (200, "{\"ok\":true,\"status\":\"aprovada\"}"),
            "/api/upload.php" => (respostaUpload, "{\"ok\":false}"),
            _ => (404, "{}")
        });
        await pasta.CadastrarOpenAsync();
        pasta.SalvarConfig(new ServiceConfig { PastaBackup = pasta.Temp });

        var backup = CriarZip(pasta.Temp, "ERP_2026-12-10.zip", "INSERT INTO pedido VALUES (1);");
        // Same bytes under another name: still only one row in Backups.
        File.Copy(backup, Path.Combine(pasta.Temp, "copia_mesmo_conteudo.zip"));
        // A .zip that is not a zip archive must not be queued.
        File.WriteAllText(Path.Combine(pasta.Temp, "nao_compactado.zip"), "texto");
        File.WriteAllText(Path.Combine(pasta.Temp, "leiame.txt"), "texto");
        // Backdated 5 minutes so these count as finished. The zip created next keeps the current
        // time and is skipped.
        foreach (var arquivo in Directory.GetFiles(pasta.Temp))
            File.SetLastWriteTimeUtc(arquivo, DateTime.UtcNow.AddMinutes(-5));
        // Ainda sendo gravado: fica para um próximo ciclo.
        CriarZip(pasta.Temp, "gravando_agora.zip", "outro");

        // 0: nenhum servidor na porta 1, a conexão é recusada.
        using var servicos = PastaDalsaBexIsolada.Montar(respostaUpload == 0 ? "http://127.0.0.1:1/api" : nuvem.Url + "/api");
        var worker = servicos.GetRequiredService<Worker>();
        await worker.StartAsync(default);
        try
        {
            await PastaDalsaBexIsolada.EsperarAsync(() =>
                PastaDalsaBexIsolada.Consultar("SELECT Status || '/' || Tentativas FROM Backups")
                == statusEsperado + "/" + tentativasEsperadas);
        }
        finally
        {
            await worker.StopAsync(default);
        }

        Assert.Equal("1", PastaDalsaBexIsolada.Consultar("SELECT COUNT(*) FROM Backups"));
        Assert.Equal("2", PastaDalsaBexIsolada.Consultar("SELECT COUNT(*) FROM ArquivosVerificados"));
        Assert.Equal(PastaDalsaBexIsolada.Cnpj, PastaDalsaBexIsolada.Consultar("SELECT Cnpj FROM EmpresaAtual"));
        Assert.Equal(statusEsperado == "ENVIADO", PastaDalsaBexIsolada.Consultar("SELECT UltimoErro FROM Backups") is null);
        if (respostaUpload == 0)
            return;

        var upload = Assert.Single(nuvem.Recebidas, r => r.Caminho == "/api/upload.php");
        var instalacao = await new InstalacaoService().ObterOuCriarAsync();
        // The header is the uppercase hex SHA-256 of the zip file.
        Assert.Equal(Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(backup))), upload.Cabecalhos["X-VALLAZA-SHA256"]);
        Assert.Equal(instalacao.InstalacaoId, upload.Cabecalhos["X-VALLAZA-INSTALL-ID"]);
        Assert.Equal(instalacao.TokenInstalacao, upload.Cabecalhos["X-VALLAZA-INSTALL-TOKEN"]);
        Assert.Equal("chave-teste", upload.Cabecalhos["X-VALLAZA-API-KEY"]);
        Assert.Equal(PastaDalsaBexIsolada.Cnpj, upload.Cabecalhos["X-VALLAZA-CNPJ"]);
        // Latin1 decodes any byte, so the multipart field name can be searched in the raw body.
        Assert.Contains("name=arquivo", Encoding.Latin1.GetString(upload.Corpo));
        // The zip bytes must appear unchanged in the body; comparing hex keeps the search
        // byte-exact.
        Assert.Contains(Convert.ToHexString(File.ReadAllBytes(backup)), Convert.ToHexString(upload.Corpo));
    }

    [Fact]
    public async Task Retencao_apaga_so_os_zips_enviados_mais_antigos_de_cada_tipo()
    {
        using var pasta = new PastaDalsaBexIsolada();
        using var servicos = PastaDalsaBexIsolada.Montar("http://127.0.0.1:1/api");
        var fila = servicos.GetRequiredService<FilaService>();
        await fila.InicializarAsync();
        // Items get ids 1 to 4 in this order on a fresh queue, which MarcarComoEnviadoAsync(i + 1)
        // relies on.
        string[] nomes = ["DB_1.zip", "DB_2.zip", "DB_3.zip", "XML_1.zip"];
        for (var i = 0; i < nomes.Length; i++)
        {
            var caminho = Path.Combine(pasta.Temp, nomes[i]);
            File.WriteAllText(caminho, nomes[i]);
            await fila.AdicionarBackupAsync(new BackupItem
            {
                CaminhoArquivo = caminho, NomeArquivo = nomes[i], Cnpj = PastaDalsaBexIsolada.Cnpj, HashSha256 = nomes[i], CriadoEm = DateTime.Now
            });
            // DB_3 stays pending and must never be deleted.
            if (nomes[i] != "DB_3.zip") await fila.MarcarComoEnviadoAsync(i + 1);
        }

        // Keeps 1 sent zip per type: DB_1 goes, DB_2 stays as the newest sent DB, and XML_1 is the
        // only XML.
        await fila.LimparBackupsLocaisEnviadosAsync(1);

        // Fica o DB enviado mais recente, o DB ainda pendente e o único XML.
        Assert.Equal(["DB_2.zip", "DB_3.zip", "XML_1.zip"], Directory.GetFiles(pasta.Temp).Select(Path.GetFileName).Order());
    }

    [Fact]
    public async Task Envio_interrompido_pela_parada_do_servico_volta_para_a_fila()
    {
        using var pasta = new PastaDalsaBexIsolada();
        using var servicos = PastaDalsaBexIsolada.Montar("http://127.0.0.1:1/api");
        var fila = servicos.GetRequiredService<FilaService>();
        await fila.InicializarAsync();
        await fila.AdicionarBackupAsync(new BackupItem { CaminhoArquivo = "a.zip", NomeArquivo = "a.zip", Cnpj = PastaDalsaBexIsolada.Cnpj, HashSha256 = "a", CriadoEm = DateTime.Now });
        // An item left in the sending state must still be returned as pending.
        await fila.MarcarComoEnviandoAsync(1);

        // O serviço parou aqui; no próximo ciclo o backup é enviado de novo.
        Assert.Equal("a.zip", Assert.Single(await fila.ObterPendentesAsync()).NomeArquivo);
    }
}
