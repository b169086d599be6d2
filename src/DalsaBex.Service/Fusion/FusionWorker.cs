using DalsaBex.Service.Fusion.Food99;
using DalsaBex.Service.Fusion.Ifood;

namespace DalsaBex.Service.Fusion;

public sealed class FusionWorker : BackgroundService
{
    private readonly FusionRepository _repo;
    private readonly FusionRuntimeState _state;
    private readonly IfoodWorker _ifood;
    private readonly Food99Worker _food99;
    private readonly ILogger<FusionWorker> _logger;
    /// <summary>
    /// Created locally rather than injected. The database path is static on FusionOptions.
    /// </summary>
    private readonly FusionOptions _options = new();
    /// <summary>
    /// MinValue makes both platforms due on the first pass.
    /// </summary>
    private DateTime _nextIfood = DateTime.MinValue;
    private DateTime _nextFood99 = DateTime.MinValue;

    public FusionWorker(FusionRepository repo, FusionRuntimeState state, IfoodWorker ifood, Food99Worker food99, ILogger<FusionWorker> logger)
    {
        _repo = repo;
        _state = state;
        _ifood = ifood;
        _food99 = food99;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _logger.LogInformation("FUSION - monitor iniciado. Banco: {Banco}", FusionOptions.DatabasePath);
        try
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                try
                {
                    await RunOnceAsync(stoppingToken);
                }
                catch (Exception ex) when (!stoppingToken.IsCancellationRequested)
                {
                    _logger.LogError(ex, "FUSION - erro no monitor.");
                }

                await Task.Delay(_options.MonitorInterval, stoppingToken);
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
        }
    }

    private async Task RunOnceAsync(CancellationToken ct)
    {
        // Skips the whole pass without touching either schedule.
        if (!_state.IsConnected || !_repo.DatabaseExists) return;

        if (DateTime.UtcNow >= _nextIfood)
        {
            var auth = _repo.TryGetAuth("IFOOD");
            if (auth is { Ativa: true })
            {
                // The next run is scheduled before the cycle starts, so a failing or slow cycle
                // still waits the full interval. A missing or inactive auth row leaves the
                // schedule due, so it is checked again on every monitor tick.
                _nextIfood = DateTime.UtcNow + _options.IfoodPollingInterval;
                await _ifood.RunCycleAsync(auth, ct);
            }
        }

        if (DateTime.UtcNow >= _nextFood99)
        {
            var auth = _repo.TryGetAuth("99FOOD");
            if (auth is { Ativa: true })
            {
                _nextFood99 = DateTime.UtcNow + _options.Food99QueueInterval;
                await _food99.RunCycleAsync(auth, _options.MaxFood99EventsPerCycle, ct);
            }
        }
    }
}
