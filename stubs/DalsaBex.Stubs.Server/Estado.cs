// Estado em memória do servidor stand-in (o Program.cs diz o que ele substitui). Protegido por lock(Estado).
using System.Text.Json.Nodes;

namespace DalsaBex.Stubs.Server;

public sealed class Estado(string pasta, long limiteGratuito, TimeSpan esperaSefaz)
{
    public readonly string Pasta = pasta;
    public readonly long LimiteGratuito = limiteGratuito;
    public readonly TimeSpan EsperaSefaz = esperaSefaz;
    public long Seq;
    public readonly Dictionary<string, Inst> Insts = new();
    public readonly Dictionary<string, Conta> Contas = new();
    public readonly List<Food99Evento> Food99Fila = new();
    public readonly Dictionary<string, List<DfeDoc>> Dfe = new();      // CNPJ interessado -> documentos na ordem do NSU
    public readonly Dictionary<string, DateTime> Dfe137 = new();       // CNPJ -> quando um distNSU recebeu 137 pela última vez
    public readonly Dictionary<string, NFe> NFes = new();              // chNFe -> NF-e entregue por um teste
    public readonly HashSet<string> Eventos = new();                   // chNFe|tpEvento|nSeqEvento aceitos
    public readonly Dictionary<string, string> IfoodCodigos = new();   // authorizationCode -> verifier
    public readonly Dictionary<string, DateTime> IfoodTokens = new();  // accessToken -> expiração
    public readonly HashSet<string> IfoodRefresh = new();
    public readonly Dictionary<string, JsonNode> IfoodPedidos = new();
    public readonly List<JsonObject> IfoodEventos = new();             // ainda sem acknowledgment
    public readonly HashSet<string> Food99Lojas = new();               // app_shop_id autorizado por um teste
    public readonly Dictionary<string, (string Loja, DateTime Expira)> Food99Tokens = new();
    public readonly Dictionary<string, JsonNode> Food99Pedidos = new();
}

public sealed class Inst { public string Id = "", Token = "", Cnpj = "", Status = "PENDENTE"; }

public sealed class Conta
{
    public string Plano = "GRATUITO"; // o plano gratuito, não pago; só /_teste/plano define um pago
    public long Limite;
    public readonly Dictionary<string, Arq> Arquivos = new();
    public readonly List<Notif> Notificacoes = new();
    public long Usado => Arquivos.Values.Sum(a => a.Tamanho);
}

public sealed record Arq(string Nome, long Tamanho, DateTime Data, string Sha256, string Caminho);
public sealed class Notif { public long Id; public string Titulo = "", Mensagem = "", Nivel = "INFO"; public bool Lida; }
public sealed record DfeDoc(long Nsu, string Schema, string Xml, string Chave);
public sealed class NFe { public string Dest = "", Proc = ""; public bool Liberada; } // Liberada: após ciência / confirmação

public sealed record Food99Evento(long Id, string Chave, string Tipo, string OrderId, JsonNode Payload, long Timestamp)
{
    public object Json() => new { id = Id.ToString(), type = Tipo, order_id = OrderId, payload = Payload, timestamp = Timestamp };
}

public static class Util
{
    public static string Digitos(string? s) => new((s ?? "").Where(char.IsAsciiDigit).ToArray());
    public static string Token() => Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
}
