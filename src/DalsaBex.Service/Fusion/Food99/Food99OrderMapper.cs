using System.Text.Json;

namespace DalsaBex.Service.Fusion.Food99;

/// <summary>
///     Detalhe do pedido 99Food (data da API de detalhes ou order_info do webhook) nas mesmas
///     tabelas e colunas preenchidas pelo IfoodOrderMapper. Valores do 99Food vêm em centavos.
/// </summary>
public static class Food99OrderMapper
{
    /// <summary>
    /// Returns the order row, item rows, topping rows, one payment row, and the customer row. The
    /// customer row is null when receive_address is absent.
    /// </summary>
    public static (Dictionary<string, object?> Order, List<Dictionary<string, object?>> Items, List<Dictionary<string, object?>> Toppings, List<Dictionary<string, object?>> Payments, Dictionary<string, object?>? Extra) Map(JsonElement detail, long serverUnix)
    {
        // Accepts both shapes. The webhook nests the fields in order_info; the detail API has them
        // at the top level.
        var info = detail.TryGetProperty("order_info", out var oi) && oi.ValueKind == JsonValueKind.Object ? oi : detail;
        var id = FusionJson.S(detail, "order_id");
        if (id.Length == 0) id = FusionJson.S(info, "order_id");

        // Every mapped order starts as a new delivery order whatever its state on the platform.
        // createdAt falls back to the server time when create_time is missing.
        var order = new Dictionary<string, object?>
        {
            ["orderId"] = id,
            ["Plataforma"] = "99FOOD",
            ["status"] = "100",
            ["statusinterno"] = "NOVO PEDIDO",
            ["nivelstatus"] = 1,
            ["createdAt"] = FusionJson.Unix(FusionJson.L(info, "create_time")) ?? FusionJson.Unix(serverUnix),
            ["jsonCompleto"] = detail.GetRawText(),
            ["pedidoifood"] = FusionJson.S(info, "order_index"),
            ["tipoEntrega"] = "DELIVERY",
            ["deliveredBy"] = FusionJson.L(info, "delivery_type") == 2 ? "MERCHANT" : "99FOOD",
            ["isMarketplace"] = true
        };

        var remark = FusionJson.S(info, "remark");
        if (remark.Length > 0) order["observacao"] = remark;

        if (info.TryGetProperty("shop", out var shop) && shop.ValueKind == JsonValueKind.Object)
            order["merchantId"] = FusionJson.S(shop, "app_shop_id");

        // Both stay 0 when price is missing. The order then counts as paid and its payment value
        // is 0.
        var aPagar = 0m;
        var total = 0m;
        if (info.TryGetProperty("price", out var price) && price.ValueKind == JsonValueKind.Object)
        {
            var taxas = 0m;
            var cupom = 0m;
            if (price.TryGetProperty("others_fees", out var fees) && fees.ValueKind == JsonValueKind.Object)
            {
                // Extra fees are service, small-order and tip; the coupon counts as a discount
                // instead. Example: 150 + 300 + 0 cents gives taxas 4.50.
                taxas = FromCents(fees, "service_price") + FromCents(fees, "small_order_price") + FromCents(fees, "total_tip_money");
                cupom = FromCents(fees, "coupon_discount");
            }

            order["totalProdutos"] = FromCents(price, "order_price");
            order["ValorEntrega"] = FromCents(price, "delivery_price");
            order["taxasExtras"] = taxas;
            // Total discount is item discount plus delivery discount plus coupon.
            order["Desconto"] = FromCents(price, "items_discount") + FromCents(price, "delivery_discount") + cupom;
            total = FromCents(price, "real_pay_price");
            order["TotalPedido"] = total;
            aPagar = FromCents(price, "customer_need_paying_money");
        }

        var items = new List<Dictionary<string, object?>>();
        var toppings = new List<Dictionary<string, object?>>();
        if (info.TryGetProperty("order_items", out var itemsEl) && itemsEl.ValueKind == JsonValueKind.Array)
        {
            var idx = 0;
            foreach (var it in itemsEl.EnumerateArray())
            {
                // itemIndex is the 1-based position in order_items. Topping indexes restart at 1
                // for each item.
                idx++;
                var itemId = FusionJson.S(it, "app_item_id");
                items.Add(new Dictionary<string, object?>
                {
                    ["orderId"] = id,
                    ["Plataforma"] = "99FOOD",
                    ["productId"] = itemId,
                    ["name"] = FusionJson.S(it, "name"),
                    ["quantity"] = FusionJson.D(it, "amount"),
                    ["unitPrice"] = FromCents(it, "sku_price"),
                    ["totalPrice"] = FromCents(it, "total_price"),
                    ["externalCode"] = FusionJson.S(it, "app_external_id"),
                    ["observacao"] = FusionJson.S(it, "remark"),
                    ["itemIndex"] = idx
                });

                if (it.TryGetProperty("sub_item_list", out var subs) && subs.ValueKind == JsonValueKind.Array)
                {
                    var subIdx = 0;
                    foreach (var sub in subs.EnumerateArray())
                    {
                        subIdx++;
                        toppings.Add(new Dictionary<string, object?>
                        {
                            ["orderId"] = id,
                            ["Plataforma"] = "99FOOD",
                            ["itemId"] = itemId,
                            ["name"] = FusionJson.S(sub, "name"),
                            ["quantity"] = FusionJson.D(sub, "amount"),
                            ["price"] = FromCents(sub, "sku_price"),
                            ["id_option"] = FusionJson.S(sub, "app_item_id"),
                            ["parentOptionId"] = "",
                            ["type_option"] = "OPTION",
                            ["externalCode"] = FusionJson.S(sub, "app_external_id"),
                            ["index_option"] = (double)subIdx
                        });
                    }
                }
            }
        }

        // pay_type 2: pagamento na entrega (o cliente ainda deve customer_need_paying_money).
        var naEntrega = FusionJson.L(info, "pay_type") == 2;
        // Paid means nothing is left for the customer to pay, independently of pay_type.
        order["pago"] = aPagar <= 0;
        order["formaPamamento"] = naEntrega ? "CASH" : "ONLINE";
        var payments = new List<Dictionary<string, object?>>
        {
            new()
            {
                ["orderId"] = id,
                ["Plataforma"] = "99FOOD",
                ["sequencia"] = 1,
                ["method"] = naEntrega ? "CASH" : "ONLINE",
                ["paymentType"] = naEntrega ? "OFFLINE" : "ONLINE",
                ["moeda"] = "BRL",
                ["valor"] = naEntrega ? aPagar : total,
                ["prepaid"] = !naEntrega,
                ["jsonPagamento"] = info.TryGetProperty("price", out var p) ? p.GetRawText() : ""
            }
        };

        Dictionary<string, object?>? extra = null;
        if (info.TryGetProperty("receive_address", out var addr) && addr.ValueKind == JsonValueKind.Object)
        {
            var nome = FusionJson.S(addr, "name");
            // Falls back to first plus last name, trimmed, when name is empty.
            if (nome.Length == 0) nome = (FusionJson.S(addr, "first_name") + " " + FusionJson.S(addr, "last_name")).Trim();
            // Calling code and number are joined with spaces removed. Example: "55" and "11 2345
            // 6789" give "551123456789".
            var telefone = (FusionJson.S(addr, "calling_code") + FusionJson.S(addr, "phone")).Replace(" ", "");
            extra = new Dictionary<string, object?>
            {
                ["orderId"] = id,
                ["Plataforma"] = "99FOOD",
                ["nome"] = nome,
                ["telefone"] = telefone,
                ["cpf"] = FusionJson.S(addr, "cpf"),
                ["endereco"] = FusionJson.S(addr, "poi_address"),
                ["cidade"] = FusionJson.S(addr, "city")
            };
            order["telefonecliente"] = telefone;
        }

        return (order, items, toppings, payments, extra);
    }

    /// <summary>
    /// Cents to reais, e.g. 1990 gives 19.90.
    /// </summary>
    private static decimal FromCents(JsonElement e, string name) => FusionJson.D(e, name) / 100m;
}
