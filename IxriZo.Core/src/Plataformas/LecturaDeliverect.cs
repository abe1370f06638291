using System.Linq;
using Json = System.Text.Json;
using Colecciones = System.Collections.Generic;

namespace IxriZo.Core.Plataformas;

/// <summary>
/// Lee el JSON de una orden de Deliverect y la convierte en <see cref="OrdenPlataforma"/>,
/// o dice en claro por qué no se pudo leer.
/// </summary>
/// <remarks>
/// Nada ausente asume un valor inventado: los montos y listas opcionales quedan en cero o vacíos,
/// un <c>orderType</c> ausente o desconocido queda en <see cref="TipoOrdenPlataforma.Desconocido"/>
/// y un <c>status</c> ausente queda en 0. Los montos llegan enteros en unidades menores y se escalan
/// con <c>decimalDigits</c> (<see cref="DecimalesPorOmision"/> si falta, hasta
/// <see cref="DecimalesMaximos"/>). Cualquier dato mal formado hace fallar la lectura, con todos
/// los errores encontrados juntos.
/// </remarks>
public static class LecturaDeliverect
{
    /// <summary>El estado de Deliverect con el que el canal pide cancelar una orden.</summary>
    public const int EstadoCancelacionCanal = 100;

    /// <summary>Decimales con los que Deliverect manda los montos cuando la orden no lo dice.</summary>
    public const int DecimalesPorOmision = 2;

    /// <summary>El máximo de <c>decimalDigits</c> que se reconoce.</summary>
    public const int DecimalesMaximos = 4;

    /// <summary>Cuántos niveles de modificadores dentro de modificadores se leen.</summary>
    public const int ProfundidadMaxima = 4;

    public static LecturaOrden Leer(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
            return new LecturaOrden(null, "La orden llegó vacía.");

        Json.JsonDocument documento;
        try
        {
            documento = Json.JsonDocument.Parse(json);
        }
        catch (Json.JsonException ex)
        {
            return new LecturaOrden(null, "La orden no es un JSON válido (" + ex.Message + ").");
        }

        using (documento)
        {
            var raiz = documento.RootElement;
            if (raiz.ValueKind != Json.JsonValueKind.Object)
                return new LecturaOrden(null, "La orden no es un objeto JSON.");

            var uuid = Texto(raiz, "_id");
            if (uuid.Length == 0)
                return new LecturaOrden(null, "La orden no trae su identificador de Deliverect (_id).");

            // Los montos se escalan con decimalDigits; un valor fuera de 0..DecimalesMaximos no se interpreta.
            var decimales = DecimalesPorOmision;
            if (raiz.TryGetProperty("decimalDigits", out var dd) && dd.ValueKind != Json.JsonValueKind.Null)
            {
                if (dd.ValueKind != Json.JsonValueKind.Number || !dd.TryGetInt32(out decimales)
                    || decimales < 0 || decimales > DecimalesMaximos)
                    return new LecturaOrden(null,
                        "La orden trae una precisión de montos que no se reconoce (decimalDigits = "
                        + dd.GetRawText() + ").");
            }

            var lector = new Lector(decimales);

            var articulos = lector.Articulos(raiz, "items", nivel: 1);
            var descuentos = lector.Descuentos(raiz);

            // El descuento total de la orden, siempre en positivo.
            var descuentoTotal = System.Math.Abs(lector.Monto(raiz, "discountTotal"));

            var cargos = new CargosOrden(
                lector.Monto(raiz, "deliveryCost"),
                lector.Monto(raiz, "serviceCharge"),
                lector.Monto(raiz, "bagFee"),
                lector.Monto(raiz, "smallOrderFee"),
                lector.Monto(raiz, "tip"),
                lector.Monto(raiz, "driverTip"));

            var (totalPagado, totalAdeudado, totalRebate, metodoPago) = lector.Pago(raiz);

            var impuestosAparte = lector.ImpuestosAparte(raiz);

            // Si algo de lo leído falló, la orden no se arma: se informan todos los errores juntos.
            if (lector.Errores.Count > 0)
                return new LecturaOrden(null, string.Join(" ", lector.Errores.Distinct()));

            var cliente = Objeto(raiz, "customer");

            var codigoOrdenCanal = Texto(raiz, "channelOrderId");
            var folioDeCanal = Texto(raiz, "channelOrderDisplayId");
            var canalAplicacion = Entero(raiz, "channel");

            var ligaRastreo = Texto(raiz, "channelLink");
            var ubicacion = Texto(raiz, "location");
            var cuenta = Texto(raiz, "account");
            var estado = Entero(raiz, "status") ?? 0;
            var tipo = TipoDe(Entero(raiz, "orderType"));

            // La hora de recogida es pickupTime; si no viene, se usa estimatedPickupTime.
            var programada = Fecha(raiz, "pickupTime") ?? Fecha(raiz, "estimatedPickupTime");
            var entrega = Fecha(raiz, "deliveryTime");
            var inmediata = Booleano(raiz, "deliveryIsAsap");

            var nombreCliente = Texto(cliente, "name");
            var telefono = Texto(cliente, "phoneNumber");
            var notas = UnirNotas(Texto(raiz, "note"), Texto(cliente, "note"));

            var pagada = Booleano(raiz, "orderIsAlreadyPaid");
            var prueba = Booleano(raiz, "testOrder");

            var orden = new OrdenPlataforma(uuid, codigoOrdenCanal, folioDeCanal, canalAplicacion,
                ligaRastreo, ubicacion, cuenta, estado, tipo, programada, entrega, inmediata, articulos,
                descuentos, descuentoTotal, cargos, totalPagado, totalAdeudado, totalRebate, metodoPago,
                pagada, impuestosAparte, nombreCliente, telefono, notas, prueba);

            return new LecturaOrden(orden, string.Empty);
        }
    }

    // ---------------------------------------------------------------------
    // Lectura de campos
    // ---------------------------------------------------------------------

    /// <summary>El texto de una propiedad cadena; vacío si no está, no es texto o viene en blanco.</summary>
    private static string Texto(Json.JsonElement obj, string propiedad)
    {
        if (obj.ValueKind != Json.JsonValueKind.Object || !obj.TryGetProperty(propiedad, out var e))
            return string.Empty;
        if (e.ValueKind != Json.JsonValueKind.String)
            return string.Empty;

        return (e.GetString() ?? string.Empty).Trim();
    }

    /// <summary>
    /// El texto de una propiedad que puede llegar como cadena o como número: si es número,
    /// su texto tal cual viene en el JSON. Vacío si falta o es de otro tipo.
    /// </summary>
    private static string TextoONumero(Json.JsonElement obj, string propiedad)
    {
        if (obj.ValueKind != Json.JsonValueKind.Object || !obj.TryGetProperty(propiedad, out var e))
            return string.Empty;

        return e.ValueKind switch
        {
            Json.JsonValueKind.String => (e.GetString() ?? string.Empty).Trim(),
            Json.JsonValueKind.Number => e.GetRawText(),
            _ => string.Empty,
        };
    }

    /// <summary>
    /// Una propiedad entera; <c>null</c> si falta o no es un número entero.
    /// No se reinterpreta como 0: un código ausente y un código 0 no dicen lo mismo.
    /// </summary>
    private static int? Entero(Json.JsonElement obj, string propiedad)
    {
        if (obj.ValueKind != Json.JsonValueKind.Object || !obj.TryGetProperty(propiedad, out var e))
            return null;
        return e.ValueKind == Json.JsonValueKind.Number && e.TryGetInt32(out var n) ? n : null;
    }

    /// <summary>
    /// Como <see cref="Entero"/>, pero también acepta el entero mandado como cadena.
    /// Solo cuando es exactamente un entero: «7.5» no es 7.
    /// </summary>
    private static int? EnteroFlexible(Json.JsonElement obj, string propiedad)
    {
        if (obj.ValueKind != Json.JsonValueKind.Object || !obj.TryGetProperty(propiedad, out var e))
            return null;
        return e.ValueKind switch
        {
            Json.JsonValueKind.Number => e.TryGetInt32(out var n) ? n : null,
            Json.JsonValueKind.String => int.TryParse(e.GetString(), System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out var m) ? m : (int?)null,
            _ => null,
        };
    }

    /// <summary>Una propiedad booleana; falso si falta o no es booleana.</summary>
    private static bool Booleano(Json.JsonElement obj, string propiedad)
    {
        return obj.ValueKind == Json.JsonValueKind.Object
               && obj.TryGetProperty(propiedad, out var e)
               && e.ValueKind == Json.JsonValueKind.True;
    }

    /// <summary>
    /// Una propiedad fecha de Deliverect (cadena UTC); <c>null</c> si falta o no se puede leer.
    /// <para>Una fecha sin zona se toma como UTC y el resultado siempre lleva Kind Utc.</para>
    /// </summary>
    private static System.DateTime? Fecha(Json.JsonElement obj, string propiedad)
    {
        var texto = Texto(obj, propiedad);
        if (texto.Length == 0)
            return null;

        if (!System.DateTime.TryParse(texto, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AdjustToUniversal
                | System.Globalization.DateTimeStyles.AssumeUniversal, out var valor))
            return null;

        return System.DateTime.SpecifyKind(valor, System.DateTimeKind.Utc);
    }

    /// <summary>Un objeto anidado; vacío si falta o no es un objeto.</summary>
    private static Json.JsonElement Objeto(Json.JsonElement obj, string propiedad)
    {
        return obj.ValueKind == Json.JsonValueKind.Object
               && obj.TryGetProperty(propiedad, out var e)
               && e.ValueKind == Json.JsonValueKind.Object
            ? e
            : default;
    }

    /// <summary>
    /// El tipo de orden de los valores que define Deliverect. Lo que no se reconozca
    /// queda en Desconocido: no se deduce de otro campo.
    /// </summary>
    private static TipoOrdenPlataforma TipoDe(int? n)
    {
        if (n is >= 1 and <= 4)
            return new[] { TipoOrdenPlataforma.Pickup, TipoOrdenPlataforma.Delivery, TipoOrdenPlataforma.DineIn, TipoOrdenPlataforma.CurbsidePickup }[n.Value - 1];

        // Ni el número ausente ni uno desconocido se vuelven un tipo conocido.
        return TipoOrdenPlataforma.Desconocido;
    }

    private static AccionModificador AccionDe(string? s) => (s ?? string.Empty).ToUpperInvariant() switch
    {
        "NO" => AccionModificador.Quitar,
        "ADD" => AccionModificador.Agregar,
        _ => AccionModificador.Ninguna,
    };

    /// <summary>
    /// Las notas de la orden y las del cliente se unen en un solo texto en vez de descartar una de ellas:
    /// una nota perdida es una indicación que no le llega al restaurante.
    /// </summary>
    private static string UnirNotas(string deLaOrden, string delCliente)
    {
        if (deLaOrden.Length == 0) return delCliente;
        if (delCliente.Length == 0) return deLaOrden;
        return string.Equals(deLaOrden, delCliente, System.StringComparison.Ordinal)
            ? deLaOrden
            : deLaOrden + " · " + delCliente;
    }

    /// <summary>
    /// Lee las partes de la orden con su precisión decimal y junta todos los errores encontrados
    /// en vez de detenerse en el primero.
    /// </summary>
    private sealed class Lector
    {
        private readonly decimal _divisor;

        /// <summary>Todo lo que falló al leer la orden, en el orden en que se encontró.</summary>
        public Colecciones.List<string> Errores { get; } = new();

        public Lector(int decimales)
        {
            var divisor = 1m;
            for (var i = 0; i < decimales; i++) divisor *= 10m;
            _divisor = divisor;
        }

        /// <summary>
        /// Un monto de la orden escalado por su precisión decimal. Deliverect manda los montos
        /// en unidades menores: 3000 con dos decimales son 30,00.
        /// <para>Solo se aceptan enteros: un monto que no es número o que trae decimales se anota
        /// como error y cuenta como cero. Si falta o es nulo, es cero.</para>
        /// </summary>
        public decimal Monto(Json.JsonElement obj, string propiedad)
        {
            if (obj.ValueKind != Json.JsonValueKind.Object
                || !obj.TryGetProperty(propiedad, out var e)
                || e.ValueKind == Json.JsonValueKind.Null)
            {
                return 0m;
            }

            if (e.ValueKind != Json.JsonValueKind.Number || !e.TryGetDecimal(out var unidades))
            {
                Errores.Add($"El monto «{propiedad}» no es un número ({e.GetRawText()}).");
                return 0m;
            }

            if (unidades != System.Math.Truncate(unidades))
            {
                // Los montos de Deliverect son enteros: escalar un decimal daría un valor
                // distinto del que manda el API.
                Errores.Add($"El monto «{propiedad}» trae decimales ({e.GetRawText()}); Deliverect los manda enteros.");
                return 0m;
            }

            return unidades / _divisor;
        }

        /// <summary>
        /// Los platillos de la lista indicada, con sus modificadores anidados en «subItems»
        /// hasta <see cref="ProfundidadMaxima"/> niveles.
        /// </summary>
        public Colecciones.IReadOnlyList<ArticuloOrden> Articulos(Json.JsonElement obj, string propiedad, int nivel)
        {
            if (obj.ValueKind != Json.JsonValueKind.Object
                || !obj.TryGetProperty(propiedad, out var lista)
                || lista.ValueKind == Json.JsonValueKind.Null)
            {
                return System.Array.Empty<ArticuloOrden>();
            }

            if (lista.ValueKind != Json.JsonValueKind.Array)
            {
                Errores.Add($"«{propiedad}» no es una lista.");
                return System.Array.Empty<ArticuloOrden>();
            }

            if (nivel > ProfundidadMaxima)
            {
                // No se lee indefinidamente: profundidad acotada y consignada.
                if (lista.GetArrayLength() > 0)
                    Errores.Add($"Los modificadores vienen anidados a más de {ProfundidadMaxima} niveles; no se reconocen.");
                return System.Array.Empty<ArticuloOrden>();
            }

            var articulos = new Colecciones.List<ArticuloOrden>();
            foreach (var a in lista.EnumerateArray())
            {
                if (a.ValueKind != Json.JsonValueKind.Object)
                {
                    Errores.Add("Un platillo de la orden no es un objeto.");
                    continue;
                }

                var nombre = LecturaDeliverect.Texto(a, "name");

                articulos.Add(new ArticuloOrden(
                    Plu: LecturaDeliverect.TextoONumero(a, "plu"),
                    Nombre: nombre,
                    PrecioUnitario: Monto(a, "price"),
                    Cantidad: Cantidad(a, nombre),
                    Nota: LecturaDeliverect.Texto(a, "remark"),
                    Accion: LecturaDeliverect.AccionDe(LecturaDeliverect.Texto(a, "modifierAction")),
                    Descuentos: ReferenciasDescuento(a),
                    Subarticulos: Articulos(a, "subItems", nivel + 1)));
            }

            return articulos;
        }

        /// <summary>Los descuentos de la orden («discounts»), con sus montos en positivo.</summary>
        public Colecciones.IReadOnlyList<DescuentoOrden> Descuentos(Json.JsonElement raiz)
        {
            if (!raiz.TryGetProperty("discounts", out var lista) || lista.ValueKind == Json.JsonValueKind.Null)
                return System.Array.Empty<DescuentoOrden>();

            if (lista.ValueKind != Json.JsonValueKind.Array)
            {
                Errores.Add("«discounts» no es una lista.");
                return System.Array.Empty<DescuentoOrden>();
            }

            var descuentos = new Colecciones.List<DescuentoOrden>();
            foreach (var d in lista.EnumerateArray())
            {
                if (d.ValueKind != Json.JsonValueKind.Object)
                {
                    Errores.Add("Un descuento de la orden no es un objeto.");
                    continue;
                }

                descuentos.Add(new DescuentoOrden(
                    LecturaDeliverect.EnteroFlexible(d, "referenceId") ?? 0,
                    LecturaDeliverect.Texto(d, "type"),
                    LecturaDeliverect.Texto(d, "provider"),
                    LecturaDeliverect.Texto(d, "name"),
                    System.Math.Abs(Monto(d, "amount")),
                    System.Math.Abs(Monto(d, "amountRestaurant")),
                    System.Math.Abs(Monto(d, "amountChannel"))));
            }

            return descuentos;
        }

        /// <summary>
        /// El pago de la orden («payment»): pagado, adeudado, rebaja y tipo de pago. Si viene
        /// como lista, los montos se suman y el tipo es el primero que aparezca.
        /// </summary>
        public (decimal Pagado, decimal Adeudado, decimal Rebaja, int? Metodo) Pago(Json.JsonElement raiz)
        {
            if (!raiz.TryGetProperty("payment", out var pago) || pago.ValueKind == Json.JsonValueKind.Null)
                return (0m, 0m, 0m, null);

            if (pago.ValueKind == Json.JsonValueKind.Object)
                return (Monto(pago, "amount"), Monto(pago, "due"), Monto(pago, "rebate"),
                    LecturaDeliverect.EnteroFlexible(pago, "type"));

            if (pago.ValueKind == Json.JsonValueKind.Array)
            {
                var pagado = 0m;
                var adeudado = 0m;
                var rebaja = 0m;
                int? metodo = null;

                foreach (var p in pago.EnumerateArray())
                {
                    if (p.ValueKind != Json.JsonValueKind.Object)
                    {
                        Errores.Add("Un pago de la orden no es un objeto.");
                        continue;
                    }

                    pagado += Monto(p, "amount");
                    adeudado += Monto(p, "due");
                    rebaja += Monto(p, "rebate");
                    metodo ??= LecturaDeliverect.EnteroFlexible(p, "type");
                }

                return (pagado, adeudado, rebaja, metodo);
            }

            Errores.Add("«payment» no es un objeto.");
            return (0m, 0m, 0m, null);
        }

        /// <summary>La suma, en positivo, de los impuestos que la orden trae aparte («taxes»).</summary>
        public decimal ImpuestosAparte(Json.JsonElement raiz)
        {
            if (!raiz.TryGetProperty("taxes", out var lista) || lista.ValueKind == Json.JsonValueKind.Null)
                return 0m;

            if (lista.ValueKind != Json.JsonValueKind.Array)
            {
                Errores.Add("«taxes» no es una lista.");
                return 0m;
            }

            var total = 0m;
            foreach (var impuesto in lista.EnumerateArray())
            {
                if (impuesto.ValueKind == Json.JsonValueKind.Object)
                    total += System.Math.Abs(Monto(impuesto, "total"));
            }

            return total;
        }

        /// <summary>
        /// La cantidad del platillo, tal cual viene y también fraccionaria. Es requerida: si falta
        /// o no es un número se anota el error y queda en 0, sin inventar un 1.
        /// </summary>
        private decimal Cantidad(Json.JsonElement e, string nombre)
        {
            var nombrePlatillo = nombre.Length == 0 ? "(sin nombre)" : nombre;

            if (!e.TryGetProperty("quantity", out var c) || c.ValueKind == Json.JsonValueKind.Null)
            {
                Errores.Add($"«{nombrePlatillo}» no trae cantidad.");
                return 0m;
            }

            if (c.ValueKind != Json.JsonValueKind.Number || !c.TryGetDecimal(out var cantidad))
            {
                Errores.Add($"La cantidad de «{nombrePlatillo}» no es un número ({c.GetRawText()}).");
                return 0m;
            }

            return cantidad;
        }
    }

    /// <summary>
    /// Las referencias de descuento de un platillo: la individual y las de la lista, sin ceros ni repetidas.
    /// </summary>
    private static Colecciones.IReadOnlyList<int> ReferenciasDescuento(Json.JsonElement articulo)
    {
        var resultado = new Colecciones.List<int>();

        if (EnteroFlexible(articulo, "discountReferenceId") is { } individual && individual != 0)
            resultado.Add(individual);

        if (articulo.TryGetProperty("discountReferenceIds", out var multiples)
            && multiples.ValueKind == Json.JsonValueKind.Array)
        {
            foreach (var item in multiples.EnumerateArray())
            {
                var referencia = item.ValueKind switch
                {
                    Json.JsonValueKind.Number => item.TryGetInt32(out var n) ? n : (int?)null,
                    Json.JsonValueKind.String => int.TryParse(item.GetString(), System.Globalization.NumberStyles.Integer,
                        System.Globalization.CultureInfo.InvariantCulture, out var m) ? (int?)m : null,
                    _ => null,
                };

                if (referencia is { } r && r != 0 && !resultado.Contains(r))
                    resultado.Add(r);
            }
        }

        return resultado;
    }
}

/// <summary>
/// Un nivel de lista de precios de la plataforma: su identificador y su nombre.
/// </summary>
/// <param name="IdPlataforma">El id del nivel en Deliverect.</param>
/// <param name="Nombre">Su nombre, tal cual lo trae la plataforma.</param>
public sealed record MenuNivelPrecio(int IdPlataforma, string Nombre);
