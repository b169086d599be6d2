/*
 * Derives the installation mode from whether one fixed identification file exists, checking the
 * disk on every call. Any other state counts as Open.
 */
namespace DalsaBex.App;

public enum ModoDalsaBex
{
    VallaZa,
    Open
}

public sealed class ModoInstalacaoService
{
    public const string ArquivoIdentificacaoVallaZa = @"C:\VallaZa\db_mysql.mdb";

    public ModoDalsaBex Detectar()
    {
        return File.Exists(ArquivoIdentificacaoVallaZa)
            ? ModoDalsaBex.VallaZa
            : ModoDalsaBex.Open;
    }

    public bool EhVallaZa => Detectar() == ModoDalsaBex.VallaZa;

    public bool EhOpen => !EhVallaZa;
}
