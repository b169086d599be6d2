using Microsoft.Data.Sqlite;
using MySqlConnector;
using Npgsql;
using Xunit;

namespace DalsaBex.App.Tests;

// "Testar conexão" do cadastro Open contra MariaDB e PostgreSQL em 127.0.0.1 e um arquivo SQLite.
public class DatabaseConnectionTesterTests
{
    /// <summary>
    /// A random name keeps runs from colliding. It goes into the SQL unquoted, so it must stay made
    /// of letters, digits and underscores.
    /// </summary>
    private readonly string _banco = "dalsabex_apptest_" + Guid.NewGuid().ToString("N").Substring(0, 12);

    private static OpenConfig Config(string tipo, string banco) => new()
    {
        TipoBanco = tipo,
        Servidor = "127.0.0.1",
        Porta = DatabaseConnectionTester.PortaPadrao(tipo),
        Banco = banco,
        Usuario = "dalsabex"
    };

    [Fact]
    public async Task MariaDb()
    {
        const string admin = "Server=127.0.0.1;User ID=dalsabex;Password=dalsabex;Pooling=false";
        await ExecutarMySql(admin, $"CREATE DATABASE {_banco}");
        try
        {
            await DatabaseConnectionTester.TestarAsync(Config("MariaDB", _banco), "dalsabex");
            // Type names are matched regardless of case, and MYSQL takes the same path as MariaDB.
            // A wrong password or a missing database surfaces as MySqlException.
            await Assert.ThrowsAsync<MySqlException>(() => DatabaseConnectionTester.TestarAsync(Config("MARIADB", _banco), "errada"));
            await Assert.ThrowsAsync<MySqlException>(() => DatabaseConnectionTester.TestarAsync(Config("MYSQL", _banco + "_x"), "dalsabex"));
        }
        finally
        {
            // Clearing the pools closes leftover connections so DROP DATABASE is not blocked.
            MySqlConnection.ClearAllPools();
            await ExecutarMySql(admin, $"DROP DATABASE {_banco}");
        }
    }

    [Fact]
    public async Task PostgreSql()
    {
        const string admin = "Host=127.0.0.1;Database=postgres;Username=dalsabex;Password=dalsabex;Pooling=false";
        await ExecutarPg(admin, $"CREATE DATABASE {_banco}");
        try
        {
            await DatabaseConnectionTester.TestarAsync(Config("PostgreSQL", _banco), "dalsabex");
            await Assert.ThrowsAsync<PostgresException>(() => DatabaseConnectionTester.TestarAsync(Config("POSTGRESQL", _banco), "errada"));
        }
        finally
        {
            NpgsqlConnection.ClearAllPools();
            // WITH (FORCE) ends sessions still connected to the database, which would otherwise
            // block the drop.
            await ExecutarPg(admin, $"DROP DATABASE {_banco} WITH (FORCE)");
        }
    }

    [Fact]
    public async Task SqliteEOutros()
    {
        var arquivo = Path.Combine(Path.GetTempPath(), _banco + ".db");
        using (var cn = new SqliteConnection($"Data Source={arquivo};Pooling=False"))
        {
            cn.Open();
            using var cmd = new SqliteCommand("CREATE TABLE t (x INTEGER)", cn);
            cmd.ExecuteNonQuery();
        }
        try
        {
            // For SQLite only ArquivoBanco is used. A missing file raises FileNotFoundException
            // instead of creating a new one.
            await DatabaseConnectionTester.TestarAsync(new OpenConfig { TipoBanco = "sqlite", ArquivoBanco = arquivo }, "");
            await Assert.ThrowsAsync<FileNotFoundException>(() =>
                DatabaseConnectionTester.TestarAsync(new OpenConfig { TipoBanco = "SQLITE", ArquivoBanco = arquivo + ".x" }, ""));
            await Assert.ThrowsAsync<NotSupportedException>(() =>
                DatabaseConnectionTester.TestarAsync(new OpenConfig { TipoBanco = "OUTROS" }, ""));
        }
        finally
        {
            SqliteConnection.ClearAllPools();
            File.Delete(arquivo);
        }
    }

    [Theory]
    [InlineData(" mariadb ", true, false, 3306)]
    [InlineData("PostgreSQL", true, false, 5432)]
    [InlineData("SQLSERVER", true, false, 1433)]
    [InlineData("Firebird", true, false, 3050)]
    [InlineData("SQLITE", true, true, 0)]
    [InlineData("ACCESS", false, true, 0)]
    [InlineData("OUTROS", false, false, 0)]
    public void RegrasPorTipoDeBanco(string tipo, bool backupAutomatico, bool usaArquivo, int porta)
    {
        Assert.Equal(backupAutomatico, DatabaseConnectionTester.SuportaBackupAutomatico(tipo));
        Assert.Equal(usaArquivo, DatabaseConnectionTester.UsaArquivoBanco(tipo));
        Assert.Equal(porta, DatabaseConnectionTester.PortaPadrao(tipo));
    }

    private static async Task ExecutarMySql(string cs, string sql)
    {
        using var cn = new MySqlConnection(cs);
        await cn.OpenAsync();
        using var cmd = new MySqlCommand(sql, cn);
        await cmd.ExecuteNonQueryAsync();
    }

    private static async Task ExecutarPg(string cs, string sql)
    {
        using var cn = new NpgsqlConnection(cs);
        await cn.OpenAsync();
        using var cmd = new NpgsqlCommand(sql, cn);
        await cmd.ExecuteNonQueryAsync();
    }
}
