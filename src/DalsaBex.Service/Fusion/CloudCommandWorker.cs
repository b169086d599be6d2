/*
 * Polls a fixed command file once per second, claims it by renaming it to a unique working name,
 * and reads the first non-blank line as the command. Text starting with "DFe." goes to the DFe
 * command processor; anything else is matched against a few case-insensitive names that act on the
 * shared FusionRuntimeState. The working file is deleted only after the command returns without
 * throwing. On failure or shutdown it is kept and logged, and at startup any leftover working
 * files are reported but not run again.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System.IO;
using System.Text;
using DalsaBex.Service.DFe;

namespace DalsaBex.Service.Fusion;

public sealed class CloudCommandWorker : BackgroundService
{
    /// <summary>
    /// Working copies are created next to this path with a ".processing." suffix, and
    /// AvisarComandosInterrompidos searches for that suffix at startup.
    /// </summary>
    private const string CommandFile = @"C:\VallaZa\cloud.txt";

    private readonly FusionRuntimeState _state;
    private readonly ILogger<CloudCommandWorker> _logger;
    private readonly DFeCommandProcessor _dfe;

    // Evita registrar o mesmo aviso de arquivo travado a cada leitura de 1 segundo.
    private DateTime _ultimoAvisoFilaUtc = DateTime.MinValue;

    public CloudCommandWorker(
        FusionRuntimeState state,
        ILogger<CloudCommandWorker> logger,
        DFeCommandProcessor dfe)
    {
        _state = state;
        _logger = logger;
        _dfe = dfe;
    }

    /// <summary>
    /// Each pass takes at most one command and awaits it fully before the one-second delay, so
    /// commands run one at a time and a slow command delays the next poll.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _logger.LogInformation(
            "CLOUD - monitor de comandos iniciado. Arquivo: {Arquivo}",
            CommandFile);

        // Start informa aqui comandos interrompidos em execuções anteriores.
        AvisarComandosInterrompidos();
        try
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                // This is declared outside the try so the catch blocks can tell a failure while
                // claiming the file (still null) from a failure while running a claimed command.
                ComandoPendente pending = null;

                try
                {
                    pending = TryTakeCommand();
                    if (pending is not null)
                    {
                        var nomeOperacao = ObterNomeOperacao(pending.Texto);

                        _logger.LogInformation(
                            "CLOUD - comando recebido: {Operacao}. Iniciando processamento.",
                            nomeOperacao);

                        // If this is cancelled by a stop, the File.Delete below is skipped and the
                        // working file stays on disk.
                        await ExecuteCommandAsync(pending.Texto, stoppingToken);

                        // Só apaga depois de execução bem-sucedida.
                        File.Delete(pending.ArquivoTrabalho);

                        _logger.LogInformation(
                            "CLOUD - comando concluido e liberado: {Operacao}.",
                            nomeOperacao);
                    }
                }
                catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
                {
                    // The filter matches only cancellation caused by the service stopping; any
                    // other cancellation falls to the general catch and the loop keeps running.
                    if (pending is not null)
                    {
                        _logger.LogWarning(
                            "CLOUD - serviço interrompido durante {Operacao}. Arquivo preservado para análise: {Arquivo}. Não reenviar automaticamente.",
                            ObterNomeOperacao(pending.Texto),
                            pending.ArquivoTrabalho);
                    }

                    // Stop é aviso operacional, não erro de aplicação.
                    return;
                }
                catch (Exception ex)
                {
                    // Errors are logged and swallowed so one bad command does not end the loop;
                    // because the original path is already free, a new cloud.txt can be claimed on
                    // the next pass.
                    if (pending is not null)
                    {
                        _logger.LogError(
                            ex,
                            "CLOUD - falha ao executar {Operacao}. Comando preservado em {Arquivo}; conferir resultado antes de reenviar.",
                            ObterNomeOperacao(pending.Texto),
                            pending.ArquivoTrabalho);
                    }
                    else
                    {
                        _logger.LogError(ex, "CLOUD - erro ao receber cloud.txt.");
                    }
                }

                // On stop this throws OperationCanceledException, which the outer catch absorbs so
                // shutdown ends quietly.
                await Task.Delay(
                    TimeSpan.FromSeconds(1),
                    stoppingToken);
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
        }
        finally
        {
            _logger.LogInformation(
                "CLOUD - monitor de comandos encerrado.");
        }
    }

    /// <summary>
    ///     Move o arquivo para um nome de trabalho antes de ler o texto, sem voltar
    ///     a ler o arquivo original como fonte do comando.
    /// </summary>
    private ComandoPendente TryTakeCommand()
    {
        if (!File.Exists(CommandFile))
            return null;

        // The name is the command path plus a timestamp to the millisecond (yyyyMMddTHHmmssfffZ)
        // plus a dashless GUID, so two claims in the same millisecond still get distinct names.
        var caminhoTrabalho = CommandFile + $".processing.{DateTime.UtcNow:yyyyMMddTHHmmssfffZ}.{Guid.NewGuid():N}";

        try
        {
            // The rename is the claim. If the writer still holds the file or access is denied, it
            // throws and the file stays in place for the next pass. A file removed between Exists
            // and Move throws FileNotFoundException, an IOException, and AvisarFilaDemorada then
            // returns because the file is gone.
            File.Move(CommandFile, caminhoTrabalho);
        }
        catch (IOException)
        {
            AvisarFilaDemorada(CommandFile);
            return null;
        }
        catch (UnauthorizedAccessException)
        {
            AvisarFilaDemorada(CommandFile);
            return null;
        }

        // Only the renamed copy is read, so later writes to the command path cannot change the
        // command being run.
        var conteudo = File.ReadAllText(caminhoTrabalho, Encoding.UTF8);

        // Only the first non-blank line is kept, trimmed: "\r\n  Abc.Run(1)  \r\nmore" yields
        // "Abc.Run(1)" and the rest is ignored.
        var texto = conteudo
            .Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(l => l.Trim())
            .FirstOrDefault(l => l.Length > 0);

        // Returning null here leaves the empty working file on disk, so it will be listed at the
        // next startup.
        if (string.IsNullOrWhiteSpace(texto))
        {
            _logger.LogWarning("CLOUD - arquivo de comando vazio. Preservado para análise: {Arquivo}", caminhoTrabalho);
            return null;
        }

        return new ComandoPendente(texto, caminhoTrabalho);
    }

    /// <summary>
    /// Warns only if the file still exists, was last written at least 15 seconds ago, and no such
    /// warning was logged in the last minute. For example, a file untouched for 20 s with the last
    /// warning 30 s ago stays silent, and it is logged once that warning is 60 s old.
    /// </summary>
    private void AvisarFilaDemorada(string caminho)
    {
        try
        {
            if (!File.Exists(caminho))
                return;

            // Só reporta arquivo antigo.
            if (DateTime.UtcNow - File.GetLastWriteTimeUtc(caminho) < TimeSpan.FromSeconds(15))
                return;

            if (DateTime.UtcNow - _ultimoAvisoFilaUtc < TimeSpan.FromMinutes(1))
                return;

            _ultimoAvisoFilaUtc = DateTime.UtcNow;

            _logger.LogWarning(
                "CLOUD - arquivo de comando existe mas não pode ser adquirido: {Arquivo}. Verificar compartilhamento, permissões ou processo que mantém o arquivo aberto.",
                caminho);
        }
        catch (IOException)
        {
            // Sondagem opcional: ignora se o arquivo sumir ou ainda estiver em uso.
        }
        catch (UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// Runs once, before the polling loop. It logs the total count of leftover working files and
    /// the names of at most the first ten. Only IO and access errors are caught here.
    /// </summary>
    private void AvisarComandosInterrompidos()
    {
        try
        {
            var pasta = Path.GetDirectoryName(CommandFile);

            if (string.IsNullOrEmpty(pasta) || !Directory.Exists(pasta))
                return;

            var padrao = Path.GetFileName(CommandFile) + ".processing.*";
            var arquivos = Directory.GetFiles(pasta, padrao);

            if (arquivos.Length == 0)
                return;

            _logger.LogWarning(
                "CLOUD - existem {Quantidade} comando(s) interrompido(s) de execução anterior na pasta {Pasta}. Confira seus resultados antes de recuperar manualmente. O serviço NÃO os reenvia automaticamente à SEFAZ.",
                arquivos.Length,
                pasta);

            foreach (var arquivo in arquivos.Take(10))
            {
                _logger.LogWarning(
                    "CLOUD - comando interrompido: {Arquivo}",
                    arquivo);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger.LogWarning(ex, "CLOUD - não foi possível verificar comandos interrompidos.");
        }
    }

    /// <summary>
    /// Returns the trimmed text before the first '(' for log messages, so "Abc.Run (1)" gives
    /// "Abc.Run". Without a parenthesis it returns the whole trimmed text.
    /// </summary>
    private static string ObterNomeOperacao(string comando)
    {
        var parenteses = comando.IndexOf('(');

        return parenteses < 0
            ? comando.Trim()
            : comando[..parenteses].Trim();
    }

    private sealed record ComandoPendente(
        string Texto,
        string ArquivoTrabalho);

    /// <summary>
    /// Text starting with "DFe." in any case is passed whole, arguments included. Other text must
    /// equal one of the three names exactly, ignoring case, so "cloud.reiniciar()" with parentheses
    /// reaches MarkUnknown.
    /// </summary>
    private async Task ExecuteCommandAsync(
        string command,
        CancellationToken ct)
    {
        if (command.StartsWith("DFe.", StringComparison.OrdinalIgnoreCase))
        {
            await _dfe.ExecuteAsync(command, ct);
            return;
        }
        switch (command.ToLowerInvariant())
        {
            case "cloud.conectarfusion":
                _state.ConnectFusion();
                break;
            case "cloud.desconectarfusion":
                _state.DisconnectFusion("Solicitado pelo VallaZa Food.");
                break;
            case "cloud.reiniciar":
                _state.MarkRestartRequested();
                _logger.LogInformation(
                    "CLOUD - solicitação de reinicialização recebida.");
                break;
            default:
                _state.MarkUnknown(command);
                break;
        }
    }
}
