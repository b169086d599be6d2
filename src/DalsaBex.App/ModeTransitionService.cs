/*
 * Runs at startup to detect whether the installation has switched between the marker-file mode and
 * OPEN since the last run. When it has, it deletes the local queue database, the installation
 * identity and the OPEN settings so they are rebuilt for the new mode. A machine-wide named mutex
 * serializes the check across processes, and the last seen mode is kept in modo.dat. Installs
 * without that file have their previous mode inferred from which data files exist. Any failure is
 * swallowed, so the application still opens.
 */
namespace DalsaBex.App;

public static class ModeTransitionService
{
    /// <summary>
    /// The Global prefix makes the mutex visible across every session on the machine, not only the
    /// current one.
    /// </summary>
    private const string MutexName = @"Global\DalsaBex_ModeTransition_v1";

    private static readonly string PastaBase =
        Path.Combine(
            Environment.GetFolderPath(
                Environment.SpecialFolder.CommonApplicationData),
            "VallaZa",
            "DalsaBex");

    private static readonly string ArquivoModo =
        Path.Combine(PastaBase, "modo.dat");

    private static readonly string ArquivoFila =
        Path.Combine(PastaBase, "dalsabex.db");

    private static readonly string ArquivoInstalacao =
        Path.Combine(PastaBase, "instalacao.dat");

    private static readonly string ArquivoOpen =
        Path.Combine(PastaBase, "openconfig.json");

    public static void VerificarEAplicar()
    {
        Directory.CreateDirectory(PastaBase);

        using var mutex = new Mutex(false, MutexName);
        var adquirido = false;

        try
        {
            try
            {
                // Waits at most 15 seconds. If another process still holds the mutex, the method
                // returns without checking or recording anything.
                adquirido = mutex.WaitOne(TimeSpan.FromSeconds(15));
            }
            catch (AbandonedMutexException)
            {
                // An abandoned mutex means the previous owner exited without releasing it. The
                // wait still grants ownership, so this process goes on and must release it.
                adquirido = true;
            }

            if (!adquirido)
                return;

            var atual = DetectarModoAtual();
            var anterior = LerModoGravado();

            if (anterior is null)
            {
                // With no valid modo.dat, the previous mode is inferred from legacy files. If none
                // are found, this is treated as a fresh install and only the current mode is
                // recorded.
                anterior = InferirModoLegado(atual);

                if (anterior is null)
                {
                    GravarModo(atual);
                    return;
                }
            }

            if (string.Equals(
                anterior,
                atual,
                StringComparison.OrdinalIgnoreCase))
            {
                // Rewriting also normalizes the stored text to the uppercase form that
                // LerModoGravado expects.
                GravarModo(atual);
                return;
            }

            // The reset happens before the new mode is recorded. If a deletion throws, modo.dat
            // still holds the old mode and the next startup retries the reset.
            ResetarIdentidadeLocal(anterior, atual);
            GravarModo(atual);
        }
        catch
        {
            // Não impedimos a abertura da aplicação se a transição falhar.
        }
        finally
        {
            // Release only when ownership was obtained, because ReleaseMutex throws when the
            // calling thread does not own the mutex.
            if (adquirido)
                mutex.ReleaseMutex();
        }
    }

    private static string DetectarModoAtual()
    {
        return File.Exists(ModoInstalacaoService.ArquivoIdentificacaoVallaZa)
            ? "VALLAZA"
            : "OPEN";
    }

    private static string? LerModoGravado()
    {
        if (!File.Exists(ArquivoModo))
            return null;

        // Example: a file holding " open" plus a newline becomes OPEN. Any other content yields
        // null and falls through to inference.
        var conteudo = File.ReadAllText(ArquivoModo).Trim().ToUpperInvariant();

        return conteudo is "VALLAZA" or "OPEN"
            ? conteudo
            : null;
    }

    private static string? InferirModoLegado(string atual)
    {
        // Se não há marcador e já existe configuração Open, o usuário estava em OPEN.
        if (File.Exists(ArquivoOpen))
            return "OPEN";

        // Se não existe configuração Open, mas há fila ou identidade, o modo anterior era VALLAZA.
        if (File.Exists(ArquivoInstalacao) || File.Exists(ArquivoFila))
            return "VALLAZA";

        return null;
    }

    private static void ResetarIdentidadeLocal(
        string anterior,
        string atual)
    {
        // The -wal and -shm files are SQLite's write-ahead log and shared-memory companions.
        // Removing them with the database keeps stale log pages from being applied to a new
        // database.
        ExcluirSeExistir(ArquivoFila);
        ExcluirSeExistir(ArquivoFila + "-wal");
        ExcluirSeExistir(ArquivoFila + "-shm");
        ExcluirSeExistir(ArquivoInstalacao);
        ExcluirSeExistir(ArquivoOpen);

        RegistrarEvento(
            $"Alteração de modo detectada: {anterior} -> {atual}. " +
            "Fila, identidade da instalação e cadastro Open anterior foram reiniciados. " +
            "Backups locais, config.json e cloud.json foram preservados.");
    }

    private static void ExcluirSeExistir(string arquivo)
    {
        if (File.Exists(arquivo))
            File.Delete(arquivo);
    }

    private static void GravarModo(string modo)
    {
        // Writing a temporary file and then moving it over the target means a reader sees either
        // the old or the new content, never a partial write.
        var tmp = ArquivoModo + ".tmp";

        File.WriteAllText(tmp, modo);
        File.Move(tmp, ArquivoModo, true);
    }

    private static void RegistrarEvento(string mensagem)
    {
        try
        {
            File.AppendAllText(
                Path.Combine(PastaBase, "modo.log"),
                $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} - {mensagem}{Environment.NewLine}");
        }
        catch
        {
            // Log é secundário.
        }
    }
}
