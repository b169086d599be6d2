// Stand-in dos web services da NF-e da SEFAZ (Ambiente Nacional, SOAP 1.2), conforme os manuais públicos da NF-e:
// NFeDistribuicaoDFe (nfeDistDFeInteresse: distNSU, consNSU, consChNFe) e NFeRecepcaoEvento4 (manifestação do
// destinatário). As NF-e são entregues por um teste (POST /_teste/sefaz/nfe com o XML procNFe); cada uma é distribuída ao
// seu destinatário como resNFe até uma ciência / confirmação ser aceita; então o procNFe completo recebe um novo NSU.
using System.IO.Compression;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace DalsaBex.Stubs.Server;

/// <summary>
/// Serves the two SOAP endpoints from an in-memory Estado that a test fills through /sefaz/nfe,
/// touching it only inside lock (st). Adicionar numbers each recipient's documents 1, 2, 3 and so
/// on, and an accepted ciência or confirmação appends the full procNFe under a new NSU once.
/// Distribution answers gzip and Base64-encode each document into a docZip. The time of each 137 is
/// kept per CNPJ, so a repeat distNSU with nothing new gets 656 while st.EsperaSefaz lasts.
/// </summary>
public static class Sefaz
{
    static readonly XNamespace Nfe = "http://www.portalfiscal.inf.br/nfe";
    static XElement E(string nome, params object?[] c) => new(Nfe + nome, c);
    static string Agora => DateTimeOffset.Now.ToString("yyyy-MM-ddTHH:mm:sszzz");
    static string? V(XElement? e, string nome) => e?.Descendants().FirstOrDefault(x => x.Name.LocalName == nome)?.Value.Trim();
    static async Task<XDocument?> Ler(HttpRequest r)
    {
        try { return XDocument.Parse(await new StreamReader(r.Body).ReadToEndAsync(), LoadOptions.PreserveWhitespace); } catch (XmlException) { return null; }
    }

    static IResult Soap(string wrapper, XElement ret) => Results.Text("<?xml version=\"1.0\" encoding=\"utf-8\"?><soap12:Envelope xmlns:soap12=\"http://www.w3.org/2003/05/soap-envelope\"><soap12:Body>"
        + wrapper.Replace("{}", ret.ToString(SaveOptions.DisableFormatting)) + "</soap12:Body></soap12:Envelope>", "application/soap+xml; charset=utf-8");

    public static bool ChaveValida(string ch)
    {
        if (ch.Length != 44 || !ch.All(char.IsAsciiDigit)) return false;
        int soma = 0, peso = 2;
        for (var i = 42; i >= 0; i--, peso = peso == 9 ? 2 : peso + 1) soma += (ch[i] - '0') * peso;
        var dv = 11 - soma % 11;
        return (dv >= 10 ? 0 : dv) == ch[43] - '0';
    }

    static long Adicionar(Estado st, string cnpj, string schema, string xml, string chave)
    {
        if (!st.Dfe.TryGetValue(cnpj, out var l)) st.Dfe[cnpj] = l = new();
        l.Add(new DfeDoc((l.Count > 0 ? l[^1].Nsu : 0) + 1, schema, xml, chave));
        return l[^1].Nsu;
    }

    public static void Map(WebApplication app, RouteGroupBuilder teste, Estado st)
    {
        teste.MapPost("/sefaz/nfe", async (HttpRequest r, string? cnpj) =>
        {
            var proc = await Ler(r);
            var inf = proc?.Descendants().FirstOrDefault(x => x.Name.LocalName == "infNFe");
            var prot = proc?.Descendants().FirstOrDefault(x => x.Name.LocalName == "infProt");
            var emit = inf?.Elements().FirstOrDefault(x => x.Name.LocalName == "emit");
            var ch = V(prot, "chNFe") ?? "";
            var dest = Util.Digitos(cnpj ?? V(inf?.Elements().FirstOrDefault(x => x.Name.LocalName == "dest"), "CNPJ"));
            if (!ChaveValida(ch) || dest.Length != 14) return Results.BadRequest("procNFe sem protNFe com chave válida ou sem CNPJ do destinatário.");
            var res = E("resNFe", new XAttribute("versao", "1.01"), E("chNFe", ch), E("CNPJ", V(emit, "CNPJ") ?? ch[6..20]), E("xNome", V(emit, "xNome")),
                E("IE", V(emit, "IE")), E("dhEmi", V(inf, "dhEmi")), E("tpNF", V(inf, "tpNF")), E("vNF", V(inf, "vNF")), E("digVal", V(prot, "digVal")),
                E("dhRecbto", V(prot, "dhRecbto")), E("nProt", V(prot, "nProt")), E("cSitNFe", "1"));
            lock (st)
            {
                if (!st.NFes.TryAdd(ch, new NFe { Dest = dest, Proc = proc!.Root!.ToString(SaveOptions.DisableFormatting) })) return Results.Conflict("NF-e já dada.");
                return Results.Json(new { ok = true, chave = ch, cnpj = dest, nsu = Adicionar(st, dest, "resNFe_v1.01.xsd", res.ToString(SaveOptions.DisableFormatting), ch) });
            }
        });

        app.MapPost("/NFeDistribuicaoDFe/NFeDistribuicaoDFe.asmx", async (HttpRequest r) =>
        {
            var dist = (await Ler(r))?.Descendants(Nfe + "distDFeInt").FirstOrDefault();
            var cnpj = Util.Digitos(V(dist, "CNPJ") ?? V(dist, "CPF"));
            IResult Ret(int cStat, string motivo, long ult, long max, params DfeDoc[] docs) => Soap(
                "<nfeDistDFeInteresseResponse xmlns=\"http://www.portalfiscal.inf.br/nfe/wsdl/NFeDistribuicaoDFe\"><nfeDistDFeInteresseResult>{}</nfeDistDFeInteresseResult></nfeDistDFeInteresseResponse>",
                E("retDistDFeInt", new XAttribute("versao", "1.01"), E("tpAmb", V(dist, "tpAmb") ?? "2"), E("verAplic", "STUB_AN"), E("cStat", cStat), E("xMotivo", motivo),
                    E("dhResp", Agora), E("ultNSU", ult.ToString("D15")), E("maxNSU", max.ToString("D15")), docs.Length == 0 ? null
                    : E("loteDistDFeInt", docs.Select(d => E("docZip", new XAttribute("NSU", d.Nsu.ToString("D15")), new XAttribute("schema", d.Schema), Zip(d.Xml))))));
            if (dist is null || cnpj.Length is not (11 or 14)) return Ret(215, "Rejeição: Falha no schema XML", 0, 0);
            lock (st)
            {
                var lista = st.Dfe.GetValueOrDefault(cnpj) ?? new();
                var max = lista.Count > 0 ? lista[^1].Nsu : 0;
                if (dist.Element(Nfe + "distNSU") is { } dn)
                {
                    var ult = Math.Min(max, long.TryParse(V(dn, "ultNSU"), out var u) ? u : 0);
                    var docs = lista.Where(d => d.Nsu > ult).Take(50).ToArray();
                    if (docs.Length > 0) return Ret(138, "Documento localizado", docs[^1].Nsu, max, docs);
                    // Depois de um 137, perguntar de novo dentro da espera (SefazEsperaMinutos) sem nada novo é "consumo indevido".
                    if (st.Dfe137.TryGetValue(cnpj, out var t) && DateTime.Now - t < st.EsperaSefaz)
                        return Ret(656, "Rejeição: Consumo Indevido (Deverá ser aguardado 1 hora para efetuar nova solicitação caso não existam mais documentos a serem pesquisados. Tente após 1 hora)", ult, max);
                    st.Dfe137[cnpj] = DateTime.Now;
                    return Ret(137, "Nenhum documento localizado", ult, max);
                }
                var ch = V(dist.Element(Nfe + "consChNFe"), "chNFe");
                if (ch != null && !ChaveValida(ch)) return Ret(236, "Rejeição: Chave de Acesso inválida", 0, max);
                var nsu = V(dist.Element(Nfe + "consNSU"), "NSU");
                if (ch is null && nsu is null) return Ret(215, "Rejeição: Falha no schema XML", 0, max);
                var doc = lista.LastOrDefault(d => ch != null ? d.Chave == ch : d.Nsu == (long.TryParse(nsu, out var n) ? n : -1));
                return doc is null ? Ret(137, "Nenhum documento localizado", max, max) : Ret(138, "Documento localizado", max, max, doc);
            }
        });

        app.MapPost("/NFeRecepcaoEvento4/NFeRecepcaoEvento4.asmx", async (HttpRequest r) =>
        {
            var env = (await Ler(r))?.Descendants(Nfe + "envEvento").FirstOrDefault();
            var eventos = env?.Elements(Nfe + "evento").ToList() ?? new();
            var ok = eventos.Count is > 0 and <= 20;
            return Soap("<nfeResultMsg xmlns=\"http://www.portalfiscal.inf.br/nfe/wsdl/NFeRecepcaoEvento4\">{}</nfeResultMsg>",
                E("retEnvEvento", new XAttribute("versao", "1.00"), E("idLote", V(env, "idLote") ?? "0"), E("tpAmb", V(env, "tpAmb") ?? "2"), E("verAplic", "STUB_AN"),
                    E("cOrgao", "91"), E("cStat", ok ? 128 : 215), E("xMotivo", ok ? "Lote de Evento Processado" : "Rejeição: Falha no schema XML"),
                    ok ? eventos.Select(ev => Evento(st, ev)) : null));
        });
    }

    static string Zip(string xml)
    {
        using var ms = new MemoryStream();
        using (var gz = new GZipStream(ms, CompressionLevel.Optimal)) gz.Write(Encoding.UTF8.GetBytes(xml));
        return Convert.ToBase64String(ms.ToArray());
    }

    static XElement Evento(Estado st, XElement ev)
    {
        var inf = ev.Element(Nfe + "infEvento");
        string ch = V(inf, "chNFe") ?? "", tp = V(inf, "tpEvento") ?? "", seq = V(inf, "nSeqEvento") ?? "1", cnpj = Util.Digitos(V(inf, "CNPJ") ?? V(inf, "CPF"));
        var xEvento = tp switch { "210200" => "Confirmacao da Operacao", "210210" => "Ciencia da Operacao", "210220" => "Desconhecimento da Operacao", "210240" => "Operacao nao Realizada", _ => "" };
        (int CStat, string Motivo, string? Prot) r;
        lock (st)
        {
            r = Assinatura(ev.ToString(SaveOptions.DisableFormatting), inf?.Attribute("Id")?.Value ?? "", cnpj) is { } falha ? (falha.Item1, falha.Item2, null)
                : xEvento.Length == 0 ? (490, "Rejeição: Tipo de evento não permitido", null)
                : !ChaveValida(ch) ? (236, "Rejeição: Chave de Acesso inválida (dígito verificador)", null)
                : !st.NFes.TryGetValue(ch, out var nfe) || nfe.Dest != cnpj ? (217, "Rejeição: NF-e não consta na base de dados da SEFAZ para o destinatário", null)
                : !st.Eventos.Add($"{ch}|{tp}|{int.Parse("0" + seq)}") ? (573, "Rejeição: Duplicidade de evento", null)
                : (135, "Evento registrado e vinculado a NF-e", "9" + DateTime.Now.ToString("yy") + (++st.Seq).ToString("D12"));
            if (r.CStat == 135 && tp is "210200" or "210210" && !st.NFes[ch].Liberada)
            {
                st.NFes[ch].Liberada = true;
                Adicionar(st, cnpj, "procNFe_v4.00.xsd", st.NFes[ch].Proc, ch);
            }
        }
        return E("retEvento", new XAttribute("versao", "1.00"), E("infEvento", E("tpAmb", V(inf, "tpAmb") ?? "2"), E("verAplic", "STUB_AN"), E("cOrgao", "91"),
            E("cStat", r.CStat), E("xMotivo", r.Motivo), E("chNFe", ch), E("tpEvento", tp), E("xEvento", xEvento), E("nSeqEvento", seq),
            E("CNPJDest", cnpj), E("dhRegEvento", Agora), r.Prot is null ? null : E("nProt", r.Prot)));
    }

    // A XML-DSig do evento: uma referência a #Id, RSA sobre o certificado no KeyInfo, cujo subject contém o CNPJ base do autor.
    static (int, string)? Assinatura(string eventoXml, string id, string cnpj)
    {
        try
        {
            var doc = new XmlDocument { PreserveWhitespace = true };
            doc.LoadXml(eventoXml);
            if (doc.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl) is not { Count: 1 } sigs) return (297, "Rejeição: Assinatura ausente");
            var sx = new SignedXml(doc);
            sx.LoadXml((XmlElement)sigs[0]!);
            if (id.Length == 0 || sx.SignedInfo?.References.Count != 1 || ((Reference)sx.SignedInfo.References[0]!).Uri != "#" + id) return (297, "Rejeição: Referência da assinatura difere do Id do evento");
            var cert = sx.KeyInfo.OfType<KeyInfoX509Data>().SelectMany(k => k.Certificates?.OfType<X509Certificate2>() ?? []).FirstOrDefault();
            // CheckSignature with verifySignatureOnly true checks only the RSA signature against
            // the certificate in KeyInfo. It does not check the certificate's chain, validity
            // dates or revocation, which the national service also validates.
            if (cert is null || !sx.CheckSignature(cert, true)) return (297, "Rejeição: Assinatura difere do calculado");
            if (cnpj.Length != 14 || !Util.Digitos(cert.Subject).Contains(cnpj[..8])) return (213, "Rejeição: CNPJ-Base do Autor difere do CNPJ-Base do Certificado Digital");
            return null;
        }
        catch (Exception ex) when (ex is XmlException or System.Security.Cryptography.CryptographicException) { return (297, "Rejeição: Assinatura inválida: " + ex.Message); }
    }
}
