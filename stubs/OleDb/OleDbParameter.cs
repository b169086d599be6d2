// Stand-in dos parâmetros do System.Data.OleDb (Jet / Access OLE DB, só Windows), compilado no
// DalsaBex.Service só quando não é compilado no Windows. O OleDbCommand os liga, na ordem, aos "?".
namespace System.Data.OleDb;

public enum OleDbType
{
    Integer = 3,
    Double = 5,
    Currency = 6,
    Date = 7,
    Boolean = 11,
    VarWChar = 202,
    LongVarWChar = 203
}

// Só o tipo e o valor: o Jet liga os parâmetros pela posição, então nomes e tamanhos não são guardados.
public sealed class OleDbParameter
{
    public OleDbType OleDbType { get; set; }

    public object? Value { get; set; }
}

public sealed class OleDbParameterCollection : List<OleDbParameter>
{
    public OleDbParameter Add(string parameterName, OleDbType oleDbType, int size = 0)
    {
        var parametro = new OleDbParameter { OleDbType = oleDbType };
        Add(parametro);
        return parametro;
    }

    public OleDbParameter AddWithValue(string parameterName, object? value)
    {
        var parametro = new OleDbParameter { Value = value };
        Add(parametro);
        return parametro;
    }
}
