using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using DalsaBex.Service.Fusion;
using Microsoft.Extensions.Hosting.Internal;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace DalsaBex.Service.Tests;

[Collection("PastaCompartilhada")]
public class NucleoServicoTests
{
    [Fact]
    public async Task Instalacao_gravada_como_o_App_le_mantida_e_renovada_quando_apagada()
    {
        using var pasta = new PastaDalsaBexIsolada();
        var arquivo = Path.Combine(PastaDalsaBexIsolada.Pasta, "instalacao.dat");
        var servico = new InstalacaoService();

        var primeira = await servico.ObterOuCriarAsync();

        // Como CloudApiService / OpenCadastroService do App leem o arquivo.
        using (var json = JsonDocument.Parse(ProtectedData.Unprotect(
            File.ReadAllBytes(arquivo), null, DataProtectionScope.LocalMachine)))
        {
            Assert.Equal(primeira.InstalacaoId, json.RootElement.GetProperty("InstalacaoId").GetString());
            Assert.Equal(primeira.TokenInstalacao, json.RootElement.GetProperty("TokenInstalacao").GetString());
            Assert.True(json.RootElement.GetProperty("CriadoEm").TryGetDateTime(out _));
        }

        var relida = await new InstalacaoService().ObterOuCriarAsync();
        Assert.Equal((primeira.InstalacaoId, primeira.TokenInstalacao), (relida.InstalacaoId, relida.TokenInstalacao));

        // ModeTransitionService apaga o arquivo numa troca de modo: nova identidade, uma só mesmo com chamadas simultâneas.
        File.Delete(arquivo);
        var novas = await Task.WhenAll(Enumerable.Range(0, 6).Select(_ => servico.ObterOuCriarAsync()));
        Assert.Single(novas.Select(n => n.InstalacaoId).Distinct());
        Assert.NotEqual(primeira.InstalacaoId, novas[0].InstalacaoId);
        Assert.NotEqual(primeira.TokenInstalacao, novas[0].TokenInstalacao);
    }

    [Fact]
    public void Log_no_formato_do_PLAN_com_Fusion_em_arquivo_proprio_e_excecao_nas_linhas_seguintes()
    {
        using var pasta = new PastaDalsaBexIsolada();
        using (var provider = new FileLoggerProvider())
        {
            provider.CreateLogger("DalsaBex.Service.Worker").LogInformation("Backup {Arquivo} na fila", "a.zip");
            provider.CreateLogger("DalsaBex.Service.Fusion.FusionWorker")
                .LogError(new InvalidOperationException("falhou"), "Ciclo iFood");
        }

        var dia = DateTime.Now.ToString("yyyyMMdd");
        var logs = Path.Combine(PastaDalsaBexIsolada.Pasta, "Logs");
        const string Data = @"^\d{4}-\d{2}-\d{2} \d{2}:\d{2}:\d{2}\.\d{3} ";

        Assert.Matches(Data + @"\[Information\] DalsaBex\.Service\.Worker: Backup a\.zip na fila$",
            Assert.Single(File.ReadAllLines(Path.Combine(logs, $"dalsabex-{dia}.log"))));
        var fusion = File.ReadAllLines(Path.Combine(logs, $"fusion-{dia}.log"));
        Assert.Matches(Data + @"\[Error\] DalsaBex\.Service\.Fusion\.FusionWorker: Ciclo iFood$", fusion[0]);
        Assert.Equal("System.InvalidOperationException: falhou", fusion[1]);
    }

    [Fact]
    public async Task Watchdog_grava_heartbeat_e_encerra_com_codigo_de_saida_quando_reinicio_pedido()
    {
        using var pasta = new PastaDalsaBexIsolada();
        var estado = new FusionRuntimeState(NullLogger<FusionRuntimeState>.Instance);
        var vida = new ApplicationLifetime(NullLogger<ApplicationLifetime>.Instance);
        var watchdog = new HealthWatchdogService(NullLogger<HealthWatchdogService>.Instance, estado, vida);
        var heartbeat = Path.Combine(PastaDalsaBexIsolada.Pasta, "servico.heartbeat");

        await watchdog.StartAsync(default);
        try
        {
            await PastaDalsaBexIsolada.EsperarAsync(() => File.Exists(heartbeat));
            var batida = DateTime.Parse(File.ReadAllText(heartbeat), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
            Assert.Equal(DateTimeKind.Utc, batida.Kind);
            Assert.InRange(DateTime.UtcNow - batida, TimeSpan.Zero, TimeSpan.FromMinutes(1));
            Assert.False(vida.ApplicationStopping.IsCancellationRequested);

            estado.MarkRestartRequested();
            await PastaDalsaBexIsolada.EsperarAsync(() => vida.ApplicationStopping.IsCancellationRequested, 10);
            Assert.Equal(1, Environment.ExitCode);
        }
        finally
        {
            Environment.ExitCode = 0;
            await watchdog.StopAsync(default);
        }
    }
}
