using Microsoft.Data.Sqlite;
using Xunit;

namespace DalsaBex.App.Tests;

public class BackupRepositoryTests : TesteComPastaComum
{
    // As tabelas como o serviço (FilaService) as cria em dalsabex.db.
    private static void CriarBanco(bool comEmpresaAtual, params string[] insercoes)
    {
        Directory.CreateDirectory(Pasta);
        // Pooling=False makes disposing cn really close the file. A pooled connection would keep
        // dalsabex.db open after the test.
        using var cn = new SqliteConnection($"Data Source={Caminho("dalsabex.db")};Pooling=False");
        cn.Open();
        var sql = """
            CREATE TABLE Backups (Id INTEGER PRIMARY KEY AUTOINCREMENT, CaminhoArquivo TEXT NOT NULL, NomeArquivo TEXT NOT NULL,
                Cnpj TEXT NOT NULL, TamanhoBytes INTEGER NOT NULL, HashSha256 TEXT NOT NULL, Status TEXT NOT NULL,
                Tentativas INTEGER NOT NULL DEFAULT 0, CriadoEm TEXT NOT NULL, EnviadoEm TEXT NULL, UltimoErro TEXT NULL,
                UNIQUE (Cnpj, HashSha256));
            """;
        // Without EmpresaAtual the repository must still answer, as FilaAindaSemEmpresaNemBackups
        // checks. CHECK (Id = 1) keeps the table at one row.
        if (comEmpresaAtual)
            sql += "CREATE TABLE EmpresaAtual (Id INTEGER PRIMARY KEY CHECK (Id = 1), Razao TEXT NOT NULL, Cnpj TEXT NOT NULL, AtualizadoEm TEXT NOT NULL);";
        // Microsoft.Data.Sqlite runs every statement in the command text, so one ExecuteNonQuery
        // creates the tables and runs all the inserts.
        using var cmd = new SqliteCommand(sql + string.Concat(insercoes), cn);
        cmd.ExecuteNonQuery();
    }

    [Fact]
    public async Task LeEmpresaUltimoBackupFilaEPendentesDoBancoDoServico()
    {
        // Datas como o serviço grava: DateTime.Now.ToString("O").
        string Data(int dia, int minuto) => new DateTime(2026, 1, dia, 10, minuto, 0, DateTimeKind.Local).ToString("O");
        // The sizes 1048576 and 2097152 bytes are 1 and 2 MB, so row 2 is expected back with
        // TamanhoMb 2.
        CriarBanco(true,
            "INSERT INTO EmpresaAtual VALUES (1, 'Loja Teste Ltda', '12345678000190', '2026-01-01T00:00:00.0000000Z');",
            $"INSERT INTO Backups VALUES (1, '/b/DB_1.zip', 'DB_1.zip', '12345678000190', 1048576, 'AA', 'ENVIADO', 1, '{Data(1, 0)}', '{Data(1, 5)}', NULL);",
            $"INSERT INTO Backups VALUES (2, '/b/XML_2.zip', 'XML_2.zip', '12345678000190', 2097152, 'BB', 'PENDENTE', 3, '{Data(2, 0)}', NULL, 'HTTP 507');",
            $"INSERT INTO Backups VALUES (3, '/b/DB_3.zip', 'DB_3.zip', '12345678000190', 10, 'CC', 'ENVIANDO', 0, '{Data(3, 0)}', NULL, NULL);");
        var repositorio = new BackupRepository();

        Assert.Equal(("Loja Teste Ltda", "12345678000190"), await repositorio.ObterEmpresaAtualAsync());
        Assert.Equal("DB_3.zip", (await repositorio.ObterUltimoBackupAsync())!.NomeArquivo);
        // PENDENTE and ENVIANDO both count as pending and ENVIADO does not, which gives 2 of the 3
        // rows.
        Assert.Equal(2, await repositorio.ObterQuantidadePendenteAsync());

        var backups = await repositorio.ObterBackupsAsync();
        // Backups come newest first. A NULL EnviadoEm stays null, but a NULL UltimoErro comes back
        // as an empty string.
        Assert.Equal(new long[] { 3, 2, 1 }, backups.Select(b => b.Id));
        var erro = backups[1];
        Assert.Equal(("PENDENTE", 3, "HTTP 507", 2d), (erro.Status, erro.Tentativas, erro.UltimoErro, erro.TamanhoMb));
        Assert.Equal(new DateTime(2026, 1, 2, 10, 0, 0), erro.CriadoEm);
        Assert.Null(erro.EnviadoEm);
        Assert.Equal(new DateTime(2026, 1, 1, 10, 5, 0), backups[2].EnviadoEm);
        Assert.Equal("", backups[0].UltimoErro);
    }

    [Fact]
    public async Task SemBancoDoServicoNaoHaNadaParaMostrar()
    {
        var repositorio = new BackupRepository();

        Assert.False(repositorio.BancoExiste());
        Assert.Null(await repositorio.ObterEmpresaAtualAsync());
        Assert.Null(await repositorio.ObterUltimoBackupAsync());
        Assert.Empty(await repositorio.ObterBackupsAsync());
        Assert.Equal(0, await repositorio.ObterQuantidadePendenteAsync());
        // Reading must not create the database when the service has not made it yet.
        Assert.False(Existe("dalsabex.db"));
    }

    [Fact]
    public async Task FilaAindaSemEmpresaNemBackups()
    {
        CriarBanco(false);
        var repositorio = new BackupRepository();

        Assert.Null(await repositorio.ObterEmpresaAtualAsync());
        Assert.Null(await repositorio.ObterUltimoBackupAsync());
        Assert.Equal(0, await repositorio.ObterQuantidadePendenteAsync());
    }
}
