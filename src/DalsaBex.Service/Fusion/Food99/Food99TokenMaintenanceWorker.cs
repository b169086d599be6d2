namespace DalsaBex.Service.Fusion.Food99;

/// <summary>
///     Mantém o auth_token do 99Food válido enquanto a plataforma estiver ativa,
///     renovando-o antes de expirar mesmo sem pedidos na fila.
/// </summary>
public sealed class Food99TokenMaintenanceWorker : BackgroundService
{
    /// <summary>
    /// Five minutes is below the 10-minute margin in EnsureTokenAsync, so a valid token is renewed
    /// before it expires.
    /// </summary>
    private static readonly TimeSpan Interval = TimeSpan.FromMinutes(5);

    private readonly FusionRepository _repo;
    private readonly Food99AuthService _auth;
    private readonly ILogger<Food99TokenMaintenanceWorker> _logger;

    public Food99TokenMaintenanceWorker(FusionRepository repo, Food99AuthService auth, ILogger<Food99TokenMaintenanceWorker> logger)
    {
        _repo = repo;
        _auth = auth;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _logger.LogInformation("FUSION 99FOOD - manutenção do token iniciada.");
        try
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                try
                {
                    // Read again on every pass, so activating or deactivating the platform takes
                    // effect without a restart. A missing or inactive record skips the pass.
                    var auth = _repo.TryGetAuth("99FOOD");
                    if (auth is { Ativa: true })
                        await _auth.EnsureTokenAsync(auth, stoppingToken);
                }
                catch (Exception ex) when (!stoppingToken.IsCancellationRequested)
                {
                    _logger.LogError(ex, "FUSION 99FOOD - erro na manutenção do token.");
                }

                await Task.Delay(Interval, stoppingToken);
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
        }
    }
}
