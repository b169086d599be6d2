using System.Security.Cryptography.Xml;
using System.Xml;
using System.Xml.Linq;
using DalsaBex.Service.DFe;
using DalsaBex.Service.Fusion;
using static DalsaBex.Service.Tests.AmbienteDFe;
using static DalsaBex.Service.Tests.SefazLocal;

namespace DalsaBex.Service.Tests;

[Collection("PastaCompartilhada")]
public class DFeTests
{
    private const string Cloud = @"C:\VallaZa\cloud.txt";

    [Fact]
    public async Task CloudTxtConsultarSincronizaPorNsuGravaDocumentosEBloqueiaNovaConsulta()
    {
        await using var amb = await CriarAsync();
        // First request (ultNSU 0): cStat 138 with 2 documents, ultNSU 2, maxNSU 3. Next request:
        // 137 with nothing more. That gives 2 batches, 2 documents and a final NSU of 3.
        amb.Sefaz.Responder = (_, pedido) => V(pedido, "ultNSU") == "000000000000000"
            ? RetDist(138, "000000000000002", "000000000000003", Doc("000000000000001", "resNFe_v1.01", ResNFe(Chave)), Doc("000000000000002", "procNFe_v4.00", ProcNFe(Chave2)))
            : RetDist(137, "000000000000003", "000000000000003");
        // A CRLF line ending must be accepted.
        EscreverCloudTxt($"DFe.Consultar({Cnpj},SP)\r\n");

        var worker = amb.Get<CloudCommandWorker>();
        await worker.StartAsync(CancellationToken.None);
        // Up to 300 × 100 ms = 30 s for the result file.
        for (var i = 0; i < 300 && !File.Exists(Retorno); i++) await Task.Delay(100);
        await worker.StopAsync(CancellationToken.None);

        var r = LerRetorno();
        Assert.Equal(("OK", "137", "2", "2", "000000000000003"), (r["STATUS"], r["CSTAT"], r["DOCUMENTOS"], r["LOTES"], r["ULTNSU"]));
        Assert.False(File.Exists(Cloud));
        // The command file is renamed with .processing while handled, and that copy must be gone
        // too.
        Assert.DoesNotContain(Directory.GetFiles("."), f => Path.GetFileName(f).StartsWith(Cloud + ".processing"));
        var (_, tipo, envio) = amb.Sefaz.Pedidos[1];
        Assert.Contains("action=\"http://www.portalfiscal.inf.br/nfe/wsdl/NFeDistribuicaoDFe/nfeDistDFeInteresse\"", tipo);
        // The second request continues from the first reply's ultNSU 2. cUFAutor 35 is the IBGE
        // code for SP.
        Assert.Equal(("1", "35", Cnpj, "000000000000002"), (V(envio, "tpAmb"), V(envio, "cUFAutor"), V(envio, "CNPJ"), V(envio, "ultNSU")));
        Assert.Equal("1.01", envio.Descendants().First(e => e.Name.LocalName == "distDFeInt").Attribute("versao")?.Value);
        Assert.Equal(2L, await amb.SqlAsync("SELECT COUNT(*) FROM tb_dfe_documentos"));
        Assert.Equal(1L, await amb.SqlAsync($"SELECT COUNT(*) FROM tb_dfe_documentos WHERE xml_disponivel=1 AND chave_nfe='{Chave2}' AND numero_nfe='123'"));
        Assert.Equal("000000000000003", await amb.SqlAsync("SELECT ultimo_nsu FROM tb_dfe_config"));
        Assert.True(File.Exists(Path.Combine(@"C:\VallaZa\DFe", Cnpj, "NFe", Chave2 + "-procNFe.xml")));

        // After a 137 reply, a new query is refused locally. The request count stays at 2.
        var bloqueio = await Assert.ThrowsAsync<InvalidOperationException>(() => amb.Get<DFeService>().ConsultarAsync(Cnpj, "SP", null, default));
        Assert.Contains("temporariamente bloqueada", bloqueio.Message);
        Assert.Equal(2, amb.Sefaz.Pedidos.Count);
    }

    [Fact]
    public async Task Rejeicao656GuardaNsuDeRetomadaEBloqueiaTodasAsConsultas()
    {
        await using var amb = await CriarAsync();
        // Rejection 656 carries ultNSU 40, which is stored as the resume point.
        amb.Sefaz.Responder = (_, _) => RetDist(656, "000000000000040", "000000000000050");

        var ex = await Assert.ThrowsAsync<DFeSefazException>(() => amb.Get<DFeService>().ConsultarAsync(Cnpj, "SP", null, default));
        Assert.Equal((656, "000000000000040"), (ex.CStat, ex.UltNsu));
        Assert.Equal("000000000000040", await amb.SqlAsync("SELECT nsu_retomada_sefaz FROM tb_dfe_config"));

        // The block covers every DF-e command, not only Consultar: this command never reaches the
        // server.
        var r = await amb.ComandoAsync($"DFe.BaixarXML({Cnpj},SP,{Chave})");
        Assert.Equal("ERRO", r["STATUS"]);
        Assert.StartsWith("Consultas DF-e bloqueadas até", r["MOTIVO"]);
        Assert.Single(amb.Sefaz.Pedidos);
    }

    [Fact]
    public async Task SincronizacaoParaQuandoSefazNaoAvancaUltNsu()
    {
        await using var amb = await CriarAsync();
        // The reply's ultNSU equals the requested 0, so continuing would loop forever. The service
        // must stop with an error.
        amb.Sefaz.Responder = (_, _) => RetDist(138, "000000000000000", "000000000000009", Doc("000000000000001", "resNFe_v1.01", ResNFe(Chave)));
        var ex = await Assert.ThrowsAsync<InvalidDataException>(() => amb.Get<DFeService>().ConsultarAsync(Cnpj, "SP", null, default));
        Assert.Contains("sem avançar o ultNSU", ex.Message);
    }

    [Fact]
    public async Task BaixarXmlPorChaveGravaProcNFeEDepoisRecuperaDoBanco()
    {
        await using var amb = await CriarAsync();
        amb.Sefaz.Responder = (_, _) => RetDist(138, "000000000000000", "000000000000000", Doc("000000000000007", "procNFe_v4.00", ProcNFe(Chave)));

        var r = await amb.ComandoAsync($"DFe.BaixarXML({Cnpj},SP,{Chave})");
        Assert.Equal(("OK", "SIM", "SEFAZ", "procNFe_v4.00"), (r["STATUS"], r["XML_COMPLETO"], r["ORIGEM"], r["SCHEMA"]));
        Assert.Equal(Chave, V(amb.Sefaz.Pedidos[0].Corpo, "chNFe"));
        Assert.Equal(ProcNFe(Chave), File.ReadAllText(r["CAMINHO_XML"]));

        // The second download is served from the database without a new request.
        r = await amb.ComandoAsync($"DFe.BaixarXML({Cnpj},SP,{Chave})");
        Assert.Equal(("OK", "BANCO"), (r["STATUS"], r["ORIGEM"]));
        Assert.Single(amb.Sefaz.Pedidos);
    }

    [Fact]
    public async Task ConsultarNsuEnviaNsuCom15DigitosEAvisaQueSoHaResumo()
    {
        await using var amb = await CriarAsync();
        amb.Sefaz.Responder = (_, _) => RetDist(138, "000000000000042", "000000000000050", Doc("000000000000042", "resNFe_v1.01", ResNFe(Chave)));

        // NSU 42 is sent padded to 15 digits: 000000000000042.
        var r = await amb.ComandoAsync($"DFe.ConsultarNSU({Cnpj},SP,42)");
        Assert.Equal(("OK", "1", "NAO"), (r["STATUS"], r["DOCUMENTOS"], r["XML_COMPLETO"]));
        Assert.Contains("apenas o resumo", r["MOTIVO"]);
        Assert.Equal("000000000000042", V(amb.Sefaz.Pedidos[0].Corpo, "NSU"));
    }

    [Fact]
    public async Task CienciaAssinadaComCertificadoGravaEventoENaoReenvia()
    {
        await using var amb = await CriarAsync();
        amb.Sefaz.Responder = (_, pedido) => RetEvento(135, V(pedido, "chNFe"));

        var r = await amb.ComandoAsync($"DFe.Ciencia({Cnpj},SP,{Chave})");
        Assert.Equal(("OK", "135", "891260000000001"), (r["STATUS"], r["CSTAT"], r["PROTOCOLO"]));

        var (caminho, tipo, envio) = amb.Sefaz.Pedidos[0];
        Assert.Equal("evento", caminho);
        Assert.Contains("action=\"http://www.portalfiscal.inf.br/nfe/wsdl/NFeRecepcaoEvento4/nfeRecepcaoEvento\"", tipo);
        // cOrgao 91 is the national environment; 210210 is Ciência da Operação.
        Assert.Equal(("91", "210210", "Ciencia da Operacao", Cnpj), (V(envio, "cOrgao"), V(envio, "tpEvento"), V(envio, "descEvento"), V(envio, "CNPJ")));
        var xml = new XmlDocument { PreserveWhitespace = true };
        // Whitespace is preserved and formatting disabled so the signature is checked over exactly
        // the XML that was sent. Reformatting would change the digest.
        xml.LoadXml(envio.Descendants().First(e => e.Name.LocalName == "envEvento").ToString(SaveOptions.DisableFormatting));
        var assinatura = new SignedXml(xml);
        assinatura.LoadXml((XmlElement)xml.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl)[0]!);
        // The reference Id is "ID" + tpEvento + key + "01", the event sequence number.
        Assert.Equal("#ID210210" + Chave + "01", ((Reference)assinatura.SignedInfo!.References[0]!).Uri);
        // true checks the signature against this certificate without validating its chain.
        Assert.True(assinatura.CheckSignature(amb.Certificado, true));
        Assert.Equal("CIENCIA", await amb.SqlAsync("SELECT descricao FROM tb_dfe_eventos WHERE cstat=135"));

        // A second Ciência returns the stored protocol and sends nothing.
        r = await amb.ComandoAsync($"DFe.Ciencia({Cnpj},SP,{Chave})");
        Assert.Equal(("OK", "891260000000001"), (r["STATUS"], r["PROTOCOLO"]));
        Assert.Single(amb.Sefaz.Pedidos);
    }

    [Theory]
    [InlineData("DFe.Confirmar", "210200", "Confirmacao da Operacao", null)]
    [InlineData("DFe.Desconhecer", "210220", "Desconhecimento da Operacao", null)]
    [InlineData("DFe.NaoRealizada", "210240", "Operacao nao Realizada", "Mercadoria recusada na entrega")]
    public async Task CadaManifestacaoEnviaSeuEvento(string comando, string tpEvento, string descricao, string? justificativa)
    {
        await using var amb = await CriarAsync();
        amb.Sefaz.Responder = (_, pedido) => RetEvento(135, V(pedido, "chNFe"));

        // The justification is passed quoted, and only for NaoRealizada.
        var r = await amb.ComandoAsync($"{comando}({Cnpj},SP,{Chave}{(justificativa is null ? "" : ",\"" + justificativa + "\"")})");
        Assert.Equal("OK", r["STATUS"]);
        var envio = amb.Sefaz.Pedidos[0].Corpo;
        Assert.Equal((tpEvento, descricao), (V(envio, "tpEvento"), V(envio, "descEvento")));
        Assert.Equal(justificativa, envio.Descendants().FirstOrDefault(e => e.Name.LocalName == "xJust")?.Value);
    }

    [Fact]
    public async Task LoteContaRejeicaoDaSefazEChaveInvalidaComoErros()
    {
        await using var amb = await CriarAsync();
        amb.Sefaz.Responder = (_, pedido) => RetEvento(V(pedido, "chNFe") == Chave ? 135 : 596, V(pedido, "chNFe"));

        // "123" fails locally and Chave2 is rejected with 596: 3 total, 1 success, 2 errors. Only
        // the two valid keys reach the server and are stored.
        var r = await amb.ComandoAsync($"DFe.CienciaLote({Cnpj},SP,{Chave}|{Chave2}|123)");
        Assert.Equal(("PARCIAL", "3", "1", "2"), (r["STATUS"], r["TOTAL"], r["SUCESSO"], r["ERROS"]));
        Assert.Contains(Chave2 + ":ERRO-596 - Motivo 596", r["DETALHES"]);
        Assert.Equal(2L, await amb.SqlAsync("SELECT COUNT(*) FROM tb_dfe_eventos"));
    }

    /// <summary>
    /// Each of these is refused before any request is made.
    /// </summary>
    [Theory]
    [InlineData("DFe.Inexistente({0},SP)", "Comando DF-e não reconhecido")]
    [InlineData("DFe.BaixarXML({0},SP," + ChavePropria + ")", "emitida pelo próprio CNPJ")]
    [InlineData("DFe.ConsultarNSU({0},SP,abc)", "NSU deve conter")]
    [InlineData("DFe.Ciencia({0},SP,123)", "44 dígitos")]
    [InlineData("DFe.Consultar({0},XX)", "UF DF-e inválida")]
    public async Task ComandoRecusadoAntesDaSefazEscreveErro(string comando, string mensagem)
    {
        await using var amb = await CriarAsync();
        var r = await amb.ComandoAsync(string.Format(comando, Cnpj));
        Assert.Equal("ERRO", r["STATUS"]);
        Assert.Contains(mensagem, r["MENSAGEM"]);
        Assert.Empty(amb.Sefaz.Pedidos);
    }

    [Fact]
    public async Task SyncLockImpedeSegundaSincronizacaoAteSerLiberado()
    {
        await using var amb = await CriarAsync();
        var repo = amb.Get<DFeRepository>();
        // The lock is per CNPJ. A second attempt returns null while it is held, and disposing
        // releases it.
        var primeiro = await repo.TryAcquireSyncLockAsync(Cnpj, default);
        Assert.NotNull(primeiro);
        Assert.Null(await repo.TryAcquireSyncLockAsync(Cnpj, default));
        await primeiro.DisposeAsync();
        await using var segundo = await repo.TryAcquireSyncLockAsync(Cnpj, default);
        Assert.NotNull(segundo);
    }

    [Fact]
    public async Task SchemaStartupCriaTabelasDFeNoBancoDaEmpresa()
    {
        await using var amb = await CriarAsync();
        var worker = amb.Get<DFeSchemaStartupWorker>();
        await worker.StartAsync(default);
        // Awaiting ExecuteTask ensures the schema work has finished before counting tables.
        await worker.ExecuteTask!;
        Assert.Equal(5L, await amb.SqlAsync($"SELECT COUNT(*) FROM information_schema.TABLES WHERE TABLE_SCHEMA='{amb.Banco}' AND TABLE_NAME LIKE 'tb_dfe_%'"));
    }

    [Fact]
    public async Task EmpresaVallaZaVemDoDbMysqlMdbEDaPrimeiraLinhaDeDadosDaEmpresa()
    {
        await using var amb = await CriarAsync();
        // Filial (Codigo 2) is inserted first, yet Matriz (Codigo 1) is expected, so "first row"
        // means the lowest Codigo. The formatted CNPJ must come back as digits only.
        await amb.SqlAsync("CREATE TABLE `dados da empresa` (Codigo INT AUTO_INCREMENT PRIMARY KEY, Razao VARCHAR(150), CNPJ VARCHAR(18));" +
            "INSERT INTO `dados da empresa` (Codigo, Razao, CNPJ) VALUES (2, 'Filial', '33.444.555/0002-47'), (1, 'Matriz', '33.444.555/0001-66')");

        var empresa = await amb.Get<EmpresaService>().ObterEmpresaAsync();

        Assert.Equal(("Matriz", Cnpj), (empresa!.Razao, empresa.Cnpj));
    }
}
