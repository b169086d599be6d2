using System.Diagnostics;
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using DalsaBex.Service.Fusion;
using Microsoft.Extensions.Logging;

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
        // Six concurrent calls after the file is deleted must all return one new identity.
        var novas = await Task.WhenAll(Enumerable.Range(0, 6).Select(_ => servico.ObterOuCriarAsync()));
        Assert.Single(novas.Select(n => n.InstalacaoId).Distinct());
        Assert.NotEqual(primeira.InstalacaoId, novas[0].InstalacaoId);
        Assert.NotEqual(primeira.TokenInstalacao, novas[0].TokenInstalacao);
    }

    [Fact]
    public void Log_com_data_nivel_e_categoria_Fusion_em_arquivo_proprio_comandos_DFe_no_log_do_servico()
    {
        using var pasta = new PastaDalsaBexIsolada();
        // Disposing the provider before reading the files ensures everything logged has been
        // written.
        using (var provider = new FileLoggerProvider())
        {
            provider.CreateLogger("DalsaBex.Service.Worker").LogInformation("Backup {Arquivo} na fila", "a.zip");
            provider.CreateLogger(typeof(CloudCommandWorker).FullName!).LogInformation("CLOUD - comando recebido: DFe.Consultar.");
            provider.CreateLogger("DalsaBex.Service.Fusion.FusionWorker")
                .LogError(new InvalidOperationException("falhou"), "Ciclo iFood");
        }

        var dia = DateTime.Now.ToString("yyyyMMdd");
        var logs = Path.Combine(PastaDalsaBexIsolada.Pasta, "Logs");
        const string Data = @"^\d{4}-\d{2}-\d{2} \d{2}:\d{2}:\d{2}\.\d{3} ";

        // O "Log DF-e - SEFAZ" do App lê só os dalsabex-*.log.
        var servico = File.ReadAllLines(Path.Combine(logs, $"dalsabex-{dia}.log"));
        Assert.Matches(Data + @"\[Information\] DalsaBex\.Service\.Worker: Backup a\.zip na fila$", servico[0]);
        Assert.EndsWith("CloudCommandWorker: CLOUD - comando recebido: DFe.Consultar.", servico[1]);
        var fusion = File.ReadAllLines(Path.Combine(logs, $"fusion-{dia}.log"));
        Assert.Matches(Data + @"\[Error\] DalsaBex\.Service\.Fusion\.FusionWorker: Ciclo iFood$", fusion[0]);
        // The exception is written on the lines after the message line, and here it takes exactly
        // one line.
        Assert.Equal(["System.InvalidOperationException: falhou"], fusion[1..]);
    }

    [Fact]
    public async Task Servico_grava_heartbeat_e_com_cloud_reiniciar_termina_com_codigo_de_falha_para_o_Windows_reiniciar()
    {
        using var pasta = new PastaDalsaBexIsolada();
        var heartbeat = Path.Combine(PastaDalsaBexIsolada.Pasta, "servico.heartbeat");
        var psi = new ProcessStartInfo("dotnet") { WorkingDirectory = pasta.Temp, RedirectStandardOutput = true };
        foreach (var a in new[] { Path.Combine(AppContext.BaseDirectory, "DalsaBex.Service.dll"), "--contentRoot", AppContext.BaseDirectory })
            psi.ArgumentList.Add(a);
        psi.Environment["DalsaBex__ApiUrl"] = "http://127.0.0.1:1/api";
        psi.Environment["DalsaBex__ApiKey"] = "chave-teste";

        using var servico = Process.Start(psi)!;
        // Draining stdout keeps the child process from blocking on a full pipe.
        _ = servico.StandardOutput.ReadToEndAsync();
        try
        {
            await PastaDalsaBexIsolada.EsperarAsync(() => File.Exists(heartbeat));
            // RoundtripKind keeps the UTC kind that the assertion below requires.
            var batida = DateTime.Parse(File.ReadAllText(heartbeat), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
            Assert.Equal(DateTimeKind.Utc, batida.Kind);
            Assert.InRange(DateTime.UtcNow - batida, TimeSpan.Zero, TimeSpan.FromMinutes(1));
            Assert.False(servico.HasExited);

            // Fora do Windows o caminho C:\VallaZa\cloud.txt é um nome de arquivo na pasta atual do serviço.
            File.WriteAllText(Path.Combine(pasta.Temp, @"C:\VallaZa\cloud.txt"), "cloud.reiniciar");
            // The token cancels the wait after 30 s, and then the test fails.
            await servico.WaitForExitAsync(new CancellationTokenSource(TimeSpan.FromSeconds(30)).Token);
            Assert.Equal(1, servico.ExitCode);
        }
        finally
        {
            // Kills the whole process tree so that a failed test never leaves the service running.
            if (!servico.HasExited) servico.Kill(true);
        }
    }
}
