/*
 * Runs one iFood polling cycle. It first obtains a token, then polls for events, then saves each
 * newly handled event and acknowledges all handled or already-known events in a single batch.
 * Handling an event refetches and replaces the stored order when the code is PLACED, CONFIRMED or
 * ORDER_PATCHED or when the order is not stored yet, and then applies the mapped status. A
 * SemaphoreSlim allows one cycle at a time per instance, and any overlapping call returns
 * immediately instead of waiting.
 */
using System.Text.Json;

namespace DalsaBex.Service.Fusion.Ifood;

public sealed class IfoodWorker
{
    private readonly FusionRepository _repo;
    private readonly IfoodAuthService _auth;
    private readonly IfoodApiClient _api;
    private readonly Microsoft.Extensions.Logging.ILogger<IfoodWorker> _logger;
    private readonly SemaphoreSlim _gate = new(1, 1);

    public IfoodWorker(FusionRepository repo, IfoodAuthService auth, IfoodApiClient api, Microsoft.Extensions.Logging.ILogger<IfoodWorker> logger)
    {
        _repo = repo;
        _auth = auth;
        _api = api;
        _logger = logger;
    }

    public async Task RunCycleAsync(FusionAuthRecord auth, CancellationToken ct)
    {
        // A zero timeout makes WaitAsync return false at once while another cycle holds the gate.
        // This return sits before the try, so a skipped call never releases a gate it did not
        // acquire.
        if (!await _gate.WaitAsync(0, ct)) return;
        try
        {
            var token = await _auth.EnsureTokenAsync(auth, ct);
            if (token.Length == 0)
            {
                _logger.LogWarning("FUSION IFOOD - plataforma ativa, porém sem token.");
                return;
            }

            using var events = await _api.PollAsync(token, ct);
            if (events is null || events.RootElement.ValueKind != JsonValueKind.Array) return;

            var ack = new List<string>();
            foreach (var ev in events.RootElement.EnumerateArray())
            {
                var eventId = FusionJson.S(ev, "id");
                var orderId = FusionJson.S(ev, "orderId");
                var code = FusionJson.S(ev, "fullCode").ToUpperInvariant();
                // Events without an id are neither processed nor acknowledged.
                if (eventId.Length == 0) continue;

                // An event that is already saved is acknowledged again without being reprocessed.
                if (_repo.EventExists(eventId, "IFOOD"))
                {
                    ack.Add(eventId);
                    continue;
                }

                var processed = await ProcessEventAsync(ev, orderId, code, token, ct);
                // A failed event, either with no order id or with an order fetch that failed after
                // the retries, is neither saved nor acknowledged.
                if (processed)
                {
                    _repo.SaveEvent(eventId, orderId, code, FusionJson.Iso(ev, "createdAt"), FusionJson.S(ev, "merchantId"), ev.GetRawText(), "IFOOD");
                    ack.Add(eventId);
                }
            }

            if (ack.Count > 0)
            {
                var ok = await _api.AckAsync(ack, token, ct);
                _logger.LogInformation("FUSION IFOOD - {Count} evento(s) processado(s); ACK={Ack}.", ack.Count, ok);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "FUSION IFOOD - erro no ciclo de sincronização.");
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task<bool> ProcessEventAsync(JsonElement ev, string orderId, string code, string token, CancellationToken ct)
    {
        if (orderId.Length == 0) return false;
        // Status-only events for an order that is already stored skip the fetch. Every other case
        // refetches the full order and replaces the stored rows.
        if (code is "PLACED" or "CONFIRMED" or "ORDER_PATCHED" || !_repo.OrderExists(orderId, "IFOOD"))
        {
            using var order = await GetOrderWithRetryAsync(orderId, token, ct);
            if (order is null) return false;
            var mapped = IfoodOrderMapper.Map(order.RootElement);
            _repo.ReplaceOrder("IFOOD", mapped.Order, mapped.Items, mapped.Options, mapped.Payments, mapped.Customer);
        }

        var (status, level) = MapStatus(code);
        // Unmapped codes still count as processed and leave the stored status as it is.
        if (status != "DESCONHECIDO") _repo.UpdateOrderStatus(orderId, "IFOOD", code, status, level);
        return true;
    }

    private async Task<JsonDocument?> GetOrderWithRetryAsync(string orderId, string token, CancellationToken ct)
    {
        // The loop makes up to three attempts, waiting 1 s and then 2 s between them and 3 s after
        // the last failure, so a full failure waits 6 s in total before returning null.
        for (var i = 0; i < 3; i++)
        {
            var doc = await _api.GetOrderAsync(orderId, token, ct);
            if (doc is not null) return doc;
            await Task.Delay(TimeSpan.FromSeconds(i + 1), ct);
        }
        return null;
    }

    /// <summary>
    /// Level ranks the status from 1 to 6 along the normal flow, uses 99 for cancelled, and uses 0
    /// for codes whose status is not updated.
    /// </summary>
    private static (string Status, int Level) MapStatus(string code) => code switch
    {
        "PLACED" => ("NOVO PEDIDO", 1),
        "CONFIRMED" => ("CONFIRMADO", 2),
        "START_PREPARATION" or "PREPARATION_STARTED" => ("EM PREPARO", 3),
        "READY_TO_PICKUP" or "READY" => ("PRONTO", 4),
        "PICKED_UP" or "DISPATCHED" or "GOING_TO_DESTINATION" => ("SAIU PARA ENTREGA", 5),
        "CONCLUDED" => ("FINALIZADO", 6),
        "CANCELLED" => ("CANCELADO", 99),
        _ => ("DESCONHECIDO", 0)
    };
}
