/*
 * Defines the DF-e command record and its text parser, along with the configuration record and the
 * SEFAZ query result record.
 */
namespace DalsaBex.Service.DFe;

/// <summary>Representa um comando DF-e.</summary>
public sealed record DFeCommand(string Name, IReadOnlyList<string> Args)
{
    /// <summary>
    /// Name is the text before '(', and arguments are split on commas outside quotes, e.g.
    /// DFe.Consultar(a, 'b,c') gives "a" and "b,c"; text after the last ')' is ignored.
    /// </summary>
    public static bool TryParse(string text, out DFeCommand? command)
    {
        command = null;
        text = (text ?? "").Trim();
        if (!text.StartsWith("DFe.", StringComparison.OrdinalIgnoreCase)) return false;

        int open = text.IndexOf('(');
        var name = (open < 0 ? text : text[..open]).Trim();
        var args = new List<string>();

        if (open >= 0)
        {
            // With no ')' close is -1, which is below open, so the text is rejected.
            int close = text.LastIndexOf(')');
            if (close < open) return false;
            var raw = text[(open + 1)..close];
            bool quote = false;
            char quoteChar = '\0';
            var cur = new System.Text.StringBuilder();

            foreach (char c in raw)
            {
                // The quote characters themselves are dropped, and the other quote kind inside a
                // quoted span is kept literally; each argument is still trimmed, so a leading
                // space inside quotes is lost.
                if ((c == '"' || c == '\'') && (!quote || quoteChar == c))
                {
                    quote = !quote;
                    quoteChar = quote ? c : '\0';
                    continue;
                }
                if (c == ',' && !quote)
                {
                    args.Add(cur.ToString().Trim());
                    cur.Clear();
                }
                else cur.Append(c);
            }
            // "()" yields no arguments, but "(a,)" yields "a" and an empty last argument, because
            // the raw text is non-empty.
            if (cur.Length > 0 || raw.Length > 0) args.Add(cur.ToString().Trim());
        }

        command = new DFeCommand(name, args);
        return true;
    }
}

/// <summary>Configuração DF-e.</summary>
public sealed record DFeConfig(
    string Cnpj,
    string Uf,
    int CUf,
    string Ambiente,
    string PastaXml,
    string CertThumbprint);

/// <summary>Resultado de consulta/download DF-e na SEFAZ.</summary>
public sealed record DFeSefazResult(
    int CStat,
    string Motivo,
    string UltNsu,
    string MaxNsu,
    int Documentos,
    int Lotes = 1,
    string Schema = "",
    bool XmlCompleto = false,
    string Origem = "SEFAZ",
    string CaminhoXml = "");
