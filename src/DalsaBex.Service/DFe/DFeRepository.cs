/*
 * Stores the DF-e state of each CNPJ in MySQL: configuration and NSU cursors, block windows,
 * received documents, manifestation events, the point-query quota and operation logs. Every public
 * method opens its own connection through OpenAsync, built from the settings EmpresaService
 * returns, and disposes it before returning. TryAcquireSyncLockAsync is the one exception: it
 * hands its open connection to the returned DFeSyncLock. GetConfigAsync runs EnsureSchemaAsync and
 * creates the tb_dfe_config row, so it has to run first for a CNPJ; the other config methods are
 * plain UPDATEs and change nothing when that row is missing. Document and event writes take a
 * per-CNPJ MySQL named lock, then a transaction on the same connection, so concurrent writers for
 * one CNPJ run one after another.
 */
using MySqlConnector;
using System.Data.Common;
using DalsaBex.Service.DFe;

namespace DalsaBex.Service.DFe;

/// <summary>
/// Holds only the EmpresaService; no connection or cache is kept between calls, so each method
/// reads the MySQL settings again through OpenAsync.
/// </summary>
public sealed class DFeRepository(EmpresaService empresa)
{
    private readonly EmpresaService _empresa = empresa;
    /// <summary>
    /// Builds the connection string from the stored MySQL settings on every call and returns an
    /// opened connection that the caller owns and must dispose. A missing configuration stops the
    /// call with InvalidOperationException before any connection is tried.
    /// </summary>
    private async Task<MySqlConnection> OpenAsync(CancellationToken ct)
    {
        var config = await _empresa.ObterConfiguracaoMySqlAsync()
            ?? throw new InvalidOperationException("Configuração MySQL não encontrada.");
        // Connect attempts give up after 10 seconds, and commands time out after 30 seconds unless
        // a command sets its own timeout.
        var cs = new MySqlConnectionStringBuilder
        {
            Server = config.Servidor,
            UserID = config.Usuario,
            Password = config.Senha,
            Database = config.Banco,
            Port = config.Porta,
            ConnectionTimeout = 10,
            DefaultCommandTimeout = 30,
            CharacterSet = "utf8"
        }.ConnectionString;

        var cn = new MySqlConnection(cs);
        // Opening honours the caller's token, so a cancel during connect throws before any SQL
        // runs.
        await cn.OpenAsync(ct);
        return cn;
    }

    /// <summary>
    /// Creates the five DF-e tables when they are absent, then adds any column that older databases
    /// lack. It only creates and adds, never drops or renames, so existing rows survive.
    /// GetConfigAsync calls it on every use, so each step must be harmless to repeat.
    /// </summary>
    public async Task EnsureSchemaAsync(CancellationToken ct)
    {
        await using var cn = await OpenAsync(ct);
        // The five statements are separated only by ';', and no definition contains a ';' of its
        // own; the split below depends on that.
        const string sql = """
CREATE TABLE IF NOT EXISTS tb_dfe_config (id INT NOT NULL AUTO_INCREMENT PRIMARY KEY, cnpj VARCHAR(20) NOT NULL, uf CHAR(2) NOT NULL DEFAULT 'SP', ambiente TINYINT NOT NULL DEFAULT 1, ultimo_nsu VARCHAR(15) NOT NULL DEFAULT '000000000000000', max_nsu VARCHAR(15) NOT NULL DEFAULT '000000000000000', certificado_thumbprint VARCHAR(100) NULL, pasta_xml VARCHAR(500) NULL, atualizado_em DATETIME NULL, bloqueado_ate DATETIME NULL, bloqueio_motivo VARCHAR(255) NULL, nsu_retomada_sefaz VARCHAR(15) NULL, nsu_divergente_em DATETIME NULL, ultima_distnsu_em DATETIME NULL, bloqueio_sefaz_ate DATETIME NULL, bloqueio_sefaz_motivo VARCHAR(255) NULL, UNIQUE KEY uk_dfe_config_cnpj(cnpj));
CREATE TABLE IF NOT EXISTS tb_dfe_documentos (id INT NOT NULL AUTO_INCREMENT PRIMARY KEY, cnpj_dest VARCHAR(20) NOT NULL, nsu VARCHAR(15) NULL, schema_xml VARCHAR(100) NULL, chave_nfe CHAR(44) NULL, numero_nfe VARCHAR(20) NULL, serie VARCHAR(10) NULL, cnpj_emit VARCHAR(20) NULL, nome_emit VARCHAR(255) NULL, emissao DATETIME NULL, valor DECIMAL(18,2) NULL, situacao VARCHAR(100) NULL, manifestacao VARCHAR(40) NULL, xml_disponivel TINYINT(1) NOT NULL DEFAULT 0, caminho_xml VARCHAR(500) NULL, xml LONGTEXT NULL, importado TINYINT(1) NOT NULL DEFAULT 0, recebido_em DATETIME NULL, atualizado_em DATETIME NULL, UNIQUE KEY uk_dfe_nsu(cnpj_dest,nsu), KEY ix_dfe_chave(chave_nfe));
CREATE TABLE IF NOT EXISTS tb_dfe_eventos (id INT NOT NULL AUTO_INCREMENT PRIMARY KEY, cnpj_dest VARCHAR(20) NOT NULL, chave_nfe CHAR(44) NOT NULL, tipo_evento INT NOT NULL, descricao VARCHAR(80) NOT NULL, justificativa VARCHAR(255) NULL, cstat INT NULL, motivo VARCHAR(255) NULL, protocolo VARCHAR(50) NULL, xml_retorno LONGTEXT NULL, criado_em DATETIME NULL, KEY ix_dfe_evento_chave(chave_nfe));
CREATE TABLE IF NOT EXISTS tb_dfe_logs (id INT NOT NULL AUTO_INCREMENT PRIMARY KEY, operacao VARCHAR(80) NOT NULL, chave_nfe CHAR(44) NULL, sucesso TINYINT(1) NOT NULL, mensagem TEXT NULL, criado_em DATETIME NULL);
CREATE TABLE IF NOT EXISTS tb_dfe_consultas_pontuais (id INT NOT NULL AUTO_INCREMENT PRIMARY KEY, cnpj VARCHAR(20) NOT NULL, tipo VARCHAR(20) NOT NULL, referencia VARCHAR(44) NULL, criado_em DATETIME NOT NULL, KEY ix_dfe_pontual(cnpj,tipo,criado_em));
""";

        // This order must match the CREATE statements above, because index i pairs each statement
        // with the table name used in the validation query and the error message.
        var nomesTabelas = new[]
        {
            "tb_dfe_config", "tb_dfe_documentos", "tb_dfe_eventos",
            "tb_dfe_logs", "tb_dfe_consultas_pontuais"
        };
        // RemoveEmptyEntries drops the empty piece after the final ';', so five statements yield
        // exactly five entries.
        var criacoes = sql.Split(
            ';',
            StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // Protects the pairing: adding a statement without its name, or a ';' inside a definition,
        // changes the count and stops here before anything runs.
        if (criacoes.Length != nomesTabelas.Length)
            throw new InvalidOperationException(
                "Falha interna na preparacao DF-e: numero inesperado de comandos CREATE TABLE.");

        for (var i = 0; i < nomesTabelas.Length; i++)
        {
            // Cancellation is checked between tables, so a cancel leaves earlier tables created
            // and later ones untouched.
            ct.ThrowIfCancellationRequested();
            try
            {
                await using (var criar = cn.CreateCommand())
                {
                    criar.CommandText = criacoes[i];
                    await criar.ExecuteNonQueryAsync(ct);
                }

                // Confirms that the table can be read. LIMIT 0 returns no rows, so only an error
                // shows through, such as missing privileges or a damaged table, and it is caught
                // below together with CREATE failures.
                await using (var validar = cn.CreateCommand())
                {
                    validar.CommandText =
                        $"SELECT 1 FROM `{nomesTabelas[i]}` LIMIT 0";
                    await validar.ExecuteNonQueryAsync(ct);
                }
            }
            catch (MySqlException ex)
            {
                // Wraps the server error with the table name and the MySQL error number, and keeps
                // the original as the inner exception.
                throw new InvalidOperationException(
                    $"Nao foi possivel criar/validar a tabela DF-e '{nomesTabelas[i]}' " +
                    $"(MySQL {ex.Number}: {ex.Message}). " +
                    "Verifique se a tabela existe, suas permissoes e a integridade do " +
                    "dicionario do MySQL. Nenhum dado foi excluido.",
                    ex);
            }
        }
        // These columns are already in the CREATE statement above; the checks add them to tables
        // created before the columns existed.
        await EnsureColumnAsync(cn, "tb_dfe_config", "bloqueado_ate", "DATETIME NULL", ct);
        await EnsureColumnAsync(cn, "tb_dfe_config", "bloqueio_motivo", "VARCHAR(255) NULL", ct);
        await EnsureColumnAsync(cn, "tb_dfe_config", "nsu_retomada_sefaz", "VARCHAR(15) NULL", ct);
        await EnsureColumnAsync(cn, "tb_dfe_config", "nsu_divergente_em", "DATETIME NULL", ct);
        await EnsureColumnAsync(cn, "tb_dfe_config", "ultima_distnsu_em", "DATETIME NULL", ct);
        await EnsureColumnAsync(cn, "tb_dfe_config", "bloqueio_sefaz_ate", "DATETIME NULL", ct);
        await EnsureColumnAsync(cn, "tb_dfe_config", "bloqueio_sefaz_motivo", "VARCHAR(255) NULL", ct);
        // nsu must accept NULL because UpdatePointDocumentByKeyAsync inserts rows with no NSU, so
        // tables created with a NOT NULL nsu are relaxed here. MySQL unique keys accept several
        // NULLs, so uk_dfe_nsu does not block those rows.
        await using (var consultaNsu = cn.CreateCommand())
        {
            consultaNsu.CommandText = "SELECT IS_NULLABLE FROM information_schema.COLUMNS WHERE TABLE_SCHEMA=DATABASE() AND TABLE_NAME='tb_dfe_documentos' AND COLUMN_NAME='nsu'";
            var nulo = await consultaNsu.ExecuteScalarAsync(ct);
            // IS_NULLABLE is 'NO' only for a NOT NULL column. When the column is missing, the
            // query returns null, the comparison fails and nothing is altered.
            if (string.Equals(Convert.ToString(nulo), "NO", StringComparison.OrdinalIgnoreCase))
            {
                await using var alterNsu = cn.CreateCommand();
                alterNsu.CommandText = "ALTER TABLE tb_dfe_documentos MODIFY COLUMN nsu VARCHAR(15) NULL";
                await alterNsu.ExecuteNonQueryAsync(ct);
            }
        }

        // Evolução da base existente: adiciona apenas colunas ausentes e não remove dados.
        await EnsureColumnAsync(cn, "tb_dfe_config", "empresa", "INT NULL", ct);
        // Each call adds its column only when it is absent. Definitions that are NOT NULL carry a
        // DEFAULT, so existing rows get a value when the column is added.
        await EnsureColumnAsync(cn, "tb_dfe_config", "data_ultima_consulta", "DATETIME NULL", ct);
        await EnsureColumnAsync(cn, "tb_dfe_config", "ativo", "TINYINT(1) NOT NULL DEFAULT 1", ct);
        await EnsureColumnAsync(cn, "tb_dfe_documentos", "empresa", "INT NULL", ct);
        await EnsureColumnAsync(cn, "tb_dfe_documentos", "cnpj_emitente", "VARCHAR(14) NULL", ct);
        await EnsureColumnAsync(cn, "tb_dfe_documentos", "cpf_emitente", "VARCHAR(11) NULL", ct);
        await EnsureColumnAsync(cn, "tb_dfe_documentos", "nome_emitente", "VARCHAR(200) NULL", ct);
        await EnsureColumnAsync(cn, "tb_dfe_documentos", "ie_emitente", "VARCHAR(30) NULL", ct);
        await EnsureColumnAsync(cn, "tb_dfe_documentos", "data_emissao", "DATETIME NULL", ct);
        await EnsureColumnAsync(cn, "tb_dfe_documentos", "valor_nfe", "DECIMAL(15,2) NULL", ct);
        await EnsureColumnAsync(cn, "tb_dfe_documentos", "tipo_documento", "VARCHAR(30) NULL", ct);
        await EnsureColumnAsync(cn, "tb_dfe_documentos", "schema_dfe", "VARCHAR(100) NULL", ct);
        await EnsureColumnAsync(cn, "tb_dfe_documentos", "situacao_nfe", "VARCHAR(50) NULL", ct);
        await EnsureColumnAsync(cn, "tb_dfe_documentos", "codigo_manifestacao", "VARCHAR(10) NULL", ct);
        await EnsureColumnAsync(cn, "tb_dfe_documentos", "data_manifestacao", "DATETIME NULL", ct);
        await EnsureColumnAsync(cn, "tb_dfe_documentos", "xml_completo", "TINYINT(1) NOT NULL DEFAULT 0", ct);
        await EnsureColumnAsync(cn, "tb_dfe_documentos", "xml_importado", "TINYINT(1) NOT NULL DEFAULT 0", ct);
        await EnsureColumnAsync(cn, "tb_dfe_documentos", "data_recebimento", "DATETIME NULL", ct);
        await EnsureColumnAsync(cn, "tb_dfe_documentos", "data_atualizacao", "DATETIME NULL", ct);
        await EnsureColumnAsync(cn, "tb_dfe_eventos", "empresa", "INT NULL", ct);
        await EnsureColumnAsync(cn, "tb_dfe_eventos", "codigo_evento", "VARCHAR(10) NULL", ct);
        await EnsureColumnAsync(cn, "tb_dfe_eventos", "sequencia", "INT NOT NULL DEFAULT 1", ct);
        await EnsureColumnAsync(cn, "tb_dfe_eventos", "data_envio", "DATETIME NULL", ct);
        await EnsureColumnAsync(cn, "tb_dfe_eventos", "data_evento", "DATETIME NULL", ct);
        await EnsureColumnAsync(cn, "tb_dfe_eventos", "codigo_retorno", "VARCHAR(10) NULL", ct);
        await EnsureColumnAsync(cn, "tb_dfe_eventos", "motivo_retorno", "VARCHAR(500) NULL", ct);
        await EnsureColumnAsync(cn, "tb_dfe_eventos", "sucesso", "TINYINT(1) NOT NULL DEFAULT 0", ct);
        await EnsureColumnAsync(cn, "tb_dfe_eventos", "xml_evento", "LONGTEXT NULL", ct);
        await EnsureColumnAsync(cn, "tb_dfe_eventos", "data_registro", "DATETIME NULL", ct);
        await EnsureColumnAsync(cn, "tb_dfe_logs", "empresa", "INT NULL", ct);
        await EnsureColumnAsync(cn, "tb_dfe_logs", "nivel", "VARCHAR(20) NOT NULL DEFAULT 'INFO'", ct);
        await EnsureColumnAsync(cn, "tb_dfe_logs", "detalhes", "LONGTEXT NULL", ct);
        await EnsureColumnAsync(cn, "tb_dfe_logs", "data_registro", "DATETIME NULL", ct);
    }

    /// <summary>
    /// Adds a column with the given SQL definition only when information_schema shows it missing
    /// from the current database. Identifiers cannot be bound as parameters, so table, column and
    /// definition are spliced into the ALTER text; every caller in this class passes literals.
    /// </summary>
    private static async Task EnsureColumnAsync(MySqlConnection cn, string table, string column, string definition, CancellationToken ct)
    {
        await using var chk = cn.CreateCommand();
        chk.CommandText = "SELECT COUNT(*) FROM information_schema.COLUMNS WHERE TABLE_SCHEMA=DATABASE() AND TABLE_NAME=@t AND COLUMN_NAME=@c";
        chk.Parameters.AddWithValue("@t", table);
        chk.Parameters.AddWithValue("@c", column);
        // For one table and column, COUNT(*) is 0 or 1, so any positive count means there is
        // nothing to do.
        var n = Convert.ToInt32(await chk.ExecuteScalarAsync(ct) ?? 0);
        if (n > 0) return;
        try
        {
            await using var alter = cn.CreateCommand();
            alter.CommandText = $"ALTER TABLE `{table}` ADD COLUMN `{column}` {definition}";
            await alter.ExecuteNonQueryAsync(ct);
        }
        catch (MySqlException ex) when (ex.Number == 1060) // Duplicate column name
        {
            // Another process may add the same column between the check and the ALTER. The
            // duplicate-name error is then accepted only if a second look finds the column;
            // otherwise the original exception is rethrown.
            await using var sonda = cn.CreateCommand();
            sonda.CommandText = "SELECT COUNT(*) FROM information_schema.COLUMNS WHERE TABLE_SCHEMA=DATABASE() AND TABLE_NAME=@t AND COLUMN_NAME=@c";
            sonda.Parameters.AddWithValue("@t", table);
            sonda.Parameters.AddWithValue("@c", column);
            var existentes = Convert.ToInt32(await sonda.ExecuteScalarAsync(ct) ?? 0);
            if (existentes == 0) throw;
        }
    }
    /// <summary>
    /// Maps an uppercase two-letter state abbreviation to its numeric code, so "SP" gives 35 and
    /// "RS" gives 43. Any other text, including lowercase or empty, throws, so callers normalize
    /// first.
    /// </summary>
    private static int UfCode(string uf) => uf switch
    {
        "RO" => 11, "AC" => 12, "AM" => 13, "RR" => 14, "PA" => 15, "AP" => 16, "TO" => 17,
        "MA" => 21, "PI" => 22, "CE" => 23, "RN" => 24, "PB" => 25, "PE" => 26, "AL" => 27, "SE" => 28, "BA" => 29,
        "MG" => 31, "ES" => 32, "RJ" => 33, "SP" => 35, "PR" => 41, "SC" => 42, "RS" => 43,
        "MS" => 50, "MT" => 51, "GO" => 52, "DF" => 53,
        _ => throw new InvalidOperationException("UF DF-e inválida: " + uf)
    };
    /// <summary>
    /// Normalizes the CNPJ and UF, ensures the schema, creates or refreshes the tb_dfe_config row,
    /// and returns the stored settings. Validation runs before any database access, so a bad CNPJ
    /// or UF never reaches MySQL.
    /// </summary>
    public async Task<DFeConfig> GetConfigAsync(string cnpjInformado, string? ufInformada, CancellationToken ct)
    {
        // Keeps digits only, so "12.345.678/0001-90" becomes "12345678000190" (14 digits); a null
        // input becomes empty and fails the length check.
        var cnpj = new string((cnpjInformado ?? "").Where(char.IsDigit).ToArray());
        // Trimming and uppercasing let " sp " reach UfCode as "SP".
        var uf = (ufInformada ?? "").Trim().ToUpperInvariant();
        if (cnpj.Length != 14) throw new ArgumentException("CNPJ DF-e deve conter 14 dígitos.");
        var ufCode = UfCode(uf);
        // Runs the full schema check and all column checks on every call, so this method costs
        // many queries besides its own two.
        await EnsureSchemaAsync(ct);
        await using var cn = await OpenAsync(ct);

        // Garante o registro da consulta DF-e sem depender de colunas novas/antigas específicas.
        await using (var upd = cn.CreateCommand())
        {
            // Upsert on the unique cnpj key. A new row gets ambiente 1 and the default folder. An
            // existing row keeps its ambiente, folder and thumbprint; only uf and atualizado_em
            // change.
            upd.CommandText = "INSERT INTO tb_dfe_config(cnpj,uf,ambiente,pasta_xml) VALUES(@c,@uf,1,@p) ON DUPLICATE KEY UPDATE uf=VALUES(uf), atualizado_em=NOW()";
            upd.Parameters.AddWithValue("@c", cnpj);
            upd.Parameters.AddWithValue("@uf", uf);
            // The default XML folder is a fixed root joined with the CNPJ and "NFe".
            upd.Parameters.AddWithValue("@p", Path.Combine("C:\\VallaZa\\DFe", cnpj, "NFe"));
            await upd.ExecuteNonQueryAsync(ct);
        }

        await using (var cmd = cn.CreateCommand())
        {
            // The row is read back after the upsert, so values set elsewhere (ambiente, folder,
            // thumbprint) are returned rather than the insert defaults.
            cmd.CommandText = "SELECT ambiente,pasta_xml,certificado_thumbprint FROM tb_dfe_config WHERE cnpj=@c LIMIT 1";
            cmd.Parameters.AddWithValue("@c", cnpj);
            await using var rd = await cmd.ExecuteReaderAsync(ct);
            if (!await rd.ReadAsync(ct)) throw new InvalidOperationException("Configuração DF-e não encontrada.");
            // Only a stored 2 yields "2"; every other value, such as 0 or 1, yields "1".
            var ambiente = Convert.ToInt32(rd[0]) == 2 ? "2" : "1";
            // A NULL folder falls back to the same default path used on insert.
            var pasta = rd.IsDBNull(1) ? Path.Combine("C:\\VallaZa\\DFe", cnpj, "NFe") : rd.GetString(1);
            var thumb = rd.IsDBNull(2) ? null : rd.GetString(2);
            return new DFeConfig(cnpj, uf, ufCode, ambiente, pasta, thumb);
        }
    }


    /// <summary>
    /// Tries once, without waiting, to take the per-CNPJ sync named lock, and returns null when
    /// another session holds it. A MySQL named lock belongs to the session that took it, so on
    /// success the connection is not disposed here. It goes into the returned DFeSyncLock together
    /// with the lock name, and the caller owns both.
    /// </summary>
    public async Task<DFeSyncLock?> TryAcquireSyncLockAsync(string cnpj, CancellationToken ct)
    {
        // Opened without await using, because on success this connection has to outlive the
        // method.
        var cn = await OpenAsync(ct);
        try
        {
            await using var cmd = cn.CreateCommand();
            // A timeout of 0 makes GET_LOCK answer at once; 1 means the lock was granted.
            cmd.CommandText = "SELECT GET_LOCK(@nome, 0)";
            cmd.Parameters.AddWithValue("@nome", "vallaza_dfe_" + cnpj);
            var ok = Convert.ToInt32(await cmd.ExecuteScalarAsync(ct) ?? 0) == 1;
            // On refusal the connection is closed here, since no lock object will own it.
            if (!ok) { await cn.DisposeAsync(); return null; }
            return new DFeSyncLock(cn, "vallaza_dfe_" + cnpj);
        }
        catch
        {
            // A failure before the lock object exists closes the connection so it is not left
            // open.
            await cn.DisposeAsync();
            throw;
        }
    }

    /// <summary>
    /// Reads the stored ultimo_nsu text for the CNPJ. The column is NOT NULL with a fifteen-zero
    /// default, so a freshly created config row yields fifteen zeros.
    /// </summary>
    public async Task<string> GetUltNsuAsync(string cnpj, CancellationToken ct)
    {
        await using var cn = await OpenAsync(ct);
        await using var cmd = cn.CreateCommand();
        cmd.CommandText = "SELECT ultimo_nsu FROM tb_dfe_config WHERE cnpj=@c";
        cmd.Parameters.AddWithValue("@c", cnpj);
        return Convert.ToString(await cmd.ExecuteScalarAsync(ct)) ?? "000000000000000";
    }

    /// <summary>
    /// Works like GetUltNsuAsync, for the max_nsu cursor.
    /// </summary>
    public async Task<string> GetMaxNsuAsync(string cnpj, CancellationToken ct)
    {
        await using var cn = await OpenAsync(ct);
        await using var cmd = cn.CreateCommand();
        cmd.CommandText = "SELECT max_nsu FROM tb_dfe_config WHERE cnpj=@c";
        cmd.Parameters.AddWithValue("@c", cnpj);
        return Convert.ToString(await cmd.ExecuteScalarAsync(ct)) ?? "000000000000000";
    }

    /// <summary>
    /// Returns the pending resume NSU, or null when the column is NULL or no config row exists.
    /// </summary>
    public async Task<string?> GetPendingResumeNsuAsync(string cnpj, CancellationToken ct)
    {
        await using var cn = await OpenAsync(ct);
        await using var cmd = cn.CreateCommand();
        cmd.CommandText = "SELECT nsu_retomada_sefaz FROM tb_dfe_config WHERE cnpj=@c";
        cmd.Parameters.AddWithValue("@c", cnpj);
        var valor = await cmd.ExecuteScalarAsync(ct);
        return valor is null or DBNull ? null : Convert.ToString(valor);
    }

    /// <summary>
    /// Stores a resume NSU and stamps nsu_divergente_em with the server time.
    /// ClearPendingResumeNsuAsync clears only the NSU, so the stamp of the last divergence stays.
    /// </summary>
    public async Task SavePendingResumeNsuAsync(string cnpj, string nsu, CancellationToken ct)
    {
        await using var cn = await OpenAsync(ct);
        await using var cmd = cn.CreateCommand();
        cmd.CommandText = "UPDATE tb_dfe_config SET nsu_retomada_sefaz=@n,nsu_divergente_em=NOW(),atualizado_em=NOW() WHERE cnpj=@c";
        cmd.Parameters.AddWithValue("@n", nsu);
        cmd.Parameters.AddWithValue("@c", cnpj);
        await cmd.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// Leaves atualizado_em and nsu_divergente_em as they were.
    /// </summary>
    public async Task ClearPendingResumeNsuAsync(string cnpj, CancellationToken ct)
    {
        await using var cn = await OpenAsync(ct);
        await using var cmd = cn.CreateCommand();
        cmd.CommandText = "UPDATE tb_dfe_config SET nsu_retomada_sefaz=NULL WHERE cnpj=@c";
        cmd.Parameters.AddWithValue("@c", cnpj);
        await cmd.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// Writes both cursors in one UPDATE, so ultimo_nsu and max_nsu change together. Values are
    /// stored as given, without padding or checks, and nothing happens if the config row does not
    /// exist.
    /// </summary>
    public async Task SaveNsuAsync(string cnpj, string ult, string max, CancellationToken ct)
    {
        await using var cn = await OpenAsync(ct);
        await using var cmd = cn.CreateCommand();
        cmd.CommandText = "UPDATE tb_dfe_config SET ultimo_nsu=@u,max_nsu=@m,atualizado_em=NOW() WHERE cnpj=@c";
        cmd.Parameters.AddWithValue("@u", ult);
        cmd.Parameters.AddWithValue("@m", max);
        cmd.Parameters.AddWithValue("@c", cnpj);
        await cmd.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// Returns the sync block window kept in bloqueado_ate and bloqueio_motivo. Both parts are null
    /// when no row exists or the columns are NULL; deciding whether the date has passed is left to
    /// the caller.
    /// </summary>
    public async Task<(DateTime? BloqueadoAte, string? Motivo)> GetSyncBlockAsync(string cnpj, CancellationToken ct)
    {
        await using var cn = await OpenAsync(ct);
        await using var cmd = cn.CreateCommand();
        cmd.CommandText = "SELECT bloqueado_ate,bloqueio_motivo FROM tb_dfe_config WHERE cnpj=@c LIMIT 1";
        cmd.Parameters.AddWithValue("@c", cnpj);
        await using var rd = await cmd.ExecuteReaderAsync(ct);
        if (!await rd.ReadAsync(ct))
            return (null, null);
        return (rd.IsDBNull(0) ? null : rd.GetDateTime(0), rd.IsDBNull(1) ? null : rd.GetString(1));
    }

    /// <summary>
    /// Replaces any earlier sync block with the new end time and reason; the SEFAZ block columns
    /// are separate and stay untouched.
    /// </summary>
    public async Task SaveSyncBlockAsync(string cnpj, DateTime ate, string motivo, CancellationToken ct)
    {
        await using var cn = await OpenAsync(ct);
        await using var cmd = cn.CreateCommand();
        cmd.CommandText = "UPDATE tb_dfe_config SET bloqueado_ate=@a,bloqueio_motivo=@m,atualizado_em=NOW() WHERE cnpj=@c";
        cmd.Parameters.AddWithValue("@a", ate);
        cmd.Parameters.AddWithValue("@m", motivo);
        cmd.Parameters.AddWithValue("@c", cnpj);
        await cmd.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// Clears both sync block columns without touching atualizado_em.
    /// </summary>
    public async Task ClearSyncBlockAsync(string cnpj, CancellationToken ct)
    {
        await using var cn = await OpenAsync(ct);
        await using var cmd = cn.CreateCommand();
        cmd.CommandText = "UPDATE tb_dfe_config SET bloqueado_ate=NULL,bloqueio_motivo=NULL WHERE cnpj=@c";
        cmd.Parameters.AddWithValue("@c", cnpj);
        await cmd.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// Works like GetSyncBlockAsync, for the separate SEFAZ block columns, so one block can be set
    /// or cleared without affecting the other.
    /// </summary>
    public async Task<(DateTime? BloqueadoAte, string? Motivo)> GetSefazBlockAsync(string cnpj, CancellationToken ct)
    {
        await using var cn = await OpenAsync(ct);
        await using var cmd = cn.CreateCommand();
        cmd.CommandText = "SELECT bloqueio_sefaz_ate,bloqueio_sefaz_motivo FROM tb_dfe_config WHERE cnpj=@c LIMIT 1";
        cmd.Parameters.AddWithValue("@c", cnpj);
        await using var rd = await cmd.ExecuteReaderAsync(ct);
        if (!await rd.ReadAsync(ct))
            return (null, null);
        return (rd.IsDBNull(0) ? null : rd.GetDateTime(0), rd.IsDBNull(1) ? null : rd.GetString(1));
    }

    /// <summary>
    /// Replaces the SEFAZ block end time and reason; the sync block columns stay untouched.
    /// </summary>
    public async Task SaveSefazBlockAsync(string cnpj, DateTime ate, string motivo, CancellationToken ct)
    {
        await using var cn = await OpenAsync(ct);
        await using var cmd = cn.CreateCommand();
        cmd.CommandText = "UPDATE tb_dfe_config SET bloqueio_sefaz_ate=@a,bloqueio_sefaz_motivo=@m,atualizado_em=NOW() WHERE cnpj=@c";
        cmd.Parameters.AddWithValue("@a", ate);
        cmd.Parameters.AddWithValue("@m", motivo);
        cmd.Parameters.AddWithValue("@c", cnpj);
        await cmd.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// Clears both SEFAZ block columns without touching atualizado_em.
    /// </summary>
    public async Task ClearSefazBlockAsync(string cnpj, CancellationToken ct)
    {
        await using var cn = await OpenAsync(ct);
        await using var cmd = cn.CreateCommand();
        cmd.CommandText = "UPDATE tb_dfe_config SET bloqueio_sefaz_ate=NULL,bloqueio_sefaz_motivo=NULL WHERE cnpj=@c";
        cmd.Parameters.AddWithValue("@c", cnpj);
        await cmd.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// Stamps ultima_distnsu_em with NOW(), so the value GetLastDistNsuAsync returns follows the
    /// MySQL server clock and time zone, not the application's.
    /// </summary>
    public async Task MarkDistNsuSuccessAsync(string cnpj, CancellationToken ct)
    {
        await using var cn = await OpenAsync(ct);
        await using var cmd = cn.CreateCommand();
        cmd.CommandText = "UPDATE tb_dfe_config SET ultima_distnsu_em=NOW(),atualizado_em=NOW() WHERE cnpj=@c";
        cmd.Parameters.AddWithValue("@c", cnpj);
        await cmd.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// Returns null when the column is NULL or no config row exists.
    /// </summary>
    public async Task<DateTime?> GetLastDistNsuAsync(string cnpj, CancellationToken ct)
    {
        await using var cn = await OpenAsync(ct);
        await using var cmd = cn.CreateCommand();
        cmd.CommandText = "SELECT ultima_distnsu_em FROM tb_dfe_config WHERE cnpj=@c LIMIT 1";
        cmd.Parameters.AddWithValue("@c", cnpj);
        var v = await cmd.ExecuteScalarAsync(ct);
        return v is null or DBNull ? null : Convert.ToDateTime(v);
    }

    /// <summary>
    /// Picks the single best stored XML for a key, or returns null when no row for the key has
    /// non-empty xml.
    /// </summary>
    public async Task<DFeStoredDocument?> GetBestDocumentByKeyAsync(string cnpj,string chave,CancellationToken ct)
    {
        await using var cn=await OpenAsync(ct);
        await using var cmd=cn.CreateCommand();
        // Ranking: rows with xml_disponivel first, then schemas starting with procNFe, then the
        // most recently updated, with the higher id breaking ties. For example, when both rows
        // have xml_disponivel 1, a procNFe row updated last week wins over a row with another
        // schema updated today.
        cmd.CommandText=@"SELECT chave_nfe,schema_xml,xml,caminho_xml,xml_disponivel
FROM tb_dfe_documentos
WHERE cnpj_dest=@c AND chave_nfe=@ch AND xml IS NOT NULL AND LENGTH(xml)>0
ORDER BY xml_disponivel DESC,
         CASE WHEN schema_xml LIKE 'procNFe%' THEN 0 ELSE 1 END,
         atualizado_em DESC, id DESC
LIMIT 1";
        cmd.Parameters.AddWithValue("@c",cnpj);
        cmd.Parameters.AddWithValue("@ch",chave);
        await using var rd=await cmd.ExecuteReaderAsync(ct);
        if(!await rd.ReadAsync(ct)) return null;
        // A null schema becomes an empty string. xml is read without a null check because the
        // WHERE clause excludes NULL xml, and a NULL xml_disponivel reads as false.
        return new DFeStoredDocument(
            rd.GetString(0),
            rd.IsDBNull(1)?"":rd.GetString(1),
            rd.GetString(2),
            rd.IsDBNull(3)?null:rd.GetString(3),
            !rd.IsDBNull(4)&&rd.GetBoolean(4));
    }

    /// <summary>
    /// Sets the local path on every row of the key that has xml_disponivel=1, leaving rows without
    /// full XML untouched; when no row matches, this is not reported.
    /// </summary>
    public async Task UpdateLocalPathByKeyAsync(string cnpj,string chave,string caminho,CancellationToken ct)
    {
        await using var cn=await OpenAsync(ct);
        await using var cmd=cn.CreateCommand();
        cmd.CommandText="UPDATE tb_dfe_documentos SET caminho_xml=@p,atualizado_em=NOW() WHERE cnpj_dest=@c AND chave_nfe=@ch AND xml_disponivel=1";
        cmd.Parameters.AddWithValue("@p",caminho);
        cmd.Parameters.AddWithValue("@c",cnpj);
        cmd.Parameters.AddWithValue("@ch",chave);
        await cmd.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// Enforces a rolling quota of 20 point queries per CNPJ per hour and, when one is allowed,
    /// records it before returning. A per-CNPJ named lock, waited on for up to 5 seconds, makes the
    /// count and the insert one step across processes.
    /// </summary>
    public async Task<DFePointQuota> ReservePointQueryAsync(string cnpj,string tipo,string? referencia,CancellationToken ct)
    {
        await using var cn=await OpenAsync(ct);
        // The name differs from the sync and document lock names, so point queries do not wait on
        // a running sync or document write.
        var lockName="vallaza_dfe_pontual_"+cnpj;
        var locked=false;
        try
        {
            await using(var lk=cn.CreateCommand())
            {
                lk.CommandText="SELECT GET_LOCK(@n,5)";
                lk.Parameters.AddWithValue("@n",lockName);
                locked=Convert.ToInt32(await lk.ExecuteScalarAsync(ct)??0)==1;
            }
            // Without the lock the call fails rather than counting anyway, so two callers cannot
            // both see 19 and both insert.
            if(!locked)
                throw new InvalidOperationException("Não foi possível obter o bloqueio de consulta pontual DF-e. Tente novamente em alguns segundos.");

            await using(var lk=cn.CreateCommand())
            {
                // Housekeeping: removes rows older than two hours for every CNPJ, well outside the
                // one-hour window counted below.
                lk.CommandText="DELETE FROM tb_dfe_consultas_pontuais WHERE criado_em < DATE_SUB(NOW(), INTERVAL 2 HOUR)";
                await lk.ExecuteNonQueryAsync(ct);
            }

            int usadas;
            DateTime? primeira=null;
            await using(var lk=cn.CreateCommand())
            {
                // Only consChNFe and consNSU rows count toward the limit, although any tipo passed
                // in is recorded. MIN(criado_em) is the oldest query still inside the window.
                lk.CommandText="SELECT COUNT(*),MIN(criado_em) FROM tb_dfe_consultas_pontuais WHERE cnpj=@c AND tipo IN ('consChNFe','consNSU') AND criado_em>=DATE_SUB(NOW(),INTERVAL 1 HOUR)";
                lk.Parameters.AddWithValue("@c",cnpj);
                await using var rd=await lk.ExecuteReaderAsync(ct);
                // An aggregate without GROUP BY always returns one row, so the read is not
                // checked. With no rows the count is 0 and MIN is NULL.
                await rd.ReadAsync(ct);
                usadas=Convert.ToInt32(rd[0]);
                if(!rd.IsDBNull(1)) primeira=rd.GetDateTime(1);
            }
            // When the quota is full, reports the time the oldest query leaves the window plus two
            // minutes: a first query at 10:15 with 20 used gives 11:17. Nothing is inserted in
            // this case.
            if(usadas>=20)
                return new DFePointQuota(false,usadas,20,primeira?.AddHours(1).AddMinutes(2));
            await using(var lk=cn.CreateCommand())
            {
                lk.CommandText="INSERT INTO tb_dfe_consultas_pontuais(cnpj,tipo,referencia,criado_em) VALUES(@c,@t,@r,NOW())";
                lk.Parameters.AddWithValue("@c",cnpj);
                lk.Parameters.AddWithValue("@t",tipo);
                lk.Parameters.AddWithValue("@r",referencia);
                await lk.ExecuteNonQueryAsync(ct);
            }
            // Reports the count including the query just recorded, so 7 earlier queries give 8 of
            // 20.
            return new DFePointQuota(true,usadas+1,20,null);
        }
        finally
        {
            // The lock is released only if it was taken. Any error while releasing is ignored so
            // it cannot hide the method's result or exception; disposing the connection afterwards
            // also frees the session's named locks.
            if(locked)
            {
                try
                {
                    await using var lk=cn.CreateCommand();
                    lk.CommandText="SELECT RELEASE_LOCK(@n)";
                    lk.Parameters.AddWithValue("@n",lockName);
                    await lk.ExecuteScalarAsync(ct);
                }
                catch
                {
                }
            }
        }
    }

    /// <summary>
    /// Stores one document received with an NSU: it inserts a row or updates the row keyed by
    /// (cnpj_dest, nsu), and keeps any manifestation already recorded for the key. All reads and
    /// writes run in one transaction under the per-CNPJ document lock.
    /// </summary>
    public async Task UpsertDocumentAsync(string cnpj, string? nsu, string? schema, string xml, string? chave, string? numero, string? serie, string? cnpjEmit, string? nome, DateTime? emissao, decimal? valor, string? situacao, string? caminho, bool completo, CancellationToken ct)
    {
        await using var cn = await OpenAsync(ct);
        // The lock comes before the transaction. await using disposes in reverse order, so the
        // transaction is finished before the lock object is disposed.
        await using var documentLock = await LockDocumentCompanyAsync(cn, cnpj, ct);
        await using var tx = await cn.BeginTransactionAsync(ct);

        // Preserva a manifestação já registrada para a mesma chave/empresa.
        string? manifestacaoExistente = null;
        // The key-based steps run only when there is a key; without one, the row is matched by its
        // NSU alone.
        if (!string.IsNullOrWhiteSpace(chave))
        {
            // If no row has this NSU yet, a row left by a point query (same key and schema, NSU
            // still NULL) takes this NSU. The INSERT below then hits that row through uk_dfe_nsu
            // instead of adding a second row for the same document. LIMIT 1 adopts at most one
            // such row.
            await using (var buscaPorNsu=cn.CreateCommand())
            {
                buscaPorNsu.Transaction=tx;
                buscaPorNsu.CommandText=
                    "SELECT id FROM tb_dfe_documentos WHERE cnpj_dest=@c AND nsu=@n LIMIT 1";
                buscaPorNsu.Parameters.AddWithValue("@c",cnpj);
                buscaPorNsu.Parameters.AddWithValue("@n",nsu);
                if(await buscaPorNsu.ExecuteScalarAsync(ct) is null)
                {
                    await using var attach=cn.CreateCommand();
                    attach.Transaction=tx;
                    attach.CommandText=
                        "UPDATE tb_dfe_documentos SET nsu=@n WHERE cnpj_dest=@c AND chave_nfe=@ch AND nsu IS NULL AND schema_xml=@s LIMIT 1";
                    attach.Parameters.AddWithValue("@c",cnpj);
                    attach.Parameters.AddWithValue("@n",nsu);
                    attach.Parameters.AddWithValue("@ch",chave);
                    attach.Parameters.AddWithValue("@s",schema);
                    await attach.ExecuteNonQueryAsync(ct);
                }
            }

            // Finds the most recently updated non-blank manifestation among all rows of the key,
            // so a new row for the key starts with it.
            await using (var buscaManifestacao=cn.CreateCommand())
            {
                buscaManifestacao.Transaction=tx;
                buscaManifestacao.CommandText="""
                    SELECT manifestacao
                    FROM tb_dfe_documentos
                    WHERE cnpj_dest=@c
                      AND chave_nfe=@ch
                      AND manifestacao IS NOT NULL
                      AND TRIM(manifestacao)<>''
                    ORDER BY atualizado_em DESC, id DESC
                    LIMIT 1
                    """;
                buscaManifestacao.Parameters.AddWithValue("@c",cnpj);
                buscaManifestacao.Parameters.AddWithValue("@ch",chave);
                if(await buscaManifestacao.ExecuteScalarAsync(ct) is {} valorManifestacao
                   && valorManifestacao is not DBNull)
                {
                    manifestacaoExistente=Convert.ToString(valorManifestacao);
                }
            }
        }

        // In ON DUPLICATE KEY UPDATE, null new values keep the stored ones through COALESCE, while
        // xml and schema_xml are always replaced. A non-blank manifestation is never overwritten,
        // and GREATEST keeps xml_disponivel at 1 once it is set, so passing completo false never
        // clears it.
        await using (var cmd=cn.CreateCommand())
        {
            cmd.Transaction=tx;
            cmd.CommandText="""
                INSERT INTO tb_dfe_documentos
                (cnpj_dest,nsu,schema_xml,chave_nfe,numero_nfe,serie,cnpj_emit,nome_emit,emissao,valor,situacao,manifestacao,xml_disponivel,caminho_xml,xml,recebido_em,atualizado_em)
                VALUES
                (@d,@n,@s,@ch,@num,@ser,@ce,@nome,@emi,@v,@sit,@man,@xd,@cam,@xml,NOW(),NOW())
                ON DUPLICATE KEY UPDATE
                schema_xml=VALUES(schema_xml),
                chave_nfe=COALESCE(VALUES(chave_nfe),chave_nfe),
                numero_nfe=COALESCE(VALUES(numero_nfe),numero_nfe),
                serie=COALESCE(VALUES(serie),serie),
                cnpj_emit=COALESCE(VALUES(cnpj_emit),cnpj_emit),
                nome_emit=COALESCE(VALUES(nome_emit),nome_emit),
                emissao=COALESCE(VALUES(emissao),emissao),
                valor=COALESCE(VALUES(valor),valor),
                situacao=COALESCE(VALUES(situacao),situacao),
                manifestacao=CASE
                    WHEN manifestacao IS NULL OR TRIM(manifestacao)='' THEN VALUES(manifestacao)
                    ELSE manifestacao
                END,
                xml_disponivel=GREATEST(xml_disponivel,VALUES(xml_disponivel)),
                caminho_xml=COALESCE(VALUES(caminho_xml),caminho_xml),
                xml=VALUES(xml),
                atualizado_em=NOW()
                """;
            cmd.Parameters.AddWithValue("@d",cnpj);
            cmd.Parameters.AddWithValue("@n",nsu);
            cmd.Parameters.AddWithValue("@s",schema);
            cmd.Parameters.AddWithValue("@ch",chave??(object)DBNull.Value);
            cmd.Parameters.AddWithValue("@num",numero??(object)DBNull.Value);
            cmd.Parameters.AddWithValue("@ser",serie??(object)DBNull.Value);
            cmd.Parameters.AddWithValue("@ce",cnpjEmit??(object)DBNull.Value);
            cmd.Parameters.AddWithValue("@nome",nome??(object)DBNull.Value);
            cmd.Parameters.AddWithValue("@emi",emissao??(object)DBNull.Value);
            cmd.Parameters.AddWithValue("@v",valor??(object)DBNull.Value);
            cmd.Parameters.AddWithValue("@sit",situacao??(object)DBNull.Value);
            cmd.Parameters.AddWithValue("@man",manifestacaoExistente??(object)DBNull.Value);
            cmd.Parameters.AddWithValue("@xd",completo);
            cmd.Parameters.AddWithValue("@cam",caminho??(object)DBNull.Value);
            cmd.Parameters.AddWithValue("@xml",xml);
            await cmd.ExecuteNonQueryAsync(ct);
        }

        // Copies the found manifestation to other rows of the key that still have none, so all
        // rows for one key agree.
        if(!string.IsNullOrWhiteSpace(chave)&&!string.IsNullOrWhiteSpace(manifestacaoExistente))
        {
            await using var cmd=cn.CreateCommand();
            cmd.Transaction=tx;
            cmd.CommandText="""
                UPDATE tb_dfe_documentos
                SET manifestacao=@m,
                    atualizado_em=NOW()
                WHERE cnpj_dest=@c
                  AND chave_nfe=@ch
                  AND (manifestacao IS NULL OR TRIM(manifestacao)='')
                """;
            cmd.Parameters.AddWithValue("@m",manifestacaoExistente);
            cmd.Parameters.AddWithValue("@c",cnpj);
            cmd.Parameters.AddWithValue("@ch",chave);
            await cmd.ExecuteNonQueryAsync(ct);
        }
        // If any step before this throws, the transaction is disposed without a commit and its
        // changes are rolled back.
        await tx.CommitAsync(ct);
    }

    /// <summary>
    /// Waits on the given connection for the per-CNPJ document write lock, and throws if it is not
    /// granted. The returned DFeSyncLock shares that connection, so callers declare it after the
    /// connection, which makes it disposed first.
    /// </summary>
    private static async Task<DFeSyncLock> LockDocumentCompanyAsync(
        MySqlConnection cn,
        string cnpj,
        CancellationToken ct)
    {
        var name = "vallaza_dfe_doc_" + cnpj;
        await using var cmd = cn.CreateCommand();
        // Waits up to 15 seconds; 1 means the lock was granted.
        cmd.CommandText = "SELECT GET_LOCK(@name, 15)";
        cmd.Parameters.AddWithValue("@name", name);
        var ok = Convert.ToInt32(await cmd.ExecuteScalarAsync(ct) ?? 0) == 1;
        if (!ok) throw new InvalidOperationException("Gravação de documentos DF-e em andamento. Tente novamente em instantes.");
        return new DFeSyncLock(cn, name);
    }
    /// <summary>
    /// Stores a document fetched by key outside NSU distribution. It updates the best row for the
    /// key and schema, or creates one without an NSU when none exists, under the same lock and
    /// transaction scheme as UpsertDocumentAsync. The manifestation is read before any change so
    /// that a new row inherits it.
    /// </summary>
    public async Task UpdatePointDocumentByKeyAsync(string cnpj,string? schema,string xml,string chave,string? numero,string? serie,string? cnpjEmit,string? nome,DateTime? emissao,decimal? valor,string? situacao,string? caminho,bool completo,CancellationToken ct)
    {
        await using var cn = await OpenAsync(ct);
        await using var documentLock = await LockDocumentCompanyAsync(cn, cnpj, ct);
        await using var tx = await cn.BeginTransactionAsync(ct);
        string? manifestacaoExistente=null;
        await using(var buscaManifestacao=cn.CreateCommand())
        {
            buscaManifestacao.Transaction=tx;
            buscaManifestacao.CommandText="SELECT manifestacao FROM tb_dfe_documentos WHERE cnpj_dest=@c AND chave_nfe=@ch AND manifestacao IS NOT NULL AND TRIM(manifestacao)<>'' ORDER BY atualizado_em DESC,id DESC LIMIT 1";
            buscaManifestacao.Parameters.AddWithValue("@c",cnpj);
            buscaManifestacao.Parameters.AddWithValue("@ch",chave);
            if(await buscaManifestacao.ExecuteScalarAsync(ct) is {} valorManifestacao&&valorManifestacao is not DBNull)
                manifestacaoExistente=Convert.ToString(valorManifestacao);
        }
        long? id=null;
        await using(var buscaDocumento=cn.CreateCommand())
        {
            buscaDocumento.Transaction=tx;
            // Prefers a row that already has an NSU, then the most recent one, so data from a
            // point query lands on the distribution row when there is one.
            buscaDocumento.CommandText="""
                SELECT id
                FROM tb_dfe_documentos
                WHERE cnpj_dest=@c
                  AND chave_nfe=@ch
                  AND schema_xml=@s
                ORDER BY
                  CASE WHEN nsu IS NOT NULL THEN 0 ELSE 1 END,
                  atualizado_em DESC,
                  id DESC
                LIMIT 1
                """;
            buscaDocumento.Parameters.AddWithValue("@c",cnpj);
            buscaDocumento.Parameters.AddWithValue("@ch",chave);
            buscaDocumento.Parameters.AddWithValue("@s",schema);
            if(await buscaDocumento.ExecuteScalarAsync(ct) is {} valorId
               &&valorId is not DBNull)
                id=Convert.ToInt64(valorId);
        }
        // When no row matches, inserts a skeleton row with a NULL nsu; several such rows can
        // coexist because unique keys accept repeated NULLs. The UPDATE below fills in the rest.
        if(id is null)
        {
            await using var ins=cn.CreateCommand();
            ins.Transaction=tx;
            ins.CommandText="INSERT INTO tb_dfe_documentos(cnpj_dest,nsu,schema_xml,chave_nfe,recebido_em,atualizado_em) VALUES(@c,NULL,@s,@ch,NOW(),NOW())";
            ins.Parameters.AddWithValue("@c",cnpj);
            ins.Parameters.AddWithValue("@s",schema);
            ins.Parameters.AddWithValue("@ch",chave);
            await ins.ExecuteNonQueryAsync(ct);
            // LastInsertedId gives the AUTO_INCREMENT id of the row just inserted on this
            // connection.
            id=ins.LastInsertedId;
        }

        await using(var cmd=cn.CreateCommand())
        {
            cmd.Transaction=tx;
            // Uses the same merge rules as the upsert: nulls keep stored values, xml and schema
            // are replaced, a blank manifestation is filled, and xml_disponivel is never lowered.
            // The extra cnpj_dest and chave_nfe conditions confine the update to the row found for
            // this key.
            cmd.CommandText="""
                UPDATE tb_dfe_documentos
                SET schema_xml=@s,
                    manifestacao=CASE WHEN manifestacao IS NULL OR TRIM(manifestacao)='' THEN @man ELSE manifestacao END,
                    numero_nfe=COALESCE(@num,numero_nfe),
                    serie=COALESCE(@ser,serie),
                    cnpj_emit=COALESCE(@ce,cnpj_emit),
                    nome_emit=COALESCE(@nome,nome_emit),
                    emissao=COALESCE(@emi,emissao),
                    valor=COALESCE(@v,valor),
                    situacao=COALESCE(@sit,situacao),
                    xml_disponivel=GREATEST(xml_disponivel,@xd),
                    caminho_xml=COALESCE(@cam,caminho_xml),
                    xml=@xml,
                    atualizado_em=NOW()
                WHERE id=@id
                  AND cnpj_dest=@c
                  AND chave_nfe=@ch
                """;
            cmd.Parameters.AddWithValue("@s",schema);
            cmd.Parameters.AddWithValue("@man",manifestacaoExistente??(object)DBNull.Value);
            cmd.Parameters.AddWithValue("@num",numero??(object)DBNull.Value);
            cmd.Parameters.AddWithValue("@ser",serie??(object)DBNull.Value);
            cmd.Parameters.AddWithValue("@ce",cnpjEmit??(object)DBNull.Value);
            cmd.Parameters.AddWithValue("@nome",nome??(object)DBNull.Value);
            cmd.Parameters.AddWithValue("@emi",emissao??(object)DBNull.Value);
            cmd.Parameters.AddWithValue("@v",valor??(object)DBNull.Value);
            cmd.Parameters.AddWithValue("@sit",situacao??(object)DBNull.Value);
            cmd.Parameters.AddWithValue("@xd",completo);
            cmd.Parameters.AddWithValue("@cam",caminho??(object)DBNull.Value);
            cmd.Parameters.AddWithValue("@xml",xml);
            cmd.Parameters.AddWithValue("@id",id.Value);
            cmd.Parameters.AddWithValue("@c",cnpj);
            cmd.Parameters.AddWithValue("@ch",chave);
            await cmd.ExecuteNonQueryAsync(ct);
        }
        await tx.CommitAsync(ct);
    }

    /// <summary>
    /// Returns the newest event for this key and type with cstat 135 or 136, built with true as the
    /// final argument, or null when there is none. Events with other codes are stored too but never
    /// returned here.
    /// </summary>
    public async Task<DFeManifestacaoResult?> GetManifestacaoAceitaAsync(string cnpj, string chave, int tipoEvento, CancellationToken ct)
    {
        await using var cn = await OpenAsync(ct);
        await using var cmd = cn.CreateCommand();
        cmd.CommandText = """
            SELECT cstat, motivo, protocolo
            FROM tb_dfe_eventos
            WHERE cnpj_dest=@cnpj AND chave_nfe=@chave AND tipo_evento=@tipo
              AND cstat IN (135,136)
            ORDER BY id DESC LIMIT 1
            """;
        cmd.Parameters.AddWithValue("@cnpj", cnpj);
        cmd.Parameters.AddWithValue("@chave", chave);
        cmd.Parameters.AddWithValue("@tipo", tipoEvento);
        await using var rs = await cmd.ExecuteReaderAsync(ct);
        if (!await rs.ReadAsync(ct)) return null;
        // NULL columns get fallback values: cstat 135, a fixed message, and an empty protocol.
        var cstat = rs.IsDBNull(0) ? 135 : Convert.ToInt32(rs.GetValue(0));
        var motivo = rs.IsDBNull(1) ? "Evento registrado" : rs.GetString(1);
        var protocolo = rs.IsDBNull(2) ? "" : rs.GetString(2);
        return new DFeManifestacaoResult(cstat, motivo, protocolo, chave, true);
    }

    /// <summary>
    /// Records a manifestation event reply and, when it was accepted, marks the key's documents
    /// with its description. Both happen in one transaction under the document lock.
    /// </summary>
    public async Task SaveEventAsync(string cnpj, string chave, int tipo, string desc, string? just, int cstat, string motivo, string? protocolo, string xml, bool aceito, CancellationToken ct)
    {
        await using var cn = await OpenAsync(ct);
        await using var documentLock = await LockDocumentCompanyAsync(cn, cnpj, ct);
        await using var tx = await cn.BeginTransactionAsync(ct);
        // The event row is inserted whether or not the event was accepted, so tb_dfe_eventos keeps
        // every attempt with its cstat and returned XML.
        await using (var cmd = cn.CreateCommand())
        {
            cmd.Transaction = tx;
            cmd.CommandText = """
                INSERT INTO tb_dfe_eventos
                (cnpj_dest,chave_nfe,tipo_evento,descricao,justificativa,cstat,motivo,protocolo,xml_retorno,criado_em)
                VALUES
                (@c,@ch,@t,@d,@j,@s,@m,@p,@x,NOW())
                """;
            cmd.Parameters.AddWithValue("@c", cnpj);
            cmd.Parameters.AddWithValue("@ch", chave);
            cmd.Parameters.AddWithValue("@t", tipo);
            cmd.Parameters.AddWithValue("@d", desc);
            cmd.Parameters.AddWithValue("@j", just ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("@s", cstat);
            cmd.Parameters.AddWithValue("@m", motivo);
            cmd.Parameters.AddWithValue("@p", protocolo ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("@x", xml);
            await cmd.ExecuteNonQueryAsync(ct);
        }
        // Unlike the document upserts, this overwrites manifestacao on every row of the key, even
        // a non-blank one, so the latest accepted event wins.
        if (aceito)
        {
            await using var cmd = cn.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = """
                UPDATE tb_dfe_documentos
                SET manifestacao=@d,
                    atualizado_em=NOW()
                WHERE cnpj_dest=@c
                  AND chave_nfe=@ch
                """;
            cmd.Parameters.AddWithValue("@d", desc);
            cmd.Parameters.AddWithValue("@c", cnpj);
            cmd.Parameters.AddWithValue("@ch", chave);
            await cmd.ExecuteNonQueryAsync(ct);
        }
        await tx.CommitAsync(ct);
    }

    /// <summary>
    /// Writes one row to tb_dfe_logs. Any failure, including a missing MySQL configuration or a
    /// cancellation, is swallowed so that logging never breaks the calling operation; a lost entry
    /// goes unreported.
    /// </summary>
    public async Task LogAsync(string op, string? chave, bool ok, string msg, CancellationToken ct)
    {
        try
        {
            await using var cn = await OpenAsync(ct);
            await using var cmd = cn.CreateCommand();
            cmd.CommandText = "INSERT INTO tb_dfe_logs(operacao,chave_nfe,sucesso,mensagem,criado_em) VALUES(@o,@c,@s,@m,NOW())";
            cmd.Parameters.AddWithValue("@o", op);
            cmd.Parameters.AddWithValue("@c", chave ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("@s", ok);
            cmd.Parameters.AddWithValue("@m", msg);
            await cmd.ExecuteNonQueryAsync(ct);
        }
        catch { }
    }
}
