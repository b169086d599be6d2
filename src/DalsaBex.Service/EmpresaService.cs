/*
 * Resolves the company's legal name and digit-only CNPJ, and the MySQL connection settings used
 * for backups, from one of two sources chosen by the install mode. In OPEN mode both come from the
 * settings loaded through OpenConfigService. Otherwise MySQL credentials are read from the first
 * row of tblCaminhoBe in an Access .mdb file whose path is the DalsaBex:CaminhoConfiguracaoMySql
 * setting. ObterEmpresaAsync then connects to MySQL and reads one row of `dados da empresa`,
 * asking ObterCampoOrdenacaoEmpresaAsync for a column to order by. Missing settings, empty results
 * and caught exceptions are logged and yield null instead of an exception.
 */
using System.Data.OleDb;
using System.IO.Compression;
using System.Net.Http.Headers;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using Microsoft.Extensions.Options;
using MySqlConnector;

namespace DalsaBex.Service
{
    /// <summary>
    /// System.Data.OleDb, used to read the .mdb file, is only supported on Windows.
    /// </summary>
    [SupportedOSPlatform("windows")]

    public class EmpresaService
    {
        private readonly ILogger<EmpresaService> _logger;
        private readonly IConfiguration _configuration;
        private readonly ModoInstalacaoService _modoService;
        private readonly OpenConfigService _openConfigService;

        public EmpresaService(
            ILogger<EmpresaService> logger,
            IConfiguration configuration,
            ModoInstalacaoService modoService,
            OpenConfigService openConfigService)
        {
            _logger = logger;
            _configuration = configuration;
            _modoService = modoService;
            _openConfigService = openConfigService;
        }

        /// <summary>
        /// Checks run in order: OPEN settings, or else config path, file existence, the .mdb row,
        /// the MySQL connection, the company row and finally a non-blank CNPJ; the first check that
        /// fails returns null.
        /// </summary>
        public async Task<EmpresaInfo?> ObterEmpresaAsync()
        {
            if (_modoService.EhOpen)
            {
                var cfg = await _openConfigService.CarregarAsync();
                // In OPEN mode a blank CNPJ means the company has not been registered yet.
                // Non-digits are stripped, so "12.345.678/0001-90" becomes "12345678000190"; the
                // name is passed through without trimming.
                if (cfg is null || string.IsNullOrWhiteSpace(cfg.Cnpj))
                {
                    _logger.LogInformation("Modo OPEN aguardando cadastro da empresa.");
                    return null;
                }
                return new EmpresaInfo
                {
                    Razao = cfg.RazaoSocial,
                    Cnpj = new string(cfg.Cnpj.Where(char.IsDigit).ToArray())
                };
            }

            // Same key that ObterConfiguracaoMySqlAsync reads, so both methods use the same .mdb
            // file.
            var caminhoArquivoMdb = _configuration["DalsaBex:CaminhoConfiguracaoMySql"];

            if (string.IsNullOrWhiteSpace(caminhoArquivoMdb))
            {
                _logger.LogError("Caminho do arquivo db_mysql.mdb não configurado.");
                return null;
            }

            if (!File.Exists(caminhoArquivoMdb))
            {
                _logger.LogError(
                    "Arquivo de configuração MySQL não encontrado: {Arquivo}",
                    caminhoArquivoMdb);

                return null;
            }

            try
            {
                var connectionStringMdb =
                    $"Provider=Microsoft.Jet.OLEDB.4.0;Data Source={caminhoArquivoMdb};";

                await using var conexaoMdb = new OleDbConnection(connectionStringMdb);
                await conexaoMdb.OpenAsync();

                // TOP 1 with no ORDER BY reads whichever row Access returns first, so only one
                // credentials row is ever used.
                const string sqlMdb = """
                SELECT TOP 1
                    StrPasswd,
                    StrUser,
                    StrServer,
                    StrDB,
                    StrPort,
                    VersaoODBC
                FROM tblCaminhoBe
                """;

                await using var comandoMdb = new OleDbCommand(sqlMdb, conexaoMdb);
                await using var leitor = await comandoMdb.ExecuteReaderAsync();

                if (!await leitor.ReadAsync())
                {
                    _logger.LogWarning(
                        "Nenhuma configuração MySQL foi encontrada em tblCaminhoBe.");

                    return null;
                }

                // A database NULL comes back as DBNull, whose ToString gives "", so the ??
                // defaults apply only to a real null. A NULL port therefore becomes "", which
                // fails the parse below.
                var senha = leitor["StrPasswd"]?.ToString() ?? "";
                var usuario = leitor["StrUser"]?.ToString() ?? "";
                var servidor = leitor["StrServer"]?.ToString() ?? "";
                var banco = leitor["StrDB"]?.ToString() ?? "";
                var portaTexto = leitor["StrPort"]?.ToString() ?? "3306";

                // Any port text that is not an unsigned integer falls back to 3306: "3307" gives
                // 3307, while "", "abc" and "-1" give 3306.
                uint porta = 3306;
                if (uint.TryParse(portaTexto, out var portaConvertida))
                {
                    porta = portaConvertida;
                }

                _logger.LogInformation(
                    "Configuração MySQL localizada.");

                // The short timeouts (5 s to connect, 10 s per command) make an unreachable server
                // fail fast into the MySqlException handler.
                var builder = new MySqlConnectionStringBuilder
                {
                    Server = servidor,
                    UserID = usuario,
                    Password = senha,
                    Database = banco,
                    Port = porta,
                    ConnectionTimeout = 5,
                    DefaultCommandTimeout = 10
                };

                await using var conexaoMySql =
                    new MySqlConnection(builder.ConnectionString);

                await conexaoMySql.OpenAsync();

                _logger.LogInformation(
                    "Conexão com MySQL realizada com sucesso.");

                // An ordering column makes "the first company" the same row on every call. Without
                // one, LIMIT 1 may return any row.
                var campoOrdenacao = await ObterCampoOrdenacaoEmpresaAsync(conexaoMySql);

                string sqlEmpresa;

                if (!string.IsNullOrWhiteSpace(campoOrdenacao))
                {
                    // Doubling backticks escapes the name inside a backtick-quoted identifier, so
                    // a column named a`b is written as `a``b`.
                    var campoSeguro = campoOrdenacao.Replace("`", "``");

                    sqlEmpresa = $"""
                    SELECT Razao, CNPJ
                    FROM `dados da empresa`
                    ORDER BY `{campoSeguro}` ASC
                    LIMIT 1
                    """;

                    _logger.LogInformation(
                        "Primeira empresa será localizada ordenando pelo campo {Campo}.",
                        campoOrdenacao);
                }
                else
                {
                    // Without ORDER BY the server may return any row, so the chosen company is not
                    // guaranteed to be stable.
                    sqlEmpresa = """
                    SELECT Razao, CNPJ
                    FROM `dados da empresa`
                    LIMIT 1
                    """;

                    _logger.LogInformation(
                        "A tabela `dados da empresa` não possui chave primária nem campo AUTO_INCREMENT. Será utilizado o primeiro registro disponível.");
                }

                await using var comandoEmpresa =
                    new MySqlCommand(sqlEmpresa, conexaoMySql);

                await using var empresa =
                    await comandoEmpresa.ExecuteReaderAsync();

                if (!await empresa.ReadAsync())
                {
                    _logger.LogWarning(
                        "Nenhuma empresa cadastrada foi encontrada.");

                    return null;
                }

                // Both values are trimmed; a NULL column becomes "" through DBNull.ToString.
                var razao = empresa["Razao"]?.ToString()?.Trim() ?? "";

                var cnpj =
                    empresa["CNPJ"]?.ToString()?.Trim() ?? "";

                // A row with a name but no CNPJ counts as missing, so the method returns null.
                if (string.IsNullOrWhiteSpace(cnpj))
                {
                    _logger.LogWarning(
                        "A primeira empresa cadastrada não possui CNPJ.");

                    return null;
                }

                // The blank check runs before digit filtering, so a CNPJ made only of punctuation,
                // such as "./-", passes it and yields an empty string.
                var cnpjSomenteNumeros =
                    new string(cnpj.Where(char.IsDigit).ToArray());

                _logger.LogInformation(
                    "Empresa localizada: {Razao}",
                    razao);

                _logger.LogInformation(
                    "CNPJ da empresa: {Cnpj}",
                    cnpjSomenteNumeros);

                return new EmpresaInfo
                {
                    Razao = razao,
                    Cnpj = cnpjSomenteNumeros
                };
            }
            catch (MySqlException ex)
            {
                // MySQL failures log only the server error number and message. Everything else,
                // including OleDb errors from the .mdb step, goes to the general handler with the
                // full exception.
                _logger.LogError(
                    "Não foi possível conectar ou consultar o MySQL. Código: {Codigo}. Erro: {Erro}",
                    ex.Number,
                    ex.Message);

                return null;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Erro ao obter os dados da empresa.");
                return null;
            }
        }

        /// <summary>
        /// Returns the first primary-key column, or else the first AUTO_INCREMENT column, or else
        /// null. DATABASE() is the connection's default schema, which is the StrDB value. For a
        /// composite key only the column with the lowest ORDINAL_POSITION is used.
        /// </summary>
        private async Task<string?> ObterCampoOrdenacaoEmpresaAsync(MySqlConnection conexaoMySql)
        {
            const string sqlPk = """
                SELECT COLUMN_NAME
                FROM information_schema.KEY_COLUMN_USAGE
                WHERE TABLE_SCHEMA = DATABASE()
                  AND TABLE_NAME = @Tabela
                  AND CONSTRAINT_NAME = 'PRIMARY'
                ORDER BY ORDINAL_POSITION
                LIMIT 1
                """;

            await using (var comandoPk = new MySqlCommand(sqlPk, conexaoMySql))
            {
                // The table name is compared as a value against TABLE_NAME, so it is passed as a
                // parameter and needs no backtick quoting despite its spaces.
                comandoPk.Parameters.AddWithValue("@Tabela", "dados da empresa");

                // ExecuteScalarAsync gives null when no row matches, so a table without a primary
                // key falls through to the AUTO_INCREMENT lookup.
                var pk = await comandoPk.ExecuteScalarAsync();
                var campo = pk?.ToString()?.Trim();

                if (!string.IsNullOrWhiteSpace(campo))
                {
                    _logger.LogInformation(
                        "Chave primária da tabela `dados da empresa` identificada automaticamente: {Campo}.",
                        campo);

                    return campo;
                }
            }

            // EXTRA holds column attributes as text, so LIKE matches auto_increment even when
            // other attributes sit beside it.
            const string sqlAutoIncrement = """
                SELECT COLUMN_NAME
                FROM information_schema.COLUMNS
                WHERE TABLE_SCHEMA = DATABASE()
                  AND TABLE_NAME = @Tabela
                  AND EXTRA LIKE '%auto_increment%'
                ORDER BY ORDINAL_POSITION
                LIMIT 1
                """;

            await using (var comandoAuto = new MySqlCommand(sqlAutoIncrement, conexaoMySql))
            {
                comandoAuto.Parameters.AddWithValue("@Tabela", "dados da empresa");

                var auto = await comandoAuto.ExecuteScalarAsync();
                var campo = auto?.ToString()?.Trim();

                if (!string.IsNullOrWhiteSpace(campo))
                {
                    _logger.LogInformation(
                        "Campo AUTO_INCREMENT da tabela `dados da empresa` identificado automaticamente: {Campo}.",
                        campo);

                    return campo;
                }
            }

            // Null tells ObterEmpresaAsync to use the unordered LIMIT 1 query.
            return null;
        }

        /// <summary>
        /// Builds the connection settings for backups without opening a MySQL connection. In the
        /// .mdb branch server, user and database must be non-blank, but the password may be empty.
        /// </summary>
        public async Task<MySqlBackupConfig?> ObterConfiguracaoMySqlAsync()
        {
            if (_modoService.EhOpen)
            {
                var cfg = await _openConfigService.CarregarAsync();
                // Only MYSQL or MARIADB, in any letter case, count as a MySQL-type database here;
                // any other type returns null.
                if (cfg is null || (!cfg.TipoBanco.Equals("MYSQL", StringComparison.OrdinalIgnoreCase) &&
                                    !cfg.TipoBanco.Equals("MARIADB", StringComparison.OrdinalIgnoreCase)))
                {
                    return null;
                }
                // The password comes from DesprotegerSenha rather than straight from the loaded
                // settings. Math.Max keeps the port at least 1 before the uint cast, so 0 or -5
                // become 1 instead of -5 wrapping to 4294967291. This branch does not apply the
                // blank-field check used for the .mdb source.
                return new MySqlBackupConfig
                {
                    Servidor = cfg.Servidor,
                    Usuario = cfg.Usuario,
                    Senha = _openConfigService.DesprotegerSenha(cfg),
                    Banco = cfg.Banco,
                    Porta = (uint)Math.Max(1, cfg.Porta)
                };
            }

            var caminhoArquivoMdb = _configuration["DalsaBex:CaminhoConfiguracaoMySql"];

            if (string.IsNullOrWhiteSpace(caminhoArquivoMdb))
            {
                _logger.LogError("Caminho do arquivo db_mysql.mdb não configurado.");
                return null;
            }

            if (!File.Exists(caminhoArquivoMdb))
            {
                _logger.LogError(
                    "Arquivo de configuração MySQL não encontrado: {Arquivo}",
                    caminhoArquivoMdb);

                return null;
            }

            try
            {
                var connectionStringMdb =
                    $"Provider=Microsoft.Jet.OLEDB.4.0;Data Source={caminhoArquivoMdb};";

                await using var conexaoMdb = new OleDbConnection(connectionStringMdb);
                await conexaoMdb.OpenAsync();

                // Same credentials lookup as ObterEmpresaAsync, without the VersaoODBC column.
                const string sqlMdb = """
                SELECT TOP 1
                    StrPasswd,
                    StrUser,
                    StrServer,
                    StrDB,
                    StrPort
                FROM tblCaminhoBe
                """;

                await using var comandoMdb = new OleDbCommand(sqlMdb, conexaoMdb);
                await using var leitor = await comandoMdb.ExecuteReaderAsync();

                if (!await leitor.ReadAsync())
                {
                    _logger.LogWarning(
                        "Nenhuma configuração MySQL foi encontrada em tblCaminhoBe.");

                    return null;
                }

                var senha = leitor["StrPasswd"]?.ToString() ?? "";
                var usuario = leitor["StrUser"]?.ToString() ?? "";
                var servidor = leitor["StrServer"]?.ToString() ?? "";
                var banco = leitor["StrDB"]?.ToString() ?? "";
                var portaTexto = leitor["StrPort"]?.ToString() ?? "3306";

                uint porta = 3306;

                // Same parse and fallback as ObterEmpresaAsync: non-numeric or negative text keeps
                // port 3306.
                if (uint.TryParse(portaTexto, out var portaConvertida))
                {
                    porta = portaConvertida;
                }

                // A backup needs a host, a login and a database name. A blank password is allowed
                // and passed on as "".
                if (string.IsNullOrWhiteSpace(servidor) ||
                    string.IsNullOrWhiteSpace(usuario) ||
                    string.IsNullOrWhiteSpace(banco))
                {
                    _logger.LogWarning(
                        "Configuração MySQL incompleta para geração de backup.");

                    return null;
                }

                return new MySqlBackupConfig
                {
                    Servidor = servidor,
                    Usuario = usuario,
                    Senha = senha,
                    Banco = banco,
                    Porta = porta
                };
            }
            catch (Exception ex)
            {
                // No MySQL connection is opened here, so a single handler logs any .mdb or
                // provider failure with its full exception.
                _logger.LogError(
                    ex,
                    "Erro ao obter a configuração MySQL para backup.");

                return null;
            }
        }
    }
}
