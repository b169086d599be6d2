// Stand-in do pacote Microsoft.Data.SqlClient (SqlConnectionStringBuilder e SqlConnection),
// compilado no DalsaBex.App fora do Windows porque nenhuma versão do pacote restaura para net48 aqui
// (depende de Microsoft.Data.SqlClient.SNI); no Windows o App usa o pacote real. Só os membros que o App chama
// (DatabaseConnectionTester, "SQL Server"); tudo é repassado ao System.Data.SqlClient do framework.
namespace Microsoft.Data.SqlClient;

public sealed class SqlConnectionStringBuilder
{
    private readonly System.Data.SqlClient.SqlConnectionStringBuilder _builder = new();

    /// <summary>
    /// These properties can only be set in this stub, while the real builder's properties can also
    /// be read back.
    /// </summary>
    public string DataSource { set => _builder.DataSource = value; }

    public string InitialCatalog { set => _builder.InitialCatalog = value; }

    public string UserID { set => _builder.UserID = value; }

    public string Password { set => _builder.Password = value; }

    public bool Encrypt { set => _builder.Encrypt = value; }

    public bool TrustServerCertificate { set => _builder.TrustServerCertificate = value; }

    public int ConnectTimeout { set => _builder.ConnectTimeout = value; }

    public string ConnectionString => _builder.ConnectionString;
}

public sealed class SqlConnection : IAsyncDisposable
{
    private readonly System.Data.SqlClient.SqlConnection _conexao;

    public SqlConnection(string connectionString)
    {
        _conexao = new System.Data.SqlClient.SqlConnection(connectionString);
    }

    public Task OpenAsync() => _conexao.OpenAsync();

    public ValueTask DisposeAsync()
    {
        _conexao.Dispose();
        return default;
    }
}
