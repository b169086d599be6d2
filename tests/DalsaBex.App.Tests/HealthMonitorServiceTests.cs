using System.Globalization;
using Xunit;

namespace DalsaBex.App.Tests;

public class HealthMonitorServiceTests : TesteComPastaComum
{
    /// <summary>
    /// The timestamp is written as UTC in the "O" round-trip format and is backdated by idade.
    /// </summary>
    private static void HeartbeatServico(TimeSpan idade) =>
        Escrever("servico.heartbeat", (DateTime.UtcNow - idade).ToString("O"));

    [Fact]
    public async Task AppRegistraSeuHeartbeatAvisaFalhaDoServicoEDepoisTentaIniciaLoAteEleVoltar()
    {
        var monitor = new HealthMonitorService();
        await monitor.RegistrarHeartbeatAppAsync();
        // RoundtripKind keeps the UTC kind from the string, so ToUniversalTime leaves it
        // unchanged.
        var app = DateTime.Parse(Ler("app.heartbeat"), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
        Assert.InRange(DateTime.UtcNow - app.ToUniversalTime(), TimeSpan.Zero, TimeSpan.FromMinutes(1));

        // Three minutes is past the two-minute limit, so every check below fails until the
        // heartbeat is renewed.
        HeartbeatServico(TimeSpan.FromMinutes(3));
        var falha = await monitor.VerificarServiceAsync();
        var tentativa = await monitor.VerificarServiceAsync();
        var repetida = await monitor.VerificarServiceAsync();
        HeartbeatServico(TimeSpan.Zero);
        var voltou = await monitor.VerificarServiceAsync();
        var seguinte = await monitor.VerificarServiceAsync();

        Assert.False(falha.Saudavel);
        // Primeiro aviso antes de qualquer tentativa: "continuará verificando".
        Assert.Equal((true, false, false), (falha.DeveAvisar, falha.ReinicioSolicitado, falha.TentouReiniciar));
        // Aqui não há serviço DalsaBex.Service para o Windows iniciar: o pedido falha e o aviso seguinte diz isso.
        Assert.Equal((true, false, true), (tentativa.DeveAvisar, tentativa.ReinicioSolicitado, tentativa.TentouReiniciar));
        // On the third failure in a row there is no new warning and no new start attempt.
        Assert.False(repetida.DeveAvisar || repetida.Saudavel || repetida.TentouReiniciar);
        Assert.True(voltou.Saudavel && voltou.Restabelecido && !voltou.DeveAvisar);
        // Restabelecido is true only on the first healthy check after a failure.
        Assert.True(seguinte.Saudavel && !seguinte.Restabelecido);
    }

    [Theory]
    [InlineData(null, false)]
    [InlineData("lixo", false)]
    [InlineData("-1", true)]
    [InlineData("-2.5", false)]
    public async Task ServicoSaudavelSoComHeartbeatDeAteDoisMinutos(string? minutos, bool saudavel)
    {
        // Unparseable content counts as unhealthy, the same as a missing file. Both -1 and -2.5
        // are parsed and negated into ages of 1 and 2.5 minutes.
        if (minutos == "lixo") Escrever("servico.heartbeat", "lixo");
        else if (minutos != null) HeartbeatServico(TimeSpan.FromMinutes(-double.Parse(minutos, CultureInfo.InvariantCulture)));

        var resultado = await new HealthMonitorService().VerificarServiceAsync();

        Assert.Equal((saudavel, !saudavel), (resultado.Saudavel, resultado.DeveAvisar));
        Assert.False(resultado.Restabelecido);
    }
}
