using DalsaBex.Service.Fusion;
using Microsoft.Extensions.DependencyInjection;

namespace DalsaBex.Service.Tests;

[Collection("PastaCompartilhada")]
public class CloudCommandTests
{
    [Fact]
    public async Task CloudTxtLigaDesligaFusionPedeReinicioEIgnoraDesconhecido()
    {
        // Nothing listens on port 9.
        await using var servicos = AmbienteDFe.Montar("http://127.0.0.1:9/");
        var estado = servicos.GetRequiredService<FusionRuntimeState>();
        var worker = servicos.GetRequiredService<CloudCommandWorker>();
        await worker.StartAsync(default);
        // Writes cloud.txt and polls up to 100 × 100 ms = 10 s while any file with that name
        // prefix remains, either pending or being processed.
        async Task ComandoAsync(string texto)
        {
            AmbienteDFe.EscreverCloudTxt(texto);
            // On Linux the Windows path is one file name in the current directory, hence matching
            // on the file name prefix.
            for (var i = 0; i < 100 && Directory.GetFiles(".").Any(f => Path.GetFileName(f).StartsWith(@"C:\VallaZa\cloud.txt")); i++)
                await Task.Delay(100);
        }

        await ComandoAsync("cloud.DesconectarFusion");
        Assert.False(estado.IsConnected);
        // Command names are matched case-insensitively.
        await ComandoAsync("CLOUD.CONECTARFUSION");
        Assert.True(estado.IsConnected);
        // An unknown command changes neither flag.
        await ComandoAsync("cloud.outraCoisa");
        Assert.Equal((true, false), (estado.IsConnected, estado.RestartRequested));
        await ComandoAsync("cloud.reiniciar");
        Assert.True(estado.RestartRequested);
        await worker.StopAsync(default);
        // After stopping, no cloud.txt file or processing copy is left behind.
        Assert.DoesNotContain(Directory.GetFiles("."), f => Path.GetFileName(f).StartsWith(@"C:\VallaZa\cloud.txt"));
    }
}
