/*
 * Installation identity read from the encrypted file to authenticate API requests.
 */
namespace DalsaBex.App;

internal sealed class InstalacaoAppInfo
{
    public string InstalacaoId { get; set; } = "";
    public string TokenInstalacao { get; set; } = "";
    public DateTime CriadoEm { get; set; }
}
