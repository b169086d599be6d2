/*
 * Pulls pending 99Food events from a queue, applies each one to the local order repository, and
 * acknowledges only those applied successfully. Unacknowledged events stay pending for a later
 * cycle. RunCycleAsync blocks overlapping cycles with a one-slot semaphore, validates the queue
 * key and the response shape, and stops after maxEvents attempts. ProcessAsync dispatches by event
 * type. orderNew fetches details through the API, refreshing the token once if it is rejected, or
 * falls back to the webhook's order_info; SaveMapped then stores the mapped order. Status events
 * require the order to exist locally already. A false result from ProcessAsync is how an event is
 * kept unacknowledged.
 */
using System.Text.Json;

namespace DalsaBex.Service.Fusion.Food99;

public sealed class Food99Worker
{
    private readonly FusionRepository _repo;
    private readonly Food99AuthService _auth;
    private readonly Food99QueueClient _queue;
    private readonly Food99ApiClient _api;
    private readonly ILogger<Food99Worker> _logger;
    /// <summary>
    /// One-slot gate so only one cycle runs at a time.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public Food99Worker(FusionRepository repo, Food99AuthService auth, Food99QueueClient queue, Food99ApiClient api, ILogger<Food99Worker> logger)
    {
        _repo = repo;
        _auth = auth;
        _queue = queue;
        _api = api;
        _logger = logger;
    }

    public async Task RunCycleAsync(FusionAuthRecord auth, int maxEvents, CancellationToken ct)
    {
        // A zero timeout makes a concurrent call return immediately rather than queue up. The
        // return sits before the try, so Release runs only after a successful acquire.
        if (!await _gate.WaitAsync(0, ct)) return;
        try
        {
            // The queue key must be exactly 64 characters; otherwise the cycle ends before any
            // network call.
            if (auth.QueueKey.Length != 64)
            {
                _logger.LogWarning("FUSION 99FOOD - chave da fila ausente/inválida.");
                return;
            }

            // The token is refreshed up front and the result discarded; ProcessAsync asks for it
            // again per orderNew event.
            await _auth.EnsureTokenAsync(auth, ct);
            using var queueDoc = await _queue.GetPendingAsync(auth.QueueKey, ct);
            if (queueDoc is null) return;

            var root = queueDoc.RootElement;
            var errno = FusionJson.L(root, "errno");
            // A nonzero errno means the queue refused the request, so nothing is processed.
            if (errno != 0)
            {
                _logger.LogWarning("FUSION 99FOOD - consulta da fila recusada. errno={Errno}; errmsg={Errmsg}.", errno, FusionJson.S(root, "errmsg"));
                return;
            }
            if (!root.TryGetProperty("data", out var dataElement) || dataElement.ValueKind != JsonValueKind.Object)
            {
                _logger.LogWarning("FUSION 99FOOD - resposta da fila sem objeto data.");
                return;
            }
            // The declared count is only logged; the loop uses the actual array length.
            var declaredCount = FusionJson.L(dataElement, "count");
            if (!dataElement.TryGetProperty("events", out var eventsElement) || eventsElement.ValueKind != JsonValueKind.Array)
            {
                _logger.LogWarning("FUSION 99FOOD - resposta da fila sem array events. count informado={Count}.", declaredCount);
                return;
            }
            var received = eventsElement.GetArrayLength();
            if (received > 0)
            {
                _logger.LogInformation("FUSION 99FOOD - fila retornou {Received} evento(s) pendente(s). count informado={DeclaredCount}.", received, declaredCount);
            }
            var processed = 0;
            var attempted = 0;
            foreach (var ev in eventsElement.EnumerateArray())
            {
                // maxEvents counts attempts, including events skipped for a bad id. With
                // maxEvents=2 and events [bad id, A, B], A is handled and B waits for the next
                // cycle. A value of zero or less processes nothing.
                if (attempted >= maxEvents) break;
                attempted++;
                var eventId = FusionJson.S(ev, "id");
                var type = FusionJson.S(ev, "type");
                var orderId = FusionJson.S(ev, "order_id");
                _logger.LogInformation("FUSION 99FOOD - evento recebido. id={EventId}; tipo={Type}; pedido={OrderId}.", Safe(eventId), Safe(type), Safe(orderId));
                // An event without a numeric id cannot be acknowledged, so it is skipped and stays
                // in the queue.
                if (!DigitsOnly(eventId))
                {
                    _logger.LogWarning("FUSION 99FOOD - evento ignorado: id inválido. tipo={Type}; pedido={OrderId}.", Safe(type), Safe(orderId));
                    continue;
                }
                var ok = await ProcessAsync(ev, type, orderId, auth, ct);
                if (!ok)
                {
                    _logger.LogWarning("FUSION 99FOOD - evento {EventId} não foi processado; permanecerá pendente. tipo={Type}; pedido={OrderId}.", eventId, Safe(type), Safe(orderId));
                    continue;
                }
                // ACK is sent only after successful processing. A failed ACK leaves the event to
                // be delivered again, so handlers must tolerate repeats; orderNew does this
                // through its OrderExists check.
                if (await _queue.AckAsync(eventId, auth.QueueKey, ct))
                {
                    processed++;
                    _logger.LogInformation("FUSION 99FOOD - evento {EventId} processado e confirmado (ACK). tipo={Type}; pedido={OrderId}.", eventId, Safe(type), Safe(orderId));
                }
                else
                {
                    _logger.LogWarning("FUSION 99FOOD - evento {EventId} processado localmente, mas ACK falhou; permanecerá pendente para nova tentativa.", eventId);
                }
            }
            if (processed > 0) _logger.LogInformation("FUSION 99FOOD - {Count} evento(s) processado(s) e confirmado(s).", processed);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            _logger.LogInformation("FUSION 99FOOD - ciclo interrompido pelo encerramento do serviço.");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "FUSION 99FOOD - erro no ciclo de sincronização.");
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Returns true when the event may be acknowledged. shopStatus events are only checked, not
    /// stored.
    /// </summary>
    private async Task<bool> ProcessAsync(JsonElement ev, string type, string orderId, FusionAuthRecord auth, CancellationToken ct)
    {
        if (type.Equals("shopStatus", StringComparison.OrdinalIgnoreCase)) return ValidateShopStatus(ev);
        // Every type other than shopStatus needs a numeric order_id.
        if (!DigitsOnly(orderId))
        {
            _logger.LogWarning("FUSION 99FOOD - evento {Type} sem order_id válido; mantido pendente.", Safe(type));
            return false;
        }

        if (type.Equals("orderNew", StringComparison.OrdinalIgnoreCase))
        {
            var token = await _auth.EnsureTokenAsync(auth, ct);
            // An already stored order returns true without refetching, so repeated orderNew events
            // are acknowledged.
            if (_repo.OrderExists(orderId, "99FOOD"))
            {
                _logger.LogInformation("FUSION 99FOOD - pedido {OrderId} já existe; orderNew tratado como idempotente.", orderId);
                return true;
            }
            if (token.Length > 0)
            {
                var result = await _api.GetOrderAsync(orderId, token, ct);
                // A rejected token is refreshed and the request retried once only. If the refresh
                // yields an empty token, the first result is kept.
                if (result.TokenRejected)
                {
                    _logger.LogWarning("FUSION 99FOOD - token recusado ao consultar pedido {OrderId}. errno={Errno}; renovando e repetindo uma vez.", orderId, result.Errno);
                    token = await _auth.ForceRefreshAsync(auth, ct);
                    if (token.Length > 0) result = await _api.GetOrderAsync(orderId, token, ct);
                }
                using var detailDocument = result.Document;
                // Details are accepted only when data.order_id equals the requested id. The root
                // "time" value is passed to the mapper as the server timestamp.
                if (detailDocument is not null && detailDocument.RootElement.TryGetProperty("data", out var detail) && FusionJson.S(detail, "order_id") == orderId)
                {
                    SaveMapped(detail, FusionJson.L(detailDocument.RootElement, "time"));
                    _logger.LogInformation("FUSION 99FOOD - pedido {OrderId} obtido pela API de detalhes e salvo no Access.", orderId);
                    return true;
                }
                _logger.LogWarning("FUSION 99FOOD - detalhe oficial do pedido {OrderId} indisponível/inválido. errno={Errno}; tentando fallback do webhook.", orderId, result.Errno);
            }
            else _logger.LogWarning("FUSION 99FOOD - sem auth_token utilizável para consultar detalhe do pedido {OrderId}; tentando fallback do webhook.", orderId);
            // The webhook fallback is used when there is no token, the API call fails, or the
            // returned id does not match.
            if (TryWebhookOrderInfo(ev, orderId, out var info))
            {
                var timestamp = 0L;
                // payload.timestamp is preferred, and the event-level timestamp is used when that
                // is not positive.
                if (ev.TryGetProperty("payload", out var payload) && payload.ValueKind == JsonValueKind.Object) timestamp = FusionJson.L(payload, "timestamp");
                if (timestamp <= 0) timestamp = FusionJson.L(ev, "timestamp");
                SaveMapped(info, timestamp);
                _logger.LogInformation("FUSION 99FOOD - pedido {OrderId} salvo pelo fallback order_info do webhook.", orderId);
                return true;
            }
            _logger.LogWarning("FUSION 99FOOD - orderNew do pedido {OrderId} não possui detalhe utilizável nem fallback order_info.", orderId);
            return false;
        }

        // Events for orders not yet stored stay pending so they can succeed after orderNew has
        // been saved.
        if (!_repo.OrderExists(orderId, "99FOOD"))
        {
            _logger.LogWarning("FUSION 99FOOD - evento {Type} do pedido {OrderId} chegou antes do pedido existir localmente; mantido pendente.", Safe(type), orderId);
            return false;
        }

        if (type.Equals("orderConfirm", StringComparison.OrdinalIgnoreCase) || type.Equals("orderReady", StringComparison.OrdinalIgnoreCase) ||
            type.Equals("orderCancel", StringComparison.OrdinalIgnoreCase) || type.Equals("orderFinish", StringComparison.OrdinalIgnoreCase) || type.Equals("deliveryStatus", StringComparison.OrdinalIgnoreCase))
        {
            // The repository's result decides the ACK: an update that reports no change leaves the
            // event pending.
            var changed = _repo.UpdateFood99Event(orderId, type, ev);
            if (changed) _logger.LogInformation("FUSION 99FOOD - status local atualizado. tipo={Type}; pedido={OrderId}.", type, orderId);
            return changed;
        }
        // These types return false without a log entry, so they remain pending.
        if (type.Equals("orderCancelApply", StringComparison.OrdinalIgnoreCase) || type.Equals("orderRefundApply", StringComparison.OrdinalIgnoreCase) ||
            type.Equals("orderPartialCancel", StringComparison.OrdinalIgnoreCase))
        { return false; }
        _logger.LogWarning("FUSION 99FOOD - evento {Type} ainda não implementado; mantido pendente.", Safe(type));
        return false;
    }

    /// <summary>
    /// Maps the order detail and replaces the stored 99FOOD order. An order id that is not numeric
    /// after mapping throws InvalidDataException, which propagates up to RunCycleAsync.
    /// </summary>
    private void SaveMapped(JsonElement detail, long serverUnix)
    {
        var mapped = Food99OrderMapper.Map(detail, serverUnix);
        var orderId = Convert.ToString(mapped.Order["orderId"]) ?? "";
        if (!DigitsOnly(orderId)) throw new InvalidDataException("99Food retornou order_id inválido.");
        _repo.ReplaceOrder("99FOOD", mapped.Order, mapped.Items, mapped.Toppings, mapped.Payments, mapped.Extra);
    }

    /// <summary>
    /// Succeeds only when both payload.data.order_id and order_info.order_id equal the expected id;
    /// info is default on failure.
    /// </summary>
    private static bool TryWebhookOrderInfo(JsonElement ev, string expectedOrderId, out JsonElement info)
    {
        info = default;
        if (!ev.TryGetProperty("payload", out var payload) || payload.ValueKind != JsonValueKind.Object) return false;
        if (!payload.TryGetProperty("data", out var data) || data.ValueKind != JsonValueKind.Object) return false;
        if (FusionJson.S(data, "order_id") != expectedOrderId) return false;
        if (!data.TryGetProperty("order_info", out info) || info.ValueKind != JsonValueKind.Object) return false;
        return FusionJson.S(info, "order_id") == expectedOrderId;
    }
    private static bool ValidateShopStatus(JsonElement ev)
    {
        if (!ev.TryGetProperty("payload", out var payload) || payload.ValueKind != JsonValueKind.Object) return false;
        if (!payload.TryGetProperty("data", out var data) || data.ValueKind != JsonValueKind.Object) return false;
        var status = FusionJson.L(data, "biz_status");
        // Any biz_status other than 1 or 2 returns false and keeps the event pending.
        return status is 1 or 2;
    }
    /// <summary>
    /// An empty string counts as invalid.
    /// </summary>
    private static bool DigitsOnly(string value) => value.Length > 0 && value.All(c => c is >= '0' and <= '9');

    /// <summary>
    /// Used only for log values, so that blank fields show up visibly.
    /// </summary>
    private static string Safe(string value) => string.IsNullOrWhiteSpace(value) ? "(vazio)" : value.Trim();

}
