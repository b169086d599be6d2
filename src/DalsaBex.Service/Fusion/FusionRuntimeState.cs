namespace DalsaBex.Service.Fusion;

/// <summary>
/// Connection and restart flags shared between the cloud command handler and the Fusion worker.
/// </summary>
public sealed class FusionRuntimeState
{
    private readonly ILogger<FusionRuntimeState> _logger;
    /// <summary>
    /// The integration starts connected. volatile makes writes from one thread visible to the
    /// polling loop on another.
    /// </summary>
    private volatile bool _connected = true;
    private volatile bool _restartRequested;

    public FusionRuntimeState(ILogger<FusionRuntimeState> logger) => _logger = logger;

    public bool IsConnected => _connected;

    public bool RestartRequested => _restartRequested;

    public void ConnectFusion()
    {
        _connected = true;
        _logger.LogInformation("FUSION - integração conectada.");
    }

    public void DisconnectFusion(string motivo)
    {
        _connected = false;
        _logger.LogInformation("FUSION - integração desconectada. Motivo: {Motivo}", motivo);
    }

    /// <summary>
    /// Only set here; nothing in this class clears it.
    /// </summary>
    public void MarkRestartRequested() => _restartRequested = true;

    public void MarkUnknown(string command)
        => _logger.LogWarning("CLOUD - comando desconhecido ignorado: {Comando}", command);
}
