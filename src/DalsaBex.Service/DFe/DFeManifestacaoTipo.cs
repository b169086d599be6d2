namespace DalsaBex.Service.DFe;

/// <summary>Eventos de Manifestação do Destinatário enviados à SEFAZ.</summary>
public enum DFeManifestacaoTipo
{
    /// <summary>
    /// Member order fixes the underlying values 0 to 3, so reordering changes them.
    /// </summary>
    Ciencia,
    Confirmacao,
    Desconhecimento,
    OperacaoNaoRealizada
}
