// Stand-in for System.Data.OleDb.OleDbCommand (Jet / Access OLE DB, Windows only), compiled into
// DalsaBex.Service only when it is not built on Windows. Runs the Jet SQL on the SQLite file of its
// OleDbConnection: "SELECT TOP n ..." becomes "SELECT ... LIMIT n", each "?" outside a quoted text is
// bound to the next parameter in order; [names] are understood by SQLite as they are.
using System.Data.Common;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace System.Data.OleDb;

public sealed class OleDbCommand : IDisposable, IAsyncDisposable
{
    private static readonly Regex JetTop = new(@"^\s*SELECT\s+TOP\s+(\d+)\s+(.*?)[\s;]*$", RegexOptions.IgnoreCase | RegexOptions.Singleline);

    private readonly OleDbConnection _conexao;
    private SqliteCommand? _sqlite;

    public OleDbCommand(string? commandText, OleDbConnection connection)
    {
        CommandText = commandText ?? "";
        _conexao = connection;
    }

    public string CommandText { get; set; }

    public OleDbParameterCollection Parameters { get; } = new();

    public OleDbTransaction? Transaction { get; set; }

    public int ExecuteNonQuery() => OleDbException.Run(() => Preparar().ExecuteNonQuery());

    public object? ExecuteScalar() => OleDbException.Run(() => Preparar().ExecuteScalar());

    public DbDataReader ExecuteReader() => OleDbException.Run(() => Preparar().ExecuteReader());

    public Task<DbDataReader> ExecuteReaderAsync() => Task.FromResult(ExecuteReader());

    private SqliteCommand Preparar()
    {
        var jet = CommandText;
        var top = JetTop.Match(jet);
        if (top.Success)
            jet = "SELECT " + top.Groups[2].Value + " LIMIT " + top.Groups[1].Value;

        _sqlite?.Dispose();
        _sqlite = _conexao.Sqlite.CreateCommand();
        _sqlite.Transaction = Transaction?.Sqlite;

        var sql = new StringBuilder(jet.Length + 16);
        var emTexto = false;
        var n = 0;
        foreach (var c in jet)
        {
            if (c == '\'') emTexto = !emTexto;
            if (c != '?' || emTexto)
            {
                sql.Append(c);
                continue;
            }

            n++;
            sql.Append("@p").Append(n);
            if (n <= Parameters.Count)
                _sqlite.Parameters.AddWithValue("@p" + n, Parameters[n - 1].Value ?? DBNull.Value);
        }

        _sqlite.CommandText = sql.ToString();
        return _sqlite;
    }

    public void Dispose() => _sqlite?.Dispose();

    public ValueTask DisposeAsync()
    {
        Dispose();
        return ValueTask.CompletedTask;
    }
}
