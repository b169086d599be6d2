using MySqlConnector;

namespace DalsaBex.Service.DFe;

/// <summary>
///     Bloqueio nomeado do MySQL (GET_LOCK) mantido pela conexão que o obteve.
///     Ao descartar, libera o bloqueio e fecha a conexão.
/// </summary>
public sealed class DFeSyncLock : IAsyncDisposable
{
    /// <summary>
    /// This must be the connection that ran GET_LOCK. A MySQL named lock belongs to its session, so
    /// RELEASE_LOCK sent on another connection would not free it.
    /// </summary>
    private readonly MySqlConnection _connection;
    private readonly string _lockName;

    public DFeSyncLock(MySqlConnection connection, string lockName)
    {
        _connection = connection;
        _lockName = lockName;
    }

    public async ValueTask DisposeAsync()
    {
        try
        {
            await using var cmd = _connection.CreateCommand();
            cmd.CommandText = "SELECT RELEASE_LOCK(@nome)";
            cmd.Parameters.AddWithValue("@nome", _lockName);
            await cmd.ExecuteScalarAsync();
        }
        catch
        {
            // O MySQL libera o bloqueio ao encerrar a conexão.
        }
        finally
        {
            await _connection.DisposeAsync();
        }
    }
}
