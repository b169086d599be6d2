/*
 * Runs text commands of the form Name(arg, ...) against DFeService and reports each outcome as
 * key=value lines in a single fixed response file. ExecuteAsync parses the text with
 * DFeCommand.TryParse and dispatches on the lower-cased name. It then passes the service result to
 * the Write overload that matches the result's type. Exceptions from the service, and unknown
 * command names, are turned into ERRO responses instead of propagating. Every response goes
 * through WriteLines, which replaces the previous file, and a semaphore lets only one command run
 * at a time.
 */
using Microsoft.Extensions.Logging;

namespace DalsaBex.Service.DFe;

public sealed class DFeCommandProcessor
{
    private const string ResponseFile = @"C:\VallaZa\dfe_retorno.txt";
    private readonly DFeService _svc;
    private readonly ILogger<DFeCommandProcessor> _log;
    /// <summary>
    /// Single-slot gate that makes ExecuteAsync calls run one at a time, so two commands never use
    /// the service or the shared response file at once.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public DFeCommandProcessor(DFeService svc, ILogger<DFeCommandProcessor> log)
    {
        _svc = svc;
        _log = log;
    }

    public async Task ExecuteAsync(string text, CancellationToken ct)
    {
        // If ct is cancelled during the wait, the exception is thrown before the try, so Release
        // is not called for a slot that was never taken.
        await _gate.WaitAsync(ct);
        try
        {
            // Taken before parsing so that even unparseable input is echoed in COMANDO, e.g.
            // "Foo(1)" gives "Foo".
            string comandoRecebido = (text ?? string.Empty).Split('(')[0].Trim();
            if (string.IsNullOrWhiteSpace(comandoRecebido)) comandoRecebido = "DFe.ComandoInvalido";

            // Fails for text not starting with "DFe." or without a ')' after the '('.
            if (!DFeCommand.TryParse(text ?? "", out var cmd) || cmd is null)
            {
                WriteError(comandoRecebido, "Comando DF-e inválido.", 0, "Comando DF-e inválido.");
                _log.LogWarning("DF-e - comando inválido recebido: {Comando}", comandoRecebido);
                return;
            }

            // Matching is case-insensitive, but responses echo cmd.Name as it was received.
            var name = cmd.Name.ToLowerInvariant();
            try
            {
                switch (name)
                {
                    case "dfe.consultar": Write(await _svc.ConsultarAsync(A(0), A(1), null, ct), cmd.Name); break;
                    // Both names share this path; the third argument is the key and is also echoed
                    // in CHAVE.
                    case "dfe.baixarxml": case "dfe.consultarchave": Write(await _svc.BaixarXmlAsync(A(0), A(1), A(2), ct), cmd.Name, A(2)); break;
                    case "dfe.consultarnsu": Write(await _svc.ConsultarNsuAsync(A(0), A(1), A(2), ct), cmd.Name); break;
                    case "dfe.ciencia": Write(await _svc.ManifestarAsync(A(0), A(1), A(2), DFeManifestacaoTipo.Ciencia, null, ct), cmd.Name); break;
                    case "dfe.confirmar": Write(await _svc.ManifestarAsync(A(0), A(1), A(2), DFeManifestacaoTipo.Confirmacao, null, ct), cmd.Name); break;
                    case "dfe.desconhecer": Write(await _svc.ManifestarAsync(A(0), A(1), A(2), DFeManifestacaoTipo.Desconhecimento, null, ct), cmd.Name); break;
                    case "dfe.naorealizada": Write(await _svc.ManifestarAsync(A(0), A(1), A(2), DFeManifestacaoTipo.OperacaoNaoRealizada, A(3), ct), cmd.Name); break;
                    // Every argument after the first two becomes a batch item.
                    case "dfe.ciencialote": Write(await _svc.ManifestarLoteAsync(A(0), A(1), cmd.Args.Skip(2), DFeManifestacaoTipo.Ciencia, null, ct), cmd.Name); break;
                    case "dfe.confirmarlote": Write(await _svc.ManifestarLoteAsync(A(0), A(1), cmd.Args.Skip(2), DFeManifestacaoTipo.Confirmacao, null, ct), cmd.Name); break;
                    case "dfe.desconhecerlote": Write(await _svc.ManifestarLoteAsync(A(0), A(1), cmd.Args.Skip(2), DFeManifestacaoTipo.Desconhecimento, null, ct), cmd.Name); break;
                    default:
                        // Caught by the general handler below, which writes an ERRO response with
                        // CSTAT=0.
                        throw new NotSupportedException("Comando DF-e não reconhecido: " + cmd.Name);
                }
            }
            catch (DFeSefazException ex)
            {
                // Carries the SEFAZ status, reason and NSU values into the error response.
                WriteError(cmd.Name, ex.Message, ex.CStat, ex.Motivo, ex.UltNsu, ex.MaxNsu);
                _log.LogWarning(ex, "DF-e - rejeição/retorno SEFAZ no comando {Command}", cmd.Name);
            }
            catch (Exception ex)
            {
                WriteError(cmd.Name, ex.Message, 0, ex.Message);
                _log.LogError(ex, "DF-e - erro no comando {Command}", cmd.Name);
            }

            // Missing positions yield "", so short argument lists reach the service as empty
            // strings instead of throwing.
            string A(int i) => cmd!.Args.Count > i ? cmd.Args[i] : "";
        }
        finally { _gate.Release(); }
    }

    private static void Write(DFeSefazResult r, string comando, string? chave = null)
    {
        bool downloadXml = comando.Equals("DFe.BaixarXML", StringComparison.OrdinalIgnoreCase) ||
                           comando.Equals("DFe.ConsultarChave", StringComparison.OrdinalIgnoreCase);

        // Only downloads can be PARCIAL, e.g. BaixarXML with Documentos=1 and XmlCompleto=false
        // gives PARCIAL, while Documentos=0 gives OK with DOCUMENTO_LOCALIZADO=NAO.
        string status = downloadXml && r.Documentos > 0 && !r.XmlCompleto ? "PARCIAL" : "OK";
        WriteLines(status, comando, r.CStat, r.Motivo, "", chave ?? "",
            $"DOCUMENTOS={r.Documentos}", $"LOTES={r.Lotes}", $"ULTNSU={Clean(r.UltNsu)}", $"MAXNSU={Clean(r.MaxNsu)}", $"SCHEMA={Clean(r.Schema)}", $"XML_COMPLETO={(r.XmlCompleto ? "SIM" : "NAO")}", $"ORIGEM={Clean(r.Origem)}", $"CAMINHO_XML={Clean(r.CaminhoXml)}", $"DOCUMENTO_LOCALIZADO={(r.Documentos > 0 ? "SIM" : "NAO")}");
    }

    private static void Write(DFeManifestacaoResult r, string comando)
    {
        WriteLines(r.Sucesso ? "OK" : "ERRO", comando, r.CStat, r.Motivo, r.Protocolo, r.Chave);
    }

    private static void Write(DFeLoteResult r, string comando)
    {
        // A batch has no single status code, so CSTAT is 0; any Erros above 0 makes the status
        // PARCIAL.
        WriteLines(r.Erros == 0 ? "OK" : "PARCIAL", comando, 0, r.Erros == 0 ? "Lote processado com sucesso." : "Lote processado com ocorrências.", "", "", $"TOTAL={r.Total}", $"SUCESSO={r.Sucesso}", $"ERROS={r.Erros}", $"DETALHES={Clean(r.Detalhes)}");
    }

    private static void WriteError(string comando, string mensagem, int cstat, string motivo, string? ultNsu = null, string? maxNsu = null)
    {
        // NSU keys carry a _RETORNADO suffix and stay empty unless a SEFAZ exception supplied
        // them.
        WriteLines("ERRO", comando, cstat, motivo, "", "", $"ULTNSU_RETORNADO={Clean(ultNsu)}", $"MAXNSU_RETORNADO={Clean(maxNsu)}", $"MENSAGEM={Clean(mensagem)}");
    }

    private static void WriteLines(string status, string comando, int cstat, string motivo, string protocolo, string chave, params string[] extras)
    {
        Directory.CreateDirectory(@"C:\VallaZa");
        // The first seven keys always appear in this order, with extras after them; DATA uses
        // local time.
        var lines = new List<string> { $"STATUS={status}", $"COMANDO={Clean(comando)}", $"CSTAT={cstat}", $"MOTIVO={Clean(motivo)}", $"PROTOCOLO={Clean(protocolo)}", $"CHAVE={Clean(chave)}", $"DATA={DateTime.Now:yyyy-MM-dd HH:mm:ss}" };
        lines.AddRange(extras);

        // Grava de forma atômica para o ByteTX nunca monitorar/ler arquivo incompleto.
        var tempFile = ResponseFile + ".tmp";
        File.WriteAllLines(tempFile, lines, System.Text.Encoding.UTF8);
        // Overwrite is true, so each response replaces the previous one.
        File.Move(tempFile, ResponseFile, true);
    }

    /// <summary>
    /// Turns line breaks into spaces so that a value cannot spill onto a line of its own and be
    /// read as another key.
    /// </summary>
    private static string Clean(string? s) => (s ?? "").Replace("\r", " ").Replace("\n", " ").Trim();
}
