using System.IO.Compression;
using System.Net.Http.Headers;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using Microsoft.Extensions.Configuration;

namespace DalsaBex.Service.DFe;

/// <summary>
///     Web services da NF-e no Ambiente Nacional: NFeDistribuicaoDFe (distNSU, consNSU, consChNFe)
///     e NFeRecepcaoEvento4 (Manifestação do Destinatário), SOAP 1.2 com o certificado da empresa.
///     Retorna a resposta SOAP da SEFAZ sem interpretação.
/// </summary>
public sealed class DFeSefazClient
{
    private const string UrlDistribuicaoPadrao = "https://www1.nfe.fazenda.gov.br/NFeDistribuicaoDFe/NFeDistribuicaoDFe.asmx";
    private const string UrlRecepcaoEventoPadrao = "https://www.nfe.fazenda.gov.br/NFeRecepcaoEvento4/NFeRecepcaoEvento4.asmx";
    private const string WsdlDistribuicao = "http://www.portalfiscal.inf.br/nfe/wsdl/NFeDistribuicaoDFe";
    private const string WsdlRecepcaoEvento = "http://www.portalfiscal.inf.br/nfe/wsdl/NFeRecepcaoEvento4";
    private static readonly XNamespace Nfe = "http://www.portalfiscal.inf.br/nfe";
    private static readonly XNamespace Soap12 = "http://www.w3.org/2003/05/soap-envelope";

    private readonly DFeCertificateService _certificados;
    private readonly IConfiguration _configuration;

    public DFeSefazClient(DFeCertificateService certificados, IConfiguration configuration)
    {
        _certificados = certificados;
        _configuration = configuration;
    }

    /// <summary>
    /// A missing or empty setting falls back to the default national URL. Only a non-empty value
    /// overrides it.
    /// </summary>
    private string UrlDistribuicao => _configuration["DalsaBex:SefazDistribuicaoUrl"] is { Length: > 0 } url ? url : UrlDistribuicaoPadrao;
    private string UrlRecepcaoEvento => _configuration["DalsaBex:SefazRecepcaoEventoUrl"] is { Length: > 0 } url ? url : UrlRecepcaoEventoPadrao;

    /// <summary>distNSU a partir do ultNSU informado ou, com chave, consChNFe.</summary>
    public Task<string> DistribuirAsync(DFeConfig cfg, string ultNsu, string? chave, CancellationToken ct)
    {
        // The NSU is left-padded to 15 digits, so "123" is sent as "000000000000123". When a key
        // is given, ultNsu is ignored and consChNFe is sent instead.
        var consulta = chave is null
            ? new XElement(Nfe + "distNSU", new XElement(Nfe + "ultNSU", ultNsu.PadLeft(15, '0')))
            : new XElement(Nfe + "consChNFe", new XElement(Nfe + "chNFe", chave));
        return DistribuicaoAsync(cfg, consulta, ct);
    }

    public Task<string> ConsultarNsuAsync(DFeConfig cfg, string nsu, CancellationToken ct)
        => DistribuicaoAsync(cfg, new XElement(Nfe + "consNSU", new XElement(Nfe + "NSU", nsu.PadLeft(15, '0'))), ct);

    public Task<string> ManifestarAsync(DFeConfig cfg, string chave, DFeManifestacaoTipo tipo, string? justificativa, CancellationToken ct)
        => _certificados.ExecuteAsync(cfg, certificado =>
        {
            // The event is built and signed inside the certificate callback. The same certificate
            // that signs infEvento is also the one presented on the TLS connection.
            var envEvento = MontarEvento(cfg, chave, tipo, justificativa, certificado);
            var corpo = new XElement(XName.Get("nfeDadosMsg", WsdlRecepcaoEvento), envEvento);
            return EnviarAsync(certificado, UrlRecepcaoEvento, WsdlRecepcaoEvento + "/nfeRecepcaoEvento", corpo, ct);
        });

    /// <summary>Abre um docZip da distribuição (GZip em Base64).</summary>
    public static string UnzipDoc(string base64)
    {
        // The docZip text is Base64 of GZip data, and the decompressed bytes are read as UTF-8.
        using var entrada = new MemoryStream(Convert.FromBase64String(base64.Trim()));
        using var gzip = new GZipStream(entrada, CompressionMode.Decompress);
        using var leitor = new StreamReader(gzip, Encoding.UTF8);
        return leitor.ReadToEnd();
    }

    private Task<string> DistribuicaoAsync(DFeConfig cfg, XElement consulta, CancellationToken ct)
    {
        var distDFeInt = new XElement(Nfe + "distDFeInt",
            new XAttribute("versao", "1.01"),
            new XElement(Nfe + "tpAmb", cfg.Ambiente),
            new XElement(Nfe + "cUFAutor", cfg.CUf),
            new XElement(Nfe + "CNPJ", cfg.Cnpj),
            consulta);
        var corpo = new XElement(XName.Get("nfeDistDFeInteresse", WsdlDistribuicao),
            new XElement(XName.Get("nfeDadosMsg", WsdlDistribuicao), distDFeInt));
        return _certificados.ExecuteAsync(cfg, certificado =>
            EnviarAsync(certificado, UrlDistribuicao, WsdlDistribuicao + "/nfeDistDFeInteresse", corpo, ct));
    }

    private static async Task<string> EnviarAsync(X509Certificate2 certificado, string url, string acao, XElement corpo, CancellationToken ct)
    {
        var envelope = new XElement(Soap12 + "Envelope",
            new XAttribute(XNamespace.Xmlns + "soap12", Soap12),
            new XElement(Soap12 + "Body", corpo));

        // Each call creates its own handler and attaches the certificate manually, so every
        // request presents the company certificate. The handler and client are disposed when the
        // call ends.
        using var handler = new HttpClientHandler { ClientCertificateOptions = ClientCertificateOption.Manual };
        handler.ClientCertificates.Add(certificado);
        using var http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(60) };
        using var conteudo = new StringContent(envelope.ToString(SaveOptions.DisableFormatting), Encoding.UTF8);
        // SOAP 1.2 carries the action as a parameter of the Content-Type header rather than in a
        // separate header.
        conteudo.Headers.ContentType = MediaTypeHeaderValue.Parse($"application/soap+xml; charset=utf-8; action=\"{acao}\"");

        using var resposta = await http.PostAsync(url, conteudo, ct);
        // The body is read before the status check so that a failed call carries the SEFAZ
        // response text in the exception message.
        var texto = await resposta.Content.ReadAsStringAsync(ct);
        if (!resposta.IsSuccessStatusCode)
            throw new HttpRequestException($"SEFAZ respondeu HTTP {(int)resposta.StatusCode} em {url}: {texto}");
        return texto;
    }

    /// <summary>envEvento com um evento de Manifestação do Destinatário, infEvento assinado.</summary>
    private static XElement MontarEvento(DFeConfig cfg, string chave, DFeManifestacaoTipo tipo, string? justificativa, X509Certificate2 certificado)
    {
        // Any value not listed, including OperacaoNaoRealizada, maps to event 210240.
        var (tpEvento, descricao) = tipo switch
        {
            DFeManifestacaoTipo.Confirmacao => ("210200", "Confirmacao da Operacao"),
            DFeManifestacaoTipo.Ciencia => ("210210", "Ciencia da Operacao"),
            DFeManifestacaoTipo.Desconhecimento => ("210220", "Desconhecimento da Operacao"),
            _ => ("210240", "Operacao nao Realizada")
        };
        // The Id is "ID" + 6-digit event type + 44-digit key + "01", for 54 characters in total.
        // nSeqEvento is always 1, so every event of one type for one key gets the same Id.
        var id = "ID" + tpEvento + chave + "01";

        var detEvento = new XElement(Nfe + "detEvento", new XAttribute("versao", "1.00"), new XElement(Nfe + "descEvento", descricao));
        // Only 210240 carries xJust. A null justification becomes an empty element.
        if (tipo == DFeManifestacaoTipo.OperacaoNaoRealizada)
            detEvento.Add(new XElement(Nfe + "xJust", justificativa ?? ""));

        // idLote comes from the local clock with tenths of a second ("yyyyMMddHHmmssf"), which
        // gives 15 digits.
        var envEvento = new XElement(Nfe + "envEvento",
            new XAttribute("versao", "1.00"),
            new XElement(Nfe + "idLote", DateTime.Now.ToString("yyyyMMddHHmmssf")),
            new XElement(Nfe + "evento",
                new XAttribute("versao", "1.00"),
                new XElement(Nfe + "infEvento",
                    new XAttribute("Id", id),
                    new XElement(Nfe + "cOrgao", "91"),
                    new XElement(Nfe + "tpAmb", cfg.Ambiente),
                    new XElement(Nfe + "CNPJ", cfg.Cnpj),
                    new XElement(Nfe + "chNFe", chave),
                    new XElement(Nfe + "dhEvento", DateTimeOffset.Now.ToString("yyyy-MM-dd'T'HH:mm:sszzz")),
                    new XElement(Nfe + "tpEvento", tpEvento),
                    new XElement(Nfe + "nSeqEvento", "1"),
                    new XElement(Nfe + "verEvento", "1.00"),
                    detEvento)));

        // SignedXml needs an XmlDocument. Whitespace is preserved because the digest covers the
        // exact text, and reformatting after signing would invalidate it.
        var doc = new XmlDocument { PreserveWhitespace = true };
        doc.LoadXml(envEvento.ToString(SaveOptions.DisableFormatting));

        using var chavePrivada = certificado.GetRSAPrivateKey()
            ?? throw new InvalidOperationException("Certificado sem chave privada RSA para assinar o evento.");
        var assinatura = new SignedXml(doc) { SigningKey = chavePrivada };
        assinatura.SignedInfo!.SignatureMethod = SignedXml.XmlDsigRSASHA1Url;
        assinatura.SignedInfo.CanonicalizationMethod = SignedXml.XmlDsigC14NTransformUrl;
        // The reference points at infEvento through its Id. The enveloped transform excludes the
        // Signature element itself from the digest.
        var referencia = new Reference("#" + id) { DigestMethod = SignedXml.XmlDsigSHA1Url };
        referencia.AddTransform(new XmlDsigEnvelopedSignatureTransform());
        referencia.AddTransform(new XmlDsigC14NTransform());
        assinatura.AddReference(referencia);
        var keyInfo = new KeyInfo();
        keyInfo.AddClause(new KeyInfoX509Data(certificado));
        assinatura.KeyInfo = keyInfo;
        assinatura.ComputeSignature();

        // The Signature is appended inside evento as a sibling after infEvento, not inside the
        // signed element.
        var evento = doc.GetElementsByTagName("evento", Nfe.NamespaceName)[0]!;
        evento.AppendChild(doc.ImportNode(assinatura.GetXml(), true));
        // Whitespace is preserved on re-parse so the signed content reaches the envelope
        // unchanged.
        return XElement.Parse(doc.OuterXml, LoadOptions.PreserveWhitespace);
    }
}
