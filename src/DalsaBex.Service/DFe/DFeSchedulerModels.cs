/*
 * Declares sealed records used as result and data carriers; each compares by value and supports
 * with-expressions for copies.
 */
namespace DalsaBex.Service.DFe;

public sealed record DFeManifestacaoResult(int CStat, string Motivo, string Protocolo, string Chave, bool Sucesso);

public sealed record DFeLoteResult(int Total, int Sucesso, int Erros, string Detalhes);

public sealed record DFeStoredDocument(
    string Chave,
    string Schema,
    string Xml,
    string CaminhoXml,
    bool XmlCompleto);

/// <summary>
/// LiberadoEm is nullable, so a quota may have no release time.
/// </summary>
public sealed record DFePointQuota(
    bool Permitido,
    int Usadas,
    int Limite,
    DateTime? LiberadoEm);
