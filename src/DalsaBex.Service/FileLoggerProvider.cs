using System.Text;
using Microsoft.Extensions.Logging;

namespace DalsaBex.Service;

/// <summary>
/// Grava o log do serviço em CommonApplicationData\VallaZa\DalsaBex\Logs:
/// dalsabex-yyyyMMdd.log e, para as categorias do Fusion, fusion-yyyyMMdd.log. O monitor do cloud.txt
/// (CloudCommandWorker) fica no namespace do Fusion, mas vai para o log do serviço, onde o App mostra os comandos DF-e.
/// Linha: "yyyy-MM-dd HH:mm:ss.fff [Nivel] Categoria: mensagem", exceção nas linhas seguintes.
/// </summary>
public sealed class FileLoggerProvider : ILoggerProvider
{
    private const string PrefixoFusion = "DalsaBex.Service.Fusion";

    /// <summary>
    /// The command monitor sits under the Fusion namespace but is routed to the service log.
    /// Renaming or moving CloudCommandWorker changes this value and therefore the routing.
    /// </summary>
    private static readonly string CategoriaComandosCloud = typeof(Fusion.CloudCommandWorker).FullName!;

    private readonly object _trava = new();

    private readonly string _pastaLogs = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "VallaZa",
        "DalsaBex",
        "Logs");

    public ILogger CreateLogger(string categoryName)
    {
        return new FileLogger(this, categoryName);
    }

    public void Dispose()
    {
    }

    private void Escrever(string categoria, LogLevel nivel, string mensagem, Exception? erro)
    {
        var agora = DateTime.Now;

        // Ordinal prefix match, so nested Fusion namespaces also go to fusion-*.log. The file name
        // uses the local date, so lines on either side of midnight land in different files.
        var nomeArquivo = categoria.StartsWith(PrefixoFusion, StringComparison.Ordinal) && categoria != CategoriaComandosCloud
            ? $"fusion-{agora:yyyyMMdd}.log"
            : $"dalsabex-{agora:yyyyMMdd}.log";

        var texto = new StringBuilder()
            .Append(agora.ToString("yyyy-MM-dd HH:mm:ss.fff"))
            .Append(" [").Append(nivel).Append("] ")
            .Append(categoria).Append(": ")
            .Append(mensagem)
            .Append(Environment.NewLine);

        if (erro is not null)
        {
            texto.Append(erro).Append(Environment.NewLine);
        }

        // Encoding happens before the lock so the locked section covers only directory creation
        // and the write.
        var bytes = Encoding.UTF8.GetBytes(texto.ToString());

        // One lock per provider instance, so lines written from different threads never interleave
        // inside a file.
        lock (_trava)
        {
            try
            {
                Directory.CreateDirectory(_pastaLogs);

                // Aberto a cada linha e compartilhado: o App acompanha o arquivo enquanto ele cresce.
                using var arquivo = new FileStream(
                    Path.Combine(_pastaLogs, nomeArquivo),
                    FileMode.Append,
                    FileAccess.Write,
                    FileShare.ReadWrite | FileShare.Delete);

                arquivo.Write(bytes, 0, bytes.Length);
            }
            catch
            {
                // Falha no log não pode derrubar o serviço.
            }
        }
    }

    private sealed class FileLogger : ILogger
    {
        private readonly FileLoggerProvider _provider;
        private readonly string _categoria;

        public FileLogger(FileLoggerProvider provider, string categoria)
        {
            _provider = provider;
            _categoria = categoria;
        }

        public IDisposable? BeginScope<TState>(TState state) where TState : notnull
        {
            return null;
        }

        public bool IsEnabled(LogLevel logLevel)
        {
            // Every level except None is written; any level filtering comes from the logging
            // configuration.
            return logLevel != LogLevel.None;
        }

        public void Log<TState>(
            LogLevel logLevel,
            EventId eventId,
            TState state,
            Exception? exception,
            Func<TState, Exception?, string> formatter)
        {
            if (!IsEnabled(logLevel))
                return;

            _provider.Escrever(_categoria, logLevel, formatter(state, exception), exception);
        }
    }
}
