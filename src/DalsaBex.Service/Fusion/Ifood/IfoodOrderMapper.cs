/*
 * Flattens one iFood order JSON into string-keyed rows: one order row, one row per item, option
 * and customization rows linked to their item, one row per payment method, and an optional
 * customer row. Every row carries the order id and the IFOOD platform tag. The order row starts at
 * fixed new-order status values. Totals, delivery, payment summary and customer contact fields are
 * added only when those JSON sections are present, so a missing section leaves its keys absent
 * rather than defaulted. The worker passes the returned tuple unchanged to the repository's
 * ReplaceOrder.
 */
using System.Text.Json;

namespace DalsaBex.Service.Fusion.Ifood;

public static class IfoodOrderMapper
{
    public static (Dictionary<string, object?> Order, List<Dictionary<string, object?>> Items, List<Dictionary<string, object?>> Options, List<Dictionary<string, object?>> Payments, Dictionary<string, object?>? Customer) Map(JsonElement j)
    {
        var id = FusionJson.S(j, "id");
        // status, statusinterno and nivelstatus are always set to the new-order values here,
        // whatever the order's real state is. The worker then overwrites the status through
        // UpdateOrderStatus when the event code maps to one. jsonCompleto stores the full raw text
        // of j next to the extracted fields.
        var order = new Dictionary<string, object?>
        {
            ["orderId"] = id,
            ["Plataforma"] = "IFOOD",
            ["status"] = "NOVO",
            ["statusinterno"] = "NOVO PEDIDO",
            ["nivelstatus"] = 1,
            ["createdAt"] = FusionJson.Iso(j, "createdAt"),
            ["jsonCompleto"] = j.GetRawText(),
            ["pedidoifood"] = FusionJson.S(j, "displayId"),
            ["orderTiming"] = FusionJson.S(j, "orderTiming"),
            ["tipoEntrega"] = FusionJson.S(j, "orderType"),
            ["categoriaPedido"] = FusionJson.S(j, "category"),
            ["preparationStartDateTime"] = FusionJson.Iso(j, "preparationStartDateTime"),
            ["dispatchingTime"] = FusionJson.Iso(j, "dispatchingTime"),
            ["isMarketplace"] = true
        };

        var notes = FusionJson.S(j, "notes");
        // The order's own notes take priority, and delivery observations fill observacao below
        // only when notes are empty.
        if (notes.Length > 0) order["observacao"] = notes;

        if (j.TryGetProperty("merchant", out var merchant))
            order["merchantId"] = FusionJson.S(merchant, "id");

        // The totals are written only when a total property exists, so without it the five
        // monetary keys are missing from the order row rather than zero.
        if (j.TryGetProperty("total", out var total))
        {
            order["totalProdutos"] = FusionJson.D(total, "subTotal");
            order["ValorEntrega"] = FusionJson.D(total, "deliveryFee");
            order["taxasExtras"] = FusionJson.D(total, "additionalFees");
            order["Desconto"] = FusionJson.D(total, "benefits");
            order["TotalPedido"] = FusionJson.D(total, "orderAmount");
        }

        // delivery must be a JSON object, and any other kind skips every delivery field, including
        // the observation fallback.
        if (j.TryGetProperty("delivery", out var delivery) && delivery.ValueKind == JsonValueKind.Object)
        {
            order["deliveryDateTime"] = FusionJson.Iso(delivery, "deliveryDateTime");
            order["pickupCode"] = FusionJson.S(delivery, "pickupCode");
            order["deliveryMode"] = FusionJson.S(delivery, "mode");
            order["deliveredBy"] = FusionJson.S(delivery, "deliveredBy");
            var obs = FusionJson.S(delivery, "observations");
            if (notes.Length == 0 && obs.Length > 0) order["observacao"] = obs;
        }

        var items = new List<Dictionary<string, object?>>();
        var options = new List<Dictionary<string, object?>>();

        if (j.TryGetProperty("items", out var itemsEl) && itemsEl.ValueKind == JsonValueKind.Array)
        {
            var idx = 0;
            foreach (var it in itemsEl.EnumerateArray())
            {
                // idx counts items from 1 in array order and is used as itemIndex when the item's
                // own index is not positive. For example, a third item with index 0 gets itemIndex
                // 3.
                idx++;
                // uniqueId is the preferred item key, and id is used only when uniqueId is empty.
                // This key is what links the option and customization rows to the item through
                // itemId.
                var itemId = FusionJson.S(it, "uniqueId");
                if (itemId.Length == 0) itemId = FusionJson.S(it, "id");
                var rawIndex = FusionJson.L(it, "index");

                var row = new Dictionary<string, object?>
                {
                    ["orderId"] = id,
                    ["Plataforma"] = "IFOOD",
                    ["productId"] = itemId,
                    ["name"] = FusionJson.S(it, "name"),
                    ["quantity"] = FusionJson.D(it, "quantity"),
                    ["unitPrice"] = FusionJson.D(it, "unitPrice"),
                    ["totalPrice"] = FusionJson.D(it, "totalPrice"),
                    ["externalCode"] = FusionJson.S(it, "externalCode"),
                    ["observacao"] = FusionJson.S(it, "observations"),
                    ["Category"] = FusionJson.S(it, "category"),
                    ["itemIndex"] = rawIndex > 0 ? rawIndex : idx,
                    ["parentUniqueId"] = FusionJson.S(it, "parentUniqueId")
                };
                items.Add(row);

                if (it.TryGetProperty("options", out var optsEl) && optsEl.ValueKind == JsonValueKind.Array)
                {
                    // groupIdx restarts at 1 for each item's options array.
                    var groupIdx = 0;
                    foreach (var op in optsEl.EnumerateArray())
                    {
                        groupIdx++;
                        var opId = FusionJson.S(op, "id");
                        var groupName = FusionJson.S(op, "groupName");

                        // Each option becomes an OPTION row with an empty parentOptionId. Its
                        // index_option is its 1-based position stored as a double, on the same
                        // scale as the customization positions below.
                        options.Add(new Dictionary<string, object?>
                        {
                            ["orderId"] = id,
                            ["Plataforma"] = "IFOOD",
                            ["itemId"] = itemId,
                            ["unit"] = FusionJson.S(op, "unit"),
                            ["name"] = FusionJson.S(op, "name"),
                            ["quantity"] = FusionJson.D(op, "quantity"),
                            ["price"] = FusionJson.D(op, "price"),
                            ["id_option"] = opId,
                            ["parentOptionId"] = "",
                            ["type_option"] = "OPTION",
                            ["groupName"] = groupName,
                            ["externalCode"] = FusionJson.S(op, "externalCode"),
                            ["index_option"] = (double)groupIdx
                        });

                        if (op.TryGetProperty("customizations", out var custEl) && custEl.ValueKind == JsonValueKind.Array)
                        {
                            var custIdx = 0;
                            foreach (var c in custEl.EnumerateArray())
                            {
                                custIdx++;
                                // Each customization becomes a CUSTOMIZATION row that inherits the
                                // option's groupName and points to the option id through
                                // parentOptionId. Its index_option is the option position plus the
                                // customization position in hundredths. For example, the second
                                // customization of the third option gets 3 + 2/100.0 = 3.02, which
                                // sorts after 3 and before 4 as long as an option has fewer than
                                // 100 customizations.
                                options.Add(new Dictionary<string, object?>
                                {
                                    ["orderId"] = id,
                                    ["Plataforma"] = "IFOOD",
                                    ["itemId"] = itemId,
                                    ["unit"] = FusionJson.S(c, "unit"),
                                    ["name"] = FusionJson.S(c, "name"),
                                    ["quantity"] = FusionJson.D(c, "quantity"),
                                    ["price"] = FusionJson.D(c, "price"),
                                    ["id_option"] = FusionJson.S(c, "id"),
                                    ["parentOptionId"] = opId,
                                    ["type_option"] = "CUSTOMIZATION",
                                    ["groupName"] = groupName,
                                    ["externalCode"] = FusionJson.S(c, "externalCode"),
                                    ["index_option"] = groupIdx + (custIdx / 100.0)
                                });
                            }
                        }
                    }
                }
            }
        }

        var payments = new List<Dictionary<string, object?>>();
        if (j.TryGetProperty("payments", out var paymentsEl) && paymentsEl.ValueKind == JsonValueKind.Object)
        {
            var prepaid = FusionJson.D(paymentsEl, "prepaid");
            var pending = FusionJson.D(paymentsEl, "pending");
            // orderAmount is read again from total and defaults to 0 when total is absent.
            var orderAmount = j.TryGetProperty("total", out var tt) ? FusionJson.D(tt, "orderAmount") : 0;
            // pago requires nothing pending, something prepaid, and a prepaid amount that covers
            // orderAmount, and a non-positive orderAmount skips the coverage check. For example,
            // prepaid 50, pending 0 and orderAmount 45 give true, while prepaid 40 against 45
            // gives false.
            order["pago"] = pending <= 0 && prepaid > 0 && (orderAmount <= 0 || prepaid >= orderAmount);

            if (paymentsEl.TryGetProperty("methods", out var methodsEl) && methodsEl.ValueKind == JsonValueKind.Array)
            {
                var seq = 0;
                var distinctMethods = new List<string>();
                foreach (var m in methodsEl.EnumerateArray())
                {
                    // seq numbers the payment rows from 1 in array order, and methods with an
                    // empty name are counted too.
                    seq++;
                    var method = FusionJson.S(m, "method");
                    // distinctMethods keeps first-seen order with no duplicates and no empty
                    // names. For example, CREDIT, CASH, CREDIT becomes "CREDIT, CASH".
                    if (method.Length > 0 && !distinctMethods.Contains(method))
                        distinctMethods.Add(method);

                    var pagamento = new Dictionary<string, object?>
                    {
                        ["orderId"] = id,
                        ["Plataforma"] = "IFOOD",
                        ["sequencia"] = seq,
                        ["method"] = method,
                        ["paymentType"] = FusionJson.S(m, "type"),
                        ["moeda"] = FusionJson.S(m, "currency"),
                        ["valor"] = FusionJson.D(m, "value"),
                        ["prepaid"] = FusionJson.B(m, "prepaid"),
                        ["jsonPagamento"] = m.GetRawText()
                    };

                    if (m.TryGetProperty("card", out var card) && card.ValueKind == JsonValueKind.Object)
                        pagamento["cardBrand"] = FusionJson.S(card, "brand");

                    if (m.TryGetProperty("transaction", out var tx) && tx.ValueKind == JsonValueKind.Object)
                    {
                        pagamento["authorizationCode"] = FusionJson.S(tx, "authorizationCode");
                        pagamento["acquirerDocument"] = FusionJson.S(tx, "acquirerDocument");
                    }

                    if (m.TryGetProperty("cash", out var cash) && cash.ValueKind == JsonValueKind.Object)
                    {
                        var changeFor = FusionJson.D(cash, "changeFor");
                        // Change is recorded only for a positive changeFor, and troco is changeFor
                        // minus this method's value. For example, changeFor 100 on a value of
                        // 72.50 gives 27.50, and the result goes negative when changeFor is below
                        // the value.
                        if (changeFor > 0)
                        {
                            pagamento["changeFor"] = changeFor;
                            pagamento["troco"] = changeFor - FusionJson.D(m, "value");
                        }
                    }

                    payments.Add(pagamento);
                }

                // formaPamamento is set only when a methods array exists, so a payments object
                // without methods still sets pago but leaves this key absent.
                order["formaPamamento"] = string.Join(", ", distinctMethods);
            }
        }

        Dictionary<string, object?>? customer = null;
        // When customer is missing or not an object, the returned customer is null and the order
        // gets neither telefonecliente nor qtdePedidosCliente.
        if (j.TryGetProperty("customer", out var cust) && cust.ValueKind == JsonValueKind.Object)
        {
            var phone = "";
            // phone may be an object with a number field or a plain string, and spaces are removed
            // in both cases. Any other kind leaves phone empty.
            if (cust.TryGetProperty("phone", out var phEl))
            {
                if (phEl.ValueKind == JsonValueKind.Object) phone = FusionJson.S(phEl, "number").Replace(" ", "");
                else if (phEl.ValueKind == JsonValueKind.String) phone = (phEl.GetString() ?? "").Replace(" ", "").Trim();
            }

            customer = new Dictionary<string, object?>
            {
                ["orderId"] = id,
                ["Plataforma"] = "IFOOD",
                ["nome"] = FusionJson.S(cust, "name"),
                ["telefone"] = phone,
                ["cpf"] = FusionJson.S(cust, "documentNumber")
            };

            order["telefonecliente"] = phone;
            order["qtdePedidosCliente"] = FusionJson.L(cust, "ordersCountOnMerchant");

            // The address goes onto the customer row, not the order row, and it needs both
            // delivery and deliveryAddress to be objects.
            if (j.TryGetProperty("delivery", out var del2) && del2.ValueKind == JsonValueKind.Object
                && del2.TryGetProperty("deliveryAddress", out var addr) && addr.ValueKind == JsonValueKind.Object)
            {
                customer["endereco"] = FusionJson.S(addr, "streetName");
                customer["numero"] = FusionJson.S(addr, "streetNumber");
                customer["bairro"] = FusionJson.S(addr, "neighborhood");
                customer["cidade"] = FusionJson.S(addr, "city");
                customer["referencia"] = FusionJson.S(addr, "reference");
                var complement = FusionJson.S(addr, "complement");
                var addInfo = FusionJson.S(addr, "additionalInformation");
                // complement and additionalInformation are joined with one space after blank parts
                // are dropped. For example, "Apt 12" and "" give "Apt 12", and two blank parts
                // give an empty string.
                customer["observacao"] = string.Join(" ", new[] { complement, addInfo }.Where(x => !string.IsNullOrWhiteSpace(x))).Trim();
            }
        }

        return (order, items, options, payments, customer);
    }
}
