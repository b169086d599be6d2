// Stand-in do System.Data.OleDb.OleDbCommand (Jet / Access OLE DB, só Windows), compilado no
// DalsaBex.Service só quando não é compilado no Windows. Executa o SQL Jet no arquivo SQLite da sua
// OleDbConnection: "SELECT TOP n ..." vira "SELECT ... LIMIT n", cada "?" fora de texto entre aspas é
// ligado ao próximo parâmetro, na ordem; os [nomes] o SQLite entende como estão.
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
