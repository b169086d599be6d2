// Stand-in do System.Data.OleDb (o provedor Jet / Access OLE DB, só Windows), compilado no
// DalsaBex.Service só quando não é compilado no Windows. Só os membros que o serviço chama.
// O "Data Source" da connection string Jet é aberto como arquivo SQLite com o Microsoft.Data.Sqlite
// (os arquivos .mdb são arquivos SQLite nessas máquinas); o OleDbCommand converte o SQL Jet para o do SQLite.
using System.Data.Common;
using Microsoft.Data.Sqlite;

namespace System.Data.OleDb;

/// <summary>
/// Wraps one unpooled, read-write SqliteConnection on the Jet Data Source file. OleDbCommand and
/// OleDbTransaction reach it through the internal Sqlite fields, and Run rethrows SqliteException
/// as OleDbException.
/// </summary>
public sealed class OleDbConnection : IDisposable, IAsyncDisposable
{
    internal readonly SqliteConnection Sqlite;

    public OleDbConnection(string connectionString)
    {
        var jet = new DbConnectionStringBuilder { ConnectionString = connectionString };
        Sqlite = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = Convert.ToString(jet["Data Source"]),
            Mode = SqliteOpenMode.ReadWrite,
            Pooling = false
        }.ToString());
    }

    public void Open() => OleDbException.Run(() => { Sqlite.Open(); return 0; });

    public Task OpenAsync()
    {
        Open();
        return Task.CompletedTask;
    }

    public OleDbCommand CreateCommand() => new(null, this);

    public OleDbTransaction BeginTransaction() => new(OleDbException.Run(() => Sqlite.BeginTransaction()));

    public DataTable GetOleDbSchemaTable(Guid schema, object?[]? restrictions)
    {
        if (schema != OleDbSchemaGuid.Tables)
            throw new NotSupportedException("Fora do Windows só OleDbSchemaGuid.Tables está disponível.");

        var nome = restrictions?.ElementAtOrDefault(2) as string;
        var tipo = restrictions?.ElementAtOrDefault(3) as string;
        var tabela = new DataTable("Tables");
        // Only four of the OLE DB TABLES rowset columns are built. TABLE_GUID, DESCRIPTION,
        // TABLE_PROPID and the two date columns that the Jet provider returns are left out.
        foreach (var coluna in new[] { "TABLE_CATALOG", "TABLE_SCHEMA", "TABLE_NAME", "TABLE_TYPE" })
            tabela.Columns.Add(coluna);

        return OleDbException.Run(() =>
        {
            using var cmd = Sqlite.CreateCommand();
            cmd.CommandText = "SELECT name, CASE type WHEN 'view' THEN 'VIEW' ELSE 'TABLE' END FROM sqlite_master " +
                              "WHERE type IN ('table', 'view') AND name NOT LIKE 'sqlite!_%' ESCAPE '!'";
            using var dr = cmd.ExecuteReader();
            while (dr.Read())
            {
                if ((nome is null || nome.Equals(dr.GetString(0), StringComparison.OrdinalIgnoreCase)) &&
                    (tipo is null || tipo.Equals(dr.GetString(1), StringComparison.OrdinalIgnoreCase)))
                    tabela.Rows.Add(null, null, dr.GetString(0), dr.GetString(1));
            }
            return tabela;
        });
    }

    public void Dispose() => Sqlite.Dispose();

    public ValueTask DisposeAsync()
    {
        Dispose();
        return ValueTask.CompletedTask;
    }
}

public sealed class OleDbTransaction : IDisposable
{
    internal readonly SqliteTransaction Sqlite;

    internal OleDbTransaction(SqliteTransaction sqlite) => Sqlite = sqlite;

    public void Commit() => OleDbException.Run(() => { Sqlite.Commit(); return 0; });

    public void Rollback() => OleDbException.Run(() => { Sqlite.Rollback(); return 0; });

    public void Dispose() => Sqlite.Dispose();
}

public static class OleDbSchemaGuid
{
    public static readonly Guid Tables = new("c8b52229-5cf3-11ce-ade5-00aa0044773d");
}

public sealed class OleDbException : DbException
{
    private OleDbException(SqliteException inner) : base(inner.Message, inner)
    {
    }

    internal static T Run<T>(Func<T> acao)
    {
        try
        {
            return acao();
        }
        catch (SqliteException ex)
        {
            throw new OleDbException(ex);
        }
    }
}
