using DalsaBex.Service.Fusion;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace DalsaBex.Service;

/// <summary>
/// Grava servico.heartbeat a cada 30 segundos (o App avisa quando ele envelhece) e,
/// quando o comando cloud.reiniciar foi recebido, encerra o processo com Environment.Exit(1).
/// Sem informar a parada ao gerenciador de serviços do Windows, este vê o fim do processo com
/// código 1 como falha do serviço e aplica as ações de recuperação (iniciar o serviço de novo).
/// Parar pelo host (StopApplication) informaria uma parada normal, sem recuperação.
/// </summary>
public sealed class HealthWatchdogService : BackgroundService
{
    private static readonly TimeSpan IntervaloHeartbeat = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan IntervaloVerificacao = TimeSpan.FromSeconds(1);

    private readonly ILogger<HealthWatchdogService> _logger;
    private readonly FusionRuntimeState _state;

    private readonly string _arquivoHeartbeat = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "VallaZa",
        "DalsaBex",
        "servico.heartbeat");

    public HealthWatchdogService(
        ILogger<HealthWatchdogService> logger,
        FusionRuntimeState state)
    {
        _logger = logger;
        _state = state;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _logger.LogInformation("Monitor de saúde iniciado. Heartbeat: {Arquivo}", _arquivoHeartbeat);

        var ultimoHeartbeat = DateTime.MinValue;

        while (!stoppingToken.IsCancellationRequested)
        {
            if (_state.RestartRequested)
            {
                _logger.LogWarning("Reinício do serviço solicitado. Encerrando para o Windows iniciar novamente.");

                Environment.Exit(1);
            }

            if (DateTime.UtcNow - ultimoHeartbeat >= IntervaloHeartbeat)
            {
                ultimoHeartbeat = DateTime.UtcNow;

                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(_arquivoHeartbeat)!);

                    var tmp = _arquivoHeartbeat + ".tmp";
                    await File.WriteAllTextAsync(tmp, DateTime.UtcNow.ToString("O"), stoppingToken);
                    File.Move(tmp, _arquivoHeartbeat, true);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch (Exception ex)
                {
                    _logger.LogWarning("Não foi possível gravar o heartbeat do serviço: {Erro}", ex.Message);
                }
            }

            try
            {
                await Task.Delay(IntervaloVerificacao, stoppingToken);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }
}
