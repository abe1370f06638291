using System.Linq;

namespace IxriZo.Core.Compras
{
    /// <summary>
    /// Un pago ya registrado de la compra.
    /// Se reciben filas ya leídas, para que cualquier pantalla decida de dónde las saca y la regla
    /// quede una sola vez.
    /// </summary>
    /// <param name="Forma">Forma guardada en la fila (null si no se guardó).</param>
    /// <param name="Fecha">Cuándo se hizo, en hora local de la estación.</param>
    /// <param name="Importe">Monto del pago.</param>
    /// <param name="Cancelado">Si está anulado.</param>
    /// <param name="ConLaCompra">True si se registró en el momento de la compra.</param>
    public sealed record PagoDeCompra(
        string Forma,
        System.DateTime Fecha,
        decimal Importe,
        bool Cancelado,
        bool ConLaCompra);

    /// <summary>
    /// Lo necesario para reconstruir la forma de pago de una compra.
    /// </summary>
    public sealed class DatosFormaPagoCompra
    {
        public System.DateTime FechaCompra { get; init; }
        public decimal Total { get; init; }
        public decimal? SaldoPendiente { get; init; }
        public bool Cancelada { get; init; }
        public System.DateTime? Vencimiento { get; init; }

        /// <summary>Forma de pago guardada en el encabezado de la compra.</summary>
        public string FormaEncabezado { get; init; }

        /// <summary>Hay abonos que no son de la compra (devolución, anticipo): cambia el renglón de sobrante.</summary>
        public bool TieneOtrosAbonos { get; init; }

        public System.Collections.Generic.IReadOnlyList<PagoDeCompra> Pagos { get; init; }
            = System.Array.Empty<PagoDeCompra>();
    }

    /// <summary>Un renglón de la descomposición.</summary>
    public sealed record RenglonFormaPago(string Texto, decimal Importe, TipoRenglonFormaPago Tipo);

    /// <summary>
    /// La forma de pago de una compra, separada en lo que se pagó, lo que queda por pagar y el sobrante.
    /// </summary>
    public sealed class FormaPagoCompraResultado
    {
        /// <summary>La suma de los pagos vigentes.</summary>
        public decimal Pagado { get; init; }

        /// <summary>Lo que queda debiendo según el saldo de la compra.</summary>
        public decimal PorPagar { get; init; }

        public System.Collections.Generic.IReadOnlyList<RenglonFormaPago> Renglones { get; init; }
            = System.Array.Empty<RenglonFormaPago>();

        /// <summary>Las formas de pago en una línea.</summary>
        public string Resumen { get; init; } = string.Empty;
    }

    /// <summary>
    /// Arma la forma de pago de una compra: los pagos agrupados por forma y día, lo que queda por
    /// pagar y el sobrante (<c>Total - pagado - saldo</c>).
    /// </summary>
    public static class FormaPagoCompra
    {
        /// <summary>
        /// Diferencia de hasta medio centavo que se toma como cero.
        /// </summary>
        public const decimal Tolerancia = 0.005m;

        public static FormaPagoCompraResultado Armar(DatosFormaPagoCompra d)
        {
            if (d == null) throw new System.ArgumentNullException(nameof(d));

            // Amounts of half a cent or less are dropped. On a cancelled purchase only payments
            // made with the purchase remain, even if annulled; otherwise annulled payments are
            // excluded.
            var pagos = (d.Pagos ?? System.Array.Empty<PagoDeCompra>())
                .Where(p => p != null && p.Importe > Tolerancia)
                .Where(p => d.Cancelada ? p.ConLaCompra : !p.Cancelado)
                .ToList();

            var renglones = new System.Collections.Generic.List<RenglonFormaPago>();
            var formas = new System.Collections.Generic.List<string>();

            // Los pagos sin forma registrada salen como «Sin forma de pago»: ocultarlos haría parecer
            // que no hubo abonos.
            var diaCompra = d.FechaCompra.Date;
            // The index is taken before grouping so groups of equal date keep capture order
            // through the minimum index.
            foreach (var g in pagos
                .Select((p, i) => (Pago: p, Orden: i))
                .GroupBy(x => (Nombre: Nombre(x.Pago.Forma), x.Pago.Fecha.Date))      // misma forma, mismo día: UNA línea con la suma
                .OrderBy(x => x.Key.Date == diaCompra ? 0 : 1)  // primero los del día de la compra
                .ThenBy(x => x.Key.Date)                   // cronología; a igualdad, el orden de captura
                .ThenBy(x => x.Min(p => p.Orden)))
            {
                var importe = g.Sum(x => x.Pago.Importe);
                // Pago del mismo día de la compra: sin sufijo. Un pago en otra fecha sí lo lleva.
                var etiqueta = g.Key.Date == diaCompra
                    ? g.Key.Nombre
                    : g.Key.Nombre + " (" + IxriZo.Core.Impresion.FormatoFechaDocumento.SoloFecha(g.Key.Date) + ")";

                renglones.Add(new RenglonFormaPago(etiqueta, Redondear(importe), TipoRenglonFormaPago.Pago));
                // The summary lists each payment form once, case-insensitively, in the order the
                // rows were emitted.
                if (!formas.Contains(g.Key.Nombre, System.StringComparer.OrdinalIgnoreCase)) formas.Add(g.Key.Nombre);
            }

            // The paid total is rounded once over the raw sum, so it can differ by a cent from
            // adding the rounded rows.
            var pagado = Redondear(pagos.Sum(p => p.Importe));
            decimal porPagar = 0m;

            // A cancelled purchase shows neither an outstanding balance nor an overpayment, and
            // PorPagar stays zero.
            if (!d.Cancelada)
            {
                var total = Redondear(System.Math.Max(0m, d.Total));
                // A stored balance wins over the derived one. Negative values clamp to zero, e.g.
                // total 100, paid 120 and no stored balance gives saldo 0.
                var saldo = Redondear(System.Math.Max(0m, d.SaldoPendiente ?? total - pagado));

                // Lo que queda debiendo sale del saldo de la compra; sin saldo guardado, de total - pagado.
                if (saldo > Tolerancia)
                {
                    var etiqueta = d.Vencimiento.HasValue
                        ? "Crédito por pagar (vence " + IxriZo.Core.Impresion.FormatoFechaDocumento.SoloFecha(d.Vencimiento.Value) + ")"
                        : TextoPorPagar;

                    renglones.Add(new RenglonFormaPago(etiqueta, saldo, TipoRenglonFormaPago.PorPagar));
                    formas.Add(TextoCredito);
                    porPagar = saldo;
                }

                // Lo que se pagó de más, si se pagó de más.
                var sobrante = Redondear(total - pagado - saldo);
                if (sobrante > Tolerancia)
                {
                    // La forma del encabezado solo sirve cuando todo el dinero es la compra misma.
                    var formaSobrante = (d.FormaEncabezado ?? string.Empty).Trim();
                    // Other credits explain the surplus, so the header form is not used.
                    if (d.TieneOtrosAbonos)
                    {
                        renglones.Add(new RenglonFormaPago(TextoOtrosAbonos, sobrante, TipoRenglonFormaPago.OtrosAbonos));
                    }
                    else if (pagado <= Tolerancia && saldo <= Tolerancia && formaSobrante.Length > 0)
                    {
                        renglones.Add(new RenglonFormaPago(formaSobrante, sobrante, TipoRenglonFormaPago.DelEncabezado));
                        formas.Add(formaSobrante);
                    }
                    else
                    {
                        renglones.Add(new RenglonFormaPago(TextoSinRegistro, sobrante, TipoRenglonFormaPago.SinRegistro));
                    }
                }
            }

            // With no forms, the summary reads "Sin pago registrado" for a cancelled purchase and
            // "Sin forma de pago" otherwise.
            var resumen = formas.Count > 0 ? string.Join(" + ", formas) : d.Cancelada ? TextoSinPago : TextoSinForma;

            return new FormaPagoCompraResultado
            {
                Renglones = renglones,
                Resumen = resumen,
                Pagado = pagado,
                PorPagar = porPagar
            };
        }

        public const string TextoCredito = "Crédito";
        public const string TextoPorPagar = "Crédito por pagar";
        public const string TextoOtrosAbonos = "Devoluciones y otros abonos";
        public const string TextoSinForma = "Sin forma de pago";
        public const string TextoSinPago = "Sin pago registrado";
        public const string TextoSinRegistro = "Pagado sin forma registrada";

        private static string Nombre(string forma)
        {
            var t = (forma ?? string.Empty).Trim();
            // Blank or null forms share this label, so they group together with rows that
            // literally carry the same text.
            return t.Length > 0 ? t : TextoSinForma;
        }

        // Redondea al centavo: todo el resultado sale ya redondeado.
        private static decimal Redondear(decimal v) => System.Math.Round(v, 2, System.MidpointRounding.AwayFromZero);
    }
}
