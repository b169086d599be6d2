using Xunit;

namespace DalsaBex.App.Tests;

public class LocalNotificationServiceTests : TesteComPastaComum
{
    /// <summary>
    /// The limit is 500 × 1024 × 1024 = 524,288,000 bytes. At 85% that is 445,644,800 bytes, shown
    /// as 425,00 MB.
    /// </summary>
    private static CloudStorageInfo Espaco(double percentual) => new()
    {
        LimiteBytes = 500L * 1024 * 1024,
        UsadoBytes = (long)(500L * 1024 * 1024 * percentual / 100),
        PercentualUso = percentual
    };

    [Fact]
    public async Task AvisoDeEspacoUmaVezPorNivelEGatilhoMesmoDepoisDeReabrir()
    {
        var servico = new LocalNotificationService();

        var atencao = await servico.AvaliarEspacoAsync(Espaco(85), "ABERTURA", null);
        // A fresh instance still returns null because the notices already given are kept in
        // notificacoes_locais.json.
        var repetido = await new LocalNotificationService().AvaliarEspacoAsync(Espaco(86), "ABERTURA", null);
        // The same level under a different trigger (UPLOAD) warns again.
        var outroBackup = await servico.AvaliarEspacoAsync(Espaco(86), "UPLOAD", "DB_2.zip");
        var critico = await servico.AvaliarEspacoAsync(Espaco(96), "ABERTURA", null);
        // Dropping below 80% clears the notices, so 85% warns again afterwards.
        var liberado = await servico.AvaliarEspacoAsync(Espaco(50), "ABERTURA", null);
        var deNovo = await servico.AvaliarEspacoAsync(Espaco(85), "ABERTURA", null);

        Assert.Equal("ATENCAO", atencao!.Nivel);
        // The replace makes the check pass whichever decimal separator the current culture uses.
        Assert.Contains("425,00 MB de 500,00 MB", atencao.Mensagem.Replace('.', ','));
        Assert.Null(repetido);
        Assert.Equal("ATENCAO", outroBackup!.Nivel);
        Assert.Equal("CRITICO", critico!.Nivel);
        Assert.NotEqual(atencao.Titulo, critico.Titulo);
        Assert.Null(liberado);
        Assert.NotNull(deNovo);
        Assert.True(Existe("notificacoes_locais.json"));
    }

    [Theory]
    [InlineData(79.9, null)]
    [InlineData(80, "ATENCAO")]
    [InlineData(94.9, "ATENCAO")]
    [InlineData(95, "CRITICO")]
    public async Task NiveisDeEspaco(double percentual, string? nivel)
    {
        var aviso = await new LocalNotificationService().AvaliarEspacoAsync(Espaco(percentual), "ABERTURA", null);

        Assert.Equal(nivel, aviso?.Nivel);
    }

    [Fact]
    public async Task BackupPendenteAvisaUmaVezPassadaATolerancia()
    {
        var servico = new LocalNotificationService();
        var tolerancia = TimeSpan.FromMilliseconds(300);

        var cedo = await servico.AvaliarBackupPendenteAsync(2, "DB_1.zip", tolerancia);
        // 400 ms is past the 300 ms tolerance.
        await Task.Delay(400);
        var aviso = await servico.AvaliarBackupPendenteAsync(2, "DB_1.zip", tolerancia);
        var repetido = await servico.AvaliarBackupPendenteAsync(2, "DB_1.zip", tolerancia);
        // A different backup name restarts the wait, and a count of 0 means nothing is pending.
        var novoBackup = await servico.AvaliarBackupPendenteAsync(1, "DB_2.zip", tolerancia);
        var enviado = await servico.AvaliarBackupPendenteAsync(0, "DB_2.zip", tolerancia);

        Assert.Null(cedo);
        Assert.Contains("DB_1.zip", aviso!.Mensagem);
        Assert.Contains("2 backups", aviso.Mensagem);
        Assert.Null(repetido);
        Assert.Null(novoBackup);
        Assert.Null(enviado);
    }
}
