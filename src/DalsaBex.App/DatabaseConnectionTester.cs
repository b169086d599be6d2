/*
 * Static helpers that classify a database type string, ignoring case and surrounding spaces, and
 * test connectivity by opening and disposing one connection with the matching ADO.NET provider.
 * TestarAsync signals success by returning and failure by letting the provider's exception
 * propagate. File-based types are checked for file existence first, and unrecognized types throw
 * NotSupportedException.
 */
using System.Data.OleDb;
using Npgsql;
using Microsoft.Data.Sqlite;
using Microsoft.Data.SqlClient;
using FirebirdSql.Data.FirebirdClient;
using MySqlConnector;

namespace DalsaBex.App;

public static class DatabaseConnectionTester
{
    /// <summary>
    /// " mysql " normalizes to "MYSQL" and returns true. "ACCESS" can be tested by TestarAsync but
    /// returns false here.
    /// </summary>
    public static bool SuportaBackupAutomatico(string tipo)
    {
        var t = tipo.Trim().ToUpperInvariant();
        return t is "MYSQL" or "MARIADB" or "POSTGRESQL" or "SQLSERVER" or "FIREBIRD" or "SQLITE";
    }

    /// <summary>
    /// These types are addressed by cfg.ArquivoBanco instead of server, port and database name.
    /// </summary>
    public static bool UsaArquivoBanco(string tipo)
    {
        var t = tipo.Trim().ToUpperInvariant();
        return t is "SQLITE" or "ACCESS";
    }

    /// <summary>
    /// A result of 0 means the type has no default port, which MontarSqlServer also treats as "no
    /// port".
    /// </summary>
    public static int PortaPadrao(string tipo)
    {
        return tipo.Trim().ToUpperInvariant() switch
        {
            "MYSQL" or "MARIADB" => 3306,
            "POSTGRESQL" => 5432,
            "SQLSERVER" => 1433,
            "FIREBIRD" => 3050,
            _ => 0
        };
    }

    /// <summary>
    /// The password is passed separately from cfg and used only in the connection string built
    /// here.
    /// </summary>
    public static async Task TestarAsync(OpenConfig cfg, string senha)
    {
        var tipo = cfg.TipoBanco.Trim().ToUpperInvariant();
        switch (tipo)
        {
            case "MYSQL":
            case "MARIADB":
                // Math.Max turns a port of 0 or below into 1 before the uint cast, so a negative
                // value cannot wrap into a huge port. ConnectionTimeout is in seconds.
                var my = new MySqlConnectionStringBuilder
                {
                    Server = cfg.Servidor,
                    Port = (uint)Math.Max(1, cfg.Porta),
                    Database = cfg.Banco,
                    UserID = cfg.Usuario,
                    Password = senha,
                    ConnectionTimeout = 8
                };
                // Opening and then disposing the connection is the entire test; no query is run.
                await using (var cn = new MySqlConnection(my.ConnectionString)) await cn.OpenAsync();
                return;
            case "POSTGRESQL":
                var pg = new NpgsqlConnectionStringBuilder
                {
                    Host = cfg.Servidor,
                    Port = Math.Max(1, cfg.Porta),
                    Database = cfg.Banco,
                    Username = cfg.Usuario,
                    Password = senha,
                    Timeout = 8
                };
                await using (var cn = new NpgsqlConnection(pg.ConnectionString)) await cn.OpenAsync();
                return;
            case "SQLSERVER":
                // MontarSqlServer folds the port into DataSource, because SQL Server uses the
                // "host,port" form rather than a separate port key.
                var ss = new SqlConnectionStringBuilder
                {
                    DataSource = MontarSqlServer(cfg.Servidor, cfg.Porta),
                    InitialCatalog = cfg.Banco,
                    UserID = cfg.Usuario,
                    Password = senha,
                    Encrypt = false,
                    TrustServerCertificate = true,
                    ConnectTimeout = 8
                };
                await using (var cn = new SqlConnection(ss.ConnectionString)) await cn.OpenAsync();
                return;
            case "FIREBIRD":
                // Pooling is off so the test connection is really closed on dispose instead of
                // kept in a pool.
                var fb = new FbConnectionStringBuilder
                {
                    DataSource = cfg.Servidor,
                    Port = Math.Max(1, cfg.Porta),
                    Database = cfg.Banco,
                    UserID = cfg.Usuario,
                    Password = senha,
                    Charset = "UTF8",
                    Pooling = false
                };
                using (var cn = new FbConnection(fb.ToString())) await cn.OpenAsync();
                return;
            case "SQLITE":
                if (string.IsNullOrWhiteSpace(cfg.ArquivoBanco) || !File.Exists(cfg.ArquivoBanco))
                    throw new FileNotFoundException("Arquivo SQLite não encontrado.", cfg.ArquivoBanco);
                // ReadOnly mode makes opening fail on an unusable file and never modifies it.
                using (var cn = new SqliteConnection($"Data Source={cfg.ArquivoBanco};Mode=ReadOnly")) await cn.OpenAsync();
                return;
            case "ACCESS":
                if (string.IsNullOrWhiteSpace(cfg.ArquivoBanco) || !File.Exists(cfg.ArquivoBanco))
                    throw new FileNotFoundException("Arquivo Access não encontrado.", cfg.ArquivoBanco);
                // A .accdb file uses the ACE 12.0 provider; any other extension, such as .mdb,
                // uses Jet 4.0.
                var provider = Path.GetExtension(cfg.ArquivoBanco).Equals(".accdb", StringComparison.OrdinalIgnoreCase)
                    ? "Microsoft.ACE.OLEDB.12.0" : "Microsoft.Jet.OLEDB.4.0";
                using (var cn = new OleDbConnection($"Provider={provider};Data Source={cfg.ArquivoBanco};Persist Security Info=False;")) await cn.OpenAsync();
                return;
            default:
                // Sistemas que não usam MySQL, PostgreSQL, SQL Server, Firebird, SQLite ou Access.
                // O cliente só precisa informar a pasta onde o ERP grava os backups/XMLs.
                throw new NotSupportedException("Para o tipo OUTROS, informe apenas a pasta monitorada. O ERP deverá gerar o backup compactado nessa pasta.");
        }
    }

    /// <summary>
    /// For example, "srv" with 1433 gives "srv,1433". Port 0 returns "srv". "srv,1500" with 1433 is
    /// returned unchanged, so an explicit port in the server name wins.
    /// </summary>
    private static string MontarSqlServer(string servidor, int porta)
    {
        if (porta <= 0 || servidor.Contains(','))
            return servidor;
        return $"{servidor},{porta}";
    }
}
