using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace DalsaBex.Service.DFe;

/// <summary>Prepara as tabelas DF-e no MySQL da empresa ao iniciar o serviço.</summary>
public sealed class DFeSchemaStartupWorker : BackgroundService
{
    private readonly EmpresaService _empresa;
    private readonly DFeRepository _repo;
    private readonly ILogger<DFeSchemaStartupWorker> _logger;

    public DFeSchemaStartupWorker(EmpresaService empresa, DFeRepository repo, ILogger<DFeSchemaStartupWorker> logger)
    {
        _empresa = empresa;
        _repo = repo;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _logger.LogInformation("DF-e - verificação da estrutura do banco iniciada.");
        try
        {
            // Without a MySQL configuration there is nothing to prepare, so the worker ends
            // quietly and the service keeps running.
            if (await _empresa.ObterConfiguracaoMySqlAsync() is null)
            {
                _logger.LogInformation("DF-e - configuração MySQL não encontrada. Estrutura DF-e não verificada.");
                return;
            }

            await _repo.EnsureSchemaAsync(stoppingToken);
            _logger.LogInformation("DF-e - estrutura do banco verificada.");
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            // Failures are only logged, so a schema problem never stops the service from starting.
            _logger.LogError(ex, "DF-e - falha ao preparar a estrutura do banco.");
        }
    }
}
