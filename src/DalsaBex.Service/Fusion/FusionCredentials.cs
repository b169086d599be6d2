/*
 * Returns a fixed id and secret pair per platform, chosen by mode: 0 selects the first pair, and
 * every other value, including negatives, selects the second.
 */
using Microsoft.Data.Sqlite;

namespace DalsaBex.Service.Fusion;

internal static class FusionCredentials
{
    public static (string Id, string Secret) Ifood(int modo)
        => modo == 0
            ? (
                "IFOOD_CLIENT_ID_MODO_0",
                "IFOOD_CLIENT_SECRET_MODO_0")
            : (
                "IFOOD_CLIENT_ID_MODO_1",
                "IFOOD_CLIENT_SECRET_MODO_1");

    public static (string Id, string Secret) Food99(int modo)
        => modo == 0
            ? ("FOOD99_APP_ID_MODO_0", "FOOD99_APP_SECRET_MODO_0")
            : ("FOOD99_APP_ID_MODO_1", "FOOD99_APP_SECRET_MODO_1");
}
