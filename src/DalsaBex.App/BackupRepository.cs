/*
 * Reads backup records and the current company from a local SQLite database, always opened
 * read-only. Each query method first checks that the database file exists and returns an empty
 * result (null, an empty list or zero) if it does not. Each query opens its own connection, runs
 * one query and disposes the connection on return. LerBackup turns a row into a BackupView for
 * both the latest-backup query and the full-list query. Only the company lookup catches
 * SqliteException; the other queries let it propagate.
 */
using Microsoft.Data.Sqlite;

namespace DalsaBex.App;

public class BackupRepository
{
    private readonly string _caminhoBanco;

    public BackupRepository()
    {
        // The path is fixed under the machine-wide application data folder, so every user reads
        // the same database.
        _caminhoBanco = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "VallaZa",
            "DalsaBex",
            "dalsabex.db");
    }

    public bool BancoExiste()
    {
        return File.Exists(_caminhoBanco);
    }

    /// <summary>
    /// Returns null when the file is missing, when no row has Id 1, or when SQLite fails, for
    /// example because the table is absent. Null columns become empty strings.
    /// </summary>
    public async Task<(string Nome, string Cnpj)?> ObterEmpresaAtualAsync()
    {
        if (!BancoExiste())
        {
            return null;
        }

        try
        {
            using var conexao = new SqliteConnection(ObterConnectionString());
            await conexao.OpenAsync();

            using var comando = new SqliteCommand(
                """
                SELECT Razao, Cnpj
                FROM EmpresaAtual
                WHERE Id = 1
                LIMIT 1;
                """,
                conexao);

            using var leitor = await comando.ExecuteReaderAsync();

            if (!await leitor.ReadAsync())
            {
                return null;
            }

            var nome = leitor["Razao"]?.ToString() ?? "";
            var cnpj = leitor["Cnpj"]?.ToString() ?? "";

            return (nome, cnpj);
        }
        catch (SqliteException)
        {
            return null;
        }
    }

    public async Task<BackupView?> ObterUltimoBackupAsync()
    {
        if (!BancoExiste())
        {
            return null;
        }

        using var conexao = new SqliteConnection(ObterConnectionString());
        await conexao.OpenAsync();

        // Takes the row with the highest Id as the most recent backup.
        using var comando = new SqliteCommand(
            """
            SELECT
                Id,
                CaminhoArquivo,
                NomeArquivo,
                Cnpj,
                TamanhoBytes,
                HashSha256,
                Status,
                Tentativas,
                CriadoEm,
                EnviadoEm,
                UltimoErro
            FROM Backups
            ORDER BY Id DESC
            LIMIT 1;
            """,
            conexao);

        using var leitor = await comando.ExecuteReaderAsync();

        if (!await leitor.ReadAsync())
        {
            return null;
        }

        return LerBackup(leitor);
    }

    /// <summary>
    /// Returns rows newest first. The list is empty, not null, when the database file is missing.
    /// </summary>
    public async Task<List<BackupView>> ObterBackupsAsync()
    {
        var backups = new List<BackupView>();

        if (!BancoExiste())
        {
            return backups;
        }

        using var conexao = new SqliteConnection(ObterConnectionString());
        await conexao.OpenAsync();

        using var comando = new SqliteCommand(
            """
            SELECT
                Id,
                CaminhoArquivo,
                NomeArquivo,
                Cnpj,
                TamanhoBytes,
                HashSha256,
                Status,
                Tentativas,
                CriadoEm,
                EnviadoEm,
                UltimoErro
            FROM Backups
            ORDER BY Id DESC;
            """,
            conexao);

        using var leitor = await comando.ExecuteReaderAsync();

        while (await leitor.ReadAsync())
        {
            backups.Add(LerBackup(leitor));
        }

        return backups;
    }

    public async Task<int> ObterQuantidadePendenteAsync()
    {
        if (!BancoExiste())
        {
            return 0;
        }

        using var conexao = new SqliteConnection(ObterConnectionString());
        await conexao.OpenAsync();

        // Counts every status except 'ENVIADO' as pending, including failed ones. Rows with a NULL
        // Status are not counted, because NULL <> 'ENVIADO' is not true in SQL.
        using var comando = new SqliteCommand(
            """
            SELECT COUNT(*)
            FROM Backups
            WHERE Status <> 'ENVIADO';
            """,
            conexao);

        var resultado = await comando.ExecuteScalarAsync();

        return Convert.ToInt32(resultado ?? 0);
    }

    private string ObterConnectionString()
    {
        // In read-only mode this class cannot modify the database.
        return $"Data Source={_caminhoBanco};Mode=ReadOnly";
    }

    /// <summary>
    /// Convert.ToInt64 and Convert.ToInt32 throw on DBNull, so Id, TamanhoBytes and Tentativas must
    /// be non-null. A CriadoEm that cannot be parsed becomes DateTime.MinValue. A null or
    /// unparseable EnviadoEm becomes null.
    /// </summary>
    private static BackupView LerBackup(SqliteDataReader leitor)
    {
        return new BackupView
        {
            Id = Convert.ToInt64(leitor["Id"]),
            CaminhoArquivo = leitor["CaminhoArquivo"]?.ToString() ?? "",
            NomeArquivo = leitor["NomeArquivo"]?.ToString() ?? "",
            Cnpj = leitor["Cnpj"]?.ToString() ?? "",
            TamanhoBytes = Convert.ToInt64(leitor["TamanhoBytes"]),
            HashSha256 = leitor["HashSha256"]?.ToString() ?? "",
            Status = leitor["Status"]?.ToString() ?? "",
            Tentativas = Convert.ToInt32(leitor["Tentativas"]),
            CriadoEm = DateTime.TryParse(leitor["CriadoEm"]?.ToString(), out var criadoEm)
                ? criadoEm
                : DateTime.MinValue,
            EnviadoEm = leitor["EnviadoEm"] != DBNull.Value &&
                        DateTime.TryParse(leitor["EnviadoEm"]?.ToString(), out var enviadoEm)
                ? enviadoEm
                : null,
            UltimoErro = leitor["UltimoErro"] != DBNull.Value
                ? leitor["UltimoErro"]?.ToString() ?? ""
                : ""
        };
    }
}
