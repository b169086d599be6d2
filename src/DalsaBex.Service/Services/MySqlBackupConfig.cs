/*
 * Connection details for a MySQL server: host, user, password, database and port, which defaults
 * to MySQL's standard 3306.
 */
namespace DalsaBex.Service;

public class MySqlBackupConfig
{
    public string Servidor { get; set; } = "";

    public string Usuario { get; set; } = "";

    public string Senha { get; set; } = "";

    public string Banco { get; set; } = "";

    public uint Porta { get; set; } = 3306;
}
