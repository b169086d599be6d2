/*
 * Keeps a local SQLite queue of backup files waiting to be uploaded. It also stores a single row
 * for the current company and a cache of already-hashed files keyed by path, size and modification
 * time. Every public method opens its own short-lived connection to one database file, so
 * InicializarAsync must create the tables before anything else works. A queued row moves from
 * PENDENTE to ENVIANDO, then either to ENVIADO or back to PENDENTE on failure. Retention later
 * deletes older sent zip files from disk. Database and file errors are caught and logged rather
 * than thrown.
 */
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;

namespace DalsaBex.Service;

/// <summary>
/// Holds no connection or cache between calls, so concurrent callers each get their own SQLite
/// connection and share only the database file.
/// </summary>
public class FilaService
{
    private readonly Microsoft.Extensions.Logging.ILogger<FilaService> _logger;
    private readonly Microsoft.Extensions.Configuration.IConfiguration _configuration;

    public FilaService(
        Microsoft.Extensions.Logging.ILogger<FilaService> logger,
        Microsoft.Extensions.Configuration.IConfiguration configuration)
    {
        _logger = logger;
        _configuration = configuration;
    }

    /// <summary>
    /// Builds the path under the machine-wide application data folder. CreateDirectory does nothing
    /// when the folder already exists, so calling it every time lets any method open the database
    /// even if the folder was removed.
    /// </summary>
    private string ObterCaminhoBanco()
    {
        string pasta = System.IO.Path.Combine(
            System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData),
            "VallaZa",
            "DalsaBex");

        System.IO.Directory.CreateDirectory(pasta);

        return System.IO.Path.Combine(pasta, "dalsabex.db");
    }

    /// <summary>
    /// SQLite's default open mode creates the database file if it is missing, so the first
    /// connection also creates the file.
    /// </summary>
    private string ObterConnectionString()
    {
        return $"Data Source={ObterCaminhoBanco()}";
    }

    /// <summary>
    /// Safe to call repeatedly because every statement uses CREATE TABLE IF NOT EXISTS. It never
    /// changes a table that already exists. A failure is only logged, and each later method then
    /// fails and logs on its own.
    /// </summary>
    public async Task InicializarAsync()
    {
        try
        {
            await using var conexao = new SqliteConnection(ObterConnectionString());
            await conexao.OpenAsync();

            // The unique (Cnpj, HashSha256) pair stops the same content for the same company from
            // being queued twice. AdicionarBackupAsync relies on this constraint error to skip
            // duplicates.
            const string sql = @"CREATE TABLE IF NOT EXISTS Backups
(
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    CaminhoArquivo TEXT NOT NULL,
    NomeArquivo TEXT NOT NULL,
    Cnpj TEXT NOT NULL,
    TamanhoBytes INTEGER NOT NULL,
    HashSha256 TEXT NOT NULL,
    Status TEXT NOT NULL,
    Tentativas INTEGER NOT NULL DEFAULT 0,
    CriadoEm TEXT NOT NULL,
    EnviadoEm TEXT NULL,
    UltimoErro TEXT NULL,
    UNIQUE (Cnpj, HashSha256)
);";

            await using var comando = new SqliteCommand(sql, conexao);
            await comando.ExecuteNonQueryAsync();

            // CHECK (Id = 1) limits the table to at most one row, which SalvarEmpresaAtualAsync
            // overwrites in place.
            const string sqlEmpresaAtual = @"CREATE TABLE IF NOT EXISTS EmpresaAtual
(
    Id INTEGER PRIMARY KEY CHECK (Id = 1),
    Razao TEXT NOT NULL,
    Cnpj TEXT NOT NULL,
    AtualizadoEm TEXT NOT NULL
);";

            await using var comandoEmpresaAtual = new SqliteCommand(sqlEmpresaAtual, conexao);
            await comandoEmpresaAtual.ExecuteNonQueryAsync();

            // NOCASE on the unique path means two paths that differ only in letter case share a
            // single row.
            const string sqlArquivosVerificados = @"CREATE TABLE IF NOT EXISTS ArquivosVerificados
(
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    CaminhoArquivo TEXT NOT NULL COLLATE NOCASE,
    TamanhoBytes INTEGER NOT NULL,
    UltimaAlteracaoUtc TEXT NOT NULL,
    HashSha256 TEXT NOT NULL,
    VerificadoEm TEXT NOT NULL,

    UNIQUE (CaminhoArquivo)
);";

            await using var comandoArquivos = new SqliteCommand(sqlArquivosVerificados, conexao);
            await comandoArquivos.ExecuteNonQueryAsync();

            _logger.LogInformation("Banco local da fila inicializado com sucesso.");
            _logger.LogInformation("Arquivo da fila: {Arquivo}", ObterCaminhoBanco());
        }
        catch (System.Exception ex)
        {
            _logger.LogError(ex, "Erro ao inicializar banco local da fila.");
        }
    }

    /// <summary>
    /// The upsert on Id 1 inserts the row the first time and replaces Razao, Cnpj and AtualizadoEm
    /// on every later call. A failure is logged as a warning with only the message.
    /// </summary>
    public async Task SalvarEmpresaAtualAsync(EmpresaInfo empresa)
    {
        try
        {
            await using var conexao = new SqliteConnection(ObterConnectionString());
            await conexao.OpenAsync();

            const string sql = @"INSERT INTO EmpresaAtual(Id, Razao, Cnpj, AtualizadoEm)
VALUES(1, @Razao, @Cnpj, @AtualizadoEm)
ON CONFLICT(Id) DO UPDATE SET
    Razao = excluded.Razao,
    Cnpj = excluded.Cnpj,
    AtualizadoEm = excluded.AtualizadoEm;";

            await using var comando = new SqliteCommand(sql, conexao);

            comando.Parameters.AddWithValue("@Razao", empresa.Razao);
            comando.Parameters.AddWithValue("@Cnpj", empresa.Cnpj);
            // Local time in round-trip "O" format, which carries the offset from UTC.
            comando.Parameters.AddWithValue("@AtualizadoEm", System.DateTime.Now.ToString("O"));

            await comando.ExecuteNonQueryAsync();
        }
        catch (System.Exception ex)
        {
            _logger.LogWarning(
                "Não foi possível registrar a empresa atual no banco local: {Erro}",
                ex.Message);
        }
    }

    /// <summary>
    /// Status and Tentativas come from the caller as they are. EnviadoEm and UltimoErro always
    /// start as NULL.
    /// </summary>
    public async Task AdicionarBackupAsync(BackupItem backup)
    {
        try
        {
            await using var conexao = new SqliteConnection(ObterConnectionString());
            await conexao.OpenAsync();

            const string sql = @"INSERT INTO Backups
(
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
)
VALUES
(
    @CaminhoArquivo,
    @NomeArquivo,
    @Cnpj,
    @TamanhoBytes,
    @HashSha256,
    @Status,
    @Tentativas,
    @CriadoEm,
    NULL,
    NULL
);";

            await using var comando = new SqliteCommand(sql, conexao);

            comando.Parameters.AddWithValue("@CaminhoArquivo", backup.CaminhoArquivo);
            comando.Parameters.AddWithValue("@NomeArquivo", backup.NomeArquivo);
            comando.Parameters.AddWithValue("@Cnpj", backup.Cnpj);
            comando.Parameters.AddWithValue("@TamanhoBytes", backup.TamanhoBytes);
            comando.Parameters.AddWithValue("@HashSha256", backup.HashSha256);
            comando.Parameters.AddWithValue("@Status", backup.Status);
            comando.Parameters.AddWithValue("@Tentativas", backup.Tentativas);
            // Written in "O" format so ObterPendentesAsync can read it back with DateTime.Parse
            // and so text ordering in LimparTipoAsync follows time.
            comando.Parameters.AddWithValue("@CriadoEm", backup.CriadoEm.ToString("O"));

            await comando.ExecuteNonQueryAsync();

            _logger.LogInformation("Backup adicionado à fila: {Arquivo}", backup.NomeArquivo);
        }
        catch (SqliteException ex) when (ex.SqliteErrorCode == 19)
        {
            _logger.LogInformation(
                "Backup já registrado na fila. Ignorando duplicidade: {Arquivo}",
                backup.NomeArquivo);
        }
        catch (System.Exception ex)
        {
            _logger.LogError(ex, "Erro ao adicionar backup à fila.");
        }
    }

    /// <summary>
    /// Returns false when the query fails, so an error looks the same as "not queued". A later
    /// insert of the same pair is still blocked by the unique constraint.
    /// </summary>
    public async Task<bool> BackupJaExisteAsync(string cnpj, string hashSha256)
    {
        try
        {
            await using var conexao = new SqliteConnection(ObterConnectionString());
            await conexao.OpenAsync();

            const string sql = @"SELECT COUNT(*)
FROM Backups
WHERE Cnpj = @Cnpj
  AND HashSha256 = @HashSha256;";

            await using var comando = new SqliteCommand(sql, conexao);
            comando.Parameters.AddWithValue("@Cnpj", cnpj);
            comando.Parameters.AddWithValue("@HashSha256", hashSha256);

            object? retorno = await comando.ExecuteScalarAsync();
            // COUNT(*) always returns one row. The null fallback only guards the conversion to
            // long.
            long quantidade = System.Convert.ToInt64(retorno ?? 0);

            return quantidade > 0;
        }
        catch (System.Exception ex)
        {
            _logger.LogError(ex, "Erro ao verificar duplicidade do backup.");
            return false;
        }
    }

    /// <summary>
    /// Returns rows in Id order, which is insertion order. ENVIANDO rows are included so an upload
    /// cut off before MarcarComoEnviadoAsync is retried. On an error, whatever rows were already
    /// read are returned, which may be none.
    /// </summary>
    public async Task<System.Collections.Generic.List<BackupItem>> ObterPendentesAsync()
    {
        var backups = new System.Collections.Generic.List<BackupItem>();

        try
        {
            await using var conexao = new SqliteConnection(ObterConnectionString());
            await conexao.OpenAsync();

            const string sql = @"SELECT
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
WHERE Status IN ('PENDENTE', 'ENVIANDO') -- ENVIANDO: envio interrompido (parada do serviço ou falha ao marcar ENVIADO)
ORDER BY Id;";

            await using var comando = new SqliteCommand(sql, conexao);
            await using var leitor = await comando.ExecuteReaderAsync();

            while (await leitor.ReadAsync())
            {
                backups.Add(new BackupItem
                {
                    Id = leitor.GetInt64(leitor.GetOrdinal("Id")),
                    CaminhoArquivo = leitor["CaminhoArquivo"]?.ToString() ?? "",
                    NomeArquivo = leitor["NomeArquivo"]?.ToString() ?? "",
                    Cnpj = leitor["Cnpj"]?.ToString() ?? "",
                    TamanhoBytes = System.Convert.ToInt64(leitor["TamanhoBytes"]),
                    HashSha256 = leitor["HashSha256"]?.ToString() ?? "",
                    Status = leitor["Status"]?.ToString() ?? "",
                    Tentativas = System.Convert.ToInt32(leitor["Tentativas"]),
                    CriadoEm = System.DateTime.Parse(
                        leitor["CriadoEm"]?.ToString() ?? System.DateTime.MinValue.ToString("O")),
                    UltimoErro = leitor["UltimoErro"] == System.DBNull.Value
                        ? ""
                        : leitor["UltimoErro"]?.ToString() ?? "",
                    EnviadoEm = leitor["EnviadoEm"] == System.DBNull.Value
                        ? null
                        : System.DateTime.Parse(leitor["EnviadoEm"].ToString()!)
                });
            }

            return backups;
        }
        catch (System.Exception ex)
        {
            _logger.LogError(ex, "Erro ao consultar backups pendentes.");
            return backups;
        }
    }

    /// <summary>
    /// Setting ENVIANDO before the upload keeps the row in ObterPendentesAsync's result if the
    /// process stops mid-send. An unknown Id updates no rows and is still logged as marked.
    /// </summary>
    public async Task MarcarComoEnviandoAsync(long id)
    {
        try
        {
            await using var conexao = new SqliteConnection(ObterConnectionString());
            await conexao.OpenAsync();

            const string sql = @"UPDATE Backups
SET Status = 'ENVIANDO'
WHERE Id = @Id;";

            await using var comando = new SqliteCommand(sql, conexao);
            comando.Parameters.AddWithValue("@Id", id);

            await comando.ExecuteNonQueryAsync();

            _logger.LogInformation("Backup {Id} marcado como ENVIANDO.", id);
        }
        catch (System.Exception ex)
        {
            _logger.LogError(ex, "Erro ao marcar backup {Id} como ENVIANDO.", id);
        }
    }

    /// <summary>
    /// Clears UltimoErro and stamps the local send time, leaving Tentativas unchanged. The row then
    /// leaves the pending set and becomes a candidate for LimparTipoAsync.
    /// </summary>
    public async Task MarcarComoEnviadoAsync(long id)
    {
        try
        {
            await using var conexao = new SqliteConnection(ObterConnectionString());
            await conexao.OpenAsync();

            const string sql = @"UPDATE Backups
SET
    Status = 'ENVIADO',
    EnviadoEm = @EnviadoEm,
    UltimoErro = NULL
WHERE Id = @Id;";

            await using var comando = new SqliteCommand(sql, conexao);
            comando.Parameters.AddWithValue("@Id", id);
            comando.Parameters.AddWithValue("@EnviadoEm", System.DateTime.Now.ToString("O"));

            await comando.ExecuteNonQueryAsync();

            _logger.LogInformation("Backup {Id} marcado como ENVIADO.", id);
        }
        catch (System.Exception ex)
        {
            _logger.LogError(ex, "Erro ao marcar backup {Id} como ENVIADO.", id);
        }
    }

    /// <summary>
    /// Puts the row back to PENDENTE for the next ObterPendentesAsync pass and increments the
    /// counter in SQL, for example Tentativas 2 becomes 3. Only the latest error text is kept.
    /// </summary>
    public async Task RegistrarFalhaAsync(long id, string erro)
    {
        try
        {
            await using var conexao = new SqliteConnection(ObterConnectionString());
            await conexao.OpenAsync();

            const string sql = @"UPDATE Backups
SET
    Status = 'PENDENTE',
    Tentativas = Tentativas + 1,
    UltimoErro = @UltimoErro
WHERE Id = @Id;";

            await using var comando = new SqliteCommand(sql, conexao);
            comando.Parameters.AddWithValue("@Id", id);
            comando.Parameters.AddWithValue("@UltimoErro", erro);

            await comando.ExecuteNonQueryAsync();

            _logger.LogWarning("Falha registrada para o backup {Id}.", id);
        }
        catch (System.Exception ex)
        {
            _logger.LogError(ex, "Erro ao registrar falha do backup {Id}.", id);
        }
    }

    /// <summary>
    /// The path is trimmed and made absolute, so a relative path is resolved against the current
    /// directory. It is then compared case-insensitively with Backups.CaminhoArquivo, which holds
    /// whatever path AdicionarBackupAsync was given. An empty path makes GetFullPath throw, and the
    /// method returns false.
    /// </summary>
    public async Task<bool> ArquivoJaRegistradoAsync(string caminhoArquivo)
    {
        try
        {
            string caminhoNormalizado = System.IO.Path.GetFullPath(caminhoArquivo.Trim());

            await using var conexao = new SqliteConnection(ObterConnectionString());
            await conexao.OpenAsync();

            const string sql = @"SELECT COUNT(*)
FROM Backups
WHERE CaminhoArquivo = @CaminhoArquivo
      COLLATE NOCASE;";

            await using var comando = new SqliteCommand(sql, conexao);
            comando.Parameters.AddWithValue("@CaminhoArquivo", caminhoNormalizado);

            object? retorno = await comando.ExecuteScalarAsync();
            long quantidade = System.Convert.ToInt64(retorno ?? 0);

            return quantidade > 0;
        }
        catch (System.Exception ex)
        {
            _logger.LogError(
                ex,
                "Erro ao verificar se o arquivo já foi registrado.");

            return false;
        }
    }

    /// <summary>
    /// Treats a file as unchanged only if its full path, byte length and last-write UTC time all
    /// match a stored row. Any change in size or modification time returns false so the caller
    /// hashes it again. A missing file returns false before the database is opened.
    /// </summary>
    public async Task<bool> ArquivoJaVerificadoAsync(string caminhoArquivo)
    {
        try
        {
            if (!System.IO.File.Exists(caminhoArquivo))
                return false;

            var arquivo = new System.IO.FileInfo(caminhoArquivo);

            await using var conexao = new SqliteConnection(ObterConnectionString());
            await conexao.OpenAsync();

            const string sql = @"SELECT COUNT(*)
FROM ArquivosVerificados
WHERE CaminhoArquivo = @CaminhoArquivo
      COLLATE NOCASE
  AND TamanhoBytes = @TamanhoBytes
  AND UltimaAlteracaoUtc = @UltimaAlteracaoUtc;";

            await using var comando = new SqliteCommand(sql, conexao);

            comando.Parameters.AddWithValue(
                "@CaminhoArquivo",
                System.IO.Path.GetFullPath(caminhoArquivo));

            comando.Parameters.AddWithValue(
                "@TamanhoBytes",
                arquivo.Length);

            // The time is compared as exact text, so it must use the same "O" formatting as
            // RegistrarArquivoVerificadoAsync, which it does.
            comando.Parameters.AddWithValue(
                "@UltimaAlteracaoUtc",
                arquivo.LastWriteTimeUtc.ToString("O"));

            object? retorno = await comando.ExecuteScalarAsync();
            long quantidade = System.Convert.ToInt64(retorno ?? 0);

            return quantidade > 0;
        }
        catch (System.Exception ex)
        {
            _logger.LogError(
                ex,
                "Erro ao verificar histórico do arquivo.");

            return false;
        }
    }
    /// <summary>
    /// Upserts by full path, so re-verifying a file replaces its previous size, time and hash. Size
    /// and modification time are read when this runs, not when the hash was computed. If the file
    /// is missing, reading Length throws and the error is only logged.
    /// </summary>
    public async Task RegistrarArquivoVerificadoAsync(
        string caminhoArquivo,
        string hashSha256)
    {
        try
        {
            var arquivo = new System.IO.FileInfo(caminhoArquivo);

            await using var conexao = new SqliteConnection(ObterConnectionString());
            await conexao.OpenAsync();

            const string sql = @"INSERT INTO ArquivosVerificados
(
    CaminhoArquivo,
    TamanhoBytes,
    UltimaAlteracaoUtc,
    HashSha256,
    VerificadoEm
)
VALUES
(
    @CaminhoArquivo,
    @TamanhoBytes,
    @UltimaAlteracaoUtc,
    @HashSha256,
    @VerificadoEm
)

ON CONFLICT(CaminhoArquivo)
DO UPDATE SET
    TamanhoBytes = excluded.TamanhoBytes,
    UltimaAlteracaoUtc = excluded.UltimaAlteracaoUtc,
    HashSha256 = excluded.HashSha256,
    VerificadoEm = excluded.VerificadoEm;";

            await using var comando = new SqliteCommand(sql, conexao);

            comando.Parameters.AddWithValue(
                "@CaminhoArquivo",
                System.IO.Path.GetFullPath(caminhoArquivo));

            comando.Parameters.AddWithValue(
                "@TamanhoBytes",
                arquivo.Length);

            comando.Parameters.AddWithValue(
                "@UltimaAlteracaoUtc",
                arquivo.LastWriteTimeUtc.ToString("O"));

            comando.Parameters.AddWithValue(
                "@HashSha256",
                hashSha256);

            // VerificadoEm is stored in UTC, unlike the local-time stamps used in the Backups and
            // EmpresaAtual tables.
            comando.Parameters.AddWithValue(
                "@VerificadoEm",
                System.DateTime.UtcNow.ToString("O"));

            await comando.ExecuteNonQueryAsync();
        }
        catch (System.Exception ex)
        {
            _logger.LogError(
                ex,
                "Erro ao registrar arquivo verificado.");
        }
    }

    /// <summary>
    /// Values below 1 are raised to 1, so at least the newest sent file of each prefix is kept. For
    /// example, 0 or -5 becomes 1. The DB_ and XML_ groups are cleaned one after the other with the
    /// same limit.
    /// </summary>
    public async Task LimparBackupsLocaisEnviadosAsync(int manterPorTipo = 20)
    {
        if (manterPorTipo < 1)
            manterPorTipo = 1;

        await LimparTipoAsync("DB_", manterPorTipo);
        await LimparTipoAsync("XML_", manterPorTipo);
    }

    /// <summary>
    /// Loads every ENVIADO row whose name matches the prefix, newest first, and keeps the first
    /// `manter` entries. It then deletes the files of the rest. Rows stay in the table as ENVIADO,
    /// so later runs see them again and skip files that are already gone.
    /// </summary>
    private async Task LimparTipoAsync(string prefixo, int manter)
    {
        var enviados = new System.Collections.Generic.List<
            (long Id, string Caminho, string Nome)>();

        try
        {
            await using var conexao = new SqliteConnection(ObterConnectionString());
            await conexao.OpenAsync();

            const string sql = @"SELECT
    Id,
    CaminhoArquivo,
    NomeArquivo
FROM Backups
WHERE Status = 'ENVIADO'
  AND NomeArquivo LIKE @Prefixo
ORDER BY
    CASE
        WHEN EnviadoEm IS NULL THEN CriadoEm
        ELSE EnviadoEm
    END DESC,
    Id DESC;";

            await using var comando = new SqliteCommand(sql, conexao);
            comando.Parameters.AddWithValue("@Prefixo", prefixo + "%");

            await using var leitor = await comando.ExecuteReaderAsync();

            while (await leitor.ReadAsync())
            {
                enviados.Add((
                    leitor.GetInt64(leitor.GetOrdinal("Id")),
                    leitor["CaminhoArquivo"]?.ToString() ?? "",
                    leitor["NomeArquivo"]?.ToString() ?? ""));
            }
        }
        catch (System.Exception ex)
        {
            // A query failure ends only this prefix's pass. The caller still runs the other
            // prefix.
            _logger.LogError(ex, "Erro ao consultar backups locais para retenção.");
            return;
        }

        // For example, with manter 20 and 25 sent rows, the 5 rows from the 21st position on are
        // deletion candidates. With 20 or fewer rows, nothing is touched.
        if (enviados.Count <= manter)
            return;

        foreach (var backup in enviados.Skip(manter))
        {
            if (string.IsNullOrWhiteSpace(backup.Caminho))
                continue;

            try
            {
                string nomeArquivo = System.IO.Path.GetFileName(backup.Caminho);

                // Deletes only when the file name taken from the stored path itself starts with
                // the prefix and ends in .zip, ignoring case. A row whose path points elsewhere is
                // logged and skipped.
                bool arquivoGerenciado =
                    nomeArquivo.StartsWith(
                        prefixo,
                        System.StringComparison.OrdinalIgnoreCase)
                    &&
                    nomeArquivo.EndsWith(
                        ".zip",
                        System.StringComparison.OrdinalIgnoreCase);

                if (!arquivoGerenciado)
                {
                    _logger.LogWarning(
                        "Arquivo ignorado pela retenção por não pertencer ao padrão gerenciado: {Arquivo}",
                        backup.Caminho);

                    continue;
                }

                // A file that is already gone is skipped without a log.
                if (!System.IO.File.Exists(backup.Caminho))
                    continue;

                System.IO.File.Delete(backup.Caminho);

                _logger.LogInformation(
                    "Backup local antigo removido pela retenção: {Arquivo}",
                    backup.Caminho);
            }
            catch (System.Exception ex)
            {
                _logger.LogWarning(
                    "Não foi possível remover o backup local antigo {Arquivo}: {Erro}",
                    backup.Caminho,
                    ex.Message);
            }
        }
    }
}
