/*
 * Cloud registration outcome. Ok defaults to false and LimiteBytes to 0.
 */
namespace DalsaBex.App;

public sealed class OpenCadastroResultado
{
    public bool Ok { get; set; }
    public string Status { get; set; } = "";
    public string Erro { get; set; } = "";
    public long LimiteBytes { get; set; }
}
