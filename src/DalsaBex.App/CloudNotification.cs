/*
 * One notification from the API, with level INFO when none is set.
 */
namespace DalsaBex.App;

public class CloudNotification
{
    public long Id { get; set; }

    public string Titulo { get; set; } = "";

    public string Mensagem { get; set; } = "";

    public string Nivel { get; set; } = "INFO";
}
