/*
 * Stores the current OPEN settings as a single row in the local SQLite file dalsabex.db, the same
 * file ModeTransitionService deletes on a mode change. Each save creates the table if needed and
 * upserts row Id 1, so the table holds at most one row and the latest save wins. Booleans are
 * stored as 0 or 1, SenhaProtegida is not written, and AtualizadoEm records the local time of the
 * save as text.
 */
using Microsoft.Data.Sqlite;

namespace DalsaBex.App;

public sealed class OpenLocalRepository
{
    private readonly string _arquivoBanco;

    public OpenLocalRepository()
    {
        var pasta = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "VallaZa",
            "DalsaBex");

        // The folder is created up front so that opening the connection can create the database
        // file there.
        Directory.CreateDirectory(pasta);

        _arquivoBanco = Path.Combine(pasta, "dalsabex.db");
    }

    public async Task SalvarAsync(OpenConfig config, string statusCloud)
    {
        // Each save opens a new connection, and SQLite creates the file on first open.
        using var cn = new SqliteConnection(
            $"Data Source={_arquivoBanco}");

        await cn.OpenAsync();

        using var cmd = cn.CreateCommand();

        // Both statements run in one command. CREATE is a no-op once the table exists, and the
        // CHECK on Id together with the fixed value 1 limits the table to one row. ON CONFLICT(Id)
        // turns a later save into an update of every column from excluded, the row that failed to
        // insert. Origem is written as the literal OPEN in both paths, so config.Origem is never
        // stored.
        cmd.CommandText = """
        CREATE TABLE IF NOT EXISTS OpenEmpresa
        (
            Id INTEGER PRIMARY KEY CHECK (Id = 1),
            RazaoSocial TEXT NOT NULL,
            Cnpj TEXT NOT NULL,
            Origem TEXT NOT NULL,
            PlanoMb INTEGER NOT NULL,
            TipoBanco TEXT NOT NULL,
            Servidor TEXT NULL,
            Porta INTEGER NOT NULL,
            Banco TEXT NULL,
            Usuario TEXT NULL,
            ArquivoBanco TEXT NULL,
            ExecutavelBackup TEXT NULL,
            PastaBackup TEXT NOT NULL,
            BackupBancoAutomatico INTEGER NOT NULL,
            IntervaloHorasBanco INTEGER NOT NULL,
            ArmazenaXml INTEGER NOT NULL,
            PastaXml TEXT NULL,
            ProcurarXmlSubpastas INTEGER NOT NULL,
            IncluirNFe INTEGER NOT NULL,
            IncluirNFCe INTEGER NOT NULL,
            BackupXmlAutomatico INTEGER NOT NULL,
            IntervaloHorasXml INTEGER NOT NULL,
            StatusCloud TEXT NULL,
            AtualizadoEm TEXT NOT NULL
        );

        INSERT INTO OpenEmpresa
        (
            Id, RazaoSocial, Cnpj, Origem, PlanoMb,
            TipoBanco, Servidor, Porta, Banco, Usuario,
            ArquivoBanco, ExecutavelBackup, PastaBackup,
            BackupBancoAutomatico, IntervaloHorasBanco,
            ArmazenaXml, PastaXml, ProcurarXmlSubpastas,
            IncluirNFe, IncluirNFCe, BackupXmlAutomatico,
            IntervaloHorasXml, StatusCloud, AtualizadoEm
        )
        VALUES
        (
            1, $razao, $cnpj, 'OPEN', $plano,
            $tipo, $servidor, $porta, $banco, $usuario,
            $arquivo, $executavel, $pastaBackup,
            $backupBanco, $intervaloBanco,
            $armazenaXml, $pastaXml, $subpastas,
            $nfe, $nfce, $backupXml,
            $intervaloXml, $status, $agora
        )
        ON CONFLICT(Id) DO UPDATE SET
            RazaoSocial = excluded.RazaoSocial,
            Cnpj = excluded.Cnpj,
            Origem = 'OPEN',
            PlanoMb = excluded.PlanoMb,
            TipoBanco = excluded.TipoBanco,
            Servidor = excluded.Servidor,
            Porta = excluded.Porta,
            Banco = excluded.Banco,
            Usuario = excluded.Usuario,
            ArquivoBanco = excluded.ArquivoBanco,
            ExecutavelBackup = excluded.ExecutavelBackup,
            PastaBackup = excluded.PastaBackup,
            BackupBancoAutomatico = excluded.BackupBancoAutomatico,
            IntervaloHorasBanco = excluded.IntervaloHorasBanco,
            ArmazenaXml = excluded.ArmazenaXml,
            PastaXml = excluded.PastaXml,
            ProcurarXmlSubpastas = excluded.ProcurarXmlSubpastas,
            IncluirNFe = excluded.IncluirNFe,
            IncluirNFCe = excluded.IncluirNFCe,
            BackupXmlAutomatico = excluded.BackupXmlAutomatico,
            IntervaloHorasXml = excluded.IntervaloHorasXml,
            StatusCloud = excluded.StatusCloud,
            AtualizadoEm = excluded.AtualizadoEm;
        """;

        // Parameters bind by name, so their order need not match the column list. Values are taken
        // from config as given, with no normalization here.
        cmd.Parameters.AddWithValue("$razao", config.RazaoSocial);
        cmd.Parameters.AddWithValue("$cnpj", config.Cnpj);
        cmd.Parameters.AddWithValue("$plano", config.PlanoMb);

        cmd.Parameters.AddWithValue("$tipo", config.TipoBanco);
        cmd.Parameters.AddWithValue("$servidor", config.Servidor);
        cmd.Parameters.AddWithValue("$porta", config.Porta);
        cmd.Parameters.AddWithValue("$banco", config.Banco);
        cmd.Parameters.AddWithValue("$usuario", config.Usuario);
        cmd.Parameters.AddWithValue("$arquivo", config.ArquivoBanco);
        cmd.Parameters.AddWithValue("$executavel", config.ExecutavelBackup);
        cmd.Parameters.AddWithValue("$pastaBackup", config.PastaBackup);
        // Booleans map to 1 or 0 to fit the INTEGER columns.
        cmd.Parameters.AddWithValue("$backupBanco", config.BackupBancoAutomatico ? 1 : 0);
        cmd.Parameters.AddWithValue("$intervaloBanco", config.IntervaloHorasBanco);
        cmd.Parameters.AddWithValue("$armazenaXml", config.ArmazenaXml ? 1 : 0);
        cmd.Parameters.AddWithValue("$pastaXml", config.PastaXml);
        cmd.Parameters.AddWithValue("$subpastas", config.ProcurarXmlSubpastas ? 1 : 0);
        cmd.Parameters.AddWithValue("$nfe", config.IncluirNFe ? 1 : 0);
        cmd.Parameters.AddWithValue("$nfce", config.IncluirNFCe ? 1 : 0);
        cmd.Parameters.AddWithValue("$backupXml", config.BackupXmlAutomatico ? 1 : 0);
        cmd.Parameters.AddWithValue("$intervaloXml", config.IntervaloHorasXml);
        // A null status is stored as an empty string rather than NULL.
        cmd.Parameters.AddWithValue("$status", statusCloud ?? "");
        // Local time in a sortable yyyy-MM-dd HH:mm:ss form, with no time zone.
        cmd.Parameters.AddWithValue(
            "$agora",
            DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));

        // Runs the schema statement and the upsert. Any SQLite error propagates to the caller.
        await cmd.ExecuteNonQueryAsync();
    }
}
