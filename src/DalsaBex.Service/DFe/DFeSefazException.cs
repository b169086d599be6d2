namespace DalsaBex.Service.DFe;

/// <summary>Retorno da SEFAZ com cStat diferente do esperado para a operação.</summary>
public sealed class DFeSefazException : Exception
{
    /// <summary>
    /// The message is "cStat - motivo". The NSU values and raw response are kept so callers can
    /// resume or log without re-parsing.
    /// </summary>
    public DFeSefazException(int cstat, string motivo, string? ultNsu, string? maxNsu, string? raw)
        : base($"{cstat} - {motivo}")
    {
        CStat = cstat;
        Motivo = motivo;
        UltNsu = ultNsu;
        MaxNsu = maxNsu;
        RawResponse = raw;
    }

    public int CStat { get; }
    public string Motivo { get; }
    public string? UltNsu { get; }
    public string? MaxNsu { get; }
    public string? RawResponse { get; }
}
