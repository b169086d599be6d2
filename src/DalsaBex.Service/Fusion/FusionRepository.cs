/*
 * Reads and writes an Access database through the Jet OLE DB provider: a per-platform auth row
 * holding tokens, a log of incoming events, and orders with their customers, items, options and
 * payments. Each public method opens its own connection from the path in FusionOptions and
 * disposes it before returning, so no connection is shared across calls. Most writes bind values
 * through AddForColumn, which asks ColumnType for each column's OleDb type and size and converts
 * the value to match. Parameters are positional, so they must be added in the same order as the ?
 * marks in the SQL. ReplaceOrder swaps all of an order's rows inside one transaction, and
 * UpdateFood99Event applies logistics events to an existing order, guarding each status change
 * with the order's stored level.
 */
using System.Data.OleDb;
using System.Globalization;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace DalsaBex.Service.Fusion;

public sealed class FusionRepository
{
    private readonly ILogger<FusionRepository> _logger;
    /// <summary>
    /// Built once in the constructor, so a later change to FusionOptions.DatabasePath is not seen
    /// by this instance's connections, although DatabaseExists reads the path again on every
    /// access.
    /// </summary>
    private readonly string _connectionString;

    public FusionRepository(ILogger<FusionRepository> logger)
    {
        _logger = logger;
        _connectionString = $"Provider=Microsoft.Jet.OLEDB.4.0;Data Source={FusionOptions.DatabasePath};Persist Security Info=False;";
    }

    public bool DatabaseExists => File.Exists(FusionOptions.DatabasePath);

    /// <summary>
    /// The caller owns the returned open connection and must dispose it. Open throws if the
    /// provider is unavailable or the file cannot be opened.
    /// </summary>
    private OleDbConnection Open()
    {
        var cn = new OleDbConnection(_connectionString);
        cn.Open();
        return cn;
    }

    /// <summary>
    /// Returns true only when the file exists and a table named tb_ifood_auth of type TABLE is
    /// listed. Any exception, such as a missing provider, is logged at debug level and reported as
    /// false.
    /// </summary>
    public bool HasFusionAuthTable()
    {
        if (!DatabaseExists) return false;
        try
        {
            using var cn = Open();
            // The restriction array filters catalog, schema, table name and table type in that
            // order, and null means no filter on that position.
            var schema = cn.GetOleDbSchemaTable(System.Data.OleDb.OleDbSchemaGuid.Tables,
                new object?[] { null, null, "tb_ifood_auth", "TABLE" });
            return schema != null && schema.Rows.Count > 0;
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "FUSION - não foi possível verificar tb_ifood_auth.");
            return false;
        }
    }

    /// <summary>
    /// Returns null when the auth table is absent, when no row matches, or when reading raises an
    /// OleDbException. Other exception types still propagate to the caller.
    /// </summary>
    public FusionAuthRecord? TryGetAuth(string plataforma)
    {
        if (!HasFusionAuthTable()) return null;
        try { return GetAuth(plataforma); }
        catch (OleDbException ex)
        {
            _logger.LogWarning("FUSION - configuração de {Platform} não pôde ser lida: {Message}", plataforma, ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Does not check that the table exists, so a missing tb_ifood_auth surfaces as an exception.
    /// If several rows share the platform, TOP 1 picks one of them. Null columns map to defaults
    /// through the helpers below: text to "", ConectaERP to false, Modo to 0 and tokenexpiracao to
    /// null.
    /// </summary>
    public FusionAuthRecord? GetAuth(string plataforma)
    {
        if (!DatabaseExists) return null;
        using var cn = Open();
        using var cmd = cn.CreateCommand();
        cmd.CommandText = "SELECT TOP 1 Plataforma, ConectaERP, Modo, usercode, authorizationcode, accesstoken, refreshtoken, tokenexpiracao, authorizationcodeverifier FROM tb_ifood_auth WHERE Plataforma=?";
        // OleDb ignores the parameter name and binds by position to the single ? in the WHERE
        // clause.
        cmd.Parameters.AddWithValue("@p1", plataforma);
        using var dr = cmd.ExecuteReader();
        if (dr is null || !dr.Read()) return null;
        return new FusionAuthRecord(
            Convert.ToString(dr["Plataforma"])?.Trim() ?? "",
            ToBool(dr["ConectaERP"]),
            ToInt(dr["Modo"]),
            Text(dr["usercode"]),
            Text(dr["authorizationcode"]),
            Text(dr["accesstoken"]),
            Text(dr["refreshtoken"]),
            ToDate(dr["tokenexpiracao"]),
            Text(dr["authorizationcodeverifier"]));
    }

    /// <summary>
    /// A null or empty refresh token is stored as DBNull, which clears the previous one. A null
    /// access token is stored as an empty string. The platform is trimmed before matching, so " X "
    /// updates the row for "X". When no row matches, the method throws; when several rows match,
    /// all of them are updated.
    /// </summary>
    public void SaveTokens(string plataforma, string accessToken, string? refreshToken, DateTime expiration)
    {
        using var cn = Open();
        using var cmd = cn.CreateCommand();
        cmd.CommandText = "UPDATE tb_ifood_auth SET accesstoken=?, refreshtoken=?, tokenexpiracao=?, atualizado_em=? WHERE Plataforma=?";
        cmd.Parameters.Add("pAccessToken", OleDbType.LongVarWChar).Value = accessToken ?? string.Empty;
        cmd.Parameters.Add("pRefreshToken", OleDbType.LongVarWChar).Value = string.IsNullOrEmpty(refreshToken) ? DBNull.Value : refreshToken;
        cmd.Parameters.Add("pTokenExpiracao", OleDbType.Date).Value = expiration;
        // Local machine time, not UTC.
        cmd.Parameters.Add("pAtualizadoEm", OleDbType.Date).Value = DateTime.Now;
        cmd.Parameters.Add("pPlataforma", OleDbType.VarWChar, 255).Value = plataforma.Trim();
        var rows = cmd.ExecuteNonQuery();
        if (rows == 0)
            throw new InvalidOperationException("Nenhuma configuração encontrada para a plataforma " + plataforma + ".");
    }

    /// <summary>
    /// Writes the access token and expiry for the fixed 99FOOD row and leaves refreshtoken
    /// untouched. The affected row count is ignored, so a missing row produces no error.
    /// </summary>
    public void SaveFood99Token(string token, DateTime expiration)
    {
        using var cn = Open();
        using var cmd = cn.CreateCommand();
        cmd.CommandText = "UPDATE tb_ifood_auth SET accesstoken=?, tokenexpiracao=?, atualizado_em=? WHERE Plataforma='99FOOD'";
        cmd.Parameters.Add("pToken", OleDbType.LongVarWChar).Value = token;
        cmd.Parameters.Add("pExpiracao", OleDbType.Date).Value = expiration;
        cmd.Parameters.Add("pAtualizadoEm", OleDbType.Date).Value = DateTime.Now;
        cmd.ExecuteNonQuery();
    }

    public bool EventExists(string eventId, string plataforma)
        => Exists("tb_ifood_events", "id_evento=? AND Plataforma=?", eventId, plataforma);

    public bool OrderExists(string orderId, string plataforma)
        => Exists("tb_ifood_orders", "orderId=? AND Plataforma=?", orderId, plataforma);

    /// <summary>
    /// The table and WHERE text are placed into the SQL as given. Values bind to the ? marks in the
    /// order passed, so eventId must come before plataforma for the where strings above. Returns
    /// true when COUNT(*) is at least one.
    /// </summary>
    private bool Exists(string table, string where, params object[] values)
    {
        using var cn = Open();
        using var cmd = cn.CreateCommand();
        cmd.CommandText = "SELECT COUNT(*) FROM [" + table + "] WHERE " + where;
        foreach (var v in values) cmd.Parameters.AddWithValue("@p", v);
        return Convert.ToInt32(cmd.ExecuteScalar(), CultureInfo.InvariantCulture) > 0;
    }

    /// <summary>
    /// Returns without writing when the same event id and platform are already stored, which makes
    /// repeated delivery of an event harmless. The check and the insert run on separate
    /// connections, not inside one transaction.
    /// </summary>
    public void SaveEvent(string eventId, string orderId, string status, DateTime? createdAt, string merchantId, string rawJson, string plataforma)
    {
        if (EventExists(eventId, plataforma)) return;
        using var cn = Open();
        using var cmd = cn.CreateCommand();
        // json is bracketed in the SQL, and ColumnType maps it to LongVarWChar, so long payloads
        // are not bound as a 255-character text parameter. A null createdAt is stored as DBNull.
        cmd.CommandText = "INSERT INTO tb_ifood_events (id_evento, orderId, status, createdAt, merchantId, [json], Plataforma) VALUES (?,?,?,?,?,?,?)";
        AddForColumn(cmd, "tb_ifood_events", "id_evento", eventId);
        AddForColumn(cmd, "tb_ifood_events", "orderId", orderId);
        AddForColumn(cmd, "tb_ifood_events", "status", status);
        AddForColumn(cmd, "tb_ifood_events", "createdAt", createdAt);
        AddForColumn(cmd, "tb_ifood_events", "merchantId", merchantId);
        AddForColumn(cmd, "tb_ifood_events", "json", rawJson);
        AddForColumn(cmd, "tb_ifood_events", "Plataforma", plataforma);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Overwrites status, statusinterno and nivelstatus without comparing against the current
    /// level. If no row matches, nothing happens and no error is raised.
    /// </summary>
    public void UpdateOrderStatus(string orderId, string plataforma, string rawStatus, string internalStatus, int level)
    {
        using var cn = Open();
        using var cmd = cn.CreateCommand();
        cmd.CommandText = "UPDATE tb_ifood_orders SET status=?, statusinterno=?, nivelstatus=? WHERE orderId=? AND Plataforma=?";
        AddForColumn(cmd, "tb_ifood_orders", "status", rawStatus);
        AddForColumn(cmd, "tb_ifood_orders", "statusinterno", internalStatus);
        AddForColumn(cmd, "tb_ifood_orders", "nivelstatus", level);
        AddForColumn(cmd, "tb_ifood_orders", "orderId", orderId);
        AddForColumn(cmd, "tb_ifood_orders", "Plataforma", plataforma);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Returns false without writing when payload.data is missing or not an object, when the
    /// event's order_id is empty or differs from orderId (compared case-sensitively), when the
    /// order row is absent, or when the event type is not handled. Otherwise it returns true only
    /// if exactly one row was updated.
    /// </summary>
    public bool UpdateFood99Event(string orderId, string eventType, JsonElement ev)
    {
        if (!TryFood99PayloadData(ev, out var payload))
            return false;

        var eventOrderId = FusionJson.S(payload, "order_id");
        if (eventOrderId.Length == 0 || !eventOrderId.Equals(orderId, StringComparison.Ordinal))
            return false;

        using var cn = Open();
        long currentStatus = 0;
        int currentLevel = 0;
        using (var q = cn.CreateCommand())
        {
            q.CommandText = "SELECT status, nivelstatus FROM tb_ifood_orders WHERE orderId=? AND Plataforma='99FOOD'";
            Add(q, orderId);
            using var dr = q.ExecuteReader();
            if (!dr.Read()) return false;
            // Both columns are read as text and parsed, and null or non-numeric values become 0.
            // For example, a stored "200" gives currentStatus 200.
            currentStatus = long.TryParse(Convert.ToString(dr[0]), out var st) ? st : 0;
            currentLevel = int.TryParse(Convert.ToString(dr[1]), out var lv) ? lv : 0;
        }

        // Every handled event records its type and time, even when the guards below block the
        // status change, so the UPDATE always has at least these two columns.
        var values = new Dictionary<string, object>
        {
            ["eventoLogistico"] = eventType,
            ["dataEventoLogistico"] = DateTime.Now
        };
        // Level 99 is the value the ordercancel branch writes, so a cancelled order ignores later
        // confirm, ready, delivery and finish status changes.
        var finalizado = currentLevel == 99;

        // Matched case-insensitively, so "OrderReady" and "orderready" take the same branch.
        switch (eventType.ToLowerInvariant())
        {
            case "orderconfirm":
                // Applies only up to level 2, so an order already at level 4 is not moved back to
                // CONFIRMADO.
                if (!finalizado && currentLevel <= 2)
                {
                    values["status"] = "200";
                    values["statusinterno"] = "CONFIRMADO";
                    values["nivelstatus"] = 2;
                }
                break;
            case "orderready":
                if (!finalizado && currentLevel <= 4)
                {
                    // The raw status moves to 200 only from 0 or 100. For example, status 100 at
                    // level 2 becomes status 200, PRONTO, level 4, while status 400 at level 4
                    // keeps 400 and only gets the internal text and timestamp.
                    if (currentStatus == 0 || currentStatus == 100)
                        values["status"] = "200";
                    values["statusinterno"] = "PRONTO";
                    values["nivelstatus"] = 4;
                    values["dataPronto"] = DateTime.Now;
                }
                break;
            case "deliverystatus":
                {
                    var evento = FusionJson.L(payload, "delivery_status");
                    var name = FusionJson.S(payload, "rider_name");
                    var phone = FusionJson.S(payload, "rider_phone");
                    // With both values the driver becomes "name - phone". With only one, it is
                    // that value alone. With neither, the driver column is left unchanged.
                    if (name.Length > 0 || phone.Length > 0)
                        values["driver"] = name.Length > 0 && phone.Length > 0 ? name + " - " + phone : name + phone;
                    // Known codes replace the event label set above, and any other code gives a
                    // label with the code appended, for example "DELIVERY_STATUS_175".
                    switch (evento)
                    {
                        case 120:
                            values["eventoLogistico"] = "ASSIGNED";
                            break;
                        case 130:
                            values["eventoLogistico"] = "ARRIVED_AT_STORE";
                            break;
                        case 140:
                            values["eventoLogistico"] = "TAKEN";
                            // Codes 140 and 150 both write level 5, so the stored status decides
                            // precedence. An order already at status 500 or more is not set back
                            // to 400.
                            if (!finalizado && currentLevel <= 5 && currentStatus < 500)
                            {
                                values["status"] = "400";
                                values["statusinterno"] = "SAIU PARA ENTREGA";
                                values["nivelstatus"] = 5;
                                values["dataSaidaEntrega"] = DateTime.Now;
                            }
                            break;
                        case 150:
                            values["eventoLogistico"] = "ARRIVED_AT_CUSTOMER";
                            if (!finalizado && currentLevel <= 5 && currentStatus < 600)
                            {
                                values["status"] = "500";
                                values["statusinterno"] = "CHEGOU DESTINO";
                                values["nivelstatus"] = 5;
                            }
                            break;
                        case 160:
                            values["eventoLogistico"] = "DELIVERED";
                            if (!finalizado && currentLevel <= 6)
                            {
                                values["status"] = "600";
                                values["statusinterno"] = "FINALIZADO";
                                values["nivelstatus"] = 6;
                            }
                            break;
                        case 170: values["eventoLogistico"] = "DELIVERY_CANCELLED"; break;
                        case 180: values["eventoLogistico"] = "REASSIGNED"; break;
                        case 190: values["eventoLogistico"] = "DELIVERY_ABORTED"; break;
                        default: values["eventoLogistico"] = $"DELIVERY_STATUS_{evento}"; break;
                    }
                    break;
                }
            case "ordercancel":
                // Applies at every level except 6, including an order already at 99. The raw
                // status column is left as it was.
                if (currentLevel != 6)
                {
                    values["statusinterno"] = "CANCELADO";
                    values["nivelstatus"] = 99;
                }
                break;
            case "orderfinish":
                if (!finalizado && currentLevel <= 6)
                {
                    values["status"] = "600";
                    values["statusinterno"] = "FINALIZADO";
                    values["nivelstatus"] = 6;
                }
                break;
            // Unhandled event types return before any UPDATE is issued.
            default:
                return false;
        }

        using var cmd = cn.CreateCommand();
        // SET columns and their parameters are both produced by enumerating the same unmodified
        // dictionary, so they stay in matching order. orderId is added last to match the WHERE
        // clause.
        cmd.CommandText = "UPDATE tb_ifood_orders SET " + string.Join(",", values.Keys.Select(k => "[" + k + "]=?")) + " WHERE orderId=? AND Plataforma='99FOOD'";
        foreach (var item in values)
            AddForColumn(cmd, "tb_ifood_orders", item.Key, item.Value);
        AddForColumn(cmd, "tb_ifood_orders", "orderId", orderId);
        // If more than one row shares this orderId on the platform, all of them are updated but
        // the method still returns false.
        return cmd.ExecuteNonQuery() == 1;
    }

    /// <summary>
    /// data is assigned first because an out parameter must be set on every path. On false, callers
    /// must ignore it, since it can hold a non-object value.
    /// </summary>
    private static bool TryFood99PayloadData(JsonElement ev, out JsonElement data)
    {
        data = default;
        return ev.TryGetProperty("payload", out var payload) &&
               payload.ValueKind == JsonValueKind.Object &&
               payload.TryGetProperty("data", out data) &&
               data.ValueKind == JsonValueKind.Object;
    }

    /// <summary>
    /// order must contain an "orderId" key, or the indexer throws before any connection is opened.
    /// The passed dictionaries are inserted as they are, so each must carry its own Plataforma
    /// column to be found by later deletes. Child tables are cleared before tb_ifood_orders and
    /// refilled after it. Any failure rolls back every delete and insert and rethrows.
    /// </summary>
    public void ReplaceOrder(string plataforma, Dictionary<string, object> order, IEnumerable<Dictionary<string, object>> items, IEnumerable<Dictionary<string, object>> options, IEnumerable<Dictionary<string, object>> payments, Dictionary<string, object>? customer)
    {
        var orderId = Convert.ToString(order["orderId"]) ?? "";
        using var cn = Open();
        using var tx = cn.BeginTransaction();
        try
        {
            Delete(cn, tx, "tb_ifood_customers", orderId, plataforma);
            Delete(cn, tx, "tb_ifood_order_items_options", orderId, plataforma);
            Delete(cn, tx, "tb_ifood_order_items", orderId, plataforma);
            Delete(cn, tx, "tb_ifood_order_payments", orderId, plataforma);
            Delete(cn, tx, "tb_ifood_orders", orderId, plataforma);
            InsertDynamic(cn, tx, "tb_ifood_orders", order);
            if (customer is not null) InsertDynamic(cn, tx, "tb_ifood_customers", customer);
            foreach (var i in items) InsertDynamic(cn, tx, "tb_ifood_order_items", i);
            foreach (var o in options) InsertDynamic(cn, tx, "tb_ifood_order_items_options", o);
            foreach (var p in payments) InsertDynamic(cn, tx, "tb_ifood_order_payments", p);
            tx.Commit();
        }
        catch
        {
            tx.Rollback();
            throw;
        }
    }

    private static void Delete(OleDbConnection cn, OleDbTransaction tx, string table, string orderId, string plataforma)
    {
        using var cmd = cn.CreateCommand();
        // OleDb refuses to execute a command on a connection with a pending transaction unless the
        // command is enlisted in that transaction.
        cmd.Transaction = tx;
        cmd.CommandText = "DELETE FROM [" + table + "] WHERE orderId=? AND Plataforma=?";
        Add(cmd, orderId);
        Add(cmd, plataforma);
        cmd.ExecuteNonQuery();
    }

    private static void InsertDynamic(OleDbConnection cn, OleDbTransaction tx, string table, Dictionary<string, object> values)
    {
        // An empty dictionary is skipped, because it would produce an INSERT with empty column and
        // value lists.
        if (values.Count == 0) return;
        using var cmd = cn.CreateCommand();
        cmd.Transaction = tx;
        var cols = string.Join(",", values.Keys.Select(x => "[" + x + "]"));
        var qs = string.Join(",", values.Keys.Select(_ => "?"));
        cmd.CommandText = $"INSERT INTO [{table}] ({cols}) VALUES ({qs})";
        foreach (var item in values) AddForColumn(cmd, table, item.Key, item.Value);
        try
        {
            cmd.ExecuteNonQuery();
        }
        catch (OleDbException ex)
        {
            // Keys and parameters were added in the same order, so index i pairs each column with
            // its bound type, for example "nome:VarWChar, valor:Currency", to make type mismatches
            // visible in the message.
            var types = string.Join(", ", values.Keys.Select((name, i) => $"{name}:{cmd.Parameters[i].OleDbType}"));
            throw new InvalidOperationException($"Falha ao gravar {table}. Tipos enviados: {types}. OleDb: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Null or DBNull binds as DBNull. Any other value is converted to the column's type before
    /// execution, so text such as "abc" for an Integer column throws a FormatException here.
    /// Numbers convert with invariant culture, so "1.5" becomes 1.5, while dates parse with the
    /// machine's current culture.
    /// </summary>
    private static void AddForColumn(OleDbCommand cmd, string table, string column, object? value)
    {
        var (type, size) = ColumnType(table, column);
        // A size of 0 means no size is given, which ColumnType uses for long text and fixed-width
        // types.
        var p = size > 0 ? cmd.Parameters.Add("@p", type, size) : cmd.Parameters.Add("@p", type);
        if (value is null || value is DBNull)
        {
            p.Value = DBNull.Value;
            return;
        }

        p.Value = type switch
        {
            OleDbType.Integer => Convert.ToInt32(value, CultureInfo.InvariantCulture),
            OleDbType.Double => Convert.ToDouble(value, CultureInfo.InvariantCulture),
            OleDbType.Currency => Convert.ToDecimal(value, CultureInfo.InvariantCulture),
            OleDbType.Boolean => Convert.ToBoolean(value, CultureInfo.InvariantCulture),
            OleDbType.Date => Convert.ToDateTime(value, CultureInfo.CurrentCulture),
            _ => Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty
        };
    }

    /// <summary>
    /// Both names are compared case-insensitively. Every tb_ifood_customers column is text with a
    /// listed or default size. In other tables the type depends on the column name alone, so
    /// "valor" is Currency in any of them, and "observacao" is long text there but 255-character
    /// text in the customers table. Unknown names fall back to 255-character text.
    /// </summary>
    private static (OleDbType Type, int Size) ColumnType(string table, string column)
    {
        var t = table.ToLowerInvariant();
        var c = column.ToLowerInvariant();
        if (t == "tb_ifood_customers")
        {
            return c switch
            {
                "orderid" => (OleDbType.VarWChar, 50),
                "nome" => (OleDbType.VarWChar, 255),
                "telefone" => (OleDbType.VarWChar, 50),
                "cpf" => (OleDbType.VarWChar, 50),
                "endereco" => (OleDbType.VarWChar, 255),
                "numero" => (OleDbType.VarWChar, 50),
                "bairro" => (OleDbType.VarWChar, 100),
                "cidade" => (OleDbType.VarWChar, 100),
                "referencia" => (OleDbType.VarWChar, 255),
                "observacao" => (OleDbType.VarWChar, 255),
                "plataforma" => (OleDbType.VarWChar, 255),
                _ => (OleDbType.VarWChar, 255),
            };
        }
        if (c is "jsoncompleto" or "jsonpagamento" or "json" or "observacao")
            return (OleDbType.LongVarWChar, 0);
        if (c is "createdat" or "dataintegracao" or "datainiciopreparo" or "dataprevisaopronto" or "deliverydatetime" or "datasaidaentrega" or "dispatchingtime" or "dataeventologistico" or "preparationstartdatetime" or "schedulestart" or "scheduleend" or "dataretiradaagendada" or "datapronto")
            return (OleDbType.Date, 0);
        if (c is "integradoerp" or "pago" or "atrasado" or "selecionado" or "alertaagendamentoexibido" or "ismarketplace" or "prepaid")
            return (OleDbType.Boolean, 0);
        if (c is "nivelstatus" or "tempopreparominutos" or "minutosrestantes" or "qtdepedidoscliente" or "sequencia" or "itemindex" or "index_option")
            return (OleDbType.Integer, 0);
        if (c == "quantity") return (OleDbType.Double, 0);
        if (c is "totalprodutos" or "valorentrega" or "taxasextras" or "totalpedido" or "desconto" or "trocopara" or "unitprice" or "changefor" or "valortroco" or "totalprice" or "price" or "valor" or "troco")
            return (OleDbType.Currency, 0);
        return (OleDbType.VarWChar, 255);
    }

    /// <summary>
    /// Unlike AddForColumn, the OleDb type here is inferred from the .NET value, and null becomes
    /// DBNull.
    /// </summary>
    private static void Add(OleDbCommand cmd, object? value)
        => cmd.Parameters.AddWithValue("@p", value ?? DBNull.Value);
    private static string Text(object value) => value is DBNull ? "" : Convert.ToString(value)?.Trim() ?? "";
    /// <summary>
    /// Yes/No fields may arrive as bool or as a number, and a number counts as true when it is
    /// nonzero. Non-numeric text throws.
    /// </summary>
    private static bool ToBool(object value) => value is DBNull ? false : value is bool b ? b : Convert.ToInt32(value, CultureInfo.InvariantCulture) != 0;
    private static int ToInt(object value) => value is DBNull ? 0 : Convert.ToInt32(value, CultureInfo.InvariantCulture);
    /// <summary>
    /// Dates are parsed with the current culture, matching how AddForColumn writes them.
    /// </summary>
    private static DateTime? ToDate(object value) => value is DBNull ? null : Convert.ToDateTime(value, CultureInfo.CurrentCulture);
}
