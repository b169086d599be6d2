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

// Only the type and the value: Jet binds parameters by position, so their names and sizes are not kept.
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
