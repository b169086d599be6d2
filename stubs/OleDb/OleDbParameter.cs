// Stand-in for System.Data.OleDb parameters (Jet / Access OLE DB, Windows only), compiled into
// DalsaBex.Service only when it is not built on Windows. OleDbCommand binds them in order to the "?"s.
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

public sealed class OleDbParameter
{
    public string ParameterName { get; set; } = "";

    public OleDbType OleDbType { get; set; }

    public int Size { get; set; }

    public object? Value { get; set; }
}

public sealed class OleDbParameterCollection : List<OleDbParameter>
{
    public OleDbParameter Add(string parameterName, OleDbType oleDbType) => Add(parameterName, oleDbType, 0);

    public OleDbParameter Add(string parameterName, OleDbType oleDbType, int size)
    {
        var parametro = new OleDbParameter { ParameterName = parameterName, OleDbType = oleDbType, Size = size };
        Add(parametro);
        return parametro;
    }

    public OleDbParameter AddWithValue(string parameterName, object? value)
    {
        var parametro = new OleDbParameter { ParameterName = parameterName, Value = value };
        Add(parametro);
        return parametro;
    }
}
