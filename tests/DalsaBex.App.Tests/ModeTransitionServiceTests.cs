using Xunit;

namespace DalsaBex.App.Tests;

public class ModeTransitionServiceTests : TesteComPastaComum
{
    [Fact]
    public void TrocaDeModoReiniciaFilaIdentidadeECadastroOpenEPreservaConfiguracoes()
    {
        Escrever("modo.dat", "OPEN");
        foreach (var nome in new[] { "dalsabex.db", "dalsabex.db-wal", "instalacao.dat", "openconfig.json", "config.json", "cloud.json" })
            Escrever(nome, "x");
        // The presence of db_mysql.mdb decides the new mode: VALLAZA with it, OPEN without it.
        File.WriteAllText(ArquivoVallaZa, "");

        ModeTransitionService.VerificarEAplicar();

        Assert.Equal("VALLAZA", Ler("modo.dat"));
        // The queue, its WAL file, the identity and the Open registration are removed, while
        // config.json and cloud.json survive.
        Assert.False(Existe("dalsabex.db") || Existe("dalsabex.db-wal") || Existe("instalacao.dat") || Existe("openconfig.json"));
        Assert.True(Existe("config.json") && Existe("cloud.json"));
        Assert.Contains("OPEN -> VALLAZA", Ler("modo.log"));
    }

    [Theory]
    // modo gravado, VallaZa instalado, openconfig.json existe, fila é reiniciada
    [InlineData("VALLAZA", true, false, false)]   // mesmo modo: nada muda
    [InlineData(null, true, true, true)]          // sem marcador e com cadastro Open: era OPEN
    [InlineData(null, false, false, true)]        // sem marcador, só fila: era VALLAZA
    [InlineData("lixo", false, true, false)]      // marcador inválido: inferido OPEN, continua OPEN
    public void ModoAnteriorGravadoOuInferidoDecideOReinicio(string? gravado, bool vallaZa, bool comOpen, bool reinicia)
    {
        if (gravado != null) Escrever("modo.dat", gravado);
        if (vallaZa) File.WriteAllText(ArquivoVallaZa, "");
        if (comOpen) Escrever("openconfig.json", "{}");
        // dalsabex.db stands for the queue, so whether it still exists shows whether a reset
        // happened.
        Escrever("dalsabex.db", "x");

        ModeTransitionService.VerificarEAplicar();

        Assert.Equal(vallaZa ? "VALLAZA" : "OPEN", Ler("modo.dat"));
        Assert.Equal(!reinicia, Existe("dalsabex.db"));
    }

    [Fact]
    public void InstalacaoNovaSoGravaOModo()
    {
        ModeTransitionService.VerificarEAplicar();

        Assert.Equal("OPEN", Ler("modo.dat"));
        // With no previous mode there is no transition, so nothing is logged.
        Assert.False(Existe("modo.log"));
    }
}
