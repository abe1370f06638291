using System;
using System.Collections.Generic;
using System.Linq;

namespace IxriZo.Core.Compras;

/// <summary>
/// De qué COSTO sale el abono de una devolución de proveedor.
///
/// <para>El importe que se le abona se arma con el COSTO POR ARTÍCULO
/// DE LA COMPRA, no con el costo actual del producto: ese se mueve
/// entre la compra y la devolución, y al proveedor se le abona lo que
/// se le pagó.</para>
///
/// <para>Sin la compra no hay con qué comprobar que el artículo se le
/// había comprado a ese proveedor, ni que no se quiere devolver más de
/// lo que de verdad entró: si no hay compra, no se devuelve.</para>
///
/// <para>Función pura: recibe las líneas de la compra y lo que se va
/// a devolver, y devuelve el plan o el porqué no.</para>
/// </summary>
public static class DevolucionProveedorPlan
{
    /// <summary>Concepto con que la devolución queda en la CxP.</summary>
    public const string ConceptoCxp = "DevolucionMercancia";

    /// <summary>Tipo de movimiento con que se registra la devolución.</summary>
    public const string TipoMovimiento = "Devolucion Proveedor";

    /// <summary>Marca que deja la salida del inventario.</summary>
    public const string OrigenInventario = "Compra";

    /// <summary>Marca del contra-movimiento que cancela la devolución.</summary>
    public const string OrigenCancelacion = "CancelacionDevolucion";

    /// <summary>Marca del movimiento de caja cuando el abono se entrega.</summary>
    public const string OrigenCaja = "DevolucionProveedor";

    /// <summary>La frase que explica a dónde va el abono cuando no se
    /// indica canal.</summary>
    public const string TextoAdondeVaElAbono =
        "El abono baja lo que se le debe; no es un pago ni entra a la caja.";

    /// <summary>
    /// El aviso de una compra vieja: el documento dice un monto, la suma
    /// de sus renglones otro, y en la diferencia cayó el impuesto que el
    /// renglón viejo no guardaba. Donde no hay diferencia (o no hay
    /// documento cargado) no aparece.
    /// </summary>
    public static string AvisoRenglonSinImpuesto(decimal totalDocumento, decimal sumaRenglones)
    {
        // The difference is rounded to cents first, so a document total of 1,160.00 against lines
        // summing 1,000.00 gives 160.00. A negative difference also falls under the threshold
        // below and shows no notice.
        decimal falta = Math.Round(
            totalDocumento - sumaRenglones,
            2, MidpointRounding.AwayFromZero);
        // Centavos de redondeo: es JUSTO que cuadre, no un renglón viejo.
        if (falta <= new decimal(5, 0, 0, false, 3)) return string.Empty;

        // Sin documento de compra, o sin renglones que leer: no hay nada
        // seguro que decir.
        if (totalDocumento <= 0m || sumaRenglones <= 0m) return string.Empty;

        return
            $"Esta compra es anterior a que el renglón guardara su impuesto: sus renglones " +
            $"suman {sumaRenglones:N2} contra un total de {totalDocumento:N2}, así que el " +
            $"abono al proveedor sale SIN los {falta:N2} de impuesto. Complétalo con la nota " +
            "de crédito del proveedor si él lo acredita.";
    }

    // ================================================================
    // A DÓNDE VA EL DINERO
    // ================================================================

    /// <summary>
    /// La frase, según el canal, de A DÓNDE va el importe del abono.
    /// </summary>
    public static string TextoAdondeVaElCredito(
        CanalCreditoProveedor? canal, decimal importe, string? nombreFormaPago)
    {
        // A missing channel falls back to the base sentence, which says the credit lowers what is
        // owed.
        if (canal is null) return TextoAdondeVaElAbono;
        // An enum value with no declared sentence throws here instead of showing an empty or wrong
        // text.
        return canal switch
        {
            CanalCreditoProveedor.NotaCredito =>
                TextoAdondeVaElAbono + " Queda además como NOTA DE CRÉDITO: su folio " +
                "se puede gastar al pagarle o al comprarle.",
            CanalCreditoProveedor.SaldoFavor =>
                TextoAdondeVaElAbono + " Lo que no cubra ninguna factura queda como " +
                "SALDO A FAVOR del proveedor, para asignarlo después.",
            CanalCreditoProveedor.FormaPago =>
                "El proveedor ENTREGA " + CreditoProveedorPlan.Pesos(importe) +
                " y ese dinero ENTRA a la caja" +
                (string.IsNullOrWhiteSpace(nombreFormaPago)
                    ? " por la forma de pago indicada."
                    : $" por «{nombreFormaPago!.Trim()}».") +
                " Su contra-asiento cancela el abono, así que lo que se le debe " +
                "queda igual que antes.",
            _ => throw new ArgumentOutOfRangeException(
                nameof(canal), canal, "Canal de crédito sin frase declarada de a dónde va el crédito."),
        };
    }

    /// <summary>
    /// Lo que la pantalla dice una vez que la devolución quedó
    /// registrada: el folio, el importe, y A DÓNDE fue. Cuando el
    /// proveedor entrega el dinero no se dice que el saldo bajó.
    /// </summary>
    public static string TextoRegistrada(
        decimal abonado, string folio, string folioCompra,
        CanalCreditoProveedor? canal = null, string? nombreFormaPago = null)
    {
        // A null folio is treated like an empty one, and the header then omits it.
        string folioLimpio = (folio ?? string.Empty).Trim();
        string compraLimpia = (folioCompra ?? string.Empty).Trim();
        string cabecera = folioLimpio.Length > 0
            ? $"Devolución {folioLimpio} registrada por {CreditoProveedorPlan.Pesos(abonado)}."
            : $"Devolución registrada por {CreditoProveedorPlan.Pesos(abonado)}.";
        string aplicada = compraLimpia.Length > 0
            ? " contra la compra " + compraLimpia
            : string.Empty;
        // No se dice para el canal de forma de pago: ahí el saldo no bajó.
        string bajoElSaldo = canal == CanalCreditoProveedor.FormaPago
            ? string.Empty
            : ": su saldo bajó por ese importe";
        return cabecera + Environment.NewLine +
            $"La mercancía salió del almacén y se le abonaron " +
            $"{CreditoProveedorPlan.Pesos(abonado)} al proveedor{aplicada}{bajoElSaldo}." +
            Environment.NewLine + TextoAdondeVaElCredito(canal, abonado, nombreFormaPago);
    }

    /// <summary>
    /// Una línea de la compra contra la que se devuelve: lo que se le
    /// compró a ese artículo, lo que de ese mismo artículo ya se le
    /// devolvió antes, y el precio al que se le compró.
    /// </summary>
    public readonly record struct LineaComprada(
        int IdArticulo, decimal Comprado, decimal YaDevuelto, decimal CostoUnitario);

    /// <summary>Lo que la pantalla quiere devolver de ese artículo.</summary>
    public readonly record struct LineaADevolver(int IdArticulo, decimal Cantidad);

    /// <summary>El renglón ya calculado: la cantidad devuelta, el costo
    /// unitario de la compra y el importe (cantidad × costo).</summary>
    public readonly record struct RenglonDevuelto(
        int IdArticulo, decimal Cantidad, decimal CostoUnitario, decimal Importe);

    /// <summary>Lo que NO se devolvió y por qué.</summary>
    public readonly record struct Descarte(int IdArticulo, decimal Cantidad, string Motivo);

    /// <summary>El abono ya calculado.</summary>
    public readonly record struct Plan(
        bool Aplica,
        IReadOnlyList<RenglonDevuelto> Renglones,
        IReadOnlyList<Descarte> Descartes,
        decimal ImporteAbono,
        string Motivo)
    {
        /// <summary>
        /// Empty arrays rather than null let callers read Count without checking.
        /// </summary>
        public static Plan No(string motivo) => new(
            Aplica: false,
            Renglones: Array.Empty<RenglonDevuelto>(),
            Descartes: Array.Empty<Descarte>(),
            ImporteAbono: 0m,
            Motivo: motivo);
    }

    /// <summary>Lo que se muestra en el resumen de la pantalla antes
    /// de escribir: qué sale del almacén, el importe al costo de la
    /// compra, a dónde va el abono y los avisos.</summary>
    public static string TextoAplicar(
        Plan plan,
        string almacen,
        string folioCompra,
        string avisoSinImpuesto,
        CanalCreditoProveedor? canal = null,
        string? nombreFormaPago = null)
    {
        // A blank warehouse is shown as "(sin elegir)" so the summary never prints empty quotes.
        string almacenLimpio = string.IsNullOrWhiteSpace(almacen)
            ? "(sin elegir)" : almacen.Trim();
        string compraLimpia = (folioCompra ?? string.Empty).Trim();
        string aplicada = compraLimpia.Length > 0
            ? " de la compra " + compraLimpia
            : string.Empty;

        string texto =
            $"Salen del almacén «{almacenLimpio}» {plan.Renglones.Count} renglón(es)" +
            $"{aplicada} y se le abonan " +
            $"{CreditoProveedorPlan.Pesos(plan.ImporteAbono)} al proveedor, al costo de ESA " +
            "compra." +
            Environment.NewLine +
            TextoAdondeVaElCredito(canal, plan.ImporteAbono, nombreFormaPago);

        if (plan.Descartes.Count > 0)
        {
            // Several lines often share the same reason. Distinct shows each reason once, in
            // first-seen order.
            texto += Environment.NewLine + "Aviso: " + string.Join(
                " · ", plan.Descartes.Select(d => d.Motivo).Distinct());
        }

        string avisoLimpio = (avisoSinImpuesto ?? string.Empty).Trim();
        if (avisoLimpio.Length > 0)
            texto += Environment.NewLine + "⚠ " + avisoLimpio;

        return texto;
    }

    public const int DecimalesCosto = 4;

    /// <summary>
    /// El plan de una devolución a proveedor contra una compra.
    ///
    /// Reglas:
    /// <list type="bullet">
    ///   <item>La cantidad a devolver por artículo no puede pasar de lo
    ///   que de ESE artículo quedó por devolver en la compra (lo comprado
    ///   menos lo ya devuelto de ese mismo artículo).</item>
    ///   <item>El importe es la cantidad × el costo por artículo de la
    ///   compra. Si la compra no tiene costo para el artículo, NO hay con
    ///   qué calcularlo y ese renglón no procede.</item>
    ///   <item>Un artículo que no está en la compra se rechaza con el
    ///   motivo en claro: no se le compró a ese proveedor.</item>
    /// </list>
    /// </summary>
    public static Plan Planear(
        IReadOnlyList<LineaComprada> compra,
        IReadOnlyList<LineaADevolver> aDevolver)
    {
        // The purchase is required. Without its lines there is nothing to check ownership,
        // remaining quantity or cost against.
        if (compra is null || compra.Count == 0)
        {
            return Plan.No(
                "No se encontró la compra contra la que devolver. Sin ella no hay con " +
                "qué comprobar que la mercancía salió de este proveedor ni a qué precio " +
                "la cobró.");
        }

        if (aDevolver is null || aDevolver.Count == 0)
            return Plan.No("No se capturó qué devolver.");

        var renglones = new List<RenglonDevuelto>();
        var descartes = new List<Descarte>();
        decimal importe = 0m;
        var planeado = new Dictionary<int, decimal>();

        foreach (var d in aDevolver)
        {
            // Zero and negative quantities are rejected here, so the remaining checks only see
            // positive quantities.
            if (d.Cantidad <= 0m)
            {
                descartes.Add(new Descarte(d.IdArticulo, d.Cantidad,
                    "La cantidad a devolver tiene que ser mayor que cero."));
                continue;
            }

            // When the item is not in the purchase, FirstOrDefault yields the default struct. Its
            // IdArticulo then differs from the requested one, and that mismatch is the absence
            // test.
            LineaComprada l = compra.FirstOrDefault(c => c.IdArticulo == d.IdArticulo);
            if (l.IdArticulo != d.IdArticulo)
            {
                descartes.Add(new Descarte(d.IdArticulo, d.Cantidad,
                    "Ese artículo no está en la compra: no se le compró a este " +
                    "proveedor, así que no se le puede devolver ni cargarle el importe."));
                continue;
            }

            // This is clamped at zero, so an already-returned amount greater than what was bought
            // reads as nothing left rather than a negative remainder.
            decimal quedaPorDevolver = l.Comprado > l.YaDevuelto
                ? l.Comprado - l.YaDevuelto : 0m;
            quedaPorDevolver = Math.Max(0m, quedaPorDevolver - planeado.GetValueOrDefault(d.IdArticulo));
            if (quedaPorDevolver <= 0m)
            {
                descartes.Add(new Descarte(d.IdArticulo, d.Cantidad,
                    "De ese artículo ya se devolvió todo lo que se compró en este " +
                    "documento."));
                continue;
            }

            decimal cantidad = d.Cantidad;
            // The line is capped, not rejected. For example, 10 requested with 4 remaining returns
            // 4, and a discard of 6 records the excess.
            if (cantidad > quedaPorDevolver)
            {
                descartes.Add(new Descarte(d.IdArticulo, d.Cantidad - quedaPorDevolver,
                    $"Se capturaron {d.Cantidad:N4} y de esta compra solo quedan " +
                    $"{quedaPorDevolver:N4} por devolver. Se devuelve lo que queda."));
                cantidad = quedaPorDevolver;
            }

            // The cost check comes after capping. A capped line with no cost can therefore leave
            // two discards: the excess, plus this one carrying the full requested quantity.
            if (l.CostoUnitario <= 0m)
            {
                descartes.Add(new Descarte(d.IdArticulo, d.Cantidad,
                    "La compra no tiene costo capturado para ese artículo: no hay " +
                    "importe que abonarle al proveedor. Corrija la compra antes de " +
                    "devolver."));
                continue;
            }

            // Each line is rounded to cents before it is added. For example, 3 × 12.3456 = 37.0368
            // becomes 37.04, so the credit is the sum of rounded lines, not the rounded total.
            decimal importeRenglon = Math.Round(
                cantidad * l.CostoUnitario, 2, MidpointRounding.AwayFromZero);
            renglones.Add(new RenglonDevuelto(
                d.IdArticulo, cantidad, l.CostoUnitario, importeRenglon));
            importe += importeRenglon;
            planeado[d.IdArticulo] = planeado.GetValueOrDefault(d.IdArticulo) + cantidad;
        }

        // Every requested line was rejected. The discards are still returned so the screen can
        // list why.
        if (renglones.Count == 0)
        {
            // Aplica is false and the amount is zero even though Descartes is filled. The reason
            // joins the distinct discard reasons.
            return new Plan(
                Aplica: false,
                Renglones: renglones,
                Descartes: descartes,
                ImporteAbono: 0m,
                Motivo: "No quedó nada que devolver. Revise los renglones: " +
                        Resumen(descartes));
        }

        return new Plan(
            Aplica: true,
            Renglones: renglones,
            Descartes: descartes,
            ImporteAbono: importe,
            Motivo: string.Empty);
    }

    /// <summary>
    /// This is the same join as the summary warning, with a fallback text when the list is empty.
    /// </summary>
    private static string Resumen(IReadOnlyList<Descarte> ds)
        => ds.Count == 0
            ? "sin detalle."
            : string.Join(" · ", ds.Select(d => d.Motivo).Distinct());
}
